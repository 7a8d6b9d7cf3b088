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
            var created = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                created.ExclusiveAddressUse = exclusiveAddress;
                created.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, reuseAddress);
                created.EnableBroadcast = broadcast;
                created.Bind(new IPEndPoint(IPAddress.Any, localPort));
            }
            catch (Exception ex)
            {
                created.Dispose();
                onException?.Invoke("SOLNOTECUdp:Start port " + localPort, ex);
                return;
            }
            socket = created;
            if (!receive) return;
            new Thread(() => receiveLoop(created)) { IsBackground = true, Name = "SOLNOTECUdp:" + localPort }.Start();
        }

        public void Stop()
        {
            onConsole?.Invoke("SOLNOTECUdp:Stop port " + localPort);
            var old = socket;
            socket = null;
            // Closing the socket ends the blocked receive, and with it the receive thread.
            old?.Dispose();
        }

        public void Dispose()
        {
            Stop();
        }

        public void Send(String text, IPEndPoint to)
        {
            var current = socket;
            if (current == null) return;
            current.SendTo(Encoding.UTF8.GetBytes(text), to);
        }

        private void receiveLoop(Socket bound)
        {
            var buffer = new Byte[65536];
            while (socket == bound)
            {
                try
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    var n = bound.ReceiveFrom(buffer, ref from);
                    var sender = (IPEndPoint)from;
                    if (!remote.Equals(IPAddress.Broadcast) && !remote.Equals(IPAddress.Any) && !remote.Equals(sender.Address)) continue;
                    var text = Encoding.UTF8.GetString(buffer, 0, n);
                    if (traceRx) onConsole?.Invoke("SOLNOTECUdp:receive from " + sender + " <" + text + ">");
                    onDataString?.Invoke(sender, text);
                }
                catch (Exception ex)
                {
                    // A closed socket ends the loop quietly; anything else is reported and the
                    // loop goes on.
                    if (socket != bound) return;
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
                foreach (var local in localIPv4())
                {
                    var bytes = local.Address.GetAddressBytes();
                    var mask = local.IPv4Mask.GetAddressBytes();
                    for (var i = 0; i < 4; i++) bytes[i] = (Byte)(bytes[i] | ~mask[i]);
                    var target = new IPEndPoint(new IPAddress(bytes), port);
                    if (!result.Contains(target)) result.Add(target);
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
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var address in nic.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork && address.IPv4Mask != null) yield return address;
                }
            }
        }
    }
}
