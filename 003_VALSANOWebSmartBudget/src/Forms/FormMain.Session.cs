using System;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using KSCommon.Services;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Начало сеанса главного окна
    /// </summary>
    public partial class FormMain
    {
        #region Fields

        private StatusBarManager m_statusBarManager;

        #endregion

        #region Private

        /// <summary>
        /// Данные комплекса (заголовок окна), расчетный период в строке состояния,
        /// версия БКС и настройки подписи
        /// </summary>
        partial void StartSession()
        {
            ComplexData complexData = new ComplexData();
            ObjectManager manager = ObjectManager.PrepareManager(complexData);
            object data = manager == null ? null : manager.GetManagedObject();
            if (data == null)
            {
                ClientLogger.Warn("Данные о комплексе не получены");
            }
            else if (!ComplexData.Loaded || string.IsNullOrEmpty(ComplexData.Title))
            {
                // данные с сервиса разбираются при чтении из кэша, куда их записал менеджер
                complexData.GetFromFileCache();
            }

            if (ObjectManager.IsOnline)
            {
                DateManager.UpdateCountPeriod();
            }
            m_statusBarManager = new StatusBarManager(m_statusBar, null);
            m_statusBarManager.SetStatusBarInfo(m_statusBar, true, true);
            // период, измененный в настройках, виден по возвращении в главное окно
            Activated += delegate { m_statusBarManager.SetStatusBarInfo(m_statusBar, true, true); };

            if (ObjectManager.IsOnline)
            {
                string version = CommonUtils.GetBksVersion();
                m_statusBar.Panels[StatusBarManager.STATUS_KEY].Text = string.IsNullOrEmpty(version)
                    ? string.Empty
                    : string.Format("Версия БКС {0}", version);

                ServerResult crypto = CryptoSettings.GetCryptoSettings();
                CryptoSettings settings = crypto.Success ? ((ServerQueryResult)crypto).Data as CryptoSettings : null;
                if (settings != null)
                {
                    ClientLogger.Debug(string.Format("Настройки подписи: сертификат [{0}], провайдер [{1}]", settings.CertID, settings.Provider));
                }
                else
                {
                    ClientLogger.Warn(string.Format("Настройки подписи не получены. {0}", crypto.UserMessage));
                }
            }
        }

        #endregion
    }
}
