/*
 * Drives an animated progress panel on an UltraStatusBar that must already contain panels keyed
 * status, progress and period. StartProgress fills the period panel from DateManager, shows the
 * progress panel and starts a 40 ms timer. Each tick advances the bar by one and wraps it, as long
 * as ShowProgress is true or the supplied check delegate returns true. When neither holds, or once
 * the status bar is disposed, the tick handler stops the timer through StopProgress.
 */
using System;
using System.Windows.Forms;
using Infragistics.Win;
using Infragistics.Win.UltraWinProgressBar;
using Infragistics.Win.UltraWinStatusBar;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.KSBase;

namespace VALSANO.Web.SmartBudget.KSCommon
{
    public class StatusBarManager
    {
        public const string STATUS_KEY = "status";
        public const string PROGRESS_KEY = "progress";
        public const string PERIOD_KEY = "period";

        /// <summary>
        /// Polled on every tick; true keeps the animation running even when ShowProgress is false.
        /// </summary>
        public delegate bool checkDelegate();

        private readonly checkDelegate isContinueDelegate;

        private readonly UltraStatusBar m_statusBar;
        private readonly Timer m_timer = new Timer();

        private bool m_showProgress;

        public bool ShowProgress
        {
            get
            {
                return m_showProgress;
            }
            set
            {
                lock (this)
                {
                    m_showProgress = value;
                }
            }
        }
        /// <summary>
        /// The progress panel must use the ProgressBar style because its ProgressBarInfo is driven
        /// later; a missing panel or another style throws ArgumentException. The delegate may be
        /// null, and then only ShowProgress keeps the timer going.
        /// </summary>
        public StatusBarManager(UltraStatusBar statusBar, checkDelegate isStatusbarVisible)
        {
            if (statusBar == null)
                throw new ArgumentNullException("statusBar", "Укажите статусбар для отображения прогресса");
            if (statusBar.Panels.IndexOf(STATUS_KEY) < 0
                || statusBar.Panels.IndexOf(PROGRESS_KEY) < 0
                || statusBar.Panels.IndexOf(PERIOD_KEY) < 0
                || statusBar.Panels[PROGRESS_KEY].Style != PanelStyle.ProgressBar)
                throw new ArgumentException("Неверный формат statusBar", "statusBar");

            m_statusBar = statusBar;
            m_statusBar.Panels[PROGRESS_KEY].Visible = false;
            isContinueDelegate = isStatusbarVisible;
        }

        private void OnTickHandler(object sender, EventArgs e)
        {
            if (m_statusBar == null || m_statusBar.IsDisposed)
            {
                // The form that owns the status bar has closed: the timer is stopped and released.
                StopProgress();
                m_timer.Dispose();
                return;
            }
            if (m_showProgress || isContinueDelegate != null && isContinueDelegate.Invoke())
                IncProgressBar(m_statusBar);
            else
                StopProgress();
        }

        /// <summary>
        /// Short form that keeps the status panel hidden.
        /// </summary>
        public void StartProgress(string text, bool periodPanelVisible)
        {
            StartProgress(text, false, periodPanelVisible);
        }

        /// <summary>
        /// The label is updated on every call, but while the timer runs the call returns right
        /// after. A second start therefore only changes the text and never subscribes the tick
        /// handler twice.
        /// </summary>
        public void StartProgress(string text, bool firstPanelVisible, bool periodPanelVisible)
        {
            if (m_statusBar.IsDisposed)
                return;
            m_statusBar.Panels[PROGRESS_KEY].ProgressBarInfo.Label = text;
            if (m_timer.Enabled)
                return;
            m_statusBar.Panels[PROGRESS_KEY].ProgressBarInfo.Value = 1;
            SetStatusBarInfo(m_statusBar, firstPanelVisible, periodPanelVisible);
            m_statusBar.Panels[PROGRESS_KEY].Visible = true;
            m_timer.Interval = 40;
            m_timer.Tick += OnTickHandler;
            m_timer.Start();
        }

        public void StopProgress()
        {
            // The timer is stopped even when the status bar is already disposed.
            if (!m_statusBar.IsDisposed)
                m_statusBar.Panels[PROGRESS_KEY].Visible = false;
            // Unsubscribing lets the next StartProgress add the handler again without doubling it.
            m_timer.Tick -= OnTickHandler;
            m_timer.Stop();
        }

        public void SetStatusBarInfo(UltraStatusBar statusBar, bool statusPanelVisible, bool periodPanelVisible)
        {
            statusBar.Text = "";
            statusBar.Panels[STATUS_KEY].Visible = statusPanelVisible;
            DateManager manager = DateManager.GetDateManager();
            manager.GetData();
            // The period text is the current date, two spaces, then the begin and end dates in
            // brackets, all in short date format.
            string statusText = string.Format("{0}  [{1}-{2}]", manager.Current.ToShortDateString(),
                                              manager.Begin.ToShortDateString(), manager.End.ToShortDateString());
            statusBar.Panels[PERIOD_KEY].Text = statusText;
            statusBar.Panels[PERIOD_KEY].Visible = periodPanelVisible;
            statusBar.UseOsThemes = DefaultableBoolean.False;
            statusBar.Panels[PROGRESS_KEY].ProgressBarInfo.Style = Infragistics.Win.UltraWinProgressBar.ProgressBarStyle.Continuous;
        }

        private void IncProgressBar(UltraStatusBar statusBar)
        {
            if (m_statusBar.IsDisposed)
                return;
            // Cycles rather than tracking real progress: with a Maximum of 100, the value runs 1,
            // 2, ... 100, then goes back to 1.
            if (statusBar.Panels[PROGRESS_KEY].ProgressBarInfo.Maximum ==
                statusBar.Panels[PROGRESS_KEY].ProgressBarInfo.Value)
            {
                statusBar.Panels[PROGRESS_KEY].ProgressBarInfo.Value = 1;
            }
            else
            {
                statusBar.Panels[PROGRESS_KEY].ProgressBarInfo.Value += 1;
            }
        }

    }
}
