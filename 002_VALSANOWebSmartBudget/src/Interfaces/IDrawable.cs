/*
 * Contract for drawing into a WinForms Control, with an overload that also takes an Infragistics
 * UltraToolTipManager.
 */
using System.Windows.Forms;
using Infragistics.Win.UltraWinToolTip;

namespace VALSANO.Web.SmartBudget.Interfaces {
    public interface IDrawable {
        void Draw(Control container);
        void Draw(Control container, UltraToolTipManager toolTipManager);
    }
}
