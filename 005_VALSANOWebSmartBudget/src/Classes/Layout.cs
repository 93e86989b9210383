using System;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Класс, обеспечивающий работу с пользовательскими параметрами отображения таблиц.
    /// </summary>
    public class Layout : ILayout
    {
        private readonly IDocument m_document;

        /// <summary>
        /// Создает экземпляр класса Layout 
        /// </summary>
        /// <param name="document">Экземпляр класса Document, с которым работает текущий.</param>
        public Layout(IDocument document)
        {
            m_document = document;
        }

        /// <summary>
        /// Сохранение параметров всех таблиц
        /// </summary>
        public void Save()
        {
            // With no controls or no grid list there is nothing to save, and the schema file name
            // is not read at all.
            if ((m_document.Controls == null) ||
                (m_document.Controls.DocumentGridsList == null))
            {
                return;
            }

            var schemaFileName = m_document.Schema.ManagerParams.fileName;

            foreach (WGrid wgrid in m_document.Controls.DocumentGridsList)
            {
                // получаем путь к файлу,
                // в котором будут храниться параметры грида

                var xmlFilePath = GetLayoutPath(wgrid.ObjCode);

                try
                {
                    if ((wgrid.ThisGrid != null) && (wgrid.ThisGrid.DisplayLayout != null))
                    {
                        // All categories of the layout are written to the file: column widths,
                        // order, sorting and the other display settings.
                        wgrid.ThisGrid.DisplayLayout.SaveAsXml(xmlFilePath, PropertyCategories.All);
                        // делаем дату последней модификации у этих двух файлов одинаковой -
                        // это позволит нам определять, насколько актуальны текущие
                        // пользовательские параметры отображения
                        System.IO.File.SetLastWriteTime(xmlFilePath, System.IO.File.GetLastWriteTime(schemaFileName));
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one grid is logged and the loop goes on, so the other grids are
                    // still saved.
                    ClientLogger.Error(string.Format("Ошибка при сохранении настроек грида в файл [{0}]", xmlFilePath), ex);
                }
            }
        }

        /// <summary>
        /// Загрузка параметров всех таблиц
        /// </summary>
        public void Load()
        {
            var schemaFileName = m_document.Schema.ManagerParams.fileName;
            
            // Unlike Save, this does not check Controls or DocumentGridsList for null.
            foreach (WGrid wgrid in m_document.Controls.DocumentGridsList)
            {
                // получаем путь к файлу, в котором должны храниться параметры грида
                var xmlFilePath = GetLayoutPath(wgrid.ObjCode);

                // Если есть файл, и он не устарел - подгружаем пользовательские 
                // настройки из этого файла.
                // Если такого файла нет - то останутся настройки по умолчанию.
                // The times are compared to the millisecond: the file system may keep the time
                // copied in Save less precisely than it was read (Mono keeps microseconds).
                if (System.IO.File.Exists(xmlFilePath) &&
                    (System.IO.File.GetLastWriteTime(xmlFilePath) -
                     System.IO.File.GetLastWriteTime(schemaFileName)).Duration() < TimeSpan.FromMilliseconds(1))
                {
                    try
                    {
                        // The same categories as in Save are read back, so the write and read
                        // sides must change together.
                        wgrid.ThisGrid.DisplayLayout.LoadFromXml(xmlFilePath, PropertyCategories.All);
                    }
                    catch (Exception ex)
                    {
                        ClientLogger.Error(
                            string.Format("Ошибка при загрузке настроек грида из файла [{0}]", xmlFilePath), ex);
                    }
                }
            }
        }

        // Формируем путь для файла настроек XML, в котором будут хранится
        // пользовательские параметры отображения
        private string GetLayoutPath(string wgridCode)
        {
            // Every grid of one document type shares one folder, and the file is named after the
            // grid's ObjCode, for example "<folder>\GRID1.xml".
            var docLayoutPath = Mapper.LayoutPath(m_document.Schema.ObjectProperties.Code);
            return string.Format(@"{0}\{1}.xml", docLayoutPath, wgridCode);
        }
    }
}
