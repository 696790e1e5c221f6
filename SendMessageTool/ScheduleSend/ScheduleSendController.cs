/*
 * Drives timed playback of scheduled message lists. The host supplies one or more patterns, each
 * an ordered list of steps with a wait count and messages. The controller walks the current
 * pattern's steps and sends a step's messages through IEventHost when that step's wait runs out.
 * Button events from ScheduleSendPanel reach the handlers subscribed in Initialize, and every
 * shown value (title, step, wait, play state) is written to the shared ScheduleSendStatus, which
 * raises change notifications. Call order matters: Initialize first, then SetScheduleEventData,
 * which creates the timer; until then SetTimer fails and _isPlay stays false.
 */
using System;
using System.Collections.Generic;
using SendMessageTool.Event;

namespace SendMessageTool.ScheduleSend
{
    public class ScheduleSendController
    {
        /// <summary>
        /// Index of the first step; every reset, pattern change and non-repeating end returns here.
        /// </summary>
        private const int DEFAULT_STEP = 0;

        private const int TIMER_ID = 0;
        /// <summary>
        /// This period is passed on every arming of the timer; each tick lowers Wait by one, so a
        /// step's nWaitTime counts ticks.
        /// </summary>
        private const int TIMER_SPAN = 1000;


        private ScheduleSendPanel _panelAutoSend;
        private ScheduleSendStatus _status;

        private List<ScheduleEventList> _listScheduleEvent;
        /// <summary>
        /// Index into _listScheduleEvent of the pattern being shown or played; it is reset to 0
        /// whenever new data is set.
        /// </summary>
        private int _currentPattern;

        private IEventHost _eventHost;

        /// <summary>
        /// True only between a successful SetTimer and the next ResetTimer; ProcessTimeout and the
        /// navigation handlers test it.
        /// </summary>
        private bool _isPlay;
        private EventTimer _timerEvent;
        
        public ScheduleSendController()
        {
            _panelAutoSend = null;
            _status = null;

            _listScheduleEvent = null;
            _currentPattern = 0;

            _eventHost = null;

            _isPlay = false;
            _timerEvent = null;
        }

        /// <summary>
        /// Returns false without storing anything if any argument is null. On success it subscribes
        /// the six panel events, so clicks reach this controller only after this call.
        /// </summary>
        public bool Initialize(ScheduleSendPanel panelAutoSend, ScheduleSendStatus status, IEventHost host)
        {
            if( null == panelAutoSend ) { return false; }
            if( null == status) { return false; }
            if (null == host) { return false; }

            _panelAutoSend = panelAutoSend;
            _status = status;

            _eventHost = host;
            
            panelAutoSend.OnStartStopClicked += this.OnStartStopClicked;
            panelAutoSend.OnResetClicked += this.OnResetClicked;

            panelAutoSend.OnNextClicked += this.OnNextClicked;
            panelAutoSend.OnPreviousClicked += this.OnPreviousClicked;

            panelAutoSend.OnNextPatternClicked += this.OnNextPatternClicked;
            panelAutoSend.OnPreviousPatternClicked += this.OnPreviousPatternClicked;

            return true;
        }

        /// <summary>
        /// Replaces the patterns and selects the first. If no pattern has any event, the panel is
        /// hidden and the method returns true without creating a timer, so later start requests
        /// cannot arm one.
        /// </summary>
        public bool SetScheduleEventData(List<ScheduleEventList> listScheduleEvent)
        {
            if (null == listScheduleEvent) { return false; }

            _listScheduleEvent = listScheduleEvent;
            _currentPattern = 0;

            // 观察显示/非显示画面
            if( SetVisibility() ) 
            {
                // The title comes from pattern 0 even when only another pattern has events; in
                // that case SetStepWait(0) below rejects the step, and Step and Wait keep their
                // previous values.
                _status.Title = listScheduleEvent[_currentPattern].Title;

                // Made before SetStepWait and SetTimerStatus, because stopping calls ResetTimer,
                // which does nothing while the timer is null.
                InitTimer();
                SetStepWait(DEFAULT_STEP);
                SetTimerStatus(ScheduleSendStatus.ScheduleStatus.SS_STOP);
            }

            return true;
        }
        /// <summary>
        /// Toggles playback. Starting arms the timer from the current Step and the remaining Wait,
        /// so after a pause it resumes where it stopped. Stopping keeps Step and Wait and shows the
        /// pause state, unlike OnResetClicked.
        /// </summary>
        public void OnStartStopClicked()
        {
            if( false == _isPlay )
            {
                // 启动定时器
                int nWait = _status.Wait;
                SetTimer(nWait);
                SetTimerStatus(ScheduleSendStatus.ScheduleStatus.SS_PLAY);

                return;
            }

            // 定时器停止
            ResetTimer();
            SetTimerStatus(ScheduleSendStatus.ScheduleStatus.SS_POUSE);

            return;
        }

