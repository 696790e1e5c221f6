/*
 * Declares the callback signature for dispatcher events that carry DispatcherEventArgs.
 */
namespace BASE.UNUIT
{
	public delegate void DispatcherEventHandler(object sender, DispatcherEventArgs eventArgs);
}
