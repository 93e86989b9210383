using System;
using System.IO;
using System.Security.Cryptography;

namespace VALSANO.Web.SmartBudget.KSPrimary
{
    /// <summary>
    /// Общие проверки строк и хешей файлов (клиент и сервис)
    /// </summary>
    public static class Misc
    {
        /// <summary>
        /// Значение пусто: null, DBNull или строка из одних пробелов
        /// </summary>
        public static bool IsStringEmpty(this object value)
        {
            if (value == null || value is DBNull)
                return true;
            return value.ToString().Trim().Length == 0;
        }

        /// <summary>
        /// Сравнение строковых представлений без учета регистра
        /// </summary>
        public static bool IsStringsEqual(object first, object second)
        {
            return string.Equals(first == null ? null : first.ToString(),
                                 second == null ? null : second.ToString(),
                                 StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// MD5-хеш содержимого файла
        /// </summary>
        public static byte[] GetHashFromFile(string fileName)
        {
            using (FileStream stream = File.OpenRead(fileName))
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(stream);
            }
        }

        /// <summary>
        /// Хеши совпадают побайтно
        /// </summary>
        public static bool HashEq(byte[] first, byte[] second)
        {
            if (first == null || second == null || first.Length != second.Length)
                return false;
            for (int i = 0; i < first.Length; i++)
            {
                if (first[i] != second[i])
                    return false;
            }
            return true;
        }
    }
}
