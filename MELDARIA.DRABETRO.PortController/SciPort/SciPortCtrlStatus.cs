using System;

namespace MELDARIA.DRABETRO.PortController.SciPort
{
    using System.IO.Ports;

    /// <summary>
    /// SCIポート汎用ステータス(制御信号ステータス)クラス
    /// </summary>
    public class SciPortCtrlStatus
    {
        /// <summary>
        /// All six fields start false; the serial-port constructor leaves false any field read
        /// before an exception.
        /// </summary>
        public bool BreakState { get; set; }    // SCIポートのブレーク状態 true=断線状態 false名称
        public bool CDHolding { get; set; }     // CD(データキャリア検出)信号の状態 true=受信データあり false=受信データ信号なし
        public bool CtsHolding { get; set; }    // CTS(送信要求)信号の状態 true=送信可能 false=送信不可
        public bool DsrHolding { get; set; }    // DSR(データセットレディ)信号の状態 true=データセットレディ false= データレディ中断状態
        public bool DtrEnable { get; set; }     // DTR(データターミナルレディ)信号の状態 true=データターミナルレディ有効 false= データターミナルレディ無効状態
        public bool RtsEnable { get; set; }     // RTS(送信要求)信号の状態 true=送信要求出力状態 false=送信要求無効状態
 
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SciPortCtrlStatus()
        {
            BreakState = false;
            CDHolding = false;
            CtsHolding = false;
            DsrHolding = false;
            DtrEnable = false;
            RtsEnable = false;
        }

        /// <summary>
        /// クラスをコピーする
        /// </summary>
        public SciPortCtrlStatus(SciPortCtrlStatus SrcStatus)
        {
            BreakState = SrcStatus.BreakState;
            CDHolding = SrcStatus.CDHolding;
            CtsHolding = SrcStatus.CtsHolding;
            DsrHolding = SrcStatus.DsrHolding;
            DtrEnable = SrcStatus.DtrEnable;
            RtsEnable = SrcStatus.RtsEnable;
        }
 
        /// <summary>
        /// SciPortクラスよりコピーする
        /// </summary>
        /// <param name="SciPort"> 通信ポートへの参照 </param>
        public SciPortCtrlStatus(SerialPort SciPort)
        {
            // If a property read throws, for example on a closed port, the remaining fields keep
            // their default false.
            try
            {
                BreakState = SciPort.BreakState;      // SCIポート ブレーク検知状態
                CDHolding = SciPort.CDHolding;       // CD(データキャリア検出)信号の状態 true=受信データあり false=受信データ信号なし
                CtsHolding = SciPort.CtsHolding;      // CTS(送信要求)信号の状態 true=送信可能 false=送信不可
                DsrHolding = SciPort.DsrHolding;      // DSR(データセットレディ)信号の状態 true=データセットレディ false= データレディ中断状態
                DtrEnable = SciPort.DtrEnable;       // DTR(データターミナルレディ)信号の状態 true=データターミナルレディ有効 false= データターミナルレディ無効状態
                RtsEnable = SciPort.RtsEnable;       // RTS(送信要求)信号の状態 true=送信要求出力状態 false=送信要求無効状態
            }
            catch (Exception)
            {
            }
        }
    }
}
