/*
 * Opens an old-style report by its code: the constructor loads the report settings through a
 * report manager and keeps the first row of their "report" table. When that fails it logs and
 * shows an error, leaves correct false and builds no controls, so the caller should check correct
 * before showing the form. Otherwise the form shows the document links and a button that opens the
 * parameter form. That button builds a ReportClass around a new FormNewReport, asks it for its
 * toolbar, its controls and then to draw, and closes this form.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Отчет старого вида по коду отчета: настройки получает через ReportManager
    /// (GetReportSettings), параметры отчета задаются в форме нового вида
    /// </summary>
    public class FormReport : Form
    {
        /// <summary>
        /// Настройки отчета получены, форму можно показывать
        /// </summary>
        public bool correct;

        private readonly DataRow m_report;
        private readonly string m_variant;

        /// <param name="links">линки печатаемых документов через запятую</param>
        /// <param name="variant">вариант отчета ("" - не задан)</param>
        /// <param name="code">код отчета</param>
        public FormReport(string links, string variant, string code)
        {
            // An empty variant is passed on as the literal string "null".
            m_variant = Misc.IsStringEmpty(variant) ? "null" : variant;

            ObjectManagerParams managerParams = new ObjectManagerParams();
            managerParams.connectionString = SmartClientSettings.ConnectionString;
            // The settings file is named after the report code in the REPS folder, and
            // isDownloadForced is set for it.
            managerParams.fileName = string.Format(@"{0}\report_settings_{1}.xml", Mapper.DirPath("REPS"), code);
            managerParams.isDownloadForced = true;
            managerParams.operationArguments = new string[] { "", code, SmartClientSettings.UserName };
            ObjectManager objManager = ObjectManager.PrepareManager(ReportManager.GetReportManager(managerParams));
            DataSet settings = objManager == null ? null : objManager.GetManagedObject() as DataSet;
            // Any missing step counts as failure: no manager, no DataSet, no "report" table or an
            // empty one.
            if (settings == null || settings.Tables["report"] == null || settings.Tables["report"].Rows.Count == 0)
            {
                ClientLogger.Error(string.Format("Не удалось получить настройки отчета {0}", code));
                MessageBox.Show("Не удалось получить настройки отчета", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Only the first settings row is used; its title, link and code fields are read below.
            m_report = settings.Tables["report"].Rows[0];
            correct = true;

            Label label = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                                      Text = string.Format("Документы: {0}", links) };
            Button button = new Button { Dock = DockStyle.Bottom, Text = "Параметры отчета..." };
            button.Click += button_Click;
            Controls.Add(label);
            Controls.Add(button);
            ClientSize = new Size(360, 110);
            Text = m_report["title"].ToString();
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
        }

        /// <summary>
        /// Открывает форму параметров отчета
        /// </summary>
        private void button_Click(object sender, EventArgs e)
        {
            // The report is built with the stored variant, the report's link and code, and
            // "excel"; its toolbar and controls are fetched before Draw is called.
            ReportClass report = new ReportClass(new FormNewReport(), m_variant, m_report["link"].ToString(), m_report["code"].ToString(), "excel");
            report.getToolBar();
            report.getReportControls();
            report.Draw();
            // This form closes once the parameter form has been handed off.
            Close();
        }
    }
}
