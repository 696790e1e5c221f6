/*
 * Lets single-threaded tests wait for work posted to the WPF dispatcher, checking a condition
 * between short pumping rounds.
 */
using System;
using System.Diagnostics;
using System.Windows.Threading;

namespace SendMessageTool.Tests
{
    /// <summary>
    /// Pumps the current thread's dispatcher until a condition holds or a bounded wait ends.
    /// </summary>
    static class Pump
    {
        public static bool Until(Func<bool> condition, int timeoutMs = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked before any pumping, so one that already holds returns true
            // at once.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                DispatcherFrame frame = new DispatcherFrame();
                // Background is below Normal, so every Normal-priority item already queued runs
                // before this item ends the nested frame.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                    new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
                // The short sleep keeps the loop from spinning while the wait continues.
                System.Threading.Thread.Sleep(10);
            }
            return true;
        }
    }
}
