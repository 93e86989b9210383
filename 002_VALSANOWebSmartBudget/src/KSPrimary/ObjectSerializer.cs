using System;
using System.IO;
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
                new XmlSerializer(value.GetType()).Serialize(stream, value);
            }
        }

        /// <summary>
        /// Записывает объект в поток XML в памяти
        /// </summary>
        public static MemoryStream Serialize(object value)
        {
            MemoryStream stream = new MemoryStream();
            new XmlSerializer(value.GetType()).Serialize(stream, value);
            stream.Position = 0;
            return stream;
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