        /// <summary>
        /// Stops playback and rewinds to step 0 of the current pattern, reloading that step's full
        /// wait.
        /// </summary>
        public void OnResetClicked()
        {
            ResetTimer();
            SetStepWait(DEFAULT_STEP);
            SetTimerStatus(ScheduleSendStatus.ScheduleStatus.SS_STOP);
        }

        /// <summary>
        /// Manual stepping works only while stopped or paused and with the panel enabled. Past the
        /// last step it wraps if the pattern repeats; otherwise it returns to step 0 and shows the
        /// stop state.
        /// </summary>
        public void OnNextClicked()
        {
            if ((false == _isPlay) && (true == _status.EnablePanel))
            {
                // 设置下一个Step
                SetNextStep(_status.Step);
            }
        }

        public void OnPreviousClicked()
        {
            if ((false == _isPlay) && (true == _status.EnablePanel))
            {
                // 设置上一个Step
                SetPreviousStep(_status.Step);
            }
        }
        
        /// <summary>
        /// Cycles through patterns with wrap-around: with 3 patterns, index 2 goes to 0. With a
        /// single pattern the index does not change and nothing is updated. The new pattern starts
        /// at step 0; if it has no events, SetStepWait rejects the step and the old Step and Wait
        /// stay shown.
        /// </summary>
        public void OnNextPatternClicked()
        {
            if ((false == _isPlay) && (true == _status.EnablePanel))
            {
                int nLocalPattern = _currentPattern;

                // 设置下一个Pattern
                nLocalPattern++;

                if (nLocalPattern >= _listScheduleEvent.Count)
                {
                    nLocalPattern = 0;
                }

                if (nLocalPattern != _currentPattern)
                {
                    // 更新当前数据
                    _currentPattern = nLocalPattern;

                    // 执行后输出
                    _status.Title = _listScheduleEvent[_currentPattern].Title;

                    SetStepWait(DEFAULT_STEP);
                }
            }
        }

        /// <summary>
        /// Mirrors OnNextPatternClicked in the other direction: with 3 patterns, index 0 wraps to
        /// 2.
        /// </summary>
        public void OnPreviousPatternClicked()
        {
            if ((false == _isPlay) && (true == _status.EnablePanel))
            {
                int nLocalPattern = _currentPattern;

                // 设置上一个Pattern
                nLocalPattern--;

                if (nLocalPattern < 0)
                {
                    nLocalPattern = _listScheduleEvent.Count - 1;
                }

                if (nLocalPattern != _currentPattern)
                {
                    // 更新当前数据
                    _currentPattern = nLocalPattern;

                    // 执行后输出
                    _status.Title = _listScheduleEvent[_currentPattern].Title;

                    SetStepWait(DEFAULT_STEP);
                }
            }
        }

