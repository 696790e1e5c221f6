/*
 * Owns the connection unit and links it to the window, the stored settings, the message protocol
 * and the event and schedule controllers; it also acts as their host for event lookups and
 * sending. Initialize must run before CreateUnit, because it creates the event controller, the
 * status object bound to the window and the schedule-send controller, all of which CreateUnit then
 * uses. CreateUnit loads the unit from a DLL by reflection, sets up the protocol and subscribes to
 * the unit's state-change and receive events. Outgoing text is ASCII-encoded, wrapped by the
 * protocol, sent to client 0 and recorded in the status. Incoming bytes are split by the protocol,
 * and each message is recorded and passed to the event controller.
 */
using BASE.UNIT.TCP;
using SendMessageTool.Event;
using SendMessageTool.ScheduleSend;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BASE.UNUIT;
using UnitBase.BASE.UNUIT;
using System.Windows.Controls;
using System.Windows;

namespace SendMessageTool
{
    public class UnitController : IEventHost
    {
        #region properties
        private SystemSettings _systemSettingData;
        private EventController _controllerEvent;
        private UnitStatus _status;
        private IUnitRemote _unitController;
        private ScheduleSendController _controllerAutoSend;
        private MessageProtocol _proMessage;
        /// <summary>
        /// True only while the recorded status equals the close constant; IsConnected below does
        /// the same check against the connect constant.
        /// </summary>
        public bool IsClosing
        {
            get
            {
                bool isClosing = false;
                if (_status.GetUnitStatus() == UnitRemoteBase.c_PortStatus_Close)
                {
                    isClosing = true;
                }
                return isClosing;
            }
        }
        public bool IsConnected
        {
            get
            {
                bool isConnected = false;
                if (_status.GetUnitStatus() == UnitRemoteBase.c_PortStatus_Connect)
                {
                    isConnected = true;
                }
                return isConnected;
            }
        }

        /// <summary>
        /// The fully qualified type name and the method name that CreateUnit looks up in the loaded
        /// DLL.
        /// </summary>
        private readonly string c_dllClassName = "SendMessageTool.Units.UnitCreater";
        private readonly string c_dllCreateMethod = "CreateUnit";

        #endregion // properties

        #region Initialize
        public delegate void StateChangeHandler(int status);

        public UnitController()
        {
            _controllerEvent = null;
            _status = null;
            _unitController = null;
            _controllerAutoSend = null;
            _proMessage = null;
        }
        /// <summary>
        /// Returns the event controller for the window to use, or null if any step throws; objects
        /// created before the exception stay assigned.
        /// </summary>
        public IEventController Initialize(MainWindow mainWindow)
        {
            IEventController controlEvent = null;
            try
            {
                _controllerEvent = new EventController();
                _controllerEvent.Initialize(this);
                controlEvent = _controllerEvent;

                _status = new UnitStatus();
                _status.BindWindows(mainWindow);

                _controllerAutoSend = new ScheduleSendController();
                // The schedule-send controller draws into the window's panelAuto and shares the
                // auto-send state of the status object.
                _controllerAutoSend.Initialize(mainWindow.panelAuto, _status._autoSendStatus, this);
            }
            catch (Exception)
            {
                controlEvent = null;
            }
            return controlEvent;
        }

        #endregion // Initialize

        #region CreateUnit
        // 未実装
        protected UnitRemoteBase CreateUnit(int typeUnitPort, string name, string password)
        {
            return null;
        }

