/*
 * Builds serial-port controllers on top of SciPortBuilder: a port name is put into a
 * SciPortConfig, the inherited config-based CreatePort builds the port, and the builder's
 * _portController field is returned. The name-only overload supplies a new controller and no
 * protocol, and the callback overload also attaches receive and status handlers.
 */
using System;
using System.IO.Ports;
using MELDARIA.DRABETRO.PortController.SciPort;

namespace MELDARIA.DRABETRO.PortController.Sample
{
    public class ComPortBuilder : SciPortBuilder
    {
        public ComPortBuilder()
        {
            _portDriver = null;
            _portController = null;
            _portProtocol = null;
        }

        public PortController CreatePort(string strPortName, PortController portController, PortProtocol portProtocol)
        {
            try
            {
                var portConfig = new SciPortConfig();
                portConfig.PortName = strPortName;
                if (portController == null)
                {
                    portController = new PortController();
                }
                this.CreatePort(portConfig, portController, portProtocol);
            }
            catch (System.Exception)
            {
                // Any exception leaves the builder without a controller, so null is returned.
                _portController = null;
            }

            return _portController;
        }

        public PortController CreatePort(string strPortName)
        {
            var portController = new PortController();
            return CreatePort(strPortName, portController, null);
        }

        public PortController CreatePort(string strPortName, Action<PortController, byte[]> dlgProcessReceive, Action<PortController, int> dlgProcessChangeStatus)
        {
            PortController controller = null;
            controller = CreatePort(strPortName);
            if (controller != null)
            {
                // If the handlers cannot be attached, the controller is discarded and null is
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
