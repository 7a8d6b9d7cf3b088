using System;
using System.Net;

namespace SOLNOTEC.Support
{
    //
    // ---------------------------------------------------------------- Class SOLNOTECUdpListener
    //
    // Receives on a fixed port from anyone; not running when the port cannot be bound.

    public class SOLNOTECUdpListener : SOLNOTECUdp
    {
        public SOLNOTECUdpListener(Int32 port)
            : base(IPAddress.Any.ToString(), port, false, false, false, true)
        {
        }
    }
}
