/*
 * Builds a TCP server port controller for a given port number. The three-argument CreatePort fills
 * a SocketPortConfig, using the number as both the server port and the client endpoint port. It
 * passes the config, with the controller and protocol, to the base builder, and the result is the
 * inherited _portController field. The delegate overloads build with a new controller.
 * AttachProcess then wires the receive, status, accept and client-protocol handlers onto it, and
 * the controller is discarded if that fails.
 */
using System;

using MELDARIA.DRABETRO.PortController.SockPort;

namespace MELDARIA.DRABETRO.PortController.Sample
{
    public class TcpServerPortBuilder : SocketPortBuilder
    {
        /// <summary>
        /// Starts with no controller, so AttachProcess returns false until a CreatePort call
        /// succeeds.
        /// </summary>
        public TcpServerPortBuilder()
            : base()
        {
            _portDriver = null;
            _portController = null;
            _portProtocol = null;
        }


        public PortController CreatePort(int portNumber, PortController portController, PortProtocol portProtocol)
        {
            try
            {
                SocketPortConfig portConfig = new SocketPortConfig();
                portConfig.PortType = SocketPortConfig.SocketPortType.SocketPort_TcpServer;
                portConfig.ServerPortNumber = portNumber;
                portConfig.ClientEndPoint.Port = portNumber;
            
                if (portController == null)
                    portController = new PortController();

                CreatePort(portConfig, portController, portProtocol);
            }
            catch (Exception)
            {
                // Any exception while configuring or building, including one from the base
                // CreatePort, leaves the builder with no controller, and null is returned.
                _portController = null;
            }

            return _portController;
        }


        public PortController CreatePort(int portNumber)
        {
            var portController = new PortController();
            return CreatePort(portNumber, portController, null);
        }


        public PortController CreatePort(int portNumber,
            Action<PortController, byte[]> dlgProcessReceive,
            Action<PortController, int> dlgProcessChangeStatus,
            Action<PortController, PortController, int> dlgProcessServerAccept,
            Func<PortProtocol> dlgCreateClientProtocol)
        {
            PortController portController = null;
            
            portController = CreatePort(portNumber);
            if (portController != null)
            {
                if (AttachProcess(dlgProcessReceive, dlgProcessChangeStatus, dlgProcessServerAccept, dlgCreateClientProtocol) == false)
                {
                    _portController = null;
                    portController = null;
                }
            }

            return portController;
        }

        public PortController CreatePort(int portNumber,
            Action<PortController, byte[]> dlgProcessReceive,
            Action<PortController, int> dlgProcessChangeStatus)
        {
            // The accept handler and the client-protocol factory are passed as null and are
            // attached to the controller as null.
            return CreatePort(portNumber, dlgProcessReceive, dlgProcessChangeStatus, null, null);
        }

        public bool AttachProcess(Action<PortController, byte[]> dlgProcessReceive,
            Action<PortController, int> dlgProcessChangeStatus,
            Action<PortController, PortController, int> dlgProcessServerAccept,
            Func<PortProtocol> dlgCreateClientProtocol)
        {
            bool bResult = false;

            // This returns false only when no controller has been built. The results of the Attach
            // calls are not checked, so true does not mean every handler was taken.
            if (_portController != null)
            {
                _portController.AttachProcessReceive(dlgProcessReceive);
                _portController.AttachProcessChangeStatus(dlgProcessChangeStatus);
                _portController.AttachProcessServerAccept(dlgProcessServerAccept);
                _portController.AttachCreateClientProtocol(dlgCreateClientProtocol);

                bResult = true;
            }

            return bResult;
        }
    }
}
