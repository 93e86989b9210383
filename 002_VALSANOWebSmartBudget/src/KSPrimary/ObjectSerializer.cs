using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace VALSANO.Web.SmartBudget.KSPrimary
{
    /// <summary>
    /// XML-сериализация объектов в файл, поток и массив байт
    /// </summary>
    public static class ObjectSerializer
    {
        /// <summary>
        /// Записывает объект в XML-файл
        /// </summary>
        public static void Serialize(string fileName, object value)
        {
            string directory = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                Write(stream, value);
            }
        }

        /// <summary>
        /// Записывает объект в поток XML в памяти
        /// </summary>
        public static MemoryStream Serialize(object value)
        {
            MemoryStream stream = new MemoryStream();
            Write(stream, value);
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Пишет XML объекта в поток; переводы строк в значениях сохраняются (\r пишется как &amp;#xD;)
        /// </summary>
        private static void Write(Stream stream, object value)
        {
            XmlWriterSettings settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), NewLineHandling = NewLineHandling.Entitize };
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
            }
        }

        /// <summary>
        /// Читает объект заданного типа из XML-файла
        /// </summary>
        public static object Deserialize(string fileName, Type type)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return new XmlSerializer(type).Deserialize(stream);
            }
        }

        /// <summary>
        /// Читает объект заданного типа из массива байт XML
        /// </summary>
        public static object Deserialize(byte[] data, Type type)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                return new XmlSerializer(type).Deserialize(stream);
            }
        }
    }
}
