// Stand-in for Infragistics WinForms (UltraWinTree): the data of AfterPaste.
using System;

namespace Infragistics.Win.UltraWinTree
{
    /// <summary>
    /// Данные события AfterPaste дерева
    /// </summary>
    public class AfterPasteEventArgs : EventArgs
    {
    }

    public delegate void AfterPasteEventHandler(object sender, AfterPasteEventArgs e);
}
