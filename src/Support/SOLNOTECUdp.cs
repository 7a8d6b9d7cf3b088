using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    //
    // ---------------------------------------------------------------- Class SOLNOTECUdp
    //
    // A UDP socket on a local port (0 takes any free one). Datagrams from the remote address, or
    // from anyone when it is the broadcast or any address, are handed to onDataString as text.

    public class SOLNOTECUdp : IDisposable
    {
        public Action<String> onConsole;
        public Action<String, Exception> onException;
        public Action<IPEndPoint, String> onDataString;
        public Boolean traceRx = true;

        private readonly IPAddress remote;
        private readonly Int32 localPort;
        private readonly Boolean reuseAddress;
        private readonly Boolean exclusiveAddress;
        private readonly Boolean broadcast;
        private readonly Boolean receive;
        private Socket socket;

        public SOLNOTECUdp(String remoteAddress, Int32 port, Boolean reuse, Boolean exclusive, Boolean enableBroadcast, Boolean enableReceive)
        {
            remote = IPAddress.Parse(remoteAddress);
            localPort = port;
            reuseAddress = reuse;
            exclusiveAddress = exclusive;
            broadcast = enableBroadcast;
            receive = enableReceive;
        }

        public Boolean IsRunning => socket != null;

        public void Start()
        {
            onConsole?.Invoke("SOLNOTECUdp:Start port " + localPort);
            if (IsRunning) return;
            var x = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                x.ExclusiveAddressUse = exclusiveAddress;
                x.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, reuseAddress);
                x.EnableBroadcast = broadcast;
                x.Bind(new IPEndPoint(IPAddress.Any, localPort));
            }
            catch (Exception ex)
            {
                x.Dispose();
                onException?.Invoke("SOLNOTECUdp:Start port " + localPort, ex);
                return;
            }
            socket = x;
            if (!receive) return;
            new Thread(() => receiveLoop(x)) { IsBackground = true, Name = "SOLNOTECUdp:" + localPort }.Start();
        }

        public void Stop()
        {
            onConsole?.Invoke("SOLNOTECUdp:Stop port " + localPort);
            var x = socket;
            socket = null;
            // Closing the socket ends the blocked receive, and with it the receive thread.
            x?.Dispose();
        }

        public void Dispose()
        {
            Stop();
        }

        public void Send(String text, IPEndPoint to)
        {
            var x = socket;
            if (x == null) return;
            x.SendTo(Encoding.UTF8.GetBytes(text), to);
        }

        private void receiveLoop(Socket x)
        {
            var buffer = new Byte[65536];
            while (socket == x)
            {
                try
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    var n = x.ReceiveFrom(buffer, ref from);
                    var y = (IPEndPoint)from;
                    if (!remote.Equals(IPAddress.Broadcast) && !remote.Equals(IPAddress.Any) && !remote.Equals(y.Address)) continue;
                    var text = Encoding.UTF8.GetString(buffer, 0, n);
                    if (traceRx) onConsole?.Invoke("SOLNOTECUdp:receive from " + y + " <" + text + ">");
                    onDataString?.Invoke(y, text);
                }
                catch (Exception ex)
                {
                    // A closed socket ends the loop quietly; anything else is reported and the
                    // loop goes on.
                    if (socket != x) return;
                    onException?.Invoke("SOLNOTECUdp:receive port " + localPort, ex);
                }
            }
        }

        /// <summary>
        /// The directed broadcast endpoint of every up, non-loopback IPv4 interface.
        /// </summary>
        public static List<IPEndPoint> broadcastTargets(Int32 port, Action<String> onConsole, Action<String, Exception> onException)
        {
            onConsole?.Invoke("SOLNOTECUdp:broadcastTargets");
            var result = new List<IPEndPoint>();
            try
            {
                foreach (var v in localIPv4())
                {
                    var u = v.Address.GetAddressBytes();
                    var t = v.IPv4Mask.GetAddressBytes();
                    for (var i = 0; i < 4; i++) u[i] = (Byte)(u[i] | ~t[i]);
                    var y = new IPEndPoint(new IPAddress(u), port);
                    if (!result.Contains(y)) result.Add(y);
                }
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECUdp:broadcastTargets", ex); }
            return result;
        }

        /// <summary>
        /// Every IPv4 address, with its mask, of the up, non-loopback interfaces.
        /// </summary>
        public static IEnumerable<UnicastIPAddressInformation> localIPv4()
        {
            foreach (var x in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (x.OperationalStatus != OperationalStatus.Up || x.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var v in x.GetIPProperties().UnicastAddresses)
                {
                    if (v.Address.AddressFamily == AddressFamily.InterNetwork && v.IPv4Mask != null) yield return v;
                }
            }
        }
    }
}
