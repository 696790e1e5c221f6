/*
 * Defines the callback signature for dispatcher events: a sender object plus DispatcherEventArgs.
 */
namespace MELDARIA.DRABETRO.PortController
{
    public delegate void  DispatcherEventHandler(object sender, DispatcherEventArgs eventArgs);
}
