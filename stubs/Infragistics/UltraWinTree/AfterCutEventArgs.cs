// Stand-in for Infragistics WinForms (UltraWinTree): the data of AfterCut.
using System;

namespace Infragistics.Win.UltraWinTree
{
    /// <summary>
    /// Данные события AfterCut дерева
    /// </summary>
    public class AfterCutEventArgs : EventArgs
    {
    }

    public delegate void AfterCutEventHandler(object sender, AfterCutEventArgs e);
}
