/*
 * Keeps one integer port status and derives IsConnected from it, plus two texts and a
 * ScheduleSendStatus for the schedule panel. BindWindows must run to attach it: the window binds
 * to this object and panelAuto binds to the schedule status. SetUnitStatus is the only writer of
 * the status. On a real change it raises IsConnected and copies that value into EnablePanel, so
 * the schedule panel follows the connection. The two Set...ListMessage methods prepend a
 * timestamped line built by PortController.GetTimeText, and the ListMessage setter raises the
 * notification.
 */
using System;
using System.ComponentModel;
using MELDARIA.DRABETRO.PortController;
using SendMessageTool.ScheduleSend;

namespace SendMessageTool
{
    /// <summary>
    /// View model the main window binds to. It holds the link state, the last sent text and the
    /// newest-first traffic log.
    /// </summary>
    class UnitStatus : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        int _unitStatus;
        string _textSendMessage;
        string _textListMessage;
        public ScheduleSendStatus _autoSendStatus;

        public UnitStatus()
        {
            // Created before the SetUnitStatus call below, which writes its EnablePanel on a real
            // change.
            _autoSendStatus = new ScheduleSendStatus();

            // Both texts start empty rather than null because the property setters call Equals on
            // the current value.
            _textSendMessage = string.Empty;
            _textListMessage = string.Empty;
            // The field already starts at 0, so this call changes nothing and raises no
            // notification. EnablePanel keeps its ScheduleSendStatus default.
            SetUnitStatus(PortStatusCode.c_PortStatus_Close);
        }
        #region INotifyPropertyChanged
        public void NotifyPropertyChanged(string PropertyName)
        {
            var e = new PropertyChangedEventArgs(PropertyName);
            // Nothing is raised while no binding has subscribed.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        #endregion

        public bool BindWindows(MainWindow mainWindow)
        {
            if (mainWindow == null)
            {
                return false;
            }

            // Bindings on the window resolve against this object. panelAuto gets its own
            // DataContext, so its bindings go to the schedule status instead.
            mainWindow.DataContext = this;
            mainWindow.panelAuto.DataContext = _autoSendStatus;

            return true;
        }

        public bool SetEnableVisibility(bool isVisibility)
        {
            if (_autoSendStatus.SetPanelVisibility(isVisibility))
            {
                return true;
            }
            return false;
        }

        // status
        public bool IsServerPort { get; set; }
        /// <summary>
        /// The value always comes from _unitStatus. The setter only raises the change notification.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                bool isConnected = false;
                if (_unitStatus == PortStatusCode.c_PortStatus_Connect)
                {
                    isConnected = true;
                }
                return isConnected;
            }
            set
            {
                NotifyPropertyChanged("IsConnected");
            }
        }

        public bool SetUnitStatus(int status)
        {
            bool isResult = false;
            // Values of 256 and above are rejected; negative values are accepted.
            if (status >= 256)
            {
                return false;
            }
            // Notifies and touches the panel only on a real change.
            if (_unitStatus != status)
            {
                _unitStatus = status;
                NotifyPropertyChanged("IsConnected");

                // 自動送信のパネル設定
                _autoSendStatus.EnablePanel = IsConnected;

                isResult = true;
            }
            return isResult;
        }
        public int GetUnitStatus()
        {
            return _unitStatus;
        }

        // 送信
        public string SendMessageText
        {
            get
            {
                return _textSendMessage;
            }
            set
            {
                // Raises SendMessageText only when the text differs, so sending the same text
                // twice in a row raises nothing.
                if (_textSendMessage.Equals(value))
                {
                    // 値は同じ
                }
                else
                {
                    _textSendMessage = value;
                    NotifyPropertyChanged("SendMessageText");
                }
            }
        }
        // 履歴
        public string ListMessage
        {
            get
            {
                return _textListMessage;
            }
            set
            {
                // Every log write goes through here, so each prepended entry raises one
                // ListMessage notification.
                if (_textListMessage.Equals(value))
                {
                    // 値は同じ
                }
                else
                {
                    _textListMessage = value;
                    NotifyPropertyChanged("ListMessage");
                }
            }
        }
        public bool SetSendListMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return false;
            }
            // The direction value tells GetTimeText which kind of line to build. The receive side
            // uses PORT_DIRECT_RECEIVE with the byte-array overload.
            PortController.PortDirection dire = PortController.PortDirection.PORT_DIRECT_SEND;

            // Each entry is prepended, so the newest line is on top.
            ListMessage = PortController.GetTimeText(dire, message) + ListMessage;
            return true;
        }
        public bool SetRecvListMessage(byte[] arryMessage)
        {
            if (arryMessage == null)
            {
                return false;
            }
            if (arryMessage.Length == 0)
            {
                return false;
            }

            PortController.PortDirection dire = PortController.PortDirection.PORT_DIRECT_RECEIVE;

            ListMessage = PortController.GetTimeText(dire, arryMessage) + ListMessage;
            return true;
        }
        public void ClearListMessage()
        {
            // Goes through the setter, so clearing a log that is already empty raises no
            // notification.
            ListMessage = string.Empty;
        }

    }
}
