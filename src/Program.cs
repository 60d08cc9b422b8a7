/*
 * Runs the sync as a console program. It reads an XML definition from the first argument or a
 * typed path, deserializes it into Configuration, and handles each table definition in file order
 * according to its sync method. GETSCHEMA copies the column metadata of every source table into a
 * SchemaInfo table at the destination. INSERT appends source rows whose pivotal column exceeds the
 * destination's current maximum, and DROPCREATE rebuilds the destination table and reloads all
 * rows. Each reports success as a bool and logs through WriteLog, and a failure moves on to the
 * next definition.
 */
using ODBCDataConsole.Model;
using ODBCDataConsole.ODBC;
using ODBCDataConsole.SQL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ODBCDataConsole
{
    public class Program
    {
        /// <summary>
        /// Errors such as a missing file, malformed XML or an exception escaping the sync loop are
        /// shown in a message box rather than on the console.
        /// </summary>
        public static void Main(string[] args)
        {
            // Mono's System.Data lacks the ODBC metadata file that GetSchema reads, so it is served from this assembly.
            AppDomain.CurrentDomain.ResourceResolve += (sender, e) => e.Name == "System.Data.Odbc.OdbcMetaData.xml" ? typeof(Program).Assembly : null;
            try
            {
                string path = "";
                // With no argument the path is read from standard input; ReadLine returns null at
                // end of input, which leads to the message box branch below.
                if (args == null || args.Length <= 0)
                {
                    Console.WriteLine("Please enter your xml file path");
                    path = Console.ReadLine();
                }
                else
                {
                    path = args[0];
                }

                // An empty string passes this check, but the StreamReader constructor then throws
                // and control ends in the catch below.
                if (path != null)
                {
                    Configuration result = null;
                    using (StreamReader sr = new StreamReader(path))
                    {
                        Console.WriteLine($"Reading configuration from {path}");
                        XmlSerializer serializer = new XmlSerializer(typeof(Configuration));
                        // The root element must be Synch; XML that doesn't fit the Configuration
                        // shape makes Deserialize throw InvalidOperationException.
                        result = (Configuration)serializer.Deserialize(sr);
                        sr.Close();
                    }

                    WriteLog("Synch.log", $"Done with reading configuration {path}");

                    // The async work runs as a thread-pool task and Main blocks on it.
                    // GetAwaiter().GetResult() rethrows an inner exception as its own type, not
                    // wrapped in AggregateException.
                    Task.Run(async () =>
                    {
                        foreach (var definition in result.ODBCTableDefinition)
                        {
                            WriteLog("Synch.log", $"Processing sync method : {definition.SynchMethod}");

                            // Matching ignores case through ToUpper, and a method name not listed
                            // here falls to default and is skipped without a log line.
                            switch (definition.SynchMethod.ToUpper())
                            {
                                case "GETSCHEMA":
                                    // GETSCHEMA ignores the definition's own name, select and
                                    // fields and processes every source table, so each such entry
                                    // repeats the full pass.
                                    var schemaResults = await ReadInsertSchemaTableAsync(result.ConnectionStrings.Source, result.ConnectionStrings.Destination);
                                    if (!schemaResults)
                                    {
                                        WriteLog("Synch.log", "Failed to read schema information from source");
                                        // Both continue and break move on to the next definition;
                                        // continue only skips the success log line.
                                        continue;
                                    }
                                    WriteLog("Synch.log", $"GetSchema sync method executed succssfully");
                                    break;
                                case "INSERT":
                                    WriteLog("Synch.log", $"Processing table : {definition.Name}");
                                    if (!await InsertSyncMethod(result.ConnectionStrings.Source, result.ConnectionStrings.Destination, definition))
                                    {
                                        WriteLog("Synch.log", $"Failed to insert data : {definition.Name}");
                                        continue;
                                    }
                                    WriteLog("Synch.log", $"Insert sync method for table {definition.Name} executed successfully");
                                    break;
                                case "DROPCREATE":
                                    WriteLog("Synch.log", $"Processing table : {definition.Name}");
                                    if (!await DropCreateSyncMethod(result.ConnectionStrings.Source, result.ConnectionStrings.Destination, definition))
                                    {
                                        WriteLog("Synch.log", $"Failed to drop create data : {definition.Name}");
                                        continue;
                                    }
                                    WriteLog("Synch.log", $"DropCreate sync method for table {definition.Name} executed successfully");
                                    break;
                                default:
                                    break;
                            }
                        }

                        WriteLog("Synch.log", $"Done with executing all sync method");
                        // Waits for Enter before the task completes, which keeps the console open
                        // after the run.
                        Console.ReadLine();
                    }).GetAwaiter().GetResult();
                }
                else
                {
                    MessageBox.Show("This Application requires an XML definition file to operate");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true if at least one table's schema rows were inserted, even when other tables
        /// failed. A failure on one table is logged and the loop moves on, while an exception stops
        /// the whole pass but keeps any earlier success.
        /// </summary>
        static async Task<bool> ReadInsertSchemaTableAsync(string sourceConnectionString, string destinationConnectionString)
        {
            bool processed = false;
            // Fixed name of the destination table that collects schema rows for every source
            // table.
            string schemaTableName = "SchemaInfo";
            // Used only to list the source tables but kept open until the finally block;
            // ReadSchema opens its own connection per table.
            OdbcConnection dataConnection = null;
            ODBCConnector odbcConnector = new ODBCConnector();
            SQLConnector sqlConnector = new SQLConnector();
            QueryCreator queryCreator = new QueryCreator();
            List<ODBCAlltableSchemaInfo> allTableSchemaInfo = new List<ODBCAlltableSchemaInfo>() { };

            try
            {
                //get all ODBC tables from source
                dataConnection = new OdbcConnection(sourceConnectionString);
                await dataConnection.OpenAsync();

                // The Tables collection can list several kinds of catalog object; rows of other
                // kinds are dropped by the TableType check below.
                var tableSchemaInfo = dataConnection.GetSchema("Tables");

                foreach (DataRow infoRow in tableSchemaInfo.Rows)
                {
                    ODBCAlltableSchemaInfo schemaTableInfo = new ODBCAlltableSchemaInfo();

                    foreach (DataColumn infoColumn in tableSchemaInfo.Columns)
                    {
                        // Column names are matched case-insensitively against the ODBC SQLTables
                        // result names, and any other columns are ignored.
                        switch (infoColumn.ColumnName.ToUpper())
                        {
                            case "TABLE_QUALIFIER":
                                schemaTableInfo.TableQualifier = infoRow[infoColumn]?.ToString();
                                break;
                            case "TABLE_OWNER":
                                schemaTableInfo.TableOwner = infoRow[infoColumn]?.ToString();
                                break;
                            case "TABLE_NAME":
                                schemaTableInfo.TableName = infoRow[infoColumn]?.ToString();
                                break;
                            case "TABLE_TYPE":
                                schemaTableInfo.TableType = infoRow[infoColumn]?.ToString();
                                break;
                            case "REMARKS":
                                schemaTableInfo.Remarks = infoRow[infoColumn]?.ToString();
                                break;
                            default:
                                continue;
                        }
                    }

                    // Only rows whose type is exactly TABLE, in any case, are kept; a VIEW or
                    // SYSTEM TABLE row is dropped.
                    if (schemaTableInfo.TableType.ToUpper() == "TABLE")
                    {
                        allTableSchemaInfo.Add(schemaTableInfo);
                    }
                }

                if (allTableSchemaInfo.Count >= 0)
                {
                    foreach (ODBCAlltableSchemaInfo tableData in allTableSchemaInfo)
                    {
                        // Names only the table, without qualifier or owner, and has no WHERE so
                        // that ReadSchema can append its own condition.
                        string dummyQuery = $"SELECT * FROM  {tableData.TableName}"; //dummy query to get the schemaInfo

                        //collect all column properties
                        var responseSchema = await odbcConnector.ReadSchema(sourceConnectionString, dummyQuery);
                        if (!responseSchema.Result)
                        {
                            WriteLog("Synch.log", $"Table : {tableData.TableName}, Sync Metod : GetSchema ----- {responseSchema.Message}");
                            continue;
                        }

                        //update collected schema information to include source information and date
                        foreach (DataReaderSchemaInfo item in responseSchema.Data)
                        {
                            item.SourceInfo = sourceConnectionString;
                            item.SourceDate = DateTime.Now;
                        }

                        //check if tablename exist and Create SchemaInfo table
                        List<ColumnInfo> schemaColumnInfo = new List<ColumnInfo>() { };
                        // The destination column list comes from the public properties of
                        // DataReaderSchemaInfo, each given type code 4 and length Max. It is built
                        // before the existence check because the insert below needs the same list.
                        foreach (PropertyInfo colProperty in responseSchema.Data.FirstOrDefault().GetType().GetProperties())
                        {
                            ColumnInfo column = new ColumnInfo();
                            column.Name = colProperty.Name;
                            column.Type = 4;
                            column.Length = "Max";
                            schemaColumnInfo.Add(column);
                        }

                        // The schema table is created at most once per run, by the first table
                        // that finds it missing; later tables reuse it.
                        if (!await sqlConnector.CheckDataTableinSql(destinationConnectionString, schemaTableName))
                        {
                            //schema table do not exit, create schema table
                            string createSchemaQuery = queryCreator.CreateSqlDataTableQuery(schemaColumnInfo, schemaTableName);
                            WriteLog("Synch.log", createSchemaQuery);
                            if (createSchemaQuery != null)
                            {
                                if (!await sqlConnector.ExcecuteSqlQuery(destinationConnectionString, createSchemaQuery))
                                {
                                    WriteLog("Synch.log", $"Failed to create schema table in destination table");
                                    continue;
                                }
                            }
                        }

                        // Rows already stored for this base table are deleted before the fresh
                        // ones are inserted; conditionValue comes from the first schema row, which
                        // matched the parsed table name.
                        string pivotalColumn = "BaseTableName";
                        string conditionValue = responseSchema.Data.FirstOrDefault().BaseTableName;

                        string deleteSchemaRecordQuery = queryCreator.DeleteSqlDataQuery(schemaTableName, pivotalColumn, conditionValue, sourceConnectionString);
                        WriteLog("Synch.log", deleteSchemaRecordQuery);
                        if (!String.IsNullOrEmpty(deleteSchemaRecordQuery))
                        {
                            var resultResponse = await sqlConnector.ExcecuteSqlQuery(destinationConnectionString, deleteSchemaRecordQuery);
                            WriteLog("Synch.log", deleteSchemaRecordQuery);
                            // A failed delete is only logged, and the insert below still runs.
                            if (!resultResponse)
                            {
                                WriteLog("Synch.log", $"Failed to delete schema information for table {conditionValue} from destination table");
                            }

                            //insert schema information into destination table
                            string insertQuery = queryCreator.InsertDataQueryforAllTableSchema(schemaTableName, schemaColumnInfo, responseSchema.Data);
                            WriteLog("Synch.log", insertQuery);
                            if (insertQuery != null)
                            {
                                var insertResultResponse = await sqlConnector.ExcecuteSqlQuery(destinationConnectionString, insertQuery);
                                if (!insertResultResponse)
                                {
                                    WriteLog("Synch.log", $"Table : {tableData.TableName}, Sync Metod : GetSchema  -----  Failed to insert schema query");
                                    continue;
                                }
                                else 
                                {
                                    // One successful insert is enough for the whole method to
                                    // report success.
                                    processed = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the pass for all remaining tables, and tables already
                // inserted still count toward the returned value.
                WriteLog("Synch.log", $"Failed to insert database schema to destination sql table\n\nMessage is: {ex.Message}");
            }
            finally
            {
                dataConnection?.Close();
                dataConnection?.Dispose();
            }

            return processed;
        }
        /// <summary>
        /// Appends source rows to the destination table and first creates that table from the
        /// definition's fields if it is missing. Returns false on a failed create or on any
        /// exception, which is swallowed without a log line.
        /// </summary>
        static async Task<bool> InsertSyncMethod(string sourceConnectionString, string destinationConnectionString, ODBCTableDefinition definition)
        {
            bool result = false;
            ODBCConnector odbcConnector = new ODBCConnector();
            SQLConnector sqlConnector = new SQLConnector();
            QueryCreator queryCreator = new QueryCreator();

            try
            {
                //create tabke if it does not exist
                if (!await sqlConnector.CheckDataTableinSql(destinationConnectionString, definition.Name))
                {
                    List<ColumnInfo> schemaColumnInfo = new List<ColumnInfo>() { };
                    // Fields are sorted by Order, so the created table's column order follows it;
                    // Len1 becomes the length and Len2 the precision.
                    foreach (Field field in definition.Field.OrderBy(s => s.Order))
                    {
                        ColumnInfo column = new ColumnInfo();
                        column.Name = field.Name;
                        column.Type = field.Type;
                        column.Length = field.Len1;
                        column.Precision = field.Len2;
                        schemaColumnInfo.Add(column);
                    }
                    string createQuery = queryCreator.CreateSqlDataTableQuery(schemaColumnInfo, definition.Name);
                    WriteLog("Synch.log", createQuery);
                    // An empty create query skips creation, and the method still goes on to select
                    // and insert.
                    if (!String.IsNullOrEmpty(createQuery))
                    {
                        var resultResponse = await sqlConnector.ExcecuteSqlQuery(destinationConnectionString, createQuery);
                        if (!resultResponse)
                        {
                            WriteLog("Synch.log", "Failed to create table");
                            return false;
                        }
                    }
                }

                //get datatable from ODBC
                string odbcSelectQuery = definition.Select;
                // Only the first field marked IsPivotalColumn drives the incremental filter; with
                // none, the full Select runs and every returned row is appended.
                var pivotalColumn = definition.Field.FirstOrDefault(c => c.IsPivotalColumn == true);
                if (pivotalColumn != null)
                {
                    string selectColumn = pivotalColumn.Name;
                    Type selectType = null;

                    // selectType receives the CLR type that QueryCreator picks for the field's
                    // Type code, and the generic call below is built from it.
                    queryCreator.SelectPropertyType(pivotalColumn.Type, out selectType);

                    // GetMaxData is generic in the column type, which is known only at run time.
                    // It is therefore closed over selectType by reflection, and its Task is
                    // awaited as a plain Task.
                    var methodGetMaxData = typeof(SQLConnector).GetMethod("GetMaxData").MakeGenericMethod(selectType);
                    var awaitable = (Task)methodGetMaxData.Invoke(sqlConnector, new object[] { destinationConnectionString, definition.Name, selectColumn });
                    await awaitable.ConfigureAwait(false);
                    // The Task's Result property is read by reflection after the await, so it no
                    // longer blocks, and the runtime type of the value decides how the condition
                    // is written.
                    var resultObject = awaitable.GetType().GetProperty("Result").GetValue(awaitable);

                    string pivotalCondition = $"{pivotalColumn.Name} >";
                    if (resultObject.GetType() == typeof(DateTime))
                    {
                        // Dates are wrapped in # in month-first form, so for a maximum of
                        // 2024-03-05 14:30 the condition is "Col >#03-05-2024 14:30:00#".
                        pivotalCondition += "#" + Convert.ToDateTime(resultObject).ToString("MM-dd-yyyy HH:mm:ss") + "#";
                    }
                    else
                    {
                        // Other values go in unquoted as invariant-culture text, so a maximum of
                        // 1234.5 gives "Col >1234.5" regardless of the machine's culture.
                        pivotalCondition += Convert.ToString(resultObject, CultureInfo.InvariantCulture);
                    }

                    // The Select text must have no WHERE of its own, because " Where " is appended
                    // directly.
                    odbcSelectQuery = odbcSelectQuery + " Where " + pivotalCondition;
                }

                WriteLog("Synch.log", odbcSelectQuery);
                var table = await odbcConnector.QueryData(sourceConnectionString, odbcSelectQuery);
                WriteLog("Synch.log", $"{table.Rows.Count} Records returned from {definition.Name}");

                // The log line after this repeats the number of rows read from the source.
                await sqlConnector.InsertDataBySqlbulk(destinationConnectionString, definition.Name, table);
                WriteLog("Synch.log", $"{table.Rows.Count} Records inserted");

                result = true;
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }
        /// <summary>
        /// Rebuilds the destination table in dbo from the definition's fields and reloads every row
        /// from the source Select, logging each step. Returns false if the drop or create fails or
        /// an exception is thrown.
        /// </summary>
        static async Task<bool> DropCreateSyncMethod(string sourceConnectionString, string destinationConnectionString, ODBCTableDefinition definition)
        {
            bool result = false;
            ODBCConnector odbcConnector = new ODBCConnector();
            SQLConnector sqlConnector = new SQLConnector();
            QueryCreator queryCreator = new QueryCreator();
            try
            {
                // Name escaping doubles ' for the string literal and ] for the bracketed
                // identifier. For example, a name O'Brien]X is checked as 'O''Brien]X' and dropped
                // as dbo.[O'Brien]]X].
                string dropQuery = $"IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.TABLES where TABLE_NAME = '{definition.Name?.Replace("'", "''")}' AND TABLE_SCHEMA = 'dbo') DROP TABLE dbo.[{definition.Name?.Replace("]", "]]")}]";

                if (!await sqlConnector.ExcecuteSqlQuery(destinationConnectionString, dropQuery))
                {
                    WriteLog("Synch.log", $"Failed to drop table : {definition.Name}");
                    return result;
                }
                WriteLog("Synch.log", $"Dropped table : {definition.Name}");

                //create tabke from struture
                List<ColumnInfo> schemaColumnInfo = new List<ColumnInfo>() { };
                // Same column mapping as in InsertSyncMethod, so both methods create the same
                // layout from one definition.
                foreach (Field field in definition.Field.OrderBy(s => s.Order))
                {
                    ColumnInfo column = new ColumnInfo();
                    column.Name = field.Name;
                    column.Type = field.Type;
                    column.Length = field.Len1;
                    column.Precision = field.Len2;
                    schemaColumnInfo.Add(column);
                }

                string createQuery = queryCreator.CreateSqlDataTableQuery(schemaColumnInfo, definition.Name);
                WriteLog("Synch.log", createQuery);
                // An empty create query leaves the table dropped and still goes on to the select
                // and bulk insert.
                if (!String.IsNullOrEmpty(createQuery))
                {
                    if (!await sqlConnector.ExcecuteSqlQuery(destinationConnectionString, createQuery))
                    {
                        WriteLog("Synch.log", $"Failed to create table : {definition.Name}");
                        return result;
                    }
                    WriteLog("Synch.log", $"Created table : {definition.Name}");
                }

                //get datatable from ODBC
                var table = await odbcConnector.QueryData(sourceConnectionString, definition.Select);
                WriteLog("Synch.log", definition.Select);
                WriteLog("Synch.log", $"{table.Rows.Count} Records returned from {definition.Name}");

                await sqlConnector.InsertDataBySqlbulk(destinationConnectionString, definition.Name, table);
                WriteLog("Synch.log", $"{table.Rows.Count} Records inserted {definition.Name}");

                result = true;
            }
            catch (Exception ex)
            {
                WriteLog("Synch.log", $"Failed to perform DropCreate operation : {Environment.NewLine}" + ex.Message);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Appends one timestamped line to the named file in the temp folder, opening and closing
        /// the file on each call. Any I/O error returns false instead of throwing, so logging
        /// failures never stop a sync.
        /// </summary>
        public static bool WriteLog(string strFileName, string strMessage)
        {
            FileStream objFilestream = null;
            StreamWriter objStreamWriter = null;
            try
            {
                // FileMode.Append creates the file when it is absent and works only with write
                // access, as given here.
                using (objFilestream = new FileStream($"{Path.GetTempPath()}\\{strFileName}", FileMode.Append, FileAccess.Write))
                {
                    using (objStreamWriter = new StreamWriter(objFilestream))
                    {
                        objStreamWriter.WriteLine(DateTime.Now.ToString() + ": " + strMessage);
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                objStreamWriter?.Close();
                objFilestream?.Close();
            }
        }
    }
}