        /// <summary>
        /// Returns null for an empty DLL name, an empty settings path, a null grid or an empty
        /// resolved path, and for a failure at any reflection step.
        /// </summary>
        protected UnitRemoteBase CreateUnit(string dllFileName, string pathSettingFileName, Grid gridController)
        {
            UnitRemoteBase unitController = null;
            if (string.IsNullOrEmpty(dllFileName))
            {
                return unitController;
            }
            if (string.IsNullOrEmpty(pathSettingFileName))
            {
                return unitController;
            }
            if (gridController == null)
            {
                return unitController;
            }

            try
            {
                string strDllFilePath = SystemSettingController.GetDllFilePath(dllFileName);

                if (strDllFilePath != string.Empty)
                {
                    Assembly assembly = Assembly.LoadFrom(strDllFilePath);
                    // The module is looked up by the configured file name. If none matches,
                    // GetModule returns null and the next line throws into the catch.
                    Module module = assembly.GetModule(dllFileName);
                    Type cls = module.GetType(c_dllClassName);

                    if (cls != null)
                    {
                        // The creator type is instantiated through its parameterless constructor,
                        // and its CreateUnit(string, Grid) overload is called with the settings
                        // path and grid. The as cast turns a result of any other type into null.
                        object responseObject = Activator.CreateInstance(cls);
                        var args = new Type[] 
                            { 
                                typeof(string),
                                typeof(Grid),
                            };
                        unitController = cls.GetMethod(c_dllCreateMethod, args)
                          .Invoke(responseObject, new object[] 
                                                    { 
                                                        pathSettingFileName,
                                                        gridController
                                                    }) as UnitRemoteBase;
                    }
                }
            }
            catch (Exception)
            {
                unitController = null;
            }

            return unitController;
        }

        /// <summary>
        /// Returns true only when a unit was created and wired up. Initialize must have run first,
        /// because _status and the schedule controller are used here; otherwise the null reference
        /// throws and the result is false.
        /// </summary>
        public bool CreateUnit(SystemSettings dataSetting, Grid gridController)
        {
            bool isResult = false;
            if (dataSetting == null)
            {
                return isResult;
            }
            // The settings are kept even if unit creation then fails, so the IEventHost lookups
            // still use them.
            _systemSettingData = dataSetting;

            UnitRemoteBase unitController = null;
            try
            {
                string dllFileName = dataSetting.strUnitDllFileName;

                unitController = CreateUnit(dllFileName, dataSetting._pathSettingFileName, gridController);

                if (unitController != null)
                {
                    unitController.GetPortTypeName();
                    _status.IsServerPort = unitController.IsServerPort();

                    string strMessageType = dataSetting.strMessageType;
                    // A message type name that is missing from the list gives an index of -1, and
                    // that value is still assigned to the protocol.
                    int nMessageType = UnitConfigData.c_listMessageType.IndexOf(strMessageType);
                                
                    _proMessage = new MessageProtocol();
                    _proMessage.EventOnRcvMsgTimeout += new MessageProtocol.OnMessageTimeoutHandler(ProcessReceiveTimeout);
                    _proMessage.Type = nMessageType;

                    unitController.ConnectionStateChanged += new UnitRemoteBase.StateChangeHandler(ProcessChangeStatus);
                    unitController.MessageReceived += new UnitRemoteBase.MessageReceiveHandler(ProcessReceive);

                    _controllerAutoSend.SetScheduleEventData(dataSetting.listScheduleEvent);

                    // The unit is stored only after all the wiring succeeded, so on failure any
                    // previously stored unit is kept.
                    _unitController = unitController;
                    isResult = true;
                }
            }
            catch (Exception)
            {
                isResult = false;
            }

            return isResult;
        }
        #endregion // CreateUnit

        #region IEventHost

        /// <summary>
        /// These lookups return null for a negative ID or index and for a null or empty message;
        /// otherwise they defer to the settings stored by CreateUnit.
        /// </summary>
        public CtrlEventData GetOnTimerEvent(int idTimer)
        {
            if (idTimer < 0)
            {
                return null;
            }
            return _systemSettingData.GetOnTimerEvent(idTimer);
        }

        public CtrlEventData GetOnConnectedEvent()
        {
            return _systemSettingData.GetOnConnectedEvent();
        }

        public CtrlEventData GetOnClickedEvent(int index)
        {
            if (index < 0)
            {
                return null;
            }
            return _systemSettingData.GetOnClickedEvent(index);
        }

