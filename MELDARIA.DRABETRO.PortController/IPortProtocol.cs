/*
 * Contract for a protocol layer that is fed received bytes, port status changes and timer ticks.
 * It hands outgoing answers, decoded messages and status changes back through delegates the caller
 * attaches.
 */
using System;

namespace MELDARIA.DRABETRO.PortController
{
    public interface IPortProtocol
    {
        bool AttachProcessSendAnswer(Action<IPortProtocol, byte[]> dlgProcessSendAnswer);
        bool AttachProcessReceiveMessage(Action<IPortProtocol, byte[]> dlgReceiveMessage);
        bool AttachProcessChangeStatus(Action<IPortProtocol, int> dlgProcessChangeStatus);

        bool SetSendMessage(byte[] tMessage);
        bool OnReceive(byte[] tRcvData);
        bool OnPortStatusChange(int nStatus);
        bool OnTimer(int nTimerID);
    }
}
