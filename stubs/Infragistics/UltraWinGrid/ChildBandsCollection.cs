// Stands in for Infragistics: the child bands of one row.
using System.Collections.Generic;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Дочерние полосы строки.</summary>
    public class ChildBandsCollection
    {
        private readonly List<UltraGridChildBand> m_bands = new List<UltraGridChildBand>();

        internal ChildBandsCollection(UltraGridRow row)
        {
            foreach (UltraGridBand band in row.Band.ChildBands)
            {
                m_bands.Add(new UltraGridChildBand(row, band));
            }
        }

        /// <summary>Число дочерних полос.</summary>
        public int Count { get { return m_bands.Count; } }

        /// <summary>Дочерняя полоса по номеру.</summary>
        public UltraGridChildBand this[int index] { get { return m_bands[index]; } }

        internal IEnumerable<UltraGridChildBand> Items { get { return m_bands; } }
    }
}
