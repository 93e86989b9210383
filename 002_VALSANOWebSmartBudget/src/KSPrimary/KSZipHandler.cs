/*
 * Wraps SharpZipLib for two separate jobs. The first is in-memory gzip of byte arrays, where
 * Decompress reverses Compress. The second is single-entry zip files on disk, where UnZip writes
 * the first file entry of an archive to a target file under any name. GetUnZippedCRC32 gives the
 * CRC32 of a file's raw bytes, the same kind of checksum a zip entry keeps for its unpacked
 * content. Every method opens and disposes its own streams, and none keeps state between calls.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip;

namespace VALSANO.Web.SmartBudget.KSPrimary
{
    /// <summary>
    /// Сжатие данных и zip-архивы из одного файла
    /// </summary>
    public static class KSZipHandler
    {
        /// <summary>
        /// Сжимает массив байт (gzip)
        /// </summary>
        public static byte[] Compress(byte[] data)
        {
            using (MemoryStream result = new MemoryStream())
            {
                // The gzip stream is disposed before ToArray so its trailer (CRC and length) is
                // flushed into the memory stream; ToArray still works after the stream has been
                // closed.
                using (GZipOutputStream zipStream = new GZipOutputStream(result))
                {
                    zipStream.Write(data, 0, data.Length);
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Распаковывает массив байт, сжатый Compress
        /// </summary>
        public static byte[] Decompress(byte[] data)
        {
            using (GZipInputStream zipStream = new GZipInputStream(new MemoryStream(data)))
            using (MemoryStream result = new MemoryStream())
            {
                zipStream.CopyTo(result);
                return result.ToArray();
            }
        }

        /// <summary>
        /// Упаковывает файл в zip-архив под его собственным именем
        /// </summary>
        public static void Zip(string sourceFile, string zipFile)
        {
            using (ZipOutputStream zipStream = new ZipOutputStream(File.Create(zipFile)))
            {
                // The entry gets only the file name, without folders, so the archive always holds
                // a flat single file.
                zipStream.PutNextEntry(new ZipEntry(Path.GetFileName(sourceFile)));
                using (FileStream source = File.OpenRead(sourceFile))
                {
                    source.CopyTo(zipStream);
                }
                zipStream.CloseEntry();
            }
        }

        /// <summary>
        /// Распаковывает первый файл архива в указанный файл
        /// </summary>
        public static void UnZip(string zipFile, string targetFile)
        {
            using (ZipInputStream zipStream = new ZipInputStream(File.OpenRead(zipFile)))
            {
                ZipEntry entry;
                // Folder entries are skipped; the first file entry is written to targetFile and
                // the method returns, so later entries are never read.
                while ((entry = zipStream.GetNextEntry()) != null)
                {
                    if (!entry.IsFile)
                        continue;
                    using (FileStream target = File.Create(targetFile))
                    {
                        zipStream.CopyTo(target);
                    }
                    return;
                }
            }
            // Reached only when the archive has no file entries (empty or folders only);
            // targetFile is not created in that case.
            throw new FileNotFoundException("Архив не содержит файлов", zipFile);
        }

        /// <summary>
        /// CRC32 содержимого (неупакованного) файла
        /// </summary>
        public static long GetUnZippedCRC32(string fileName)
        {
            // The whole file is read into memory; the unsigned 32-bit CRC is returned widened to
            // long.
            Crc32 crc = new Crc32();
            crc.Update(File.ReadAllBytes(fileName));
            return crc.Value;
        }
    }
}
