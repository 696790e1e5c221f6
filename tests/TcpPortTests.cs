/*
 * Runs a TCP server and client on loopback and checks the status values each reports: 1 on
 * opening, 2 once connected and 0 when closed, with the server going back to 1 when its client
 * leaves. A second test shows a refused connection ending closed even though OpenPort returned
 * true.
 */
using System.Collections.Generic;
using System.Text;
using MELDARIA.DRABETRO.PortController;
using MELDARIA.DRABETRO.PortController.Sample;
using Xunit;

namespace SendMessageTool.Tests
{
    public class TcpPortTests
    {
        [Fact]
        public void TcpClientConnectsSendsReceivesAndCloses()
        {
            const int portNo = 47311;
            List<int> serverStatus = new List<int>();
            List<int> clientStatus = new List<int>();
            List<string> serverRcv = new List<string>();
            List<string> clientRcv = new List<string>();

            // Declared as null first so the status lambda may refer to server; C# does not let a
            // lambda use a local that is not yet definitely assigned.
            PortController server = null;
            // The server's clients share its callbacks: keep the server's own status apart.
            server = new TcpServerPortBuilder().CreatePort(portNo,
                (port, data) => serverRcv.Add(Encoding.ASCII.GetString(data)),
                (port, status) => { if (port == server) serverStatus.Add(status); });
            PortController client = new TcpClientPortBuilder().CreatePort(portNo, "127.0.0.1",
                (port, data) => clientRcv.Add(Encoding.ASCII.GetString(data)),
                (port, status) => clientStatus.Add(status));

            Assert.True(server.OpenPort());
            Assert.True(client.OpenPort());
            Assert.True(Pump.Until(() => clientStatus.Contains(2) && serverStatus.Contains(2)));
            // The client reports 1 while connecting and 2 once connected, and nothing else.
            Assert.Equal(new[] { 1, 2 }, clientStatus);

            Assert.True(client.SendData(Encoding.ASCII.GetBytes("ping")));
            Assert.True(Pump.Until(() => serverRcv.Count > 0));
            Assert.Equal("ping", serverRcv[0]);
            Assert.True(server.SendData(Encoding.ASCII.GetBytes("pong")));
            Assert.True(Pump.Until(() => clientRcv.Count > 0));
            Assert.Equal("pong", clientRcv[0]);

            client.ClosePort();
            // Closing the client gives 0 on the client side and drops the server back to 1.
            Assert.True(Pump.Until(() => clientStatus.Contains(0) && serverStatus[serverStatus.Count - 1] == 1));
            Assert.Equal(new[] { 1, 2, 0 }, clientStatus);
            server.ClosePort();
            Assert.True(Pump.Until(() => serverStatus[serverStatus.Count - 1] == 0));
            // Only the server's own updates are kept, so its full history is 1, 2, 1, 0.
            Assert.Equal(new[] { 1, 2, 1, 0 }, serverStatus);
        }

        [Fact]
        public void TcpClientRefusedEndsClosed()
        {
            List<int> clientStatus = new List<int>();
            // The test expects nothing to accept connections on 47312.
            PortController client = new TcpClientPortBuilder().CreatePort(47312, "127.0.0.1",
                (port, data) => { }, (port, status) => clientStatus.Add(status));

            // OpenPort only starts the connection and returns true; the refusal arrives later as 0
            // after 1, and IsOpen is then false.
            Assert.True(client.OpenPort());
            Assert.True(Pump.Until(() => clientStatus.Contains(0)));
            Assert.Equal(new[] { 1, 0 }, clientStatus);
            Assert.False(client.IsOpen());
        }
    }
}
