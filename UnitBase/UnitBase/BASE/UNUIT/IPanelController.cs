/*
 * Contract for setting up a panel user control with a type and a title.
 */
using System.Windows.Controls;

namespace UnitBase.BASE.UNUIT
{
    public interface IPanelController
    {
        bool Initialize(UserControl panel, string type, string title);
    }
}
