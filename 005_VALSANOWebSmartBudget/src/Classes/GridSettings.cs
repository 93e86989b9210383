using System;
using System.IO;
using Infragistics.Win.UltraWinGrid;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Настройки грида списка объекта: раскладка, сохраненная пользователем для кода объекта,
    /// или раскладка по умолчанию из свойства схемы GRID_SETTINGS
    /// </summary>
    public class GridSettings
    {
        #region Константы

        /// <summary>
        /// Окончание имени файла раскладки списка
        /// </summary>
        private const string FileSuffix = "_grid#list.xml";

        #endregion

        #region Данные

        /// <summary>
        /// Раскладка по умолчанию (XML), заданная в схеме объекта
        /// </summary>
        private readonly string m_defaultLayout;

        #endregion

        #region Конструкторы

        /// <summary>
        /// Настройки без раскладки по умолчанию
        /// </summary>
        public GridSettings()
        {
        }

        /// <summary>
        /// Настройки с раскладкой по умолчанию из схемы объекта
        /// </summary>
        /// <param name="value">значение свойства GRID_SETTINGS</param>
        public GridSettings(string value)
        {
            m_defaultLayout = value;
        }

        #endregion

        #region Методы

        /// <summary>
        /// Файл раскладки грида списка объекта
        /// </summary>
        /// <param name="code">код объекта</param>
        public static string GetFileName(string code)
        {
            return Path.Combine(Mapper.LayoutPath(code), code + FileSuffix);
        }

        /// <summary>
        /// Сохранить раскладку грида списка для кода объекта
        /// </summary>
        /// <param name="grid">грид списка</param>
        /// <param name="code">код объекта</param>
        public static void SaveGridSettings(UltraGrid grid, string code)
        {
            if (grid == null || Misc.IsStringEmpty(code))
            {
                ClientLogger.Error("Сохранение настроек грида: не передан грид или код объекта");
                return;
            }
            try
            {
                grid.DisplayLayout.SaveAsXml(GetFileName(code));
                ClientLogger.Debug(string.Format("Настройки грида сохранены [{0}]", code));
            }
            catch (Exception ex)
            {
                ClientLogger.Error(string.Format("Ошибка сохранения настроек грида [{0}]", code), ex);
                System.Windows.Forms.MessageBox.Show("Не удалось сохранить настройки таблицы.", "Ошибка",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Применить к гриду списка сохраненную раскладку объекта, а если ее нет - раскладку по умолчанию
        /// </summary>
        /// <param name="grid">привязанный грид списка</param>
        /// <param name="code">код объекта</param>
        public void LoadGridSettings(UltraGrid grid, string code)
        {
            if (grid == null || Misc.IsStringEmpty(code))
                return;
            string fileName = GetFileName(code);
            if (File.Exists(fileName))
            {
                grid.DisplayLayout.LoadFromXml(fileName);
                return;
            }
            if (Misc.IsStringEmpty(m_defaultLayout))
                return;
            string tempFile = Path.GetTempFileName();
            try
            {
                File.WriteAllText(tempFile, m_defaultLayout);
                grid.DisplayLayout.LoadFromXml(tempFile);
            }
            finally
            {
                File.Delete(tempFile);
            }
        }

        #endregion
    }
}
