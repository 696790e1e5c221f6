/*
 * Runs a caller-supplied delegate in a loop on its own thread, optionally gated by a
 * ManualResetEvent. The delegate's result decides whether the loop runs again at once, waits for
 * the next SetEvent, or stops. The expected order is CreateThread, StartThread, then SetEvent as
 * work arrives, and EndThread or DisposeThread to stop. IsLoopThread is the flag, shared by the
 * caller and the worker thread, that keeps the loop going.
 */
using System;
using System.Threading;

namespace MELDARIA.DRABETRO.PortController
{
    public class ThreadController
    {
        //! member variable
        public int ID;
        /// <summary>
        /// Loop flag. CreateThread clears it and StartThread sets it; EndThread, a TPR_BREAK result
        /// or an exception in the loop clears it again.
        /// </summary>
        public bool IsLoopThread;

        protected Thread _Thread;                   //! thread handle
        /// <summary>
        /// Created only when CreateThread asks for it; null means the loop calls the delegate back
        /// to back.
        /// </summary>
        protected ManualResetEvent _EventWait;
        protected ThreadProcess _threadProcess;

        //! construction/destruction
        public ThreadController()
        {
            ID = -1;
            IsLoopThread = false;
            _Thread = null;
            _EventWait = null;
            _threadProcess = null;
        }

        /// <summary>
        /// Creates the thread without starting it; call StartThread next.
        /// </summary>
        public ThreadController(int idThread, ThreadProcess threadProcess,
            ThreadPriority priority, bool needEventWait)
        {
            this.CreateThread(idThread, threadProcess, priority, needEventWait);
        }

        /// <summary>
        /// Each pass waits on the event and then resets it, so one Set runs the delegate once
        /// unless it returns TPR_CONTINUE. An exception from the delegate ends the loop without any
        /// report, and clears IsLoopThread as TPR_BREAK does.
        /// </summary>
        private void ThreadLoopProcess()
        {
            if (_threadProcess == null)
                return;
            try
            {
                while (this.IsLoopThread)
                {
                    // Without an event nothing blocks between calls, so TPR_WAIT_NEXT behaves like
                    // TPR_CONTINUE.
                    if (_EventWait != null)
                    {
                        this._EventWait.WaitOne();
                        // Reset right after waking so the next pass blocks until another Set. Sets
                        // that arrive while the delegate runs stay latched, and several of them
                        // lead to a single extra pass.
                        this._EventWait.Reset();
                    }
                    THREAD_PROCESS_RESULT tResult = _threadProcess(ID);
                    switch (tResult)
                    {
                        case THREAD_PROCESS_RESULT.TPR_CONTINUE:
                            if (_EventWait != null)
                            {
                                // Re-signals so the next WaitOne returns at once and the delegate
                                // runs again.
                                this._EventWait.Set();
                            }
                            break;
                        case THREAD_PROCESS_RESULT.TPR_WAIT_NEXT:
                            // 아무것도 안하고 다시 대기.
                            break;
                        case THREAD_PROCESS_RESULT.TPR_BREAK:
                        // TPR_MAX and any undefined value stop the loop like TPR_BREAK.
                        default:
                            IsLoopThread = false;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                IsLoopThread = false;
            }
        }

        //! member function
        public bool CreateThread(int idThread, ThreadProcess threadProcess,
            ThreadPriority priority, bool needEventWait)
        {
            bool bRst = false;
            if (threadProcess == null)
            {
                return bRst;
            }
            ID = idThread;
            _threadProcess = threadProcess;
            try
            {
                this.IsLoopThread = false;
                // The thread is created but not started. A Thread object can be started only once,
                // so running again after the loop has ended needs a new CreateThread.
                Thread thread = new Thread(this.ThreadLoopProcess);
                thread.Priority = priority;
                this._Thread = thread;
                if (needEventWait)
                {
                    this._EventWait = new ManualResetEvent(false);
                }
                bRst = true;
            }
            catch (Exception e) { bRst = false; }
            return bRst;
        }

        public bool DisposeThread()
        {
            bool bRst = true;
            if (this._Thread == null)
            {
                return bRst;
            }
            try
            {
                // Stops the worker and waits for it before releasing the event, so the loop never
                // touches a disposed event.
                EndThread();
                ID = -1;
                this._Thread = null;
                _EventWait?.Dispose();
                _EventWait = null;
                _threadProcess = null;
                bRst = true;
            }
            catch (Exception e) { bRst = false; }
            return bRst;
        }

        public bool StartThread()
        {
            bool bRst = false;
            if (_threadProcess == null)
            {
                return bRst;
            }
            try
            {
                // Returns true without restarting when the flag is already set. The flag is set
                // before Start so the new thread does not see false and exit at once. Starting a
                // thread that has already run throws, which gives false.
                if (!this.IsLoopThread)
                {
                    this.IsLoopThread = true;
                    this._Thread.Start();
                }
                bRst = true;
            }
            catch (Exception ex)
            {
                bRst = false;
            }
            return bRst;
        }

        public bool EndThread()
        {
            bool bRst = true;
            if (_Thread == null)
            {
                return bRst;
            }
            try
            {
                // Clearing the flag and then setting the event wakes a loop blocked in WaitOne, so
                // it sees the flag and leaves.
                this.IsLoopThread = false;
                if (_EventWait != null)
                {
                    this._EventWait.Set();
                }
                // Blocks the caller until the worker exits. Interrupt breaks the worker out of a
                // blocking Sleep, Wait or Join inside the delegate, and the resulting exception
                // ends the loop through its catch.
                while (_Thread.IsAlive)
                {
                    Thread.Sleep(10);
                    _Thread.Interrupt();
                    Thread.Sleep(10);
                }
                bRst = true;
            }
            catch (Exception ex)
            {
                bRst = false;
            }
            return bRst;
        }

        /// <summary>
        /// Wakes the loop for one more pass. Does nothing and returns true when no thread exists,
        /// the loop is not running, or no event was created.
        /// </summary>
        public bool SetEvent()
        {
            bool bRst = true;
            if (_Thread == null)
            {
                return bRst;
            }
            if (!this.IsLoopThread)
            {
                return bRst;
            }
            try
            {
                this._EventWait?.Set();
                bRst = true;
            }
            catch (Exception ex)
            {
                bRst = false;
            }
            return bRst;
        }

        /// <summary>
        /// Clears a pending wake-up so the loop keeps waiting, with the same no-op cases as
        /// SetEvent.
        /// </summary>
        public bool ResetEvent()
        {
            bool bRst = true;
            if (_Thread == null)
            {
                return bRst;
            }
            if (!this.IsLoopThread)
            {
                return bRst;
            }
            try
            {
                this._EventWait?.Reset();
                bRst = true;
            }
            catch (Exception ex)
            {
                bRst = false;
            }
            return bRst;
        }

        public enum THREAD_PROCESS_RESULT
        {
            TPR_WAIT_NEXT,          //! 이벤트를 다시 초기화 시키고 다음 주기까지 Sleep 한다.
            TPR_CONTINUE,           //! 이벤트를 다시 Set 시킨다.
            TPR_BREAK,              //! 쓰레드 종료(EndThread 와 같다.)
            TPR_MAX
        }

        /// <summary>
        /// Called with the controller's ID on each pass; the result steers the loop.
        /// </summary>
        public delegate THREAD_PROCESS_RESULT ThreadProcess(int ID);
    }
}
