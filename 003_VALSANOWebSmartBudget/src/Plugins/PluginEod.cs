/*
 * Lets the user pick a destination file, asks the server for an export of the given documents as
 * text or DBF, and writes the returned data to that file. The dialog is disposed before any server
 * call, and cancelling it ends the method without logging or contacting the server. Service and
 * query errors are shown through CommonUtils.ShowErrMsg and stop the method. Exceptions from the
 * call or from writing the file are logged and shown in a message box.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Выгрузка документов в файл электронного обмена (ЭОД)
    /// </summary>
    public class PluginEod
    {
        /// <summary>
        /// Формат файла: текст
        /// </summary>
        private const int FORMAT_TXT = 1;

        /// <summary>
        /// Запрашивает имя файла, получает с сервера файл выгрузки документов и сохраняет его
        /// </summary>
        /// <param name="docCode">код документа</param>
        /// <param name="links">ссылки документов через запятую</param>
        /// <param name="format">1 - текст, 2 - DBF</param>
        public void SaveFile(string docCode, string links, int format)
        {
            string fileName;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Выгрузка в файл ЭОД";
                // Any format value other than 1 is treated as DBF here, in the choice of server
                // call and in the choice of write method.
                dialog.Filter = format == FORMAT_TXT ? "Текстовые файлы (*.txt)|*.txt|Все файлы|*.*" : "Файлы DBF (*.dbf)|*.dbf|Все файлы|*.*";
                // The suggested name is the document code plus the extension; for example, "PP"
                // with format 1 gives "PP.txt".
                dialog.FileName = docCode + (format == FORMAT_TXT ? ".txt" : ".dbf");
                if (dialog.ShowDialog() != DialogResult.OK)
                    return;
                fileName = dialog.FileName;
            }

            ClientLogger.Debug(string.Format("Выгрузка документов [{0}] {1} в файл {2}", docCode, links, fileName));
            try
            {
                string connection = SmartClientSettings.ConnectionString;
                ServerGetResult service = ServiceWrapper.GetService(connection);
                if (CommonUtils.ShowErrMsg(service, "Ошибка выгрузки документов. "))
                    return;

                ServerQueryResult result = format == FORMAT_TXT
                    ? service.Service.GetEodFileTxt(connection, docCode, links)
                    : service.Service.GetEodFileDbf(connection, docCode, links);
                if (CommonUtils.ShowErrMsg(result, "Ошибка выгрузки документов. "))
                    return;

                // Text is written with the Windows-1251 code page, while DBF data is written as
                // raw bytes with no re-encoding.
                if (format == FORMAT_TXT)
                    File.WriteAllText(fileName, Utils.UnPackData<string>(result.Data as byte[]), Encoding.GetEncoding(1251));
                else
                    File.WriteAllBytes(fileName, Utils.UnPackData<byte[]>(result.Data as byte[]));

                MessageBox.Show(string.Format("Документы выгружены в файл {0}", fileName), "Выгрузка в ЭОД", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка выгрузки документов в файл ЭОД", ex);
                MessageBox.Show("Ошибка выгрузки документов в файл: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
