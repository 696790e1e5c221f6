/*
 * Builds a TCP client port controller from a remote port number and address text, with an optional
 * local port. A port number above zero leads to the five-argument CreatePort, which fills a
 * SocketPortConfig and passes it, with the controller and protocol, to the base builder. The
 * result is read back from the inherited _portController field. Overloads that take delegates
 * build the controller first, then attach the handlers, and drop the controller if attaching
 * fails.
 */
using System;
using System.Linq;

using MELDARIA.DRABETRO.PortController.SockPort;
using System.Net;

namespace MELDARIA.DRABETRO.PortController.Sample
{
    public class TcpClientPortBuilder : SocketPortBuilder
    {
        /// <summary>
        /// Clears the inherited driver, controller and protocol fields, so a new builder holds
        /// nothing until CreatePort runs.
        /// </summary>
        public TcpClientPortBuilder() 
            : base()
        {
            _portDriver = null;
            _portController = null;
            _portProtocol = null;
        }


        public PortController CreatePort(int portNumber, string strIpAddress, int localPortNumber, PortController portController, PortProtocol portProtocol)
        {
            // A port of zero or below returns null before any config is built, and _portController
            // keeps its previous value.
            if (portNumber <= 0)
                return null;

            try
            {
                SocketPortConfig portConfig = new SocketPortConfig();
                portConfig.PortType = SocketPortConfig.SocketPortType.SocketPort_TcpClient;
                // IPAddress.Parse throws on text that is not an address, and the catch below turns
                // that into a null result.
                portConfig.ClientEndPoint.Address = IPAddress.Parse(strIpAddress);
                portConfig.ClientEndPoint.Port = portNumber;
                // A local port of zero or below leaves LocalEndPoint as SocketPortConfig set it.
                // For example, the two-argument overload passes 0 here.
                if (0 < localPortNumber)
                {
                    portConfig.LocalEndPoint = new IPEndPoint(IPAddress.Any, localPortNumber);
                }

                if (portController == null)
                    portController = new PortController();

                CreatePort(portConfig, portController, portProtocol);
            }
            catch (Exception)
            {
                _portController = null;
            }

            // This returns the field rather than the local portController, so a controller
            // supplied by the caller comes back only if the base CreatePort stored it.
            return _portController;
        }


        public PortController CreatePort(int portNumber, string strIpAddress, PortController portController, PortProtocol portProtocol)
        {
            return CreatePort(portNumber, strIpAddress, 0, portController, portProtocol);
        }

        public PortController CreatePort(int portNumber, string strIpAddress, int localPortNumber)
        {
            if (portNumber <= 0)
                return null;

            var portController = new PortController();
            return CreatePort(portNumber, strIpAddress, localPortNumber, portController, null);
        }

        public PortController CreatePort(int portNumber, string strIpAddress)
        {
            return CreatePort(portNumber, strIpAddress, 0);
        }


        public PortController CreatePort(int portNumber, string strIpAddress, int localPortNumber,
            Action<PortController, byte[]> dlgProcessReceive,
            Action<PortController, int> dlgProcessChangeStatus)
        {
            PortController portController = null;

            portController = CreatePort(portNumber, strIpAddress, localPortNumber);
            if (portController != null)
            {
                // If attaching fails, both the field and the returned value are set to null.
                if (AttachProcess(dlgProcessReceive, dlgProcessChangeStatus) == false)
                {
                    _portController = null;
                    portController = null;
                }
            }

            return portController;
        }

        public PortController CreatePort(int portNumber, string strIpAddress,
            Action<PortController, byte[]> dlgProcessReceive,
            Action<PortController, int> dlgProcessChangeStatus)
        {
            return CreatePort(portNumber, strIpAddress, 0, dlgProcessReceive, dlgProcessChangeStatus);
        }
    }
}
