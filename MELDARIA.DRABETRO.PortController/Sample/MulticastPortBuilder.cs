/*
 * Builds multicast UDP ports by overriding UdpPortBuilder's main CreatePort; the inherited shorter
 * overloads call that method virtually, so they also produce multicast ports. The same port number
 * serves as the local port and as the group endpoint's port.
 */
using System;
using System.Net;
using System.Net.Sockets;
using MELDARIA.DRABETRO.PortController.SockPort;

namespace MELDARIA.DRABETRO.PortController.Sample
{
    public class MulticastPortBuilder : UdpPortBuilder
    {
        public MulticastPortBuilder()
        {
            _portDriver = null;
            _portController = null;
            _portProtocol = null;
        }

        public override PortController CreatePort(int portNumber, string strMultiCastAddress, PortController portController, PortProtocol portProtocol)
        {
            // Zero or negative port numbers return null before anything is built.
            if (portNumber <= 0)
            {
                return null;
            }

            try
            {
                var portConfig = new SocketPortConfig();
                portConfig.PortType = SocketPortConfig.SocketPortType.SocketPort_MULTICAST;
                portConfig.ServerPortNumber = portNumber;
                // IPAddress.Parse throws on a null or malformed address, and the catch below turns
                // that into a null result.
                portConfig.ClientEndPoint.Address = IPAddress.Parse(strMultiCastAddress);
                portConfig.ClientEndPoint.Port = portConfig.ServerPortNumber;

                if (portController == null)
                {
                    portController = new PortController();
                }
                CreatePort(portConfig, portController, portProtocol);
            }
            catch (System.Exception)
            {
                _portController = null;
            }

            return _portController;
        }
    }
}
