/*
 * Serves the ODBC source for two jobs: reading column metadata for a SELECT without fetching rows,
 * and loading a query's rows into an in-memory DataTable. ReadSchema appends a false WHERE clause
 * so the reader returns only its schema. It then keeps the schema rows whose base table matches
 * the table parsed from the query and whose name is in the parsed column list. ReadSchema turns
 * failures into a CallResult, while QueryData lets exceptions reach its caller. Each call opens
 * and closes its own connection, so no state is shared between calls.
 */
using ODBCDataConsole.Model;
using ODBCDataConsole.SQL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Threading.Tasks;

namespace ODBCDataConsole.ODBC
{
    public class ODBCConnector
    {
        /// <summary>
        /// Yields one DataReaderSchemaInfo per matching schema row, in the order the provider
        /// reports the columns.
        /// </summary>
        public async Task<CallResult<List<DataReaderSchemaInfo>>> ReadSchema(string connectionString, string query)
        {
            CallResult<List<DataReaderSchemaInfo>> result = new CallResult<List<DataReaderSchemaInfo>>();
            List<DataReaderSchemaInfo> schemaInfos = new List<DataReaderSchemaInfo>();

            // Declared outside the using so the finally block can reach it; the using disposes it
            // on every path as well.
            OdbcConnection odbcCon = null;
            try
            {
                using (odbcCon = new OdbcConnection(connectionString))
                {
                    await odbcCon.OpenAsync();
                    DataTable schemaTable;
                    // The query must be a bare SELECT with no WHERE of its own, because the
                    // condition is appended as plain text. For example, SELECT * FROM Orders
                    // becomes SELECT * FROM Orders where 1 > 1, which matches no rows but still
                    // yields the result schema.
                    using (OdbcCommand cmd = new OdbcCommand(query + " where 1 > 1", odbcCon))
                    {
                        cmd.CommandType = CommandType.Text;
                        // KeyInfo asks the provider for key and base-table details such as IsKey
                        // and BaseTableName, and the table filter below depends on those.
                        using (OdbcDataReader reader = cmd.ExecuteReader(CommandBehavior.KeyInfo))
                        {
                            // Only the schema is needed, so the reader is disposed at once; the
                            // schema DataTable stays usable afterwards.
                            schemaTable = reader.GetSchemaTable();
                        }

                        //get all columnname from the query
                        List<string> columns = new List<string>() { };
                        string table = "";
                        // The parsed names are compared case-insensitively below, and a * entry
                        // selects every column of the table.
                        if (!QueryCreator.GetColumnNames(query, columns))
                        {
                            result.Result = false;
                            result.Message = "Failed to parase table column names from query. Invalid query string";
                            result.Data = null;
                            return result;
                        }
                        // table receives the name parsed from the query text, which is compared
                        // case-insensitively with each schema row's BaseTableName.
                        if (!QueryCreator.GetTableName(query, out table))
                        {
                            result.Result = false;
                            result.Message = "Failed to parase table name from query. Invalid query string";
                            result.Data = null;
                            return result;
                        }

                        // Each schema row describes one result column; rows whose base table
                        // differs from the parsed name are skipped.
                        foreach (DataRow schemaRow in schemaTable.Rows)
                        {
                            // One object per schema row; if several query entries match the same
                            // row, such as a name plus *, this same instance is added once per
                            // match.
                            DataReaderSchemaInfo schemaInfo = new DataReaderSchemaInfo();
                            if (schemaRow["BaseTableName"].ToString().ToUpper() == table.ToUpper())
                            {
                                foreach (var column in columns)
                                {
                                    if (schemaRow["ColumnName"].ToString().ToUpper() == column.ToUpper() || column == "*")
                                    {
                                        // Copies known schema columns by name into string
                                        // properties. DBNull values become empty strings through
                                        // ToString, and properties for columns the provider
                                        // doesn't report stay null.
                                        foreach (DataColumn schemaColumn in schemaTable.Columns)
                                        {
                                            switch (schemaColumn.ColumnName)
                                            {
                                                case "ColumnName":
                                                    schemaInfo.ColumnName = schemaRow[schemaColumn]?.ToString();
                                                    break;
                                                case "ColumnOrdinal":
                                                    schemaInfo.ColumnOrdinal = schemaRow[schemaColumn]?.ToString();
                                                    break;
                                                case "ColumnSize":
                                                    schemaInfo.ColumnSize = schemaRow[schemaColumn]?.ToString();
                                                    break;
                                                case "NumericPrecision":
                                                    schemaInfo.NumericPrecision = schemaRow[schemaColumn]?.ToString();
                                                    break;
                                                case "DataType":
                                                    schemaInfo.DataType = schemaRow[schemaColumn]?.ToString();
                                                    // The DataType text is a CLR type name such as
                                                    // System.Int32; when Type.GetType can't resolve it,
                                                    // PropertyType is null rather than an exception.
                                                    schemaInfo.PropertyType = Type.GetType(schemaInfo.DataType);
                                                    break;
                                                case "NumericScale":
                                                    schemaInfo.NumericScale = schemaRow[schemaColumn]?.ToString();
                                                    break;
                                                case "ProviderType":
                                                    schemaInfo.ProviderType = schemaRow[schemaColumn]?.ToString();
                                                    break;
                                                case "IsLong":
                                                    schemaInfo.IsLong = schemaRow[schemaColumn]?.ToString();
                                                    break;
                                                case "AllowDBNull":
                                                    schemaInfo.AllowDBNull = schemaRow[schemaColumn]?.ToString();
                                                    break;
                                                case "IsReadOnly":
                                                    schemaInfo.IsReadOnly = schemaRow[schemaColumn]?.ToString();
                                                    break;
                                                case "IsRowVersion":
                                                    schemaInfo.IsRowVersion = schemaRow[schemaColumn]?.ToString();
                                                    break;
                                                case "IsUnique":
                                                    schemaInfo.IsUnique = schemaRow[schemaColumn]?.ToString();
                                                    break;
                                                case "IsKey":
                                                    schemaInfo.IsKey = schemaRow[schemaColumn]?.ToString();
                                                    break;
                                                case "IsAutoIncrement":
                                                    schemaInfo.IsAutoIncrement = schemaRow[schemaColumn]?.ToString();
                                                    break;
                                                case "BaseSchemaName":
                                                    schemaInfo.BaseSchemaName = schemaRow[schemaColumn]?.ToString();
                                                    break;
                                                case "BaseCatalogName":
                                                    schemaInfo.BaseCatalogName = schemaRow[schemaColumn]?.ToString();
                                                    break;
                                                case "BaseTableName":
                                                    schemaInfo.BaseTableName = schemaRow[schemaColumn]?.ToString();
                                                    break;
                                                case "BaseColumnName":
                                                    schemaInfo.BaseColumnName = schemaRow[schemaColumn]?.ToString();
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                        schemaInfos.Add(schemaInfo);
                                    }
                                }
                            }
                        }
                        // Success can carry an empty list when no schema row matched both the
                        // table and the column names.
                        result.Result = true;
                        result.Data = schemaInfos;
                        result.Message = string.Empty;
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, from opening the connection to reading the schema, becomes a
                // failed result whose message is the exception text.
                result.Result = false;
                result.Message = ex.Message;
                result.Data = null;
                return result;
            }
            finally
            {
                // Runs after every return above as well; odbcCon is null only if the constructor
                // threw.
                odbcCon?.Close();
                odbcCon?.Dispose();
            }
        }

        /// <summary>
        /// Loads the whole result set into memory. The table's columns and types come from the
        /// reader, so its layout follows the SELECT list.
        /// </summary>
        public async Task<DataTable> QueryData(string connectionString, string query)
        {
            DataTable table = new DataTable();

            using (OdbcConnection connection = new OdbcConnection(connectionString))
            {
                await connection.OpenAsync();

                using (OdbcCommand cmd = new OdbcCommand(query, connection))
                {
                    using (var dataReader = await cmd.ExecuteReaderAsync())
                    {
                        // Load reads until the reader is exhausted and creates columns from the
                        // reader's schema, since the table starts empty.
                        table.Load(dataReader);
                    }
                }
                connection.Close();
            }

            return table;
        }
    }
}
