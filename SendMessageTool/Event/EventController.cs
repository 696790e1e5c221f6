/*
 * Turns four triggers into configured reactions: connection, button click, received message and
 * timer expiry. Each trigger asks the IEventHost for a CtrlEventData and hands it to CtrlEvent,
 * which sends button messages, starts a timer and sends a message list back through the host.
 * Initialize must run first, since it creates the EventTimer, hooks ProcessTimeout to it and
 * stores the host. A timer started by one reaction can fire into ProcessTimeout and run the next
 * reaction, so reactions can chain. The _enable flag, set by SetEnableEvent, gates only timer
 * expiry.
 */
using System;
using System.Timers;
using MELDARIA.DRABETRO.PortController.MeldariaTimer;

namespace SendMessageTool.Event
{
    /// <summary>
    /// Runs the configured reactions. Timer callbacks arrive on the dispatcher thread through
    /// EventTimer.
    /// </summary>
    public class EventController : IEventController
    {
        #region properties
        EventTimer _timerEvent;
        IEventHost _eventHost;
        bool _enable;
        #endregion // properties
        #region Initialize
        public EventController()
        {
            _timerEvent = null;
            _eventHost = null;
            _enable = false;
        }

        public bool Initialize(IEventHost host)
        {
            bool isResult = false;

            _timerEvent = new EventTimer();
            // ProcessTimeout receives the id of the timer that fired, and that id is also the key
            // the host uses to look up the timer reaction.
            _timerEvent.ProcessOnTimer += new Action<int>(ProcessTimeout);

            _eventHost = host;
            // Reactions start enabled, and only SetEnableEvent turns them off.
            _enable = true;

            return isResult;
        }
        #endregion // Initialize

        #region EventProcess
        /// <summary>
        /// While reactions are disabled, a timer that fires is stopped instead of running its
        /// reaction.
        /// </summary>
        private void ProcessTimeout(int nTimerID)
        {
            if (_enable)
            {
                if (_eventHost == null)
                {
                    return;
                }
                CtrlEventData eventData = _eventHost.GetOnTimerEvent(nTimerID);
                if (eventData == null)
                {
                    return;
                }
                CtrlEvent(eventData);
            }
            else
            {
                _timerEvent.ResetTimer(nTimerID);
            }
        }

        // イベント制御
        private bool CtrlEvent(CtrlEventData eventData)
        {
            // The three parts run independently and in this order: button messages, then the
            // timer, then the message list. A negative number skips the button or timer part.
            // Example: nCtrlButtonNo 2, nCtrlTimerNo -1 and one string in listSendMessage send
            // button 2's messages, start no timer, then send the string.
            bool isResult = false;
            if (eventData == null)
            {
                return isResult;
            }
            if (_eventHost == null)
            {
                return isResult;
            }

            // 送信ボタン
            if (eventData.nCtrlButtonNo >= 0)
            {
                _eventHost.SendMessage(eventData.nCtrlButtonNo);
            }
            // 制御タイマー
            if (eventData.nCtrlTimerNo >= 0)
            {
                // The two-argument SetTimer starts a one-shot timer and restarts it if it is
                // already running.
                _timerEvent.SetTimer(eventData.nCtrlTimerNo, eventData.nSetTimerValue);
            }
            // メッセージ送信
            if (eventData.listSendMessage != null && eventData.listSendMessage.Count > 0)
            {
                _eventHost.SendMessage(eventData.listSendMessage);
            }
            // True whenever the data and the host exist, because the send results are not checked.
            isResult = true;

            return isResult;
        }
        #endregion // EventProcess

        #region IEventController メンバ

        /// <summary>
        /// Disabling stops every timer; enabling starts none.
        /// </summary>
        public bool SetEnableEvent(bool enable)
        {
            bool isResult = false;
            // Only a transition counts: calling with the current value returns false, and when
            // disabling it does not reset the timers again.
            if (enable != _enable)
            {
                _enable = enable;
                if (!enable)
                {
                    _timerEvent.ResetAllTimer();
                }
                isResult = true;
            }
            return isResult;
        }

        public bool ProcessOnConnectedEvent()
        {
            bool isResult = false;
            if (_eventHost == null)
            {
                return isResult;
            }
            CtrlEventData eventData = _eventHost.GetOnConnectedEvent();
            if (eventData == null)
            {
                return isResult;
            }
            return CtrlEvent(eventData);
        }

        /// <summary>
        /// Click reactions run whether or not reactions are enabled, because only timer expiry
        /// checks _enable.
        /// </summary>
        public bool ProcessOnClickedEvent(int index)
        {
            bool isResult = false;
            if (_eventHost == null)
            {
                return isResult;
            }
            CtrlEventData eventData = _eventHost.GetOnClickedEvent(index);
            if (eventData == null)
            {
                return isResult;
            }
            return CtrlEvent(eventData);
        }

        public bool ProcessOnReceivedEvent(byte[] message)
        {
            bool isResult = false;
            if (message == null)
            {
                return isResult;
            }
            if (_eventHost == null)
            {
                return isResult;
            }
            // A null or empty message returns no reaction from the host.
            CtrlEventData eventData = _eventHost.GetOnReceivedEvent(message);
            if (eventData == null)
            {
                return isResult;
            }
            return CtrlEvent(eventData);
        }

        #endregion
    }

}
