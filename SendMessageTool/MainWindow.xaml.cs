/*
 * Builds the main window from a settings file named on the command line, creates the send buttons
 * and the control unit, and forwards button clicks and manual text to the UnitController. The
 * settings are read first, then the buttons are built, then UnitController.Initialize and
 * CreateUnit run, and the version label is filled in last. If the settings cannot be read or the
 * unit cannot be created, the window shows an error and shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Reflection;
using SendMessageTool.Event;

namespace SendMessageTool
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    /// 
    public partial class MainWindow : Window
    {
        // Send Button
        protected SendMsgButtonList _listSndButton;
        UnitController _controllerUnit;
        IEventController _controllerEvent;

        public MainWindow()
        {
            InitializeComponent();

            // 設定ファイル
            App app = Application.Current as App;
            string settingFile = string.Empty;
            if (app != null)
            {
                // Reads the SettingFile=path startup argument; outside App, or without that
                // argument, the path stays empty.
                settingFile = app.GetStartupEventParam("SettingFile");
            }

            SystemSettingController readController = new SystemSettingController();
            SystemSettings data = readController.ReadSettingFile(settingFile);
            if (data == null)
            {
                MessageBox.Show("設定ファイルを正しく読み込めませんでした。", "設定エラー", System.Windows.MessageBoxButton.OK);
                // Shutdown does not stop this constructor, so the return is needed to skip the
                // rest of the setup. _controllerUnit then stays null, which the click handlers
                // check.
                Application.Current.Shutdown();
                return;
            }

            if (!data.IsScheduleEvent())
            {
                // Without schedule events, the manual message box widens to span three grid
                // columns.
                Grid.SetColumnSpan(textManualMessage, 3);
            }

            // Button作成
            int nRowSize = data.infoCtrlButtonAreaSize.nRowSize;
            int nColumnSize = data.infoCtrlButtonAreaSize.nColumnSize;
            List<SendMsgSettingData> listSendButton = data.listSendMsgButton;
            _listSndButton = new SendMsgButtonList();
            _listSndButton.CreateButton(gridSndButton, nRowSize, nColumnSize, listSendButton, btnSendMsg_Click);

            // ユニットを作成して、関連付けをする
            _controllerUnit = new UnitController();
            // Initialize must come before CreateUnit, which relies on the status and schedule
            // objects that Initialize creates.
            _controllerEvent = _controllerUnit.Initialize(this);
            if (!_controllerUnit.CreateUnit(data, gridControll))
            {
                MessageBox.Show("制御ユニット生成に失敗しました。", "ユニット生成エラー", System.Windows.MessageBoxButton.OK);
                Application.Current.Shutdown();
                return;
            }

            // バージョン表示
            Version ver = Assembly.GetExecutingAssembly().GetName().Version;
            string strVerMessage = "Ver." + ver.ToString();
            lavelVersion.Content = strVerMessage;
        }

        #region OnClickEvents

        private void btnSendManualMsg_Click(object sender, RoutedEventArgs e)
        {
            string textSendMessage = textManualMessage.Text;
            if (string.IsNullOrEmpty(textSendMessage))
            {
                return;
            }
            if (_controllerUnit == null)
            {
                return;
            }

            _controllerUnit.SendMessage(textSendMessage);
        }

        // メッセージ送信ボタン押下イベント
        private void btnSendMsg_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button == null)
            {
                return;
            }

            if (_controllerUnit == null)
            {
                return;
            }

            // The button's Tag is taken as its index into the configured send buttons; a null Tag
            // converts to 0.
            int nSendButtonIndex = Convert.ToInt32(button.Tag);

            _controllerUnit.SendMessage(nSendButtonIndex);
            // The configured messages for this index are sent first, then the click event for the
            // same index is run.
            _controllerEvent.ProcessOnClickedEvent(nSendButtonIndex);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (_controllerUnit != null)
            {
                _controllerUnit.ClosePort();
            }
        }
        #endregion

    }
}
