/*
 * Runs the host and client sides of the block-check protocols against each other on one thread and
 * checks the exact bytes each side puts on the wire. Wire cross-connects two protocols through the
 * dispatcher queue, and Pump.Until drives that queue until the host's closing byte appears. The
 * sent lists hold each chunk as hyphenated hex, so frames can be compared byte by byte. Two tests
 * drive a lone protocol directly instead, to see how it answers a bad check byte or no answer at
 * all.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using MELDARIA.DRABETRO.PortController;
using MELDARIA.DRABETRO.PortController.Sample;
using Xunit;

namespace SendMessageTool.Tests
{
    public class BasicProtocolTests
    {
        /// <summary>
        /// Wires two protocols back to back; each answer reaches the peer through the dispatcher,
        /// as it would through a port. Returns what each side sent, one entry a chunk.
        /// </summary>
        static void Wire(PortProtocol host, PortProtocol client, List<string> hostSent, List<string> clientSent)
        {
            // Each send is logged before it is posted, so the lists keep sending order even though
            // delivery to the peer is deferred.
            host.AttachProcessSendAnswer((p, data) => { hostSent.Add(BitConverter.ToString(data)); Post(client, data); });
            client.AttachProcessSendAnswer((p, data) => { clientSent.Add(BitConverter.ToString(data)); Post(host, data); });
        }

        static void Post(PortProtocol peer, byte[] data)
        {
            // BeginInvoke queues the delivery at Normal priority instead of calling the peer
            // inside the sender's callback, so one protocol's processing never runs nested inside
            // the other's; nothing arrives until the test pumps the dispatcher.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => peer.OnReceive(data)));
        }

        [Fact]
        public void BasicProtocolCarriesPayload()
        {
            BasicProtocol host = new BasicProtocol(BasicProtocol.BasicProtocolMode.BASIC_MODE_HOST);
            BasicProtocol client = new BasicProtocol(BasicProtocol.BasicProtocolMode.BASIC_MODE_CLIENT);
            List<string> hostSent = new List<string>(), clientSent = new List<string>();
            List<string> received = new List<string>();
            Wire(host, client, hostSent, clientSent);
            client.AttachProcessReceiveMessage((p, data) => received.Add(BitConverter.ToString(data)));

            Assert.True(host.SetSendMessage(new byte[] { 0x41, 0x42 }));
            // The host's 04 closes the exchange, so waiting for it covers the whole handshake: 05
            // out, 06 back, frame out, 06 back, 04 out.
            Assert.True(Pump.Until(() => hostSent.Contains("04")));

            // In the frame 02-41-42-03-00 the last byte is the XOR check: 0x41 ^ 0x42 ^ 0x03 =
            // 0x00.
            Assert.Equal(new[] { "05", "02-41-42-03-00", "04" }, hostSent);
            Assert.Equal(new[] { "06", "06" }, clientSent);
            Assert.Equal(new[] { "41-42" }, received);
        }

        [Fact]
        public void AsciiProtocolSendsHexText()
        {
            BasicAsciiProtocol host = new BasicAsciiProtocol(BasicProtocol.BasicProtocolMode.BASIC_MODE_HOST);
            BasicAsciiProtocol client = new BasicAsciiProtocol(BasicProtocol.BasicProtocolMode.BASIC_MODE_CLIENT);
            List<string> hostSent = new List<string>(), clientSent = new List<string>();
            Wire(host, client, hostSent, clientSent);

            host.SetSendMessage(new byte[] { 0x1A, 0x2B });
            Assert.True(Pump.Until(() => hostSent.Contains("04")));

            // '1' 'A' '2' 'B' ETX, BCC = 0x31^0x41^0x32^0x42^0x03
            Assert.Equal("02-31-41-32-42-03-03", hostSent[1]);
            // GetRcvMessage returns the decoded bytes, so the hex text sent on the wire comes back
            // as 0x1A, 0x2B.
            Assert.Equal(new byte[] { 0x1A, 0x2B }, client.GetRcvMessage());
        }

        [Fact]
        public void BinaryProtocolDoublesDle()
        {
            BasicBinaryProtocol host = new BasicBinaryProtocol(BasicProtocol.BasicProtocolMode.BASIC_MODE_HOST);
            BasicBinaryProtocol client = new BasicBinaryProtocol(BasicProtocol.BasicProtocolMode.BASIC_MODE_CLIENT);
            List<string> hostSent = new List<string>(), clientSent = new List<string>();
            List<string> received = new List<string>();
            Wire(host, client, hostSent, clientSent);
            client.AttachProcessReceiveMessage((p, data) => received.Add(BitConverter.ToString(data)));

            host.SetSendMessage(new byte[] { 0x10, 0x01 });
            Assert.True(Pump.Until(() => hostSent.Contains("10-04")));

            // The payload byte 0x10 goes out twice (10-10-01) and every control byte is prefixed
            // with 0x10; the check byte 0x12 matches 0x10 ^ 0x01 ^ 0x03.
            Assert.Equal(new[] { "10-05", "10-02-10-10-01-10-03-12", "10-04" }, hostSent);
            Assert.Equal(new[] { "10-06", "10-06" }, clientSent);
            Assert.Equal(new[] { "10-01" }, received);

            // Doubling every DLE of a long payload must still fit the frame.
            byte[] large = new byte[3000];
            for (int i = 0; i < large.Length; i++)
            {
                large[i] = 0x10;
            }
            hostSent.Clear();
            received.Clear();
            // With every byte doubled the body alone is 6000 bytes, yet the receiver must still
            // hand back the 3000 original bytes as one message.
            host.SetSendMessage(large);
            Assert.True(Pump.Until(() => hostSent.Contains("10-04")));
            Assert.Equal(new[] { BitConverter.ToString(large) }, received);
        }

        [Fact]
        public void WrongBccIsAnsweredWithNak()
        {
            BasicProtocol client = new BasicProtocol(BasicProtocol.BasicProtocolMode.BASIC_MODE_CLIENT);
            List<string> sent = new List<string>();
            List<byte[]> received = new List<byte[]>();
            client.AttachProcessSendAnswer((p, data) => sent.Add(BitConverter.ToString(data)));
            client.AttachProcessReceiveMessage((p, data) => received.Add(data));

            // OnReceive answers synchronously through the send callback, so no pumping is needed;
            // the 05 is answered with 06.
            client.OnReceive(new byte[] { 0x05 });
            // The correct check byte here is 0x00, as in the first test; 0xFF makes the client
            // answer 15 and deliver nothing.
            client.OnReceive(new byte[] { 0x02, 0x41, 0x42, 0x03, 0xFF });

            Assert.Equal(new[] { "06", "15" }, sent);
            Assert.Empty(received);
        }

        [Fact]
        public void UnansweredEnqIsRetriedThenEnded()
        {
            BasicProtocol host = new BasicProtocol(BasicProtocol.BasicProtocolMode.BASIC_MODE_HOST);
            List<string> sent = new List<string>();
            host.AttachProcessSendAnswer((p, data) => sent.Add(BitConverter.ToString(data)));

            host.SetSendMessage(new byte[] { 0x41 });
            // No peer is attached, so every 05 goes unanswered; the host sends it four times in
            // all and then ends with 04, within the 8000 ms bound.
            Assert.True(Pump.Until(() => sent.Contains("04"), 8000));
            Assert.Equal(new[] { "05", "05", "05", "05", "04" }, sent);
        }
    }
}
