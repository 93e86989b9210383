using VALSANO.Web.SmartBudget.KSBase;
using Infragistics.Win.UltraWinGrid;
using VALSANO.Web.SmartBudget.Classes;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Выделить все
    /// </summary>
    [CallParameters("GRID")]
    public class GridSelectAll : IPluginInterface
    {
        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute(params object[] callParameters)
        {
            PluginUtils.CheckCallParameters(callParameters, 1);
            // Checks every row; a null grid is passed straight to SetAllChecks.
            GridUtilities.SetAllChecks(callParameters[0] as UltraGrid, true);
            return null;
        }
        #endregion
    }

    /// <summary>
    /// Clears every row check in the grid.
    /// </summary>
    [CallParameters("GRID")]
    public class GridUnSelectAll : IPluginInterface
    {
        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute(params object[] callParameters)
        {
            PluginUtils.CheckCallParameters(callParameters, 1);
            GridUtilities.SetAllChecks(callParameters[0] as UltraGrid, false);
            return null;
        }
        #endregion
    }

    /// <summary>
    /// Flips the check state of every row.
    /// </summary>
    [CallParameters("GRID")]
    public class GridSelectInverse : IPluginInterface
    {
        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute(params object[] callParameters)
        {
            PluginUtils.CheckCallParameters(callParameters, 1);
            GridUtilities.InverseSelection(callParameters[0] as UltraGrid);
            return null;
        }
        #endregion
    }

    /// <summary>
    /// Checks rows from the first up to the current one.
    /// </summary>
    [CallParameters("GRID")]
    public class GridCheckFromStartTillCurrent : IPluginInterface
    {
        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute(params object[] callParameters)
        {
            PluginUtils.CheckCallParameters(callParameters, 1);
            GridUtilities.CheckFromStartTillCurrent(callParameters[0] as UltraGrid);
            return null;
        }
        #endregion
    }

    /// <summary>
    /// Checks rows from the current one to the last.
    /// </summary>
    [CallParameters("GRID")]
    public class GridCheckFromCurrenttTillEnd : IPluginInterface
    {
        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute(params object[] callParameters)
        {
            PluginUtils.CheckCallParameters(callParameters, 1);
            GridUtilities.CheckFromCurrenttTillEnd(callParameters[0] as UltraGrid);

            return null;
        }
        #endregion
    }

    /// <summary>
    /// Checks the rows lying between the selected rows.
    /// </summary>
    [CallParameters("GRID")]
    public class GridCheckBeetwenSelected : IPluginInterface
    {
        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute(params object[] callParameters)
        {
            PluginUtils.CheckCallParameters(callParameters, 1);
            UltraGrid callingGrid = callParameters[0] as UltraGrid;
            if(callingGrid == null)
            {
                System.Windows.Forms.MessageBox.Show( "Некорректные параметры вызова модуля.", "Ошибка вызова модуля.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand );
                return null;
            }
            // Commits pending edits on the active row first, so its check state is current before
            // the range is computed.
            if (callingGrid.ActiveRow != null)
                callingGrid.ActiveRow.Update();
            GridUtilities.CheckBeetweenSelected(callingGrid);
            
            return null;
        }
        #endregion
    }
}
