// Stands in for Infragistics: the bands of a layout.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Полосы раскладки.</summary>
    public class BandsCollection : IEnumerable<UltraGridBand>
    {
        /// <summary>
        /// Bands can be looked up only by position or key in this stub; the Infragistics collection
        /// also offers Exists and IndexOf by key.
        /// </summary>
        private readonly List<UltraGridBand> m_bands = new List<UltraGridBand>();

        /// <summary>Число полос.</summary>
        public int Count { get { return m_bands.Count; } }

        /// <summary>Полоса по номеру.</summary>
        public UltraGridBand this[int index] { get { return m_bands[index]; } }

        /// <summary>Полоса по ключу.</summary>
        public UltraGridBand this[string key]
        {
            get
            {
                foreach (UltraGridBand band in m_bands)
                {
                    if (string.Equals(band.Key, key, StringComparison.OrdinalIgnoreCase)) return band;
                }
                throw new ArgumentException("Полоса не найдена: " + key, "key");
            }
        }

        internal void Add(UltraGridBand band)
        {
            m_bands.Add(band);
        }

        internal void Clear()
        {
            m_bands.Clear();
        }

        public IEnumerator<UltraGridBand> GetEnumerator()
        {
            return m_bands.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
