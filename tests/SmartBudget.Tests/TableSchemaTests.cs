/*
 * Checks how TableSchema and TableSchemaCollection turn schema tables into scripts that create SQL
 * temp tables. SchemaTable builds a DataTable with the three columns these classes read: name,
 * provider type and size.
 */
using System.Data;
using VALSANO.Web.SmartBudget.KSBase;
using Xunit;

namespace SmartBudget.Tests
{
    public class TableSchemaTests
    {
        /// <summary>
        /// Columns are passed as triples of name, SqlDbType and size; for example, six arguments
        /// make two rows. A count that is not a multiple of three throws IndexOutOfRangeException
        /// on the last partial triple.
        /// </summary>
        private static DataTable SchemaTable(string name, params object[] columns)
        {
            DataTable t = new DataTable(name);
            t.Columns.Add("ColumnName", typeof(string));
            t.Columns.Add("ProviderType", typeof(int));
            t.Columns.Add("ColumnSize", typeof(int));
            for (int i = 0; i < columns.Length; i += 3)
                t.Rows.Add(columns[i], (int)(SqlDbType)columns[i + 1], columns[i + 2]);
            return t;
        }

        [Fact]
        public void TempTableScriptKeepsLengthsAndFixesDecimalScale()
        {
            TableSchema schema = new TableSchema(SchemaTable("DOC", "LINK", SqlDbType.Int, 4, "Name", SqlDbType.VarChar, 50, "SUMMA", SqlDbType.Decimal, 18,
                                                               "NOTE", SqlDbType.NVarChar, 210, "SIGN", SqlDbType.VarBinary, 64));

            // Table names get a # prefix and column names are lowercased in brackets; Int gets no
            // length, Decimal with size 18 becomes Decimal(18,2), and the sizes of string and
            // binary columns are kept.
            Assert.Equal("CREATE TABLE #DOC ([link] Int,[name] VarChar(50),[summa] Decimal(18,2),[note] NVarChar(210),[sign] VarBinary(64))", schema.SqlScriptCreate);
            // Contains and the indexer ignore case, so "NAME" and "Name" both find the column
            // declared as "Name".
            Assert.True(schema.Contains("NAME"));
            Assert.Equal("VarChar(50)", schema["Name"]);
        }

        [Fact]
        public void CollectionScriptHasOneLinePerTable()
        {
            DataSet ds = new DataSet();
            ds.Tables.Add(SchemaTable("DOC", "LINK", SqlDbType.Int, 4));
            ds.Tables.Add(SchemaTable("DOC_LINES", "CODE", SqlDbType.Char, 3));
            TableSchemaCollection schemas = new TableSchemaCollection(ds);

            // Each table's script ends with Environment.NewLine, so the expected text is built
            // with CRLF and converted to the platform newline.
            Assert.Equal("CREATE TABLE #DOC ([link] Int)\r\nCREATE TABLE #DOC_LINES ([code] Char(3))\r\n".Replace("\r\n", System.Environment.NewLine), schemas.SqlScriptCreate);
            Assert.True(schemas.Contains("doc_lines"));
        }
    }
}
