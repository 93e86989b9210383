// Stands in for Infragistics: the display layout of a grid; saved and loaded in the stand-in's own XML format.
using System;
using System.Drawing;
using System.Globalization;
using System.Xml;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Раскладка грида: полосы, настройки, сохранение и загрузка.</summary>
    public class UltraGridLayout
    {
        /// <summary>Признак формата файла раскладки; файлы другого формата пропускаются.</summary>
        private const string FormatName = "SmartBudget.GridLayout.1";

        private readonly UltraGrid m_grid;
        private readonly BandsCollection m_bands = new BandsCollection();
        private readonly UltraGridOverride m_override = new UltraGridOverride();
        private readonly AddNewBox m_addNewBox = new AddNewBox();
        private readonly BandsSerializer m_bandsSerializer = new BandsSerializer();
        private AutoFitStyle m_autoFitStyle;
        private Appearance m_appearance;
        private Graphics m_graphics;
        private XmlDocument m_loaded;

        internal UltraGridLayout(UltraGrid grid)
        {
            m_grid = grid;
            m_override.Changed += delegate { m_grid.OnSettingsChanged(); };
        }

        #region Свойства

        /// <summary>Полосы.</summary>
        public BandsCollection Bands { get { return m_bands; } }

        /// <summary>Настройки уровня раскладки.</summary>
        public UltraGridOverride Override { get { return m_override; } }

        /// <summary>Подгонка ширины колонок под ширину грида.</summary>
        public AutoFitStyle AutoFitStyle
        {
            get { return m_autoFitStyle; }
            set { m_autoFitStyle = value; m_grid.OnSettingsChanged(); }
        }

        /// <summary>Оформление грида (цвет фона).</summary>
        public Appearance Appearance
        {
            get { return m_appearance; }
            set { m_appearance = value; m_grid.OnSettingsChanged(); }
        }

        /// <summary>Панель добавления строк (хранится).</summary>
        public AddNewBox AddNewBox { get { return m_addNewBox; } }

        /// <summary>Полосы из дизайнера.</summary>
        public BandsSerializer BandsSerializer { get { return m_bandsSerializer; } }

        /// <summary>Число областей прокрутки колонок (хранится).</summary>
        public int MaxColScrollRegions { get; set; }

        /// <summary>Число областей прокрутки строк (хранится).</summary>
        public int MaxRowScrollRegions { get; set; }

        /// <summary>Граница прокрутки (хранится).</summary>
        public ScrollBounds ScrollBounds { get; set; }

        /// <summary>Стиль прокрутки (хранится).</summary>
        public ScrollStyle ScrollStyle { get; set; }

        /// <summary>Закреплённые заголовки (хранится).</summary>
        public bool UseFixedHeaders { get; set; }

        /// <summary>Вид полос (хранится).</summary>
        public ViewStyleBand ViewStyleBand { get; set; }

        #endregion

        /// <summary>Графический контекст для измерения текста.</summary>
        public Graphics GetCachedGraphics()
        {
            return m_graphics ?? (m_graphics = Graphics.FromImage(new Bitmap(1, 1)));
        }

        #region Сохранение и загрузка

        /// <summary>Сохраняет раскладку целиком.</summary>
        public void SaveAsXml(string fileName)
        {
            SaveAsXml(fileName, PropertyCategories.All);
        }

        /// <summary>
        /// Сохраняет выбранные разделы раскладки: General - подгонку колонок, Bands - колонки
        /// полос (порядок, ширину, скрытие, сортировку).
        /// </summary>
        public void SaveAsXml(string fileName, PropertyCategories categories)
        {
            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement("GridLayout");
            root.SetAttribute("format", FormatName);
            document.AppendChild(root);
            // Only the autofit style and each column's position, width, hidden flag and sort
            // indicator are ever written, whatever flags are passed; the Infragistics grid also
            // saves other categories (appearances, scroll regions and the like), which this stub
            // ignores.
            if ((categories & PropertyCategories.General) != 0)
            {
                root.SetAttribute("autoFitStyle", m_autoFitStyle.ToString());
            }
            if ((categories & PropertyCategories.Bands) != 0)
            {
                foreach (UltraGridBand band in m_bands)
                {
                    XmlElement bandElement = document.CreateElement("Band");
                    bandElement.SetAttribute("key", band.Key);
                    root.AppendChild(bandElement);
                    foreach (UltraGridColumn column in band.Columns)
                    {
                        XmlElement columnElement = document.CreateElement("Column");
                        columnElement.SetAttribute("key", column.Key);
                        columnElement.SetAttribute("position", column.VisiblePosition.ToString(CultureInfo.InvariantCulture));
                        columnElement.SetAttribute("width", column.Width.ToString(CultureInfo.InvariantCulture));
                        columnElement.SetAttribute("hidden", column.Hidden ? "true" : "false");
                        columnElement.SetAttribute("sort", column.SortIndicator.ToString());
                        bandElement.AppendChild(columnElement);
                    }
                }
            }
            document.Save(fileName);
        }

        /// <summary>Загружает раскладку целиком.</summary>
        public void LoadFromXml(string fileName)
        {
            LoadFromXml(fileName, PropertyCategories.All);
        }

        /// <summary>
        /// Загружает выбранные разделы раскладки. Файл, который не читается или записан не в
        /// формате этого грида, пропускается без ошибки.
        /// </summary>
        public void LoadFromXml(string fileName, PropertyCategories categories)
        {
            XmlDocument document = new XmlDocument();
            try
            {
                document.Load(fileName);
            }
            catch (Exception)
            {
                return;
            }
            XmlElement root = document.DocumentElement;
            // A layout file written by the Infragistics grid itself lacks this root element and
            // format marker, so this stub ignores it and changes nothing.
            if (root == null || root.Name != "GridLayout" || root.GetAttribute("format") != FormatName) return;
            if ((categories & PropertyCategories.Bands) == 0)
            {
                foreach (XmlNode band in root.SelectNodes("Band")) root.RemoveChild(band);
            }
            if ((categories & PropertyCategories.General) == 0) root.RemoveAttribute("autoFitStyle");
            m_loaded = document;
            ApplyLoaded();
        }

        /// <summary>Применяет последнюю загруженную раскладку к текущим полосам.</summary>
        internal void ApplyLoaded()
        {
            if (m_loaded == null) return;
            XmlElement root = m_loaded.DocumentElement;
            AutoFitStyle autoFit;
            if (Enum.TryParse(root.GetAttribute("autoFitStyle"), out autoFit)) m_autoFitStyle = autoFit;
            foreach (XmlElement bandElement in root.SelectNodes("Band"))
            {
                UltraGridBand band = null;
                foreach (UltraGridBand candidate in m_bands)
                {
                    if (candidate.Key == bandElement.GetAttribute("key")) band = candidate;
                }
                if (band == null) continue;
                foreach (XmlElement columnElement in bandElement.SelectNodes("Column"))
                {
                    int index = band.Columns.IndexOf(columnElement.GetAttribute("key"));
                    if (index < 0) continue;
                    UltraGridColumn column = band.Columns[index];
                    int number;
                    if (int.TryParse(columnElement.GetAttribute("position"), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) column.VisiblePosition = number;
                    if (int.TryParse(columnElement.GetAttribute("width"), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) column.SetWidthFromView(number);
                    column.Hidden = columnElement.GetAttribute("hidden") == "true";
                    SortIndicator sort;
                    if (Enum.TryParse(columnElement.GetAttribute("sort"), out sort) && (sort == SortIndicator.Ascending || sort == SortIndicator.Descending))
                    {
                        band.SortedColumns.SetSort(column, sort, false);
                    }
                }
            }
            m_grid.OnSettingsChanged();
        }

        #endregion
    }
}
