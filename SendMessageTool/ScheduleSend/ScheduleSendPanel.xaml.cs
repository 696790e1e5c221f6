/*
 * Code-behind of the schedule-send user control that turns button clicks into parameterless
 * events. Each wired click handler raises its matching event, and
 * ScheduleSendController.Initialize subscribes to all six, so the panel keeps no schedule state of
 * its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace SendMessageTool.ScheduleSend {
    /// <summary>
    /// ScheduleSendPanel.xaml 的交互逻辑
    /// </summary>
    public partial class ScheduleSendPanel : UserControl
    {
        /// <summary>
        /// The events are internal, so only code in the same assembly, such as the controller, can
        /// subscribe to them.
        /// </summary>
        public delegate void ButtonClickedHandler();
        internal event ButtonClickedHandler OnStartStopClicked;
        internal event ButtonClickedHandler OnResetClicked;
        internal event ButtonClickedHandler OnNextClicked;
        internal event ButtonClickedHandler OnPreviousClicked;
        internal event ButtonClickedHandler OnNextPatternClicked;
        internal event ButtonClickedHandler OnPreviousPatternClicked;

        public ScheduleSendPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each handler checks for subscribers first, so a click before the controller's Initialize
        /// runs does nothing instead of throwing a NullReferenceException.
        /// </summary>
        private void btnSchedulePlay_Click(object sender, RoutedEventArgs e)
        {
            if (null != OnStartStopClicked)
            {
                OnStartStopClicked();
            }
        }

        private void btnScheduleReset_Click(object sender, RoutedEventArgs e)
        {
            if (null != OnResetClicked)
            {
                OnResetClicked();
            }
        }

        private void btnScheduleNext_Click(object sender, RoutedEventArgs e)
        {

            if (null != OnNextClicked)
            {
                OnNextClicked();
            }

        }

        private void btnSchedulePre_Click(object sender, RoutedEventArgs e)
        {

            if (null != OnPreviousClicked)
            {
                OnPreviousClicked();
            }

        }

        private void btnPatternNext_Click(object sender, RoutedEventArgs e)
        {

            if (null != OnNextPatternClicked)
            {
                OnNextPatternClicked();
            }
        }

        private void btnPatternPre_Click(object sender, RoutedEventArgs e)
        {
            if (null != OnPreviousPatternClicked)
            {
                OnPreviousPatternClicked();
            }
        }

        private void btnPatPre_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnPatNext_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
