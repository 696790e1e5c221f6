using System.Collections.Generic;


namespace SendMessageTool.Event
{
    
    /// <summary>
    /// コマンドのスレッド側公開プロトコル
    /// </summary>
    public interface IEventController
    {
        /// <summary>
        /// クリックイベント実行処理
        /// </summary>        
        /// <param name="index">
        /// クリックしたボタンの番号
        /// </param>
        /// <returns>
        /// true:正常終了/false:異常終了
        /// </returns>
        bool ProcessOnClickedEvent(int index);
    }

    /// <summary>
    /// スレッドのコマンド側公開プロトコル
    /// </summary>
    public interface IEventHost
    {
        CtrlEventData GetOnTimerEvent(int idTimer);
        CtrlEventData GetOnConnectedEvent();
        CtrlEventData GetOnClickedEvent(int index);
        CtrlEventData GetOnReceivedEvent(byte[] message);
        /// <summary>
        /// The schedule controller uses only the list overload, passing a non-empty list of a
        /// step's messages.
        /// </summary>
        bool SendMessage(int index);
        bool SendMessage(List<string> listSendMessage);
    }
}