        public CtrlEventData GetOnReceivedEvent(byte[] message)
        {
            if (message == null)
            {
                return null;
            }
            if (message.Length == 0)
            {
                return null;
            }
            return _systemSettingData.GetOnReceivedEvent(message);
        }
        public bool SendMessage(int index)
        {
            if (index < 0)
            {
                return false;
            }
            // Sends the messages configured for the button with this index; if no button matches,
            // the list is null and the result is false.
            List<string> listSendMessage = GetSendMessage(_systemSettingData.listSendMsgButton, index);
            return SendMessage(listSendMessage);
        }
        /// <summary>
        /// Sends only when client 0 is connected and returns false otherwise. Each string is
        /// ASCII-encoded, so characters outside ASCII become '?', then wrapped by the protocol and
        /// sent in order. Returns true once any message has been sent; an exception midway returns
        /// false even though earlier messages already went out.
        /// </summary>
        public bool SendMessage(List<string> listSendMessage)
        {
            bool isResult = false;
            if (listSendMessage == null)
            {
                return isResult;
            }
            if (listSendMessage.Count <= 0)
            {
                return isResult;
            }

            try
            {
                int clientID = 0;
                if (_unitController.IsConnected(clientID))
                {
                    string str = string.Empty;
                    foreach (var strMessage in listSendMessage)
                    {
                        byte[] message = System.Text.Encoding.ASCII.GetBytes(strMessage);

                        byte[] msgSend = _proMessage.GetSendMessage(message);
                        _unitController.SendMessage(clientID, msgSend);

                        SetSendListMessage(strMessage);
                        
                        // Example: ["A", "", "B"] sends three protocol-wrapped messages, the empty
                        // one included, records A and B in the send list and shows B as the last
                        // message.
                        if (!string.IsNullOrEmpty(strMessage))
                        {
                            str = strMessage;
                        }

                        isResult = true;
                    }

                    if (!string.IsNullOrEmpty(str))
                    {
                        SetSendLastMessageText(str);
                    }
                }
            }
            catch (Exception)
            {
                isResult = false;
            }

            return isResult;
        }
        #endregion // IEventHost

        #region EventProccess
        /// <summary>
        /// Ignores negative statuses. The status is recorded only when it changes, but the switch
        /// runs on every call, so a repeated connect notification runs the connected event again.
        /// Any other status leaves event handling as it was.
        /// </summary>
        private void ProcessChangeStatus(int idClient, int nStatus)
        {
            int nUnitStatus = GetUnitStatus(idClient, nStatus);
            if (nUnitStatus < 0)
            {
                return;
            }
            SetUnitStatus(nUnitStatus);

            switch (nUnitStatus)
            {
                case UnitRemoteBase.c_PortStatus_Close:
                    _controllerEvent.SetEnableEvent(false);
                    break;
                case UnitRemoteBase.c_PortStatus_Connect:
                    _controllerEvent.SetEnableEvent(true);
                    _controllerEvent.ProcessOnConnectedEvent();
                    break;
            }
        }

        private void ProcessReceive(int idClient, byte[] msgReceive)
        {
            // プロトコルチェック
            List<byte[]> listMessages = GetReceiveMessage(idClient, msgReceive);
            if (listMessages == null)
            {
                return;
            }

            if (_controllerEvent == null)
            {
                return;
            }

            foreach(var message in listMessages)
            {
                SetReceiveListMessage(message);
                _controllerEvent.ProcessOnReceivedEvent(message);
            }
        }

        /// <summary>
        /// Raised by the protocol on a receive timeout; the message it passes is handled the same
        /// way as one from ProcessReceive.
        /// </summary>
        private void ProcessReceiveTimeout(byte[] message)
        {
            if (_controllerEvent == null)
            {
                return;
            }
            if (message == null)
            {
                return;
            }

            SetReceiveListMessage(message);
            _controllerEvent.ProcessOnReceivedEvent(message);
        }

        private int GetClientUnitStatus(int idClient, int status)
        {
            return status;
        }

