/*
 * Reads the current user's signing settings, reads stored signatures for a set of documents, and
 * saves new signatures one document at a time. All three methods catch every exception, log it,
 * and return a failed ServerQueryResult or SignDocumentsResult that carries the message and the
 * exception text instead of throwing. The results are meant for the client to unpack. Settings
 * come back as a plain "cert$provider" string, and signatures come back as a serialized,
 * compressed DataSet. SetSignatures keeps going after an individual save fails, so a call can
 * succeed for some documents and fail for others.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Services
{
    /// <summary>
    /// Настройки подписи пользователя и подписи документов
    /// </summary>
    public sealed class CryptoService
    {
        /// <summary>
        /// The private constructor leaves the static methods as the only entry point.
        /// </summary>
        private CryptoService() { }

        /// <summary>
        /// Крипто-настройки пользователя, в Data - строка "идентификатор сертификата$провайдер"
        /// </summary>
        public static ServerQueryResult GetCryptoSettings(string connectionString)
        {
            try
            {
                // A missing certificate setting becomes an empty string and a missing provider
                // becomes "0". For example, certificate "12" with no provider stored gives "12$0",
                // and nothing stored at all gives "$0".
                string certId = Utils.GetUserSetting(connectionString, "CRYPTO_CERT_ID") ?? "";
                string provider = Utils.GetUserSetting(connectionString, "CRYPTO_PROVIDER") ?? "0";
                return new ServerQueryResult(string.Format("{0}${1}", certId, provider), true);
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка получения крипто-настроек", ex);
                return new ServerQueryResult(null, false, "Ошибка получения крипто-настроек", ex.Message);
            }
        }

        /// <summary>
        /// Подписи документов, в Data - упакованный набор данных
        /// </summary>
        public static ServerQueryResult GetSignatures(string connectionString, string documentCode, string[] documentLinks)
        {
            try
            {
                // All links are packed into one @cLinks value by Utils.JoinLinks, so the stored
                // procedure receives the whole set in a single call.
                DataSet signatures = SqlHelper.ExecuteDataset(connectionString, CommandType.Text,
                    "exec GET_DOC_SIGNATURES @cDocCode = @cDocCode, @cLinks = @cLinks",
                    new SqlParameter("@cDocCode", documentCode),
                    new SqlParameter("@cLinks", Utils.JoinLinks(documentLinks)));
                // The entire DataSet is serialized and compressed, so the client has to unpack it
                // with the matching routine before reading tables.
                return new ServerQueryResult(Utils.SerializeAndCompress(signatures), true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка получения подписей документов [{0}]", documentCode), ex);
                return new ServerQueryResult(null, false, "Ошибка получения подписей документов", ex.Message);
            }
        }

        /// <summary>
        /// Сохраняет подписи: signatures[i] - подпись документа links[i]
        /// </summary>
        public static SignDocumentsResult SetSignatures(string connectionString, string documentCode, string[] links, string[] signatures)
        {
            // Signatures pair with links by index, so a null array or a length mismatch is
            // rejected before any database call and nothing is saved.
            if (links == null || signatures == null || links.Length != signatures.Length)
            {
                return new SignDocumentsResult(null, false, "Ошибка подписи документов", "Число подписей не совпадает с числом документов");
            }

            List<string> signed = new List<string>();
            List<string> errors = new List<string>();
            for (int i = 0; i < links.Length; i++)
            {
                try
                {
                    // Each signature is saved in its own call. int.Parse sits inside the try, so a
                    // non-numeric link is logged and recorded like a database error and the loop
                    // moves on. Signatures saved earlier stay saved.
                    SqlHelper.ExecuteDataset(connectionString, CommandType.Text,
                        "exec SET_DOC_SIGNATURE @cDocCode = @cDocCode, @nLink = @nLink, @cSignature = @cSignature",
                        new SqlParameter("@cDocCode", documentCode),
                        new SqlParameter("@nLink", int.Parse(links[i])),
                        new SqlParameter("@cSignature", signatures[i]));
                    signed.Add(links[i]);
                }
                catch (Exception ex)
                {
                    Logger.Error(string.Format("Ошибка сохранения подписи документа [{0}, {1}]", documentCode, links[i]), ex);
                    errors.Add(string.Format("{0}: {1}", links[i], ex.Message));
                }
            }

            // Success requires every link to have been saved.
            if (errors.Count == 0)
            {
                return new SignDocumentsResult(signed.ToArray(), true, null, null);
            }
            // On partial failure the links that were saved are still returned. The detail joins
            // "link: message" entries with "; ". For example, with links 5, 7 and 9 where only 7
            // fails, the caller gets signed {5, 9}, the message count 1 and the detail "7: ...".
            return new SignDocumentsResult(signed.ToArray(), false,
                string.Format("Не подписано документов: {0}", errors.Count), string.Join("; ", errors.ToArray()));
        }
    }
}
