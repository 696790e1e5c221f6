/*
 * Keeps the dispatchers a unit works with: _appDispatcher for the application thread, and
 * _dspCallback for callbacks. CreateUnitDispatcher points _dspCallback at a dispatcher running on
 * a new STA background thread. SetAppDispatcher fills _dspCallback only while it is still null, so
 * calling it after CreateUnitDispatcher keeps the background dispatcher.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;


namespace BASE.UNUIT
{
	public class UnitBase
	{
		#region const
		/// <summary>
		/// Port status codes; PanelStatusBase also uses them as keys of its status table.
		/// </summary>
		public const int c_PortStatus_Close = ( 0x00 );
		public const int c_PortStatus_Wait = ( 0x01 );
		public const int c_PortStatus_Connect = ( 0x02 );
		public const int c_PortStatus_Received = ( 0x03 );
		#endregion

		#region Protected variable
		protected Dispatcher _appDispatcher;
		protected Dispatcher _dspCallback;
		protected UnitDispatcher _unitDispatcher;
		#endregion
		#region UnitBase
		public UnitBase()
		{
			_appDispatcher = Dispatcher.CurrentDispatcher;
			_dspCallback = null;
			_unitDispatcher = null;
		}
		#endregion
		#region SetDispatcher
		public bool SetAppDispatcher( Dispatcher appDispatcher )
		{
			bool result = false;
			try
			{
				if ( appDispatcher != null )
				{
					_appDispatcher = appDispatcher;
				}
				else
				{
					// A null argument falls back to the dispatcher of the calling thread.
					_appDispatcher = Dispatcher.CurrentDispatcher;
				}

				if ( _dspCallback == null )
				{
					_dspCallback = _appDispatcher;
				}

				result = true;
			}
			catch ( Exception )
			{
				result = false;
			}

			return result;
		}
		#endregion

		#region CreateUnitDispatcher
		///<summary>
		///Create Unit MessageQueue Dispatcher
		///</summary>
		///<return>"UnitBase" MessageQueue Dispatcher</return>
		internal Dispatcher CreateUnitDispatcher()
		{
			return CreateUnitDispatcher( null );
		}
		#endregion

		#region CreateUnitDispatcher
		///<summary>
		///Create Unit MessageQueue Dispatcher
		///</summary>
		///<return>"UnitBase" MessageQueue Dispatcher</return>
		internal Dispatcher CreateUnitDispatcher( object unit )
		{
			Dispatcher result = null;
			try
			{
				string nameUnitClass = string.Empty;

				if ( unit != null )
				{
					nameUnitClass = unit.ToString();
				}

				_unitDispatcher = new UnitDispatcher();
				// Blocks until the new thread publishes its dispatcher; the thread is named after
				// unit.ToString() when that text is not empty.
				_dspCallback = _unitDispatcher.BackgroundDispatcher( nameUnitClass );

				result = _dspCallback;
			}
			catch ( Exception )
			{
				result = null;
			}

			return result;
		}
		#endregion
	}
}
