// Stand-in for Infragistics WinForms (UltraWinTree): actions of PerformAction.
namespace Infragistics.Win.UltraWinTree
{
    public enum UltraTreeAction { DeleteNodes, EditNode }
}
