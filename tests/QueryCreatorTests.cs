/*
 * Tests QueryCreator in two groups. The first is its static helpers that pull column and table
 * names out of SELECT text. The second is its mapping of numeric column type codes to SQL type
 * text and .NET types. These mappings feed the builders for CREATE TABLE and INSERT statements,
 * which are checked on small column lists. The parsing helpers report failure through a bool
 * rather than an exception.
 */
using ODBCDataConsole.Model;
using ODBCDataConsole.SQL;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ODBCDataConsole.Tests
{
    public class QueryCreatorTests
    {
        readonly QueryCreator creator = new QueryCreator();

        [Fact]
        public void GetColumnNamesAndGetTableName_ParseAPlainSelect()
        {
            var columns = new List<string>();
            // GetColumnNames fills the caller's list and signals success through its return value.
            Assert.True(QueryCreator.GetColumnNames("SELECT Id, Name FROM Orders", columns));
            Assert.Equal(new[] { "Id", "Name" }, columns);
            Assert.True(QueryCreator.GetTableName("SELECT Id, Name FROM Orders", out string table));
            Assert.Equal("Orders", table);
            // A WHERE clause after the table name must not become part of the returned name.
            Assert.True(QueryCreator.GetTableName("SELECT Id FROM Orders WHERE Id > 1", out table));
            Assert.Equal("Orders", table);
        }

        [Fact]
        public void GetColumnNamesAndGetTableName_FailOnWhatTheyCannotParse()
        {
            var columns = new List<string>();
            // On a failed parse the list is left empty, not partly filled.
            Assert.False(QueryCreator.GetColumnNames("select Id\nfrom Orders", columns));
            Assert.Empty(columns);
            Assert.False(QueryCreator.GetTableName("", out string table));
        }

        [Fact]
        public void SelectDataTypeForSql_MapsEachTypeCode()
        {
            // Length "16" and precision "2" fill the sized types, so code 6 gives "decimal (16,
            // 2)". Codes 11 and 99 give nvarchar(MAX) and ignore length. Codes 5 and 24 share
            // datetime, and codes 4 and 22 share nvarchar.
            var expected = new Dictionary<int, string>
            {
                { 1, "bigint" }, { 2, "binary (16)" }, { 3, "bit" }, { 4, "nvarchar (16)" }, { 5, "datetime" },
                { 6, "decimal (16, 2)" }, { 8, "float" }, { 10, "int" }, { 11, "nvarchar(MAX)" }, { 16, "date" },
                { 17, "smallint" }, { 20, "tinyint" }, { 22, "nvarchar (16)" }, { 24, "datetime" }, { 99, "nvarchar(MAX)" },
            };
            foreach (var pair in expected)
                Assert.Equal(pair.Value, creator.SelectDataTypeForSql(pair.Key, "16", "2"));
        }

        [Fact]
        public void SelectPropertyType_MapsEachTypeCode()
        {
            var expected = new Dictionary<int, Type>
            {
                { 1, typeof(long) }, { 2, typeof(byte[]) }, { 3, typeof(bool) }, { 5, typeof(DateTime) }, { 6, typeof(decimal) },
                { 8, typeof(double) }, { 10, typeof(int) }, { 15, typeof(Guid) }, { 17, typeof(short) }, { 20, typeof(byte) }, { 99, typeof(string) },
            };
            foreach (var pair in expected)
            {
                // The return value is the type's Name, for example "Int64" for code 1, while the
                // out parameter carries the Type itself.
                Assert.Equal(pair.Value.Name, creator.SelectPropertyType(pair.Key, out Type type));
                Assert.Equal(pair.Value, type);
            }
        }

        [Fact]
        public void CreateSqlDataTableQuery_ListsColumnsInTheirSqlTypes()
        {
            var columns = new List<ColumnInfo>
            {
                new ColumnInfo { Name = "Id", Type = 10 },
                new ColumnInfo { Name = "Amount", Type = 6, Length = "10", Precision = "2" },
                new ColumnInfo { Name = "Note", Type = 4, Length = "Max" },
            };
            // The table name " Orders " is trimmed inside brackets. Each column starts with two
            // spaces, and Length "Max" is copied as written.
            Assert.Equal("CREATE TABLE [Orders] (  [Id] int,  [Amount] decimal (10, 2),  [Note] nvarchar (Max))",
                creator.CreateSqlDataTableQuery(columns, " Orders "));
        }

        [Fact]
        public void InsertDataQueryforAllTableSchema_FormatsEachValueByItsOwnColumnAndANullAsNull()
        {
            // Builds one column per DataReaderSchemaInfo property. RecordCount gets int code 10
            // and every other property gets nvarchar code 4.
            var columns = typeof(DataReaderSchemaInfo).GetProperties().Select(p => new ColumnInfo { Name = p.Name, Type = p.Name == "RecordCount" ? 10 : 4, Length = "Max" }).ToList();
            string query = creator.InsertDataQueryforAllTableSchema("SchemaInfo", columns, new List<DataReaderSchemaInfo> { new DataReaderSchemaInfo { BaseTableName = "Orders", RecordCount = 3 } });

            // Assumes BaseTableName is the first property and the next is unset, so it is quoted,
            // then NULL. RecordCount, last and typed int, is written unquoted.
            Assert.Contains("VALUES('Orders',NULL,", query);
            Assert.EndsWith(",3)", query);
        }
    }
}
