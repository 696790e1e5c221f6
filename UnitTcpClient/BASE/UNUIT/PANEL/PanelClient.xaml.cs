/*
 * Builds a WPF user control that shows a unit's connection settings and passes on clicks of its
 * connect button. PanelBuilder creates one PanelClient and places it in a caller's Grid at the
 * row, column and span constants from UnitConfigLoader. The panel's DataContext is a new
 * PanelStatus, filled from a UnitClientConfigData. Initialize must run before AttachHandler,
 * because AttachHandler subscribes to the panel that Initialize stored and returns false while
 * none exists. A click then invokes whatever handlers were attached.
 */
using System;
using System.Windows;
using System.Windows.Controls;


using UnitBase.BASE.UNUIT;

using BASE.UNUIT.PANEL;

namespace BASE.UNUIT.PANEL
{
    /// <summary>
    /// PanelClient.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class PanelClient : UserControl
    {
        public delegate void ButtonClickedHandler();
        /// <summary>
        /// Subscribed through PanelBuilder.AttachHandler and raised only by the connect button's
        /// click handler.
        /// </summary>
        public event ButtonClickedHandler OnConnctClicked;

        public PanelClient()
        {
            OnConnctClicked = null;
            InitializeComponent();
        }

        /// <summary>
        /// Invokes the handlers only when at least one is subscribed, so a click before
        /// AttachHandler does nothing.
        /// </summary>
        private void btnConnct_Click(object sender, RoutedEventArgs e)
        {
            if(OnConnctClicked != null)
            {
                OnConnctClicked();
            }
        }
    }

    public class PanelBuilder
    {
        /// <summary>
        /// Set only by a successful CreatePanel; AttachHandler needs it to be non-null.
        /// </summary>
        protected PanelClient _panel;
        public PanelBuilder()
        {
            _panel = null;
        }

        /// <summary>
        /// Returns null when either argument is null or the panel cannot be created. Otherwise it
        /// returns the same object the panel uses as DataContext, with port type, title, address
        /// and port copied in.
        /// </summary>
        public PanelStatus Initialize(Grid gridController,
                                        UnitClientConfigData unitConfigData,
                                        string type)
        {
            if(gridController == null)
            {
                return (null);
            }
            if(unitConfigData == null)
            {
                return (null);
            }

            PanelStatus status = new PanelStatus();
            if(this.CreatePanel(gridController, status))
            {
                status.PortType = type;
                status.Title = unitConfigData.strToolTitle;
                status.TargetAddr = unitConfigData.strTargetIpAddr;
                status.TargetPort = unitConfigData.strTargetPortNo;
            }
            else
            {
                status = null;
            }

            return (status);
        }

        protected bool CreatePanel(Grid gridController, PanelStatus status)
        {
            bool result = false;
            if(gridController == null)
            {
                return (false);
            }

            try
            {
                PanelClient panel = new PanelClient();

                // The status object is shared, not copied, so later changes to its properties act
                // on the panel's DataContext.
                panel.DataContext = status;

                panel.SetValue(Grid.RowProperty, UnitConfigLoader.c_panelGridRow);
                panel.SetValue(Grid.ColumnProperty, UnitConfigLoader.c_panelGridColumn);
                panel.SetValue(Grid.ColumnSpanProperty, UnitConfigLoader.c_panelGridColumnSpan);

                gridController.Children.Add(panel);

                _panel = panel;

                result = true;
            }
            catch(Exception)
            {
                // Any exception while constructing or placing the panel gives false and leaves
                // _panel unchanged.
                result = false;
            }
            return (result);
        }

        public bool AttachHandler(PanelClient.ButtonClickedHandler OnConnctHandler)
        {
            bool result = false;
            if(_panel != null)
            {
                _panel.OnConnctClicked += OnConnctHandler;
                result = true;
            }
            return (result);
        }
    }

    public class PanelStatus : PanelStatusBase
    {
        public PanelStatus() : base()
        {
        }
    }
}
