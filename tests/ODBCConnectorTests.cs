/*
 * Tests ODBCConnector.ReadSchema against a throwaway SQLite database reached through ODBC. Each
 * test class instance builds its own database file and creates an Orders table in the constructor.
 * The first test checks that named columns come back in query order and that star returns every
 * table column. The second checks that an unparseable query gives a failed result with a message
 * and no data.
 */
using ODBCDataConsole.ODBC;
using System;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ODBCDataConsole.Tests
{
    public class ODBCConnectorTests
    {
        /// <summary>
        /// The Guid gives each instance its own file. xUnit creates a new instance per test, so the
        /// constructor's CREATE TABLE always runs on an empty database.
        /// </summary>
        readonly string source = $"Driver=SQLite3;Database={Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db")}";

        public ODBCConnectorTests()
        {
            using (var connection = new OdbcConnection(source))
            {
                connection.Open();
                new OdbcCommand("CREATE TABLE Orders (Id int, Customer text, Amount decimal(10, 2))", connection).ExecuteNonQuery();
            }
        }

        [Fact]
        public async Task ReadSchema_GivesTheColumnsTheQueryNamesOrAllForStar()
        {
            var named = await new ODBCConnector().ReadSchema(source, "SELECT Amount, Id FROM Orders");
            var all = await new ODBCConnector().ReadSchema(source, "SELECT * FROM Orders");

            Assert.True(named.Result);
            Assert.Equal(new[] { "Amount", "Id" }, named.Data.Select(c => c.ColumnName));
            Assert.Equal(new[] { "Id", "Customer", "Amount" }, all.Data.Select(c => c.ColumnName));
            Assert.All(all.Data, c => Assert.Equal("Orders", c.BaseTableName));
        }

        [Fact]
        public async Task ReadSchema_FailsWithAMessageOnAQueryItCannotParse()
        {
            // With lowercase keywords and a line break, this is a query the parser rejects.
            // ReadSchema returns a failed result here instead of throwing.
            var result = await new ODBCConnector().ReadSchema(source, "select Id\nfrom Orders");

            Assert.False(result.Result);
            Assert.Null(result.Data);
            Assert.NotEmpty(result.Message);
        }
    }
}
