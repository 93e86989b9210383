using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Форма, которая сохраняет свои положение и размеры в кэше клиента и восстанавливает их
    /// при следующем открытии (по типу формы или по ключу - коду объекта, справочника)
    /// </summary>
    public class BoundsStorableForm : Form
    {
        #region Загрузка

        /// <summary>
        /// Восстанавливает положение и размеры формы, сохраненные без ключа
        /// </summary>
        protected void LoadBounds()
        {
            LoadBounds(null);
        }

        /// <summary>
        /// Восстанавливает положение и размеры формы, сохраненные под ключом
        /// </summary>
        protected void LoadBounds(string key)
        {
            Restore(key, true);
        }

        /// <summary>
        /// Восстанавливает только положение формы, сохраненное без ключа
        /// </summary>
        protected void LoadPosition()
        {
            LoadPosition(null);
        }

        /// <summary>
        /// Восстанавливает только положение формы, сохраненное под ключом
        /// </summary>
        protected void LoadPosition(string key)
        {
            Restore(key, false);
        }

        #endregion

        #region Сохранение

        /// <summary>
        /// Сохраняет положение и размеры формы без ключа
        /// </summary>
        protected void SaveBounds()
        {
            SaveBounds(null);
        }

        /// <summary>
        /// Сохраняет положение и размеры формы под ключом
        /// </summary>
        protected void SaveBounds(string key)
        {
            // у развернутой или свернутой формы сохраняются ее обычные границы
            Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            string value = String.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3};{4}",
                bounds.X, bounds.Y, bounds.Width, bounds.Height,
                WindowState == FormWindowState.Maximized ? "1" : "0");
            try
            {
                ObjectSerializer.Serialize(GetBoundsPath(key), value);
            }
            catch (Exception ex)
            {
                ClientLogger.Error(String.Format("Не удалось сохранить размеры формы [{0}]", Name), ex);
            }
        }

        #endregion

        #region Служебные

        /// <summary>
        /// Применяет сохраненные границы: все или только положение
        /// </summary>
        private void Restore(string key, bool withSize)
        {
            string path = GetBoundsPath(key);
            if (!File.Exists(path)) return;
            try
            {
                string[] parts = ((string)ObjectSerializer.Deserialize(path, typeof(string))).Split(';');
                StartPosition = FormStartPosition.Manual;
                Location = new Point(Int32.Parse(parts[0]), Int32.Parse(parts[1]));
                if (!withSize) return;
                Size = new Size(Int32.Parse(parts[2]), Int32.Parse(parts[3]));
                if (parts[4] == "1") WindowState = FormWindowState.Maximized;
            }
            catch (Exception ex)
            {
                ClientLogger.Error(String.Format("Не удалось восстановить размеры формы [{0}]", Name), ex);
            }
        }

        /// <summary>
        /// Файл границ формы: папка настроек объекта (ключа или типа формы), имя по типу формы
        /// </summary>
        private string GetBoundsPath(string key)
        {
            string formName = GetType().Name;
            return Path.Combine(KSCommon.Mapper.LayoutPath(String.IsNullOrEmpty(key) ? formName : key),
                formName + "_bounds.xml");
        }

        #endregion
    }
}
