/*
 * Reads the SystemSetting.xml that ships beside the tests and checks both its parsed values and
 * the binary form SystemSettings can write and read back. A missing or non-XML file must give
 * null, and the UnitRemoteClientConfigLoader reads the connection fields from the same file.
 */
using System.IO;
using BASE.UNUIT;
using Xunit;

namespace SendMessageTool.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ShippedSettingFileIsReadFromTheWorkingFolder()
        {
            // A bare file name is resolved against the folder GetCurrentFilePath uses, and the
            // full path is kept in _pathSettingFileName.
            SystemSettings data = new SystemSettingController().ReadSettingFile("SystemSetting.xml");

            Assert.NotNull(data);
            Assert.Equal(SystemSettingController.GetCurrentFilePath("SystemSetting.xml"), data._pathSettingFileName);
            Assert.Equal("UnitTcpClient.dll", data.strUnitDllFileName);
            Assert.Equal("127.0.0.1", data.strTargetIpAddr);
            Assert.Equal(2, data.infoCtrlButtonAreaSize.nRowSize);
            Assert.Equal(3, data.infoCtrlButtonAreaSize.nColumnSize);
            Assert.Equal(new[] { "STATUS" }, data.listSendMsgButton.Find(b => b.nIndex == 1).listSendMessage);
            // Event lookups return CtrlEventData records; schedule 0, step 1 waits 3 and sends
            // STEP2.
            Assert.Equal(0, data.GetOnConnectedEvent().nCtrlButtonNo);
            Assert.Equal(0, data.GetOnClickedEvent(2).nCtrlTimerNo);
            Assert.Equal(new[] { "TIMER" }, data.GetOnTimerEvent(0).listSendMessage);
            Assert.True(data.IsScheduleEvent());
            Assert.Equal(3, data.GetScheduleEvent(0, 1).nWaitTime);
            Assert.Equal(new[] { "STEP2" }, data.GetScheduleEvent(0, 1).listSendMessage);
        }

        [Fact]
        public void BinarySettingDataReadsBackWhatWasWritten()
        {
            SystemSettingController controller = new SystemSettingController();
            SystemSettings written = controller.ReadSettingFile("SystemSetting.xml");
            written.infoCtrlButtonAreaSize.nRowSize = 4;
            written.listSendMsgButton[1].strButtonTitle = "Query";
            written.listSendMsgButton[1].listSendMessage[0] = "QUERY";
            written.listScheduleEvent[0].listEvent[1].nWaitTime = 7;
            written.listScheduleEvent[0].listEvent[1].listSendMessage[0] = "STEPX";

            // A second read gives an unmodified copy, so every value changed in written can only
            // arrive through GetSettingData and SetSettingData.
            SystemSettings read = controller.ReadSettingFile("SystemSetting.xml");
            Assert.True(read.SetSettingData(written.GetSettingData()));
            Assert.Equal(4, read.infoCtrlButtonAreaSize.nRowSize);
            // Values left untouched, such as the column count and the 1000 timer value, must
            // survive the round trip as well.
            Assert.Equal(3, read.infoCtrlButtonAreaSize.nColumnSize);
            Assert.Equal(1, read.listSendMsgButton[1].nIndex);
            Assert.Equal("Query", read.listSendMsgButton[1].strButtonTitle);
            Assert.Equal(new[] { "QUERY" }, read.listSendMsgButton[1].listSendMessage);
            Assert.Equal(1000, read.GetOnClickedEvent(2).nSetTimerValue);
            Assert.Equal(7, read.GetScheduleEvent(0, 1).nWaitTime);
            Assert.Equal(new[] { "STEPX" }, read.GetScheduleEvent(0, 1).listSendMessage);
        }

        [Fact]
        public void MissingOrBrokenSettingFileGivesNull()
        {
            SystemSettingController controller = new SystemSettingController();
            // A missing file returns null rather than throwing.
            Assert.Null(controller.ReadSettingFile("NoSuchSetting.xml"));

            string path = Path.Combine(Path.GetTempPath(), "SendMessageToolBroken.xml");
            File.WriteAllText(path, "this is not xml");
            // ReadFile takes a full path; content that is not XML also gives null, and the
            // temporary file is removed afterwards.
            Assert.Null(controller.ReadFile(path));
            File.Delete(path);
        }

        [Fact]
        public void LinkModuleReadsTheSameFile()
        {
            UnitClientConfigData data = new UnitRemoteClientConfigLoader().ReadFile(
                SystemSettingController.GetCurrentFilePath("SystemSetting.xml"));

            Assert.NotNull(data);
            Assert.Equal("127.0.0.1", data.strTargetIpAddr);
            // The port number is read as the text 5000, not as an integer.
            Assert.Equal("5000", data.strTargetPortNo);
            Assert.Equal("Send Message Tool", data.strToolTitle);
        }
    }
}
