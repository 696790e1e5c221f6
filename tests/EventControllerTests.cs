/*
 * Drives EventController through a host that answers its event lookups from the shipped
 * SystemSetting.xml and records the strings it would send. Each test calls Initialize before
 * raising connected, clicked or received events, then checks the recorded strings, pumping the
 * dispatcher where a reaction starts a timer.
 */
using System.Collections.Generic;
using System.Text;
using SendMessageTool.Event;
using Xunit;

namespace SendMessageTool.Tests
{
    /// <summary>
    /// Test helper: answers EventController from the shipped settings, as UnitController does,
    /// and records what would be sent.
    /// </summary>
    class SettingsHost : IEventHost
    {
        readonly SystemSettings _settings = new SystemSettingController().ReadSettingFile("SystemSetting.xml");
        public readonly List<string> Sent = new List<string>();

        public CtrlEventData GetOnTimerEvent(int idTimer) { return _settings.GetOnTimerEvent(idTimer); }
        public CtrlEventData GetOnConnectedEvent() { return _settings.GetOnConnectedEvent(); }
        public CtrlEventData GetOnClickedEvent(int index) { return _settings.GetOnClickedEvent(index); }
        public CtrlEventData GetOnReceivedEvent(byte[] message) { return _settings.GetOnReceivedEvent(message); }
        public bool SendMessage(int index)
        {
            // Buttons are matched by their nIndex field, not by their position in
            // listSendMsgButton.
            return SendMessage(_settings.listSendMsgButton.Find(b => b.nIndex == index).listSendMessage);
        }
        public bool SendMessage(List<string> listSendMessage)
        {
            Sent.AddRange(listSendMessage);
            return true;
        }
    }

    public class EventControllerTests
    {
        [Fact]
        public void ClickedReactionSendsButtonAndStartsTimer()
        {
            SettingsHost host = new SettingsHost();
            EventController controller = new EventController();
            controller.Initialize(host);

            controller.ProcessOnConnectedEvent();
            // Both reactions send at once, giving HELLO then STATUS; clicked event 2 also names
            // timer 0, whose 1000 ms setting in the file makes TIMER arrive later.
            controller.ProcessOnClickedEvent(2);
            Assert.Equal(new[] { "HELLO", "STATUS" }, host.Sent);

            // The 3000 ms bound leaves room beyond the timer's 1000 ms.
            Assert.True(Pump.Until(() => host.Sent.Contains("TIMER"), 3000));
            Assert.Equal(new[] { "HELLO", "STATUS", "TIMER" }, host.Sent);
        }

        [Fact]
        public void ReceivedReactionMatchesByPrefix()
        {
            SettingsHost host = new SettingsHost();
            EventController controller = new EventController();
            controller.Initialize(host);

            // NOPE matches no received reaction, so nothing is sent; PING 1 matches by its leading
            // text and is answered with PONG.
            controller.ProcessOnReceivedEvent(Encoding.ASCII.GetBytes("NOPE"));
            Assert.Empty(host.Sent);
            controller.ProcessOnReceivedEvent(Encoding.ASCII.GetBytes("PING 1"));
            Assert.Equal(new[] { "PONG" }, host.Sent);
        }

        [Fact]
        public void DisablingEventsStopsTimers()
        {
            SettingsHost host = new SettingsHost();
            EventController controller = new EventController();
            controller.Initialize(host);

            controller.ProcessOnClickedEvent(2);
            controller.SetEnableEvent(false);
            // 1600 ms is longer than timer 0's 1000 ms, so a missing TIMER shows the timer was
            // stopped, not merely late.
            Assert.False(Pump.Until(() => host.Sent.Contains("TIMER"), 1600));
        }
    }
}
