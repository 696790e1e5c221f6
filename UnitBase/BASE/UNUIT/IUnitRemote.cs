/*
 * Defines the contract for a remote communication unit: setup from a file and a grid, connecting
 * to a device, per-client sending and connection checks, status, port type name, and timestamped
 * text for traffic.
 */
using System.Windows.Controls;

using MELDARIA.DRABETRO.PortController;

namespace BASE.UNUIT
{
	public interface IUnitRemote
	{
		bool		Initialize(string pathFileName, Grid gridController);
		bool		Connect(TargetDevice device);
		bool		Disconnect();
		bool		SendMessage(int idClient, byte[] message);
        string      GetTimeText(PortController.PortDirection eDirection, byte[] message);
        string      GetTimeText(PortController.PortDirection eDirection, string message);
		/// <summary>
		/// The client id defaults to the controller's default id, so callers with a single
		/// connection can omit it.
		/// </summary>
		bool		IsConnected(int idClient = (int)PortController.PortControllerId.ID_DEFAULT);
        bool        IsServerPort();
		int			GetStatus();
		string		GetPortTypeName();

	}
}
