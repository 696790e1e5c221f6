/*
 * Runs a WPF dispatcher loop on its own STA thread and hands that dispatcher back to the caller.
 * The caller waits on a TaskCompletionSource until the new thread has created its dispatcher. The
 * loop is shut down when the application exits. Exit is then raised on that thread, reporting
 * success or the exception text.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace MELDARIA.DRABETRO.PortController
{
    /// <summary>
    /// Result of a background dispatcher run; the parameterless form means a normal end.
    /// </summary>
    public class DispatcherEventArgs : EventArgs
    {
        public const string c_msgNormalExitThread = "Normal Exit Thread";

        /// <summary>
        /// False when the thread ended through an exception, in which case message holds that
        /// exception's text.
        /// </summary>
        public bool result;
        public string message;

        public DispatcherEventArgs()
        {
            result = true;
            message = c_msgNormalExitThread;
        }

        public DispatcherEventArgs(bool result, string message)
        {
            this.result = result;
            this.message = message;
        }
    }

    public class PortDispatcher
    {
        public event DispatcherEventHandler Exit;

        /// <summary>
        /// Each read starts a new thread and dispatcher and blocks the caller until that thread has
        /// published its dispatcher.
        /// </summary>
        public System.Windows.Threading.Dispatcher BackgroundDispatcher
        {
            get { return this.CreateDispatcher().Result; }
        }

        private System.Threading.Tasks.Task<Dispatcher> CreateDispatcher()
        {
            System.Threading.Tasks.TaskCompletionSource<Dispatcher> tskCompletion = new System.Threading.Tasks.TaskCompletionSource<Dispatcher>();

            System.Threading.Thread thread = new System.Threading.Thread(() =>
            {
                DispatcherEventArgs eventArgs = new DispatcherEventArgs();
                try
                {
                    // Dispatcher.CurrentDispatcher creates the dispatcher for this new thread. It
                    // is published before the loop starts so the waiting caller can return.
                    Dispatcher templDsp = Dispatcher.CurrentDispatcher;
                    tskCompletion.SetResult(templDsp);
                    // The Exit subscription is queued on the application's dispatcher. If there is
                    // no current application, the exception skips Dispatcher.Run and Exit reports
                    // a failure.
                    System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Dispatching to the UI thread in now successful so we subscribe
                        // to the Exit event
                        System.Windows.Application.Current.Exit += (sender, e) =>
                        {
                            // This will shutdown the background dispatcher.
                            templDsp.InvokeShutdown();
                        };
                    });

                    // Start the Dispatcher Processing
                    Dispatcher.Run();
                }
                catch (Exception e)
                {
                    eventArgs.result = false;
                    eventArgs.message = e.ToString();
                }
                finally
                {
                    // Raised on the background thread, both after a normal shutdown and after a
                    // failure.
                    if (this.Exit != null)
                    {
                        this.Exit(this, eventArgs);
                    }
                }
            });

            // WPF dispatcher threads need the single-threaded apartment.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
            return tskCompletion.Task;
        }
    }
}
