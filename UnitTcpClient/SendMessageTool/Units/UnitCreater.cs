/*
 * Creates a UnitRemoteClient from a configuration file and a grid and returns it as a
 * UnitRemoteBase. If Initialize fails, it returns null instead, so callers get either a unit with
 * its panel placed or nothing.
 */
using BASE.UNUIT;
using BASE.UNUIT.PANEL;
using UnitBase.BASE.UNUIT;
using System.Xml.Serialization;
using MELDARIA.DRABETRO.PortController;
using MELDARIA.DRABETRO.PortController.SockPort;
using MELDARIA.DRABETRO.PortController.Sample;

using System.Windows.Controls;
using System.Windows.Threading;

namespace SendMessageTool.Units
{
    public class UnitCreater
    {
        public UnitCreater()
        {

        }

        public UnitRemoteBase CreateUnit(string pathFileName,
                                             Grid gridController)
        {
            UnitRemoteClient remoteClient = new UnitRemoteClient();
            // A failed Initialize drops the client, so a partly initialized unit is never
            // returned.
            if(!remoteClient.Initialize(pathFileName, gridController))
            {
                remoteClient = null;
            }
            return remoteClient;
        }
    }
}
