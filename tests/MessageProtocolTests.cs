/*
 * Checks MessageProtocol's framing by its Type setting: what is appended on send, how received
 * bytes are cut into lines or turned into hex text, and how an unfinished line is handed over
 * through EventOnRcvMsgTimeout after a quiet spell. Each test builds a fresh protocol with
 * Protocol and compares byte arrays made with Ascii.
 */
using System.Collections.Generic;
using System.Text;
using BASE.UNIT.TCP;
using Xunit;

namespace SendMessageTool.Tests
{
    public class MessageProtocolTests
    {
        static byte[] Ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        static MessageProtocol Protocol(int type)
        {
            MessageProtocol protocol = new MessageProtocol();
            protocol.Type = type;
            return protocol;
        }

        [Fact]
        public void SendFramingFollowsType()
        {
            // Types 0 to 3 append CR LF, CR, LF or nothing; an unknown type returns null instead
            // of bytes.
            Assert.Equal(Ascii("AB\r\n"), Protocol(0).GetSendMessage(Ascii("AB")));
            Assert.Equal(Ascii("AB\r"), Protocol(1).GetSendMessage(Ascii("AB")));
            Assert.Equal(Ascii("AB\n"), Protocol(2).GetSendMessage(Ascii("AB")));
            Assert.Equal(Ascii("AB"), Protocol(3).GetSendMessage(Ascii("AB")));
            Assert.Null(Protocol(-1).GetSendMessage(Ascii("AB")));
        }

        [Fact]
        public void HexTypeConvertsBothWays()
        {
            MessageProtocol protocol = Protocol(4);
            // Hex text is read case-insensitively; a non-hex character or an odd count of digits
            // returns null.
            Assert.Equal(new byte[] { 0x1A, 0x2B }, protocol.GetSendMessage(Ascii("1a2B")));
            Assert.Null(protocol.GetSendMessage(Ascii("1G")));
            Assert.Null(protocol.GetSendMessage(Ascii("1A2")));

            // Receiving goes the other way: each byte becomes two uppercase hex digits, all in one
            // message.
            List<byte[]> received = protocol.GetReceiveMessage(new byte[] { 0x1A, 0xFF });
            Assert.Equal(new[] { Ascii("1AFF") }, received);
        }

        [Fact]
        public void CrLfLinesAreSplitAndJoined()
        {
            MessageProtocol protocol = Protocol(0);
            Assert.Equal(new[] { Ascii("A"), Ascii("BC") }, protocol.GetReceiveMessage(Ascii("A\r\nBC\r\n")));

            // A line without its terminator is held back and joined to the next chunk, so AB
            // followed by C gives ABC.
            Assert.Empty(protocol.GetReceiveMessage(Ascii("AB")));
            Assert.Equal(new[] { Ascii("ABC") }, protocol.GetReceiveMessage(Ascii("C\r\n")));

            // A chunk longer than the line buffer keeps every short line in it.
            StringBuilder chunk = new StringBuilder();
            for (int i = 0; i < 200; i++)
            {
                chunk.Append("LINE" + i + "\r\n");
            }
            // The chunk is 1690 bytes (ten 7-byte lines, ninety 8-byte, a hundred 9-byte), and all
            // 200 lines must come back from one call.
            Assert.Equal(200, protocol.GetReceiveMessage(Ascii(chunk.ToString())).Count);
        }

        [Fact]
        public void PartialLineIsHandedOverAfterTimeout()
        {
            MessageProtocol protocol = Protocol(0);
            List<byte[]> timedOut = new List<byte[]>();
            protocol.EventOnRcvMsgTimeout += message => timedOut.Add(message);

            Assert.Empty(protocol.GetReceiveMessage(Ascii("XY")));
            // No terminator ever arrives, so the held XY is passed to the event instead, within
            // 3000 ms.
            Assert.True(Pump.Until(() => timedOut.Count > 0, 3000));
            Assert.Equal(new[] { Ascii("XY") }, timedOut);
        }

        [Fact]
        public void TimeoutPostedBeforeMoreTextDoesNotCutTheLine()
        {
            MessageProtocol protocol = Protocol(0);
            List<byte[]> timedOut = new List<byte[]>();
            protocol.EventOnRcvMsgTimeout += message => timedOut.Add(message);

            // The timeout fires while this thread is busy; more text restarts it before it is run.
            Assert.Empty(protocol.GetReceiveMessage(Ascii("AB")));
            // The sleep blocks this thread's dispatcher, so a timeout that falls due now can only
            // be queued, not run.
            System.Threading.Thread.Sleep(1300);
            Assert.Empty(protocol.GetReceiveMessage(Ascii("CD")));
            // The condition is never true; this just pumps for 300 ms so any queued timeout runs,
            // and the false result is ignored.
            Pump.Until(() => false, 300);
            Assert.Empty(timedOut);
            Assert.Equal(new[] { Ascii("ABCD") }, protocol.GetReceiveMessage(Ascii("\r\n")));
        }
    }
}
