/*
 * Runs work against SQL Server through SqlClient: it checks whether a table exists, runs a
 * non-query statement, bulk-copies a DataTable inside a transaction, and reads a column's maximum.
 * Each method opens its own connection from the string it is given and closes it before returning,
 * so calls share no state.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace ODBCDataConsole.SQL
{
    public class SQLConnector
    {
        /// <summary>
        /// Returns true when any table or view in INFORMATION_SCHEMA.TABLES has this name, in any
        /// schema. A null name is sent as DBNull, which matches no row, so the result is false.
        /// </summary>
        public async Task<bool> CheckDataTableinSql(string connectionString, string name)
        {
            SqlConnection connection = null;
            try
            {
                string query = "SELECT* FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @name";
                using (connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync();

                    SqlCommand cmd = new SqlCommand(query, connection);
                    cmd.Parameters.AddWithValue("@name", (object)name ?? DBNull.Value);

                    SqlDataReader reader = await cmd.ExecuteReaderAsync();

                    return reader.HasRows;
                }
            }
            finally
            {
                if (!(connection is null))
                {
                    connection.Close();
                    connection.Dispose();
                }
            }
        }
        /// <summary>
        /// Returns true once ExecuteNonQuery finishes. Any exception, whether from opening the
        /// connection or from running the statement, is caught and gives false.
        /// </summary>
        public async Task<bool> ExcecuteSqlQuery(string connectionString, string query)
        {
            bool result = false;
            SqlConnection connection = null;

            try
            {
                using (connection = new SqlConnection(connectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, connection))
                    {
                        await connection.OpenAsync();
                        cmd.ExecuteNonQuery();

                        result = true;
                        return result;
                    }
                }
            }
            catch (Exception)
            {
                return result;
            }
            finally
            {
                if (!(connection is null))
                {
                    connection.Close();
                    connection.Dispose();
                }
            }
        }
        /// <summary>
        /// Returns true after the copy commits, or throws. If the write fails, Commit is skipped
        /// and the transaction is not committed. KeepIdentity keeps the source identity values. The
        /// 1000-row batches all run inside the one transaction.
        /// </summary>
        public async Task<bool> InsertDataBySqlbulk(string destinationConnectionString, string tableName, DataTable table)
        {
            bool result = false;
            using (SqlConnection connection = new SqlConnection(destinationConnectionString))
            {
                await connection.OpenAsync();
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection, SqlBulkCopyOptions.KeepIdentity, transaction))
                    {
                        bulkCopy.BulkCopyTimeout = 180;
                        bulkCopy.BatchSize = 1000;
                        // QuoteIdentifier turns the whole name into one identifier, so "dbo.T"
                        // becomes [dbo.T] and not a schema-qualified name.
                        bulkCopy.DestinationTableName = new SqlCommandBuilder().QuoteIdentifier(tableName.Trim());
                        try
                        {
                            await bulkCopy.WriteToServerAsync(table);
                            transaction.Commit();
                            result = true;
                            return result;
                        }
                        finally
                        {
                            connection.Close();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// An empty table or an all-NULL column returns DBNull, which becomes default(T). The final
        /// cast unboxes, so T must match the column's type exactly: an int column read as long
        /// throws InvalidCastException.
        /// </summary>
        public async Task<T> GetMaxData<T>(string connectionString, string tableName, string columnName)
        {
            object result = null;
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();
                SqlCommandBuilder quoter = new SqlCommandBuilder();
                string maxValueQuery = "SELECT MAX(" + quoter.QuoteIdentifier(columnName) + ")" + " FROM " + quoter.QuoteIdentifier(tableName.Trim());
                using (SqlCommand cmd = new SqlCommand(maxValueQuery, connection))
                {
                    result = await cmd.ExecuteScalarAsync();

                    if (result is DBNull)
                    {
                        result = default(T);
                    }
                    connection.Close();
                }
            }
            return (T)result;
        }
    }
}
