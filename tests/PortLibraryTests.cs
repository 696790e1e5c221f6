/*
 * Exercises the port library over loopback: a TCP server with several clients, paired UDP ports,
 * the UDP and TCP wrappers, the builders' checks on configuration and the log line format. Ports
 * report data and status through callbacks, and every wait pumps the dispatcher through
 * Pump.Until. Each test uses its own fixed port numbers.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Threading;
using MELDARIA.DRABETRO.PortController;
using MELDARIA.DRABETRO.PortController.SciPort;
using MELDARIA.DRABETRO.PortController.Sample;
using MELDARIA.DRABETRO.PortController.SockPort;
using Xunit;

namespace SendMessageTool.Tests
{
    public class PortLibraryTests
    {
        static byte[] Ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        [Fact]
        public void TcpServerServesEachClientWithItsOwnProtocol()
        {
            const int portNo = 47312;
            List<PortProtocol> protocols = new List<PortProtocol>();
            Dictionary<int, PortController> accepted = new Dictionary<int, PortController>();
            List<KeyValuePair<PortController, string>> serverRcv = new List<KeyValuePair<PortController, string>>();
            List<string> rcv1 = new List<string>();
            List<string> rcv2 = new List<string>();

            // The last argument is a factory called once per accepted connection, so each client
            // gets its own PortProtocol; the accept callback receives the per-client controller
            // and its ID.
            PortController server = new TcpServerPortBuilder().CreatePort(portNo,
                (port, data) => serverRcv.Add(new KeyValuePair<PortController, string>(port, Encoding.ASCII.GetString(data))),
                (port, status) => { },
                (port, client, id) => accepted.Add(id, client),
                () => { PortProtocol protocol = new PortProtocol(); protocols.Add(protocol); return protocol; });
            PortController client1 = new TcpClientPortBuilder().CreatePort(portNo, "127.0.0.1", (port, data) => rcv1.Add(Encoding.ASCII.GetString(data)), null);
            PortController client2 = new TcpClientPortBuilder().CreatePort(portNo, "127.0.0.1", (port, data) => rcv2.Add(Encoding.ASCII.GetString(data)), null);

            Assert.True(server.OpenPort());
            Assert.True(client1.OpenPort());
            Assert.True(Pump.Until(() => accepted.Count == 1));
            // The second client opens only after the first is accepted, so IDs 0 and 1 follow
            // connection order.
            Assert.True(client2.OpenPort());
            Assert.True(Pump.Until(() => accepted.Count == 2));
            Assert.Equal(2, protocols.Count);
            Assert.Equal(0, accepted[0].ClientID);
            Assert.Equal(1, accepted[1].ClientID);
            Assert.Equal(2, server.GetClientList().Count);

            // SendData on the server reaches every accepted client.
            Assert.True(server.SendData(Ascii("all")));
            Assert.True(Pump.Until(() => rcv1.Count > 0 && rcv2.Count > 0));
            Assert.Equal("all", rcv1[0]);
            Assert.Equal("all", rcv2[0]);

            client1.SendData(Ascii("one"));
            // Each send waits for its receipt before the next, so serverRcv order is fixed; the
            // port passed to the data callback is the per-client controller from the accept
            // callback, not the server.
            Assert.True(Pump.Until(() => serverRcv.Count == 1));
            client2.SendData(Ascii("two"));
            Assert.True(Pump.Until(() => serverRcv.Count == 2));
            Assert.Same(accepted[0], serverRcv[0].Key);
            Assert.Equal("one", serverRcv[0].Value);
            Assert.Same(accepted[1], serverRcv[1].Key);
            Assert.Equal("two", serverRcv[1].Value);

            client1.ClosePort();
            client2.ClosePort();
            server.ClosePort();
        }

        /// <summary>
        /// Builds a UDP port that binds localPort and sends to remotePort on loopback; callbacks
        /// are attached through the builder after the port is created.
        /// </summary>
        static PortController UdpPort(int localPort, int remotePort, List<int> status, List<string> rcv)
        {
            SocketPortConfig config = new SocketPortConfig();
            config.PortType = SocketPortConfig.SocketPortType.SocketPort_UDP;
            config.ServerPortNumber = localPort;
            config.ClientEndPoint = new IPEndPoint(IPAddress.Loopback, remotePort);
            SocketPortBuilder builder = new SocketPortBuilder();
            PortController port = builder.CreatePort(config);
            builder.AttachProcess((p, data) => rcv.Add(Encoding.ASCII.GetString(data)), (p, s) => status.Add(s));
            return port;
        }

        [Fact]
        public void UdpPortsExchangeDatagrams()
        {
            List<int> statusA = new List<int>(), statusB = new List<int>();
            List<string> rcvA = new List<string>(), rcvB = new List<string>();
            PortController portA = UdpPort(47321, 47322, statusA, rcvA);
            PortController portB = UdpPort(47322, 47321, statusB, rcvB);

            Assert.True(portA.OpenPort());
            Assert.True(portB.OpenPort());
            // Status 2 is the connected state seen in the TCP tests; both ports must reach it
            // before data is exchanged.
            Assert.True(Pump.Until(() => statusA.Contains(2) && statusB.Contains(2)));

            // An empty datagram is data, not a disconnect.
            using (UdpClient peer = new UdpClient())
            {
                // The zero-length datagram comes from an unrelated socket; afterwards B must keep
                // receiving, and its first reported message must still be to B.
                peer.Send(new byte[0], 0, new IPEndPoint(IPAddress.Loopback, 47322));
            }
            Assert.True(portA.SendData(Ascii("to B")));
            Assert.True(Pump.Until(() => rcvB.Count > 0));
            Assert.True(portB.SendData(Ascii("to A")));
            Assert.True(Pump.Until(() => rcvA.Count > 0));
            Assert.Equal("to B", rcvB[0]);
            Assert.Equal("to A", rcvA[0]);

            portA.ClosePort();
            portB.ClosePort();
        }

        [Fact]
        public void UdpClientKeepsTheSocketItHolds()
        {
            ConcurrentQueue<string> rcv = new ConcurrentQueue<string>();
            UDPClient udp = new UDPClient(c => { });
            // The second BeginReceive moves the same UDPClient to 47324; a datagram sent there is
            // received, which shows the socket now being read is the new one.
            udp.BeginReceive(47323, (c, data) => rcv.Enqueue(Encoding.ASCII.GetString(data)));
            udp.BeginReceive(47324, (c, data) => rcv.Enqueue(Encoding.ASCII.GetString(data)));
            // Gives the receive time to start before the datagram is sent.
            System.Threading.Thread.Sleep(200);
            using (UdpClient peer = new UdpClient())
            {
                peer.Send(Ascii("new"), 3, new IPEndPoint(IPAddress.Loopback, 47324));
            }
            Assert.True(Pump.Until(() => rcv.Count > 0));
            udp.Close();

            // An adopted socket is closed, and the close reported, like its own.
            bool closed = false;
            // This constructor takes an existing UdpClient and a dispatcher; Close runs the close
            // callback before it returns, since closed is checked with no pumping.
            UDPClient adopted = new UDPClient(Dispatcher.CurrentDispatcher, new UdpClient(47325), c => closed = true);
            adopted.Close();
            Assert.True(closed);
        }

        [Fact]
        public void TcpServerListensOnItsLatestPortOnly()
        {
            TCPServer server = new TCPServer(c => { });
            server.BeginAccept(47313, c => { });
            server.BeginAccept(47314, c => { });
            // TcpListener.Start throws if 47313 is still bound, so reaching Stop shows the second
            // BeginAccept released the first port.
            TcpListener probe = new TcpListener(IPAddress.Any, 47313);
            probe.Start();
            probe.Stop();
            server.Close();
            // A second Close must not throw.
            server.Close();
        }

        [Fact]
        public void BuildersGivePortsOnlyForValidConfig()
        {
            PortController port = new ComPortBuilder().CreatePort("COM99", (p, data) => { }, (p, s) => { });
            Assert.NotNull(port);
            // The COM builder returns a port for COM99 without opening it; the failure shows only
            // when OpenPort returns false.
            Assert.False(port.OpenPort());

            SciPortConfig serial = new SciPortConfig();
            serial.BodeRate = 1234;
            // These builders check the configuration up front and return null, here for BodeRate
            // 1234 and for a TCP server on port 80.
            Assert.Null(new SciPortBuilder().CreatePort(serial));

            SocketPortConfig socket = new SocketPortConfig();
            socket.PortType = SocketPortConfig.SocketPortType.SocketPort_TcpServer;
            socket.ServerPortNumber = 80;
            Assert.Null(new SocketPortBuilder().CreatePort(socket));
        }

        [Fact]
        public void LogTextHasTimeDirectionAndMessage()
        {
            // Lines have the form (hh:mm:ss.fff) Snd: text followed by CR LF; the binary variant
            // writes hyphenated hex, and PORT_DIRECT_MAX gives an empty string.
            string text = PortController.GetTimeText(PortController.PortDirection.PORT_DIRECT_SEND, Ascii("AB"));
            Assert.Matches(@"^\(\d\d:\d\d:\d\d\.\d{3}\) Snd: AB\r\n$", text);
            text = PortController.GetTimeBinaryText(PortController.PortDirection.PORT_DIRECT_RECEIVE, new byte[] { 0x01, 0xAB });
            Assert.Matches(@"^\(\d\d:\d\d:\d\d\.\d{3}\) Rcv: 01-AB\r\n$", text);
            Assert.Equal("", PortController.GetTimeText(PortController.PortDirection.PORT_DIRECT_MAX, "AB"));
        }
    }
}
