using System;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace BASE.UNUIT
{
	/// <summary>
	/// parameter for DispatcherCompletedEventHandler
	/// </summary>
	public class DispatcherEventArgs : EventArgs
	{
		public const string c_msgNormalExitThread = "Normal Exit Thread";
		public bool result;
		public string message;

		/// <summary>
		/// Dispatcher Event argument constructor
		/// </summary>
		public DispatcherEventArgs()
		{
			result = true;
			message = c_msgNormalExitThread;
		}

		/// <summary>
		/// Dispatcher Event argument constructor
		/// </summary>
		/// <param name="result">true=success</param>
		/// <param name="message">exit message</param>
		public DispatcherEventArgs( bool result, string message )
		{
			this.result = result;
			this.message = message;
		}
	}

	/// <summary>
	/// Unit Dispatcher class for Unit Dispatcher
	/// User to create Dispatcher and treat Dispatcher's Exit event
	/// </summary>
	public class UnitDispatcher
	{
		//Dispatcher Completed event handler
		public event DispatcherEventHandler Exit;

		/// <summary>
		/// create Unit MessageQueue Dispatcher and Exit event handler
		/// </summary>
		/// <return>"UnitBase" MessageQueue Dispatcher</return>
		public Dispatcher BackgroundDispatcher( string nameUnitClass )
		{
			// .Result blocks the caller until the worker thread has created its dispatcher.
			return ( CreateDispatcher( nameUnitClass ).Result );
		}

		/// <summary>
		/// create new thread and dispatcher
		/// </summary>
		/// <param name="nameUnitClass">name to distinguish thread</param>
		/// <returns></returns>
		private Task<Dispatcher> CreateDispatcher( string nameUnitClass )
		{
			TaskCompletionSource<Dispatcher> tskCompletion = new TaskCompletionSource<Dispatcher>();

			Thread thd = new Thread(
				new ThreadStart(
					() =>
					{
					DispatcherEventArgs exitArgs = new DispatcherEventArgs();
					try
					{
						//get dispatcher
						Dispatcher newDispatcher = Dispatcher.CurrentDispatcher;
						// The result is published before Dispatcher.Run so the waiting caller is
						// released; work queued before Run starts waits in the queue.
						tskCompletion.SetResult( newDispatcher );

						//register shutdown event
						Application.Current.Dispatcher.InvokeAsync( () =>
						{
							Application.Current.Exit += ( sender, e ) =>
							{
								newDispatcher.InvokeShutdown();
							};
						} );

						//start dispatcher
						Dispatcher.Run();
					}
					catch ( Exception ex )
					{
						exitArgs.result = false;
						exitArgs.message = ex.ToString();
					}
					finally
					{
						// Exit fires on the worker thread when the loop ends, whether it ended
						// normally or by exception.
						if ( Exit != null )
						{
							Exit( this, exitArgs );
						}
					}
				}
				)
				);

			if ( nameUnitClass != string.Empty )
			{
				thd.Name = nameUnitClass;
			}
			// STA lets WPF objects be created on this thread.
			thd.SetApartmentState( ApartmentState.STA );
			thd.Start();

			return tskCompletion.Task;
		}
	}
}
