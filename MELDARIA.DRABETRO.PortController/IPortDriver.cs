/*
 * Contract for a port driver: callers attach delegates, open the port, send single bytes or
 * messages and change its settings. Received data, status codes and server accepts come back
 * through those delegates, each handed the driver that raised it. IDs for new TCP clients come
 * from a function the caller supplies. Every operation except SetReceiveBufferSize reports success
 * as a bool.
 */
using System;
using MELDARIA.DRABETRO.PortController.SockPort;
using System.Net;

namespace MELDARIA.DRABETRO.PortController
{
    public interface IPortDriver
    {
        bool AttachProcessReceive(Action<IPortDriver, byte[]> dlgProcessReceive);
        bool AttachProcessChangeStatus(Action<IPortDriver, int> dlgProcessChangeStatus);
        bool AttachProcessServerAccept(Action<IPortDriver, int> dlgProcessServerAccept);
        bool AttachGetNewClientID(Func<TCPAsyncClient, int> funcGetNewClientID);

        bool isOpen { get; }
        bool IsOpen();
        bool IsServer();
        bool IsOwnClient(TCPAsyncClient pClient);

        bool OpenPort();
        bool ClosePort();

        bool SendData(byte bData);
        bool SendMessage(byte[] tMessage);
        bool SetControl(int nEventCode, int bStatus);

        bool SetPortConfig(PortConfig portConfig);
        bool ChangePortNumber(int portNumber);
        bool ChangeEndPoint(IPEndPoint endPoint);
        bool ChangePortName(string portName);
        void SetReceiveBufferSize(int rcvBufferSize);
    }
}