        #region 业务流程基础机能        
        /// <summary>
        /// 存在日程表Event？
        /// </summary>
        /// <returns>是否存在</returns>
        public bool IsScheduleEvent()
        {
            // Becomes true as soon as any pattern has at least one event; an empty list yields
            // false. _listScheduleEvent must be set first, and SetVisibility checks this before
            // calling.
            bool result = false;
            // 观察Count数，不为0则判定为有效数据
            if (_listScheduleEvent.Count > 0)
            {
                foreach (var item in _listScheduleEvent)
                {
                    if (item.ScheduleEventCount > 0)
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

        
        /// <summary>
        /// 设置Schedule面板显示
        /// </summary>
        /// <returns>是否显示</returns>
        private bool SetVisibility()
        {
            // Returns false without touching the panel when the data or the status is missing;
            // otherwise the panel is shown exactly when IsScheduleEvent holds.
            bool result = false;
            if (null == _listScheduleEvent) { return result; }
            if (null == _status) { return result; }

            if (IsScheduleEvent()) 
            {
                result = true;
            }

            _status.SetPanelVisibility(result);
            return result;
        }



        /// <summary>
        /// 设置Schedule等待，在执行期间代表当时的执行步骤，同时，获取等待时间
        /// </summary>
        /// <param name="step">(输入)当前的执行步骤</param>
        /// <returns>等待时间，-1为失败</returns>
        private int SetStepWait(int step)
        {
            // Accepts only step indexes in [0, ScheduleEventCount) of the current pattern; any
            // other index returns -1 and leaves Step and Wait unchanged. On success the step's
            // nWaitTime becomes both the return value and the shown Wait, e.g. a step with
            // nWaitTime 3 sets Wait to 3.
            int result = -1;
            if (null == _listScheduleEvent) { return result; }
            if (null == _status) { return result; }

            if ((step < 0) || (step >= _listScheduleEvent[_currentPattern].ScheduleEventCount))
            {
                return result;
            }

            result = _listScheduleEvent[_currentPattern].listEvent[step].nWaitTime;

            _status.Step = step;
            _status.Wait = result;

            return result;
        }

        /// <summary>
        /// 减少等待时间
        /// </summary>
        /// <returns>等待是否结束</returns>
        private bool DecWait()
        {
            // Counts Wait down by one per tick and reports completion at zero or below: a Wait of
            // 3 gives false, false, then true on the third call. A Wait already at 0 completes on
            // the first call, and a negative value is left unchanged.
            bool result = false;

            if( _status.Wait > 0 ) 
            {
                _status.Wait--;
            }

            if( _status.Wait <= 0 ) 
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// 设置下一步
        /// </summary>
        /// <param name="step">(输入)当前步骤</param>
        /// <returns>是否继续</returns>
        private bool SetNextStep(int step)
        {
            // Advances from the given step. With 3 events, step 1 becomes 2. Step 2 becomes 0 if
            // the pattern repeats; otherwise the method falls back to step 0, stops the timer
            // through SetTimerStatus and returns false, which ends playback in ProcessTimeout.
            bool result = false;

            if (step < 0)
            {
                return result;
            }

            if (null == _listScheduleEvent) { return result; }

            // 更新step
            // 判定step是否小于数量
            step++;
            if (step < _listScheduleEvent[_currentPattern].ScheduleEventCount)
            {
                result = true;
            }
            // 设置重复则继续处理
            else if (true == _listScheduleEvent[_currentPattern].IsScheduleRepeat)
            {
                step = DEFAULT_STEP;
                result = true;
            }

            // 执行后续处理
            if (true == result)
            {
                // 设置Wait
                SetStepWait(step);
            }
            else
            {
                // 设置基础状态
                SetStepWait(DEFAULT_STEP);
                SetTimerStatus(ScheduleSendStatus.ScheduleStatus.SS_STOP);
            }

            return result;
        }

        /// <summary>
        /// 设置前一步骤
        /// </summary>
        /// <param name="step">(输入)当前步骤</param>
        /// <returns>是否继续</returns>
        private bool SetPreviousStep(int step)
        {
            // Steps back one step. At step 0 a repeating pattern wraps to its last step (index 3
            // with 4 events); a non-repeating one stays at step 0, shows the stop state and
            // returns false.
            bool result = false;

            if (step < 0)
            {
                return result;
            }

            if (null == _listScheduleEvent) { return result; }

            // step大于0则回到前一步骤
            if (step > 0)
            {
                step--;
                result = true;
            }
            // 设置重复则继续处理
            else if (true == _listScheduleEvent[_currentPattern].IsScheduleRepeat)
            {
                step = _listScheduleEvent[_currentPattern].ScheduleEventCount - 1;
                result = true;
            }

            // 执行后续处理
            if (true == result)
            {
                // 设置Wait
                SetStepWait(step);
            }
            else
            {
                // 设置基础状态
                SetStepWait(DEFAULT_STEP);
                SetTimerStatus(ScheduleSendStatus.ScheduleStatus.SS_STOP);
            }

            return result;
        }
        #endregion


        #region 定时器相关机能
        /// <summary>
        /// Every state other than SS_PLAY stops the timer before the display changes, so pausing or
        /// stopping from any path also clears _isPlay. Returns whether the shown status actually
        /// changed.
        /// </summary>
        private bool SetTimerStatus(ScheduleSendStatus.ScheduleStatus status)
        {
            if (status != ScheduleSendStatus.ScheduleStatus.SS_PLAY)
            {
                // 定时器停止
                ResetTimer();
            }

            // 设置画面
            return _status.SetStatus(status);
        }

        /// <summary>
        /// 初始化定时器
        /// </summary>
        private bool InitTimer()
        {
            // 设置基础属性
            _isPlay = false;

            // A new timer is created on each data load and ProcessTimeout is attached to it;
            // _isPlay is cleared first, so playback begins from a stopped state.
            _timerEvent = new EventTimer();
            _timerEvent.ProcessOnTimer += new Action<int>(ProcessTimeout);

            return true;
        }

        /// <summary>
        /// 定时器timeout回调函数
        /// </summary>
        /// <param name="nTimerID">(输入)定时器ID</param>
        private void ProcessTimeout(int nTimerID)
        {
            // Each tick lowers Wait. When the wait runs out, the current step's messages are sent
            // before SetNextStep moves Step on, because OnEventTimer reads Step. The timer is
            // re-armed for another span unless SetNextStep has ended a non-repeating pattern.
            // Example: a step with Wait 2 sends on the second tick, then the next step's wait
            // begins. A tick that arrives while not playing, or while the panel is disabled, only
            // cancels the timer it came from.
            if ((true == _isPlay) && (true == _status.EnablePanel))
            {
                // 默认继续下一步骤
                bool isNext = true;

                // 降低wait值
                // Wait判定
                if (true == DecWait())
                {
                    // 接收timeout情况下，触发EVENT
                    OnEventTimer();

                    // 设置下一步骤
                    isNext = SetNextStep(_status.Step);
                }

                // 继续下一步骤
                if (true == isNext)
                {
                    // 设置定时器
                    _timerEvent.SetTimer(TIMER_ID, TIMER_SPAN);
                }
            }
            else
            {
                // 重置定时器
                _timerEvent.ResetTimer(nTimerID);
            }
        }

        /// <summary>
        /// 触发Event
        /// </summary>
        private bool OnEventTimer()
        {
            // Sends the message list of the step at the current pattern and Step through the host.
            // Returns false when the step is null, when its list is null or empty, or when any
            // exception is thrown, such as an index outside the lists.
            bool result = false;

            try
            {
                ScheduleEventData scheduleEvent = _listScheduleEvent[_currentPattern].listEvent[_status.Step];
                if( null != scheduleEvent )
                {
                    List<string> listMessage = scheduleEvent.listSendMessage;
                    if ((null != listMessage) && (listMessage.Count > 0))
                    {
                        _eventHost.SendMessage(listMessage);
                        result = true;
                    }
                }
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Fails when SetScheduleEventData has not created a timer; _isPlay becomes true only when
        /// the timer accepts the request.
        /// </summary>
        private bool SetTimer(int wait)
        {
            bool result = false;
            if (null == _timerEvent) { return result; }

            result = _timerEvent.SetTimer(TIMER_ID, TIMER_SPAN);
            if (result)
            {
                _isPlay = true;
            }

            return result;
        }

        /// <summary>
        /// Clears _isPlay whatever the timer returns, but only when a timer exists.
        /// </summary>
        private bool ResetTimer()
        {
            bool result = false;
            if (null == _timerEvent) { return result; }

            result = _timerEvent.ResetTimer(TIMER_ID);
            _isPlay = false;

            return result;
        }
        #endregion
    }
}
