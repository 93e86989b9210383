/*
 * Wraps one cached dictionary, identified by a code, as a records collection that is read from and
 * written to an XML file in the local DICTIONARIES directory. Instances come only from the static
 * factories. GetEmptyDictionary starts with no records, while GetDictionary deserializes the file
 * and throws if it is missing, so callers can check Exists first. Save writes the current Records
 * back to the same path. Load and save errors are shown to the user and logged rather than
 * rethrown.
 */
using System;
using System.IO;
using System.Windows.Forms;

using KSBase = VALSANO.Web.SmartBudget.KSBase;
using KSPrimary = VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Класс инкапсулирующий локальный справочник.
    /// Реализует функции получения и записи локальных справочников в соответствии
    /// с единым порядком, заданным для их кэширования.
    /// </summary>
    public class LocalDictionary
    {
        /// <summary>
        /// The code determines the file name, so the same file is used for loading and saving.
        /// </summary>
        private readonly string m_dictionaryCode;

        private LocalDictionaryRecords m_records;
        public LocalDictionaryRecords Records
        {
            get { return m_records; }
        }


        /// <summary>
        /// Закрытый конструктор.
        /// Создание локального справочника реализуется статиными методами класса.
        /// </summary>
        private LocalDictionary(string dictionaryCode)
        {
            m_dictionaryCode = dictionaryCode;
            // Records starts as an empty collection, so it is not null even when deserialization
            // in GetDictionary fails.
            m_records = new LocalDictionaryRecords();
        }

        /// <summary>
        /// Возвращает пустой локальный справочник.
        /// </summary>
        public static LocalDictionary GetEmptyDictionary(string dictionaryCode)
        {
            return new LocalDictionary(dictionaryCode);
        }

        /// <summary>
        /// Подгружает локальный справочник с диска.
        /// </summary>
        public static LocalDictionary GetDictionary(string dictionaryCode)
        {
            LocalDictionary dict = new LocalDictionary(dictionaryCode);
            string filePath = GetLocalDictionaryPath(dictionaryCode);
            // A missing file is the only case here that throws to the caller; checking Exists
            // beforehand avoids it.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException(String.Format("Попытка загрузить несуществующий локальный справочник [{0}]", dictionaryCode));
            }

            KSBase.ClientLogger.Debug(String.Format("Подгружаем локальный справочник [{0}]", dictionaryCode));
            try
            {
                dict.m_records = (LocalDictionaryRecords)KSPrimary.ObjectSerializer.Deserialize(filePath, typeof(LocalDictionaryRecords));
            }
            catch (Exception ex)
            {
                // After a failed read the dictionary is still returned with the empty records from
                // the constructor, so callers cannot tell a broken file from an empty cache.
                MessageBox.Show("Не удалось загрузить локальный справочник", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                KSBase.ClientLogger.Error(String.Format("Ошибка при десериализации локального справочника [{0}]", dictionaryCode), ex);
            }

            return dict;
        }

        /// <summary>
        /// Сохраняет локальный справочник.
        /// </summary>
        public void Save()
        {
            string filePath = GetLocalDictionaryPath(m_dictionaryCode);
            KSBase.ClientLogger.Debug(String.Format("Сохраняем локальный справочник [{0}], записей [{1}]", m_dictionaryCode, m_records.Count));
            try
            {
                if (File.Exists(filePath))
                {
                    // The old file is removed before serializing, so if serialization then fails,
                    // no cache file may remain and Exists can return false.
                    File.Delete(filePath);
                }
                KSPrimary.ObjectSerializer.Serialize(filePath, m_records);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось сохранить локальный справочник", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                KSBase.ClientLogger.Error(String.Format("Ошибка при сериализации локального справочника [{0}]", m_dictionaryCode), ex);
            }
        }

        /// <summary>
        /// Проверяет, существует ли кэш локального справочника
        /// </summary>
        public static bool Exists(string dictionaryCode)
        {
            return File.Exists(GetLocalDictionaryPath(dictionaryCode));
        }

        /// <summary>
        /// For code ABC the result is the DICTIONARIES directory path followed by a backslash and
        /// ABC_local.xml.
        /// </summary>
        private static string GetLocalDictionaryPath(string dictionaryCode)
        {
            return String.Format(
                "{0}\\{1}_local.xml",
                KSCommon.Mapper.LocalDirPath("DICTIONARIES"),
                dictionaryCode
            );
        }
    }
}
