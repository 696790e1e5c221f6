/*
 * Builds UDP socket ports. A SocketPortConfig receives the UDP type, a local port number and a
 * remote endpoint on that same port, and is passed with a controller and an optional protocol to
 * the config-based CreatePort; the builder's _portController field is returned. The shorter
 * overloads create the controller and, when given, attach receive and status callbacks.
 */
using System;
using System.Net;
using System.Net.Sockets;

using MELDARIA.DRABETRO.PortController.SockPort;

namespace MELDARIA.DRABETRO.PortController.Sample
{
    public class UdpPortBuilder : SocketPortBuilder
    {
        public UdpPortBuilder()
        {
            _portDriver = null;
            _portController = null;
            _portProtocol = null;
        }

        public virtual PortController CreatePort(int portNumber, string strIpAddress, PortController portController, PortProtocol portProtocol)
        {
            // Zero or negative port numbers are refused before any object is built.
            if (portNumber <= 0)
            {
                return null;
            }

            try
            {
                var portConfig = new SocketPortConfig();
                portConfig.PortType = SocketPortConfig.SocketPortType.SocketPort_UDP;
                portConfig.ServerPortNumber = portNumber;
                portConfig.ClientEndPoint.Address = IPAddress.Parse(strIpAddress);
                // The local and remote ports are the same number.
                portConfig.ClientEndPoint.Port = portConfig.ServerPortNumber;

                if (portController == null)
                {
                    portController = new PortController();
                }
                CreatePort(portConfig, portController, portProtocol);
            }
            catch (System.Exception)
            {
                // An unparseable address or any other exception yields null.
                _portController = null;
            }

            return _portController;
        }

        public PortController CreatePort(int portNumber, string strIpAddress)
        {
            if (portNumber <= 0)
            {
                return null;
            }
            var portController = new PortController();
            // This is a virtual call, so a derived builder's override of the four-argument
            // overload handles it.
            return CreatePort(portNumber, strIpAddress, portController, null);
        }

        public PortController CreatePort(int portNumber, string strIpAddress, Action<PortController, byte[]> dlgProcessReceive, Action<PortController, int> dlgProcessChangeStatus)
        {
            PortController controller = null;
            controller = CreatePort(portNumber, strIpAddress);
            if (controller != null)
            {
                // If the callbacks cannot be attached, the controller is discarded and null is
                // returned.
                if (!AttachProcess(dlgProcessReceive, dlgProcessChangeStatus))
                {
                    _portController = null;
                    controller = null;
                }
            }
            return controller;
        }
    }

}
