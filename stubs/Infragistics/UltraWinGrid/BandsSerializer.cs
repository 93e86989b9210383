// Stands in for Infragistics: bands put into the layout by designer code (kept until binding creates the real bands).
using System.Collections.Generic;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Полосы, заданные в дизайнере.</summary>
    public class BandsSerializer
    {
        private readonly List<UltraGridBand> m_bands = new List<UltraGridBand>();

        /// <summary>Добавляет полосу.</summary>
        public void Add(UltraGridBand band)
        {
            m_bands.Add(band);
        }
    }
}
