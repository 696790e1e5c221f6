/*
 * Holds data for a connection target. TargetDevice keeps an address, TCP port and name, defaults
 * to empty strings and port 1, and can be copied from another instance. ClientPortInfo pairs a
 * PortController with a fresh TargetDevice, a client id, and stream and PIO report flags that
 * start false.
 */
using System.Windows;
using System.Windows.Controls;
using MELDARIA.DRABETRO.PortController;

namespace BASE.UNUIT
{
    public class TargetDevice
    {
        public TargetDevice()
        {
            Address = string.Empty;
            PortNo = 1;
            Name = string.Empty;
        }
        public TargetDevice( string ipAddr, int tcpPortNo, string name )
        {
            Address = ipAddr;
            PortNo = tcpPortNo;
            Name = name;
        }
        /// <summary>
        /// Copies the three values from device, which must not be null.
        /// </summary>
        public TargetDevice( TargetDevice device )
        {
            Address = device.Address;
            PortNo = device.PortNo;
            Name = device.Name;
        }
        /// <summary>
        /// Restores the same defaults as the parameterless constructor.
        /// </summary>
        public void Clear()
        {
            Address = string.Empty;
            PortNo = 1;
            Name = string.Empty ;
        }
        public string Address { get; set; }
        public int PortNo { get; set; }
        public string Name { get; set; }
    }

	public class ClientPortInfo
    {
        public ClientPortInfo(UnitRemoteBase unit)
        {
            portController = null;
            device = new TargetDevice();
            ClientID = 0;
            IsStreamReport = false;
            IsPioReport = false;
        }
        public ClientPortInfo( PortController portController, UnitRemoteBase unit, int idClient )
		{
            this.portController = portController;
            device = new TargetDevice();
            ClientID = idClient;
            IsStreamReport = false;
            IsPioReport = false;
        }

        public PortController portController { get; set; }
        public TargetDevice device { get; set; }
        public int ClientID { get; set; }
        public bool IsStreamReport { get; set; }
        public bool IsPioReport { get; set; }
    }
}
