/*
 * Checks the small building blocks under the ports: PortTimer's one-shot and repeating timeouts as
 * seen by an attached protocol, MessageQueue's take-by-index and remove-all rules, and FIFOQueue's
 * fixed capacity with wraparound. The timer test pumps the dispatcher so queued timeouts reach
 * TimedProtocol.
 */
using System.Collections.Generic;
using System.Linq;
using MELDARIA.DRABETRO.PortController;
using MELDARIA.DRABETRO.PortController.MeldariaTimer;
using MELDARIA.DRABETRO.PortController.SockPort;
using Xunit;

namespace SendMessageTool.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Test helper: records the timer IDs that reach the protocol.
        /// </summary>
        class TimedProtocol : PortProtocol
        {
            /// <summary>
            /// Every timer ID that reaches the protocol is appended, so repeated firings show up as
            /// duplicate entries.
            /// </summary>
            public readonly List<int> Fired = new List<int>();
            protected override bool ProcessTimeout(int nTimerID)
            {
                Fired.Add(nTimerID);
                return true;
            }
        }

        [Fact]
        public void PortTimerFiresOnceOrRepeats()
        {
            TimedProtocol protocol = new TimedProtocol();
            PortTimer timer = new PortTimer();
            timer.AttachProtocol(protocol);

            // With false as its fourth argument timer 1 fires once; timer 2 uses the default and
            // repeats, and a second SetTimer on ID 2 with false as third argument is refused.
            Assert.True(timer.SetTimer(1, 100, true, false));
            Assert.True(timer.SetTimer(2, 100, true));
            Assert.False(timer.SetTimer(2, 100, false));
            Assert.True(Pump.Until(() => protocol.Fired.Count(id => id == 2) >= 3));

            Assert.Equal(1, protocol.Fired.Count(id => id == 1));
            // ResetTimer fails for the one-shot timer, already expired, and succeeds for the
            // still-running timer 2.
            Assert.False(timer.ResetTimer(1));
            Assert.True(timer.ResetTimer(2));

            // A one-shot timer fires once even while its thread is too busy to take the timeout.
            Assert.True(timer.SetTimer(3, 50, true, false));
            // The 400 ms sleep covers eight 50 ms periods, yet only one firing of ID 3 may come
            // through once pumping resumes.
            System.Threading.Thread.Sleep(400);
            Pump.Until(() => false, 300);
            Assert.Equal(1, protocol.Fired.Count(id => id == 3));
        }

        [Fact]
        public void MessageQueueTakesByIndexAndRemovesEveryMatch()
        {
            MessageQueue<string> queue = new MessageQueue<string>();
            queue.Add("A");
            queue.Add("B");
            queue.Add("C");
            // Get removes and returns the item at an index; 3 is past the end of three items, so
            // it gives null and removes nothing.
            Assert.Null(queue.Get(3));
            Assert.Equal("B", queue.Get(1));
            Assert.Equal(new[] { "A", "C" }, queue.ToArray());

            queue.Add("A");
            queue.Add("B");
            queue.Add("A");
            Assert.False(queue.Remove("X"));
            // Remove drops every equal item, both As here, and returns false when none matches.
            Assert.True(queue.Remove("A"));
            Assert.Equal(new[] { "B" }, queue.ToArray());

            MessageQueue<int> numbers = new MessageQueue<int>();
            numbers.AddArray(new[] { 0, 1, 2 });
            // An out-of-range index gives default(int), 0, which looks like the first item;
            // ToArray afterwards shows only Get(0) removed anything.
            Assert.Equal(0, numbers.Get(-1));
            Assert.Equal(0, numbers.Get(0));
            Assert.Equal(new[] { 1, 2 }, numbers.ToArray());
        }

        [Fact]
        public void FifoQueueWrapsAndDropsWhatDoesNotFit()
        {
            FIFOQueue fifo = new FIFOQueue(8);
            fifo.Write(new byte[] { 1, 2, 3, 4, 5, 6 });
            // Capacity 8: after writing six bytes and reading four, 5 and 6 remain.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, fifo.Read(4));

            fifo.Write(new byte[] { 7, 8, 9, 10, 11 });
            Assert.Equal(7, fifo.GetCount());
            // Seven bytes are held, so only 12 fits; 13 and 14 are dropped without error.
            fifo.Write(new byte[] { 12, 13, 14 });
            Assert.Equal(8, fifo.GetCount());

            // Read(10) returns just the eight bytes held, in write order across the wrap.
            Assert.Equal(new byte[] { 5, 6, 7, 8, 9, 10, 11, 12 }, fifo.Read(10));
            Assert.Equal(0, fifo.GetCount());
        }
    }
}
