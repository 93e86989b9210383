// Stand-in for Allabex.Reports.ReportControls: the report's parameters, selections, trees and variants read from its settings DataSet.
using System;
using System.Collections.Generic;
using System.Data;

namespace Allabex.Reports
{
    /// <summary>
    /// Элементы управления отчета, построенные по его настройкам
    /// (таблицы report, controls, otbors, trees, variants)
    /// </summary>
    public class ReportControls
    {
        private readonly string m_code;
        private readonly string m_title;
        private readonly int m_link;
        private readonly bool m_useVariant;
        private readonly List<ReportCommonControl> m_controls = new List<ReportCommonControl>();
        private readonly List<ReportOtbor> m_otbors = new List<ReportOtbor>();
        private readonly List<ReportTree> m_trees = new List<ReportTree>();
        private readonly List<ReportVariant> m_variants = new List<ReportVariant>();
        private string m_activeVariant = "";

        /// <param name="settings">настройки отчета</param>
        /// <param name="user">линк пользователя</param>
        /// <param name="begin">начало расчетного периода</param>
        /// <param name="end">конец расчетного периода</param>
        /// <param name="current">текущая дата</param>
        public ReportControls(DataSet settings, string user, string begin, string end, string current)
        {
            DataRow report = settings.Tables["report"].Rows[0];
            m_code = report["code"].ToString();
            m_title = report["title"].ToString();
            m_link = Convert.ToInt32(report["link"]);
            m_useVariant = !report.IsNull("use_variant") && Convert.ToBoolean(report["use_variant"]);
            foreach (DataRow row in settings.Tables["controls"].Rows)
                m_controls.Add(new ReportCommonControl(row, begin, end, current));
            foreach (DataRow row in settings.Tables["otbors"].Rows)
                m_otbors.Add(new ReportOtbor(row));
            foreach (DataRow row in settings.Tables["trees"].Rows)
                m_trees.Add(new ReportTree(row));
            foreach (DataRow row in settings.Tables["variants"].Rows)
                m_variants.Add(new ReportVariant(row["link"].ToString(), row["name"].ToString()));
        }

        #region Свойства отчета

        public string Code()
        {
            return m_code;
        }

        public string Title()
        {
            return m_title;
        }

        public int Link()
        {
            return m_link;
        }

        /// <summary>
        /// Отчет строится по вариантам
        /// </summary>
        public bool UseVariant()
        {
            return m_useVariant;
        }

        public ReportCommonControl[] CommonControls()
        {
            return m_controls.ToArray();
        }

        public ReportOtbor[] Otbors()
        {
            return m_otbors.ToArray();
        }

        public ReportTree[] Trees()
        {
            return m_trees.ToArray();
        }

        #endregion

        #region Варианты

        /// <summary>
        /// Варианты отчета пользователя
        /// </summary>
        public Array Variants()
        {
            return m_variants.ToArray();
        }

        /// <summary>
        /// Линк активного варианта ("" - не выбран)
        /// </summary>
        public string getActiveVariant()
        {
            return m_activeVariant;
        }

        public void setActiveVariant(string v)
        {
            m_activeVariant = v ?? "";
        }

        /// <summary>
        /// Делает активным вариант, отмеченный у пользователя активным в настройках
        /// </summary>
        public void SetUserValue(DataSet settings)
        {
            foreach (DataRow row in settings.Tables["variants"].Rows)
            {
                if (!row.IsNull("active") && Convert.ToBoolean(row["active"]))
                    setActiveVariant(row["link"].ToString());
            }
        }

        /// <summary>
        /// Переносит значения варианта (таблица variant: code, value) в параметры, отборы и деревья
        /// </summary>
        public void ApplyVariant(DataSet variant, string user)
        {
            if (variant == null || variant.Tables.Count == 0)
                return;
            foreach (DataRow row in variant.Tables[0].Rows)
            {
                string code = row["code"].ToString();
                string value = row["value"].ToString();
                foreach (ReportCommonControl control in m_controls)
                    if (control.Code() == code)
                        control.Value = value;
                foreach (ReportOtbor otbor in m_otbors)
                    if (otbor.Code() == code)
                        otbor.SelectedLinks = value;
                foreach (ReportTree tree in m_trees)
                {
                    if (tree.Code() == code)
                    {
                        tree.SelectedLink = value;
                        tree.SelectedName = value;
                    }
                }
            }
        }

        #endregion
    }
}
