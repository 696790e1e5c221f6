/*
 * Builds and manages the grid of send buttons inside a WPF Grid. CreateButton lays out equal
 * star-sized rows and columns through SetGridDefinition, then places one button per setting entry
 * at the cell its index selects. InitList instead adopts Button children already in the grid and
 * hides them until InitButtonCaption gives them captions and shows them. Both paths fill the
 * shared _listSndButton, which InitButtonCaption and EnableAllButton work on, so one of them must
 * run first. Each public method reports failure by returning false rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SendMessageTool
{
    public class SendMsgButtonList
    {
        #region Protectedメンバ変数
        /// <summary>ボタンのリストデータ</summary>
        protected List<Button> _listSndButton;

        #endregion
        #region Publicメソッド
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SendMsgButtonList()
        {
            _listSndButton = new List<Button>();
        }
        #endregion
        #region ユーザ関数
        /// <summary>
        /// グリッドを列と行の属性を設定する
        /// </summary>
        /// <param name="targetGrid">グリッドオブジェクト</param>
        /// <param name="sizeGridRow">生成するグリッドの行数</param>
        /// <param name="sizeGridColumn">生成するグリッドの列数</param>
        /// <returns>正常終了:true、異常終了:false</returns>
        protected bool SetGridDefinition(Grid targetGrid, int sizeGridRow, int sizeGridColumn)
        {
            bool bRet = false;
            try
            {
                // グリッドの内容をクリアする
                targetGrid.RowDefinitions.Clear();
                targetGrid.ColumnDefinitions.Clear();
                // グリッドの行を指定する
                for (int i = 0; i < sizeGridRow; i++)
                {
                    // Every row gets one star unit, so rows share the height equally: with 4 rows
                    // each takes a quarter. A count of zero or less adds no rows.
                    targetGrid.RowDefinitions.Add(
                        new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                }
                // グリッドの列を指定する
                for (int i = 0; i < sizeGridColumn; i++)
                {
                    // Columns split the width the same way, so 3 columns each take a third.
                    targetGrid.ColumnDefinitions.Add(
                        new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                }
                bRet = true;
            }
            catch (System.Exception)
            {
                // An exception leaves whatever definitions were added before it, and the caller
                // sees false.
                bRet = false;
            }
            return bRet;
        }
        /// <summary>
        /// ボタンリストを作成する
        /// </summary>
        /// <param name="targetGrid">グリッドオブジェクト</param>
        /// <param name="sizeGridRow">生成するグリッドの行数</param>
        /// <param name="sizeGridColumn">生成するグリッドの列数</param>
        /// <param name="listSendMsgData">送信メッセージ保存データ</param>
        /// <param name="eventClick">クリックイベント</param>
        /// <returns>正常終了:true、異常終了:false</returns>
        public bool CreateButton(Grid targetGrid, int sizeGridRow, int sizeGridColumn, List<SendMsgSettingData> listSendMsgData, RoutedEventHandler eventClick)
        {
            bool bRet = false;
            // Non-positive sizes, a null list or an empty list return false before the grid or the
            // tracked buttons are touched.
            if(sizeGridRow <= 0) { return bRet; }
            if (sizeGridColumn <= 0) { return bRet; }
            if(listSendMsgData == null) { return bRet; }
            if(listSendMsgData.Count == 0) { return bRet; }
            try
            {
                // 現在のリスト状態をクリアする
                // Buttons of an earlier call leave the grid too, with their click handlers.
                foreach (Button oldButton in _listSndButton)
                {
                    targetGrid.Children.Remove(oldButton);
                }
                _listSndButton.Clear();
                // グリッド属性を設定する
                if(SetGridDefinition(targetGrid, sizeGridRow, sizeGridColumn) == false) { return false; }
                // ボタン表示状態属性(イネーブル)を設定する
                Binding b = new Binding("IsConnected");
                // ボタンを設定する
                foreach (SendMsgSettingData data in listSendMsgData)
                {
                    // Only entries whose index fits inside rows times columns and whose title is
                    // not empty get a button; other entries are skipped without failing the call.
                    int nButtonNumber = data.nIndex;
                    string strButtonCaption = data.strButtonTitle;
                    if(nButtonNumber >= 0 && nButtonNumber < (sizeGridRow * sizeGridColumn) && strButtonCaption != string.Empty)
                    {
                        Button btn = new Button();
                        // ボタン属性の設定
                        btn.Content = data.strButtonTitle;
                        btn.Margin = new Thickness(10, 10, 10, 10);
                        // Indexes run row by row: with 3 columns, index 7 gives row 7 / 3 = 2 and
                        // column 7 % 3 = 1.
                        int nRow = nButtonNumber / sizeGridColumn;
                        int nColumn = nButtonNumber % sizeGridColumn;
                        btn.SetValue(Grid.RowProperty, nRow);
                        btn.SetValue(Grid.ColumnProperty, nColumn);
                        targetGrid.Children.Add(btn);
                        // The index kept in Tag lets the one shared click handler tell which
                        // button raised the event.
                        btn.Tag = nButtonNumber;
                        btn.Click += eventClick;
                        // The binding has no source, so it resolves IsConnected against the
                        // button's DataContext, inherited from the grid, and IsEnabled follows
                        // that value.
                        btn.SetBinding(Control.IsEnabledProperty, b);

                        _listSndButton.Add(btn);
                        // The result turns true once at least one button is placed, so a list in
                        // which every entry is skipped yields false.
                        bRet = true;
                    }
                }
            }
            catch (System.Exception)
            {
                // On failure the tracked list is emptied and false is returned.
                _listSndButton.Clear();
                bRet = false;
            }
            return bRet;
        }
        /// <summary>
        /// ボタンのリストを初期化する
        /// </summary>
        /// <param name="targetGrid">グリッドオブジェクト</param>
        /// <returns>正常終了:true、異常終了:false</returns>
        public bool InitList(Grid targetGrid)
        {
            bool bRet = false;
            try
            {
                // 現在のリスト状態をクリアする
                _listSndButton.Clear();
                // グリッドのエレメントを取得し、ボタンエレメントを設定する
                foreach (UIElement ct in targetGrid.Children)
                {
                    // Non-button children are passed over; each button is hidden, which keeps its
                    // cell in the layout, until InitButtonCaption shows it.
                    if (ct is Button btn)
                    {
                        _listSndButton.Add(btn);
                        btn.Visibility = System.Windows.Visibility.Hidden;
                        // True only if the grid held at least one button.
                        bRet = true;
                    }
                }
            }
            catch (System.Exception)
            {
                _listSndButton.Clear();
                bRet = false;
            }
            return bRet;
        }
        /// <summary>
        /// ボタンのキャプションを設定する
        /// </summary>
        /// <param name="settingSendMsgButton">メッセージボタン設定情報</param>
        /// <returns>正常終了:true、異常終了:false</returns>
        public bool InitButtonCaption(List<SendMsgSettingData> settingSendMsgButton)
        {
            bool bRet = false;
            try
            {
                // A null settings list throws on enumeration and ends as false.
                foreach (var ctrlSettingInfo in settingSendMsgButton)
                {
                    // nIndex is a position in the tracked list, so entry 2 captions the third
                    // tracked button; indexes at or past the count are skipped.
                    int nCtrlNo = ctrlSettingInfo.nIndex;
                    if(nCtrlNo < _listSndButton.Count)
                    {
                        // A negative index throws here; the catch returns false while captions
                        // already applied stay in place.
                        var ctrl = _listSndButton[nCtrlNo];
                        ctrl.Content = ctrlSettingInfo.strButtonTitle;
                        ctrl.Visibility = System.Windows.Visibility.Visible;
                        bRet = true;
                    }
                }
            }
            catch (System.Exception)
            {
                bRet = false;
            }
            return bRet;
        }
        /// <summary>
        /// リスト内に登録されているボタンをすべて有効にする
        /// </summary>
        /// <param name="bEnable">true:有効にする、false:無効にする</param>
        /// <returns></returns>
        public bool EnableAllButton(bool bEnable)
        {
            bool bRet = false;
            try
            {
                foreach (var ctrl in _listSndButton)
                {
                    // Every registered button gets the same value, whatever its own state was. The
                    // current value is set, so a binding from CreateButton stays in force.
                    ctrl.SetCurrentValue(Control.IsEnabledProperty, bEnable);
                }
                // True even when no button is registered.
                bRet = true;
            }
            catch (System.Exception)
            {
                bRet = false;
            }
            return bRet;
        }
        #endregion
    }
}
