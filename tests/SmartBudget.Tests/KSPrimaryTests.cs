using System;
using System.Data;
using System.IO;
using System.Text;
using VALSANO.Web.SmartBudget.KSPrimary;
using Xunit;

namespace SmartBudget.Tests
{
    public class KSPrimaryTests : IDisposable
    {
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "sbtest_" + Guid.NewGuid().ToString("N"));

        public KSPrimaryTests()
        {
            Directory.CreateDirectory(m_dir);
        }

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        [Fact]
        public void DataSetRoundTripsThroughFileWithSchema()
        {
            DataSet ds = new DataSet("NAV");
            DataTable t = ds.Tables.Add("NODES");
            t.Columns.Add("LINK", typeof(int));
            t.Columns.Add("NAME", typeof(string));
            t.Rows.Add(7, "Документы");
            string file = Path.Combine(m_dir, "sub", "navigator.xml");

            ObjectSerializer.Serialize(file, ds);
            DataSet back = ObjectSerializer.Deserialize(file, typeof(DataSet)) as DataSet;

            Assert.Equal(typeof(int), back.Tables["NODES"].Columns["LINK"].DataType);
            Assert.Equal("Документы", back.Tables["NODES"].Rows[0]["NAME"]);
            string[] fromBytes = ObjectSerializer.Deserialize(ObjectSerializer.Serialize(new[] { "a", "b" }).ToArray(), typeof(string[])) as string[];
            Assert.Equal(new[] { "a", "b" }, fromBytes);
        }

        [Fact]
        public void MiscEmptinessAndEquality()
        {
            Assert.True(Misc.IsStringEmpty(null));
            Assert.True(Misc.IsStringEmpty(DBNull.Value));
            Assert.True("  ".IsStringEmpty());
            Assert.False(Misc.IsStringEmpty(0));
            Assert.True(Misc.IsStringsEqual("Style", "STYLE"));
            Assert.False(Misc.IsStringsEqual("style", null));
        }

        [Fact]
        public void FileHashesCompareByContent()
        {
            string a = Path.Combine(m_dir, "a.zip"), b = Path.Combine(m_dir, "b.zip");
            File.WriteAllText(a, "report");
            File.WriteAllText(b, "report");
            Assert.True(Misc.HashEq(Misc.GetHashFromFile(a), Misc.GetHashFromFile(b)));
            File.WriteAllText(b, "report2");
            Assert.False(Misc.HashEq(Misc.GetHashFromFile(a), Misc.GetHashFromFile(b)));
            Assert.False(Misc.HashEq(null, Misc.GetHashFromFile(b)));
        }

        [Fact]
        public void CompressedBytesComeBackWhole()
        {
            byte[] data = Encoding.UTF8.GetBytes(new string('х', 5000));
            byte[] packed = KSZipHandler.Compress(data);
            Assert.True(packed.Length < data.Length);
            Assert.Equal(data, KSZipHandler.Decompress(packed));
        }

        [Fact]
        public void ZippedFileUnzipsToTargetWithSameCrc()
        {
            string source = Path.Combine(m_dir, "D1_view.xml"), zip = Path.Combine(m_dir, "D1_view.zip"), target = Path.Combine(m_dir, "copy.xml");
            File.WriteAllText(source, "<view>1</view>");
            KSZipHandler.Zip(source, zip);
            KSZipHandler.UnZip(zip, target);
            Assert.Equal("<view>1</view>", File.ReadAllText(target));
            Assert.Equal(KSZipHandler.GetUnZippedCRC32(source), KSZipHandler.GetUnZippedCRC32(target));
        }
    }
}
