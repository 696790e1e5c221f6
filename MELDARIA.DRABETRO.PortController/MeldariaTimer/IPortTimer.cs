/*
 * Binds a timer to a protocol, then sets or resets timers by integer ID.
 */
namespace MELDARIA.DRABETRO.PortController.MeldariaTimer
{
    public interface IPortTimer
    {
        bool AttachProtocol(IPortProtocol portProtocol);

        bool SetTimer(int nTimerID, int nTimerCount, bool bRestart);

        bool ResetTimer(int nTimerID);
    }
}
