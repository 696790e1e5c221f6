/*
 * Provides bindable status data for a port panel. UnitStatusInfo pairs a display text with a
 * brush. PanelStatusBase keeps a table of these keyed by UnitBase port status codes plus -1, and
 * holds the current status. SetUnitStatus raises PropertyChanged for CtrolButtonText,
 * UnitStatusText, UnitStatusColor and IsEditEnable together, and their getters compute fresh
 * values from _unitStatus on each read. The string properties notify only when a new value differs
 * from the stored one.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;

namespace BASE.UNUIT
{
	public class UnitStatusInfo
	{
		public UnitStatusInfo( String text, System.Windows.Media.SolidColorBrush color )
		{
			Text = text;
			Color = color;
		}
		public String Text
		{
			get;
			set;
		}
		public SolidColorBrush Color
		{
			get;
			set;
		}
	}

	public class PanelStatusBase : INotifyPropertyChanged
	{
		#region protected variable

		protected static readonly string c_stringUnitStatusText_Connect = "接続完了";
		protected static readonly string c_stringUnitStatusText_Wait = "接続待受け";
		protected static readonly string c_stringUnitStatusText_Close = "未接続";
		protected static readonly int c_nUnitStatusKey_Else = -1;
		protected static readonly string c_stringUnitStatusText_Else = "その他";
		protected static readonly string c_stringCtrlButtonText_Connect = "接続";
		protected static readonly string c_stringCtrlButtonText_Wait = "待受開始";
		protected static readonly string c_stringCtrlButtonText_Break = "切断";
		protected System.Collections.Generic.Dictionary<int, UnitStatusInfo> _dicUnitStatus;
		protected int _unitStatus;
		protected String _title;
		protected string _portType;
		protected string _targetAddr;
		protected string _targetPort;
		#endregion

		public PanelStatusBase()
		{
			_title = String.Empty;
			_portType = String.Empty;
			_targetAddr = String.Empty;
			_targetPort = String.Empty;

			_dicUnitStatus = new System.Collections.Generic.Dictionary<int, UnitStatusInfo>()
				{ { UnitBase.c_PortStatus_Close, new UnitStatusInfo( c_stringUnitStatusText_Close, Brushes.Gray ) }, 
				{ UnitBase.c_PortStatus_Wait, new UnitStatusInfo( c_stringUnitStatusText_Wait, Brushes.Gray ) }, 
				{ UnitBase.c_PortStatus_Connect, new UnitStatusInfo( c_stringUnitStatusText_Connect, Brushes.Blue ) },
				{ c_nUnitStatusKey_Else, new UnitStatusInfo( c_stringUnitStatusText_Else, Brushes.Gray ) } };
			// _unitStatus starts at 0, which equals c_PortStatus_Close, so this call sees no
			// change and raises no notification.
			SetUnitStatus( UnitBase.c_PortStatus_Close );
		}

		/// <summary>
		/// Returns false and changes nothing if either argument is null or empty; otherwise it sets
		/// PortType before Title.
		/// </summary>
		public bool Initialize( string type, string title )
		{
			if ( string.IsNullOrEmpty( type ) )
			{
				return false;
			}
			if ( string.IsNullOrEmpty( title ) )
			{
				return false;
			}

			PortType = type;
			Title = title;
			return true;
		}
		public event PropertyChangedEventHandler PropertyChanged;
		public void NotifyPropertyChanged( string PropertyName )
		{
			PropertyChangedEventArgs args = new PropertyChangedEventArgs( PropertyName );
			if ( PropertyChanged != null )
			{
				PropertyChanged( this, args );
			}
		}

		public virtual bool SetUnitStatus( int status )
		{
			bool result = false;
			// Notifies only on an actual change and returns true in that case; setting the same
			// status again returns false.
			if ( _unitStatus != status )
			{
				_unitStatus = status;
				NotifyPropertyChanged( "CtrolButtonText" );
				NotifyPropertyChanged( "UnitStatusText" );
				NotifyPropertyChanged( "UnitStatusColor" );
				NotifyPropertyChanged( "IsEditEnable" );
				result = true;
			}

			return result;
		}
		public int GetUnitStatus()
		{
			return _unitStatus;
		}
		protected virtual string GetUnitStatusText()
		{
			string result = ( "" );
			// Only the Connect status reads its own entry; Wait, Received and any other code show
			// the Close text. Example: status 0x01 gives the Close entry's text.
			if ( _unitStatus == UnitBase.c_PortStatus_Connect )
			{
				result = ( _dicUnitStatus[_unitStatus].Text );
			}
			else
			{
				result = ( _dicUnitStatus[UnitBase.c_PortStatus_Close].Text );
			}
			return result;
		}
		protected virtual SolidColorBrush GetUnitStatusColor()
		{
			SolidColorBrush result = Brushes.Gray;
			// Connect gives the blue brush, and every other status gives the Close entry's gray
			// brush.
			if ( _unitStatus == UnitBase.c_PortStatus_Connect )
			{
				result = ( _dicUnitStatus[_unitStatus].Color );
			}
			else
			{
				result = ( _dicUnitStatus[UnitBase.c_PortStatus_Close].Color );
			}
			return result;
		}
		protected virtual string GetCtrolButtonText()
		{
			// While connected the button offers the Break text; in every other status it offers
			// the Connect text.
			string result = c_stringCtrlButtonText_Connect;
			if ( _unitStatus == UnitBase.c_PortStatus_Connect )
			{
				result = c_stringCtrlButtonText_Break;
			}
			return result;
		}
		public string Title
		{
			get
			{
				return _title;
			}
			set
			{
				// Raises PropertyChanged only when the new value differs from the stored one.
				if ( !_title.Equals( value ) )
				{
					_title = value;
					NotifyPropertyChanged( "Title" );
				}
			}
		}
		public string PortType
		{
			get
			{
				return _portType;
			}
			set
			{
				if ( !_portType.Equals( value ) )
				{
					_portType = value;
					NotifyPropertyChanged( "PortType" );
				}
			}
		}

		public string TargetAddr
		{
			get
			{
				return _targetAddr;
			}
			set
			{
				if ( !_targetAddr.Equals( value ) )
				{
					_targetAddr = value;
					NotifyPropertyChanged( "TargetAddr" );
				}
			}
		}
		public string TargetPort
		{
			get
			{
				return _targetPort;
			}
			set
			{
				if ( !_targetPort.Equals( value ) )
				{
					_targetPort = value;
					NotifyPropertyChanged( "TargetPort" );
				}
			}
		}
		public String UnitStatusText
		{
			get
			{
				return GetUnitStatusText();
			}
			set
			{
				// The value is ignored; the setter only re-raises the notification so bindings
				// read the getter again.
				NotifyPropertyChanged( ( "UnitStatusText" ) );
			}
		}
		public SolidColorBrush UnitStatusColor
		{
			get
			{
				return GetUnitStatusColor();
			}
			set
			{
				NotifyPropertyChanged( ( "UnitStatusColor" ) );
			}
		}
		public string CtrolButtonText
		{
			get
			{
				return GetCtrolButtonText();
			}
		}
		public bool IsEditEnable
		{
			get
			{
				// Editing is allowed only in the Close status; Wait, Connect and Received all
				// disable it.
				bool result = false;
				if ( _unitStatus == UnitBase.c_PortStatus_Close )
				{
					result = true;
				}
				return result;
			}
			set
			{
				NotifyPropertyChanged( "IsEditEnable" );
			}
		}

	}
}
