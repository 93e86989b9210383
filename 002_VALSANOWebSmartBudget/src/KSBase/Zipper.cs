/*
 * Passes the payloads that the client and the service exchange through KSZipHandler, compressing
 * or decompressing byte arrays without adding any logic of its own.
 */
using System.IO;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.KSBase
{
    /// <summary>
    /// Сжатие данных, которыми клиент обменивается с сервисом (формат KSZipHandler)
    /// </summary>
    public static class Zipper
    {
        public static byte[] Compress(byte[] data)
        {
            return KSZipHandler.Compress(data);
        }

        public static byte[] Compress(MemoryStream stream)
        {
            // ToArray copies the whole buffer of the stream, whatever its current Position.
            return KSZipHandler.Compress(stream.ToArray());
        }

        public static byte[] Decompress(byte[] data)
        {
            return KSZipHandler.Decompress(data);
        }
    }
}