        private int GetServerUnitStatus(int idClient, int status)
        {
            return _unitController.GetStatus();
        }
        /// <summary>
        /// A client port uses the status the unit reported, while a server port ignores it and asks
        /// the unit for its overall status. Neither path uses idClient.
        /// </summary>
        public int GetUnitStatus(int idClient, int status)
        {
            int processedStatus = -1;
            if (!_status.IsServerPort)
            {
                processedStatus = GetClientUnitStatus(idClient, status);
            }
            else
            {
                processedStatus = GetServerUnitStatus(idClient, status);
            }
            return processedStatus;
        }

        /// <summary>
        /// Returns true only when the status differed from the recorded one and was written.
        /// </summary>
        public bool SetUnitStatus(int status)
        {
            bool isResult = false;
            if (status != _status.GetUnitStatus())
            {
                _status.SetUnitStatus(status);
                isResult = true;
            }
            return isResult;
        }
        public bool SetReceiveListMessage(byte[] message)
        {
            bool isResult = false;
            if (message == null)
            {
                return isResult;
            }
            if (message.Length == 0)
            {
                return isResult;
            }

            _status.SetRecvListMessage(message);

            isResult = true;

            return isResult;
        }
        private bool SetSendListMessage(string message)
        {
            bool isResult = false;
            if (string.IsNullOrEmpty(message))
            {
                return isResult;
            }

            _status.SetSendListMessage(message);

            isResult = true;
            return isResult;
        }
        private bool SetSendLastMessageText(string message)
        {
            bool isResult = false;
            if (string.IsNullOrEmpty(message))
            {
                return isResult;
            }

            _status.SendMessageText = message;

            isResult = true;
            return isResult;
        }

        /// <summary>
        /// Returns false when no unit was created; otherwise returns the result of the unit's
        /// Disconnect.
        /// </summary>
        public bool ClosePort()
        {
            bool isResult = false;
            if (_unitController != null)
            {
                isResult = _unitController.Disconnect();
            }
            return isResult;
        }

        #endregion // EventProccess


        #region ProtocolMessage
        /// <summary>
        /// Returns null for null or empty input; otherwise returns the protocol's split of the
        /// bytes into messages.
        /// </summary>
        public List<byte[]> GetReceiveMessage(int idClient, byte[] msgReceive)
        {
            List<byte[]> retList = null;
            if (msgReceive == null)
            {
                return retList;
            }
            if (msgReceive.Length == 0)
            {
                return retList;
            }

            retList = _proMessage.GetReceiveMessage(msgReceive);
            
            return retList;
        }

        #endregion // ProtocolMessage

        #region SendMessage

        /// <summary>
        /// Returns the settings list itself. On duplicate indexes the first match wins. Returns
        /// null when nothing matches or when listBtnSetting is null, because foreach throws into
        /// the catch.
        /// </summary>
        protected List<string> GetSendMessage(List<SendMsgSettingData> listBtnSetting, int nIndex)
        {
            List<string> listSend = null;
            try
            {
                foreach (var item in listBtnSetting)
                {
                    if (item.nIndex == nIndex)
                    {
                        listSend = item.listSendMessage;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                listSend = null;
            }

            return listSend;
        }

        /// <summary>
        /// Sends manual text to client 0 without the connection check that the list overload makes,
        /// and relies on the catch instead: any failure while wrapping or sending returns false.
        /// The text is both added to the send list and shown as the last message.
        /// </summary>
        public bool SendMessage(string textSendMessage)
        {
            bool isResult = false;
            if (string.IsNullOrEmpty(textSendMessage))
            {
                return isResult;
            }

            try
            {
                int clientID = 0;

                // 送信
                byte[] message = System.Text.Encoding.ASCII.GetBytes(textSendMessage);

                byte[] msgSend = _proMessage.GetSendMessage(message);
                _unitController.SendMessage(clientID, msgSend);

                SetSendListMessage(textSendMessage);
                SetSendLastMessageText(textSendMessage);

                isResult = true;
            }
            catch (Exception)
            {
                isResult = false;
            }

            return isResult;
        }


        #endregion // SendMessage
    }
}
