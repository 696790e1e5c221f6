/*
 * Holds the schedule panel's shown state and raises PropertyChanged so WPF bindings update. The
 * controller writes Title, Step, Wait, visibility and the play state. TextColor, IsStopCtrl and
 * CtrlText are computed from EnablePanel and _status, so the setters and SetStatus also raise
 * notifications for those derived names.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace SendMessageTool.ScheduleSend {

    public class ScheduleSendStatus: INotifyPropertyChanged
    {
        public enum ScheduleStatus
        {
            SS_STOP,
            SS_POUSE,
            SS_PLAY,
            SS_MAX
        }
        private string _title;

        private bool _isVisibility;
        private bool _isEnablePanel;

        private bool _isStopCtrl;

        private int _step;
        private int _wait;
        
        private ScheduleStatus _status;

        /// <summary>
        /// _status starts as SS_STOP, the enum's default value, so SetStatus(SS_STOP) here finds no
        /// change and raises nothing.
        /// </summary>
        public ScheduleSendStatus()
        {
            _isVisibility = false;
            EnablePanel = false;

            SetStatus(ScheduleStatus.SS_STOP);

            Step = 0;
            Wait = 0;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no subscribers, the null-conditional invoke does nothing.
        /// </summary>
        public void NotifyPropertyChanged(string PropertyName)
        {
            PropertyChangedEventArgs args = new PropertyChangedEventArgs(PropertyName);
            PropertyChanged?.Invoke(this, args);
        }

        public string Title
        {
            get
            {
                return _title;
            }

            set
            {
                if (_title != value)
                {
                    _title = value;
                    NotifyPropertyChanged("Title");
                }
            }
        }
        
        /// <summary>
        /// Derived from _isVisibility; Hidden keeps the panel's layout space, unlike Collapsed. The
        /// setter ignores its value and only raises the notification again; SetPanelVisibility is
        /// what changes visibility.
        /// </summary>
        public Visibility VisibilityPanel
        {
            get
            {
                if (false == _isVisibility )
                {
                    return Visibility.Hidden;
                }
                
                return Visibility.Visible;
            }

            set
            {
                NotifyPropertyChanged("VisibilityPanel");
            }
        }

        /// <summary>
        /// Returns true, and notifies, only when the visibility actually changes.
        /// </summary>
        public bool SetPanelVisibility(bool isVisibility)
        {
            bool result = false;
            if (_isVisibility != isVisibility)
            {
                _isVisibility = isVisibility;
                NotifyPropertyChanged("VisibilityPanel");
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Setting this also notifies TextColor, which depends on it.
        /// </summary>
        public bool EnablePanel
        {
            get
            {
                return _isEnablePanel;
            }

            set
            {
                if (_isEnablePanel != value)
                {
                    _isEnablePanel = value;
                    NotifyPropertyChanged("EnablePanel");
                    NotifyPropertyChanged("TextColor");
                }
            }
        }

        /// <summary>
        /// Black only while the panel is enabled and not playing, light gray otherwise; a new brush
        /// is created on each read.
        /// </summary>
        public SolidColorBrush TextColor
        {
            get
            {
                SolidColorBrush result;
                if (EnablePanel && IsStopCtrl )
                {
                    result = new SolidColorBrush(Colors.Black);
                }
                else 
                {
                    result = new SolidColorBrush(Colors.LightGray);
                }

                return result;
            }
        }

        /// <summary>
        /// The getter depends on _status alone and is true in any state except SS_PLAY; the setter
        /// writes _isStopCtrl, which only drives the notifications.
        /// </summary>
        public bool IsStopCtrl
        {
            get
            {
                bool result = false;

                if( _status != ScheduleStatus.SS_PLAY ) 
                {
                    result = true;
                }

                return result;
            }

            set
            {
                if (_isStopCtrl != value)
                {
                    _isStopCtrl = value;
                    NotifyPropertyChanged("IsStopCtrl");
                    NotifyPropertyChanged("TextColor");
                }
            }
        }
        
        /// <summary>
        /// Button label: the stop text in SS_PLAY, the start text in the stopped and paused states.
        /// </summary>
        public string CtrlText
        {
            get
            {
                string result;

                result = "開始";

                if (_status == ScheduleStatus.SS_PLAY)
                {
                    result = "停止";
                }

                return result;
            }
        }

        public int Step
        {
            get
            {
                return _step;
            }

            set
            {
                _step = value;
                NotifyPropertyChanged("Step");
            }
        }

        /// <summary>
        /// Step and Wait notify on every set, even when the value is unchanged, so each DecWait
        /// tick refreshes the display.
        /// </summary>
        public int Wait
        {
            get
            {
                return _wait;
            }
            set
            {
                _wait = value;
                NotifyPropertyChanged("Wait");
            }
        }

        /// <summary>
        /// Returns false with no notifications when the status is unchanged; otherwise it notifies
        /// the three properties derived from _status.
        /// </summary>
        public bool SetStatus(ScheduleStatus status )
        {
            bool result = false;
            if (_status != status)
            {
                _status = status;


                NotifyPropertyChanged("IsStopCtrl");
                NotifyPropertyChanged("CtrlText");
                NotifyPropertyChanged("TextColor");

                result = true;
            }
            return result;
        }
    }
}
