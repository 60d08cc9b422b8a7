using SqlServerStandIn;
using System;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ODBCDataConsole.Tests
{
    /// <summary>
    /// Each job from Program.Main: a real SQLite ODBC source, the SQL Server stand-in as the
    /// destination. The tests share Console and Synch.log, so they stay in this one class.
    /// </summary>
    public class JobTests
    {
        static readonly string LogPath = $"{Path.GetTempPath()}\\Synch.log";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder, and
        /// source.db, destination.db and job.xml never collide between tests.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        string destination;

        public JobTests()
        {
            destination = $"Data Source=127.0.0.1,{TdsServer.Start(0, Path.Combine(folder, "destination.db"))};Initial Catalog=Synch;User ID=sa;Password=StandIn1";
        }

        string Source => $"Driver=SQLite3;Database={Path.Combine(folder, "source.db")}";

        void Execute(params string[] statements)
        {
            using (var connection = new OdbcConnection(Source))
            {
                connection.Open();
                foreach (string statement in statements)
                    new OdbcCommand(statement, connection).ExecuteNonQuery();
            }
        }

        static string Field(string name, int type, int order, bool pivotal = false)
        {
            // Every field gets Len1 10 and Len2 2. Only the name, the type code, the order and the
            // pivotal flag vary between tests, and the flag is written as lowercase true or false.
            return $"<Field><Name>{name}</Name><Type>{type}</Type><Len1>10</Len1><Len2>2</Len2><Order>{order}</Order><IsPivotalColumn>{pivotal.ToString().ToLower()}</IsPivotalColumn></Field>";
        }

        static string Definition(string name, string method, string select, params string[] fields)
        {
            return $"<ODBCTableDefinition><Name>{name}</Name><SynchMethod>{method}</SynchMethod><Select>{select}</Select>{string.Concat(fields)}</ODBCTableDefinition>";
        }

        string Job(params string[] definitions)
        {
            string path = Path.Combine(folder, "job.xml");
            // Only the destination is escaped for &, because the whole string sits inside XML
            // text.
            File.WriteAllText(path, $"<Synch><ConnectionStrings><Source>{Source}</Source><Destination>{destination.Replace("&", "&amp;")}</Destination></ConnectionStrings>{string.Concat(definitions)}</Synch>");
            return path;
        }

        /// <summary>
        /// Runs Main with the given console input and returns what it appended to Synch.log.
        /// </summary>
        static string Run(string[] args, string input = "")
        {
            // The log is shared by every test. Remembering its length before the call, and seeking
            // there afterwards, keeps earlier runs' lines out of the text this call returns.
            long start = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
            // Main reads any console input from this reader. The default empty input gives it
            // nothing to read.
            Console.SetIn(new StringReader(input));
            Program.Main(args);
            using (var log = new FileStream(LogPath, FileMode.Open, FileAccess.Read))
            {
                log.Seek(start, SeekOrigin.Begin);
                return new StreamReader(log).ReadToEnd();
            }
        }

        DataTable Read(string query)
        {
            var table = new DataTable();
            using (var adapter = new SqlDataAdapter(query, destination))
                adapter.Fill(table);
            return table;
        }

        [Fact]
        public void GetSchema_StoresOneRowPerColumnOfEachTableAndReplacesThemOnTheNextRun()
        {
            Execute("CREATE TABLE Orders (Id int, Customer text, Amount decimal(10, 2))",
                "CREATE TABLE Products (Code int, Name text)",
                "CREATE TABLE RatesFromBank (Rate real)",
                "CREATE VIEW BigOrders AS SELECT Id FROM Orders");
            string job = Job(Definition("Schema", "GetSchema", ""));

            Assert.Contains("GetSchema sync method executed succssfully", Run(new[] { job }));
            // The second run must replace the stored rows rather than add to them, so each column
            // appears exactly once below.
            Run(new[] { job });

            var rows = Read("SELECT BaseTableName, ColumnName FROM SchemaInfo").Rows.Cast<DataRow>().Select(r => $"{r[0]}.{r[1]}");
            // Six rows are expected, sorted so that storage order does not matter. The view
            // BigOrders contributes no row.
            Assert.Equal(new[] { "Orders.Amount", "Orders.Customer", "Orders.Id", "Products.Code", "Products.Name", "RatesFromBank.Rate" }, rows.OrderBy(r => r));
        }

        [Fact]
        public void Insert_CreatesTheTableInFieldOrderThenCopiesOnlyRowsAboveThePivotalMaximum()
        {
            Execute("CREATE TABLE Orders (Id int, Customer text)", "INSERT INTO Orders VALUES (1, 'Alice')", "INSERT INTO Orders VALUES (2, 'Bob')");
            string job = Job(Definition("Order", "Insert", "SELECT Id, Customer FROM Orders",
                Field("Customer", 4, 2), Field("Id", 10, 1, pivotal: true)));

            Assert.Contains("Insert sync method for table Order executed successfully", Run(new[] { job }));
            Execute("INSERT INTO Orders VALUES (3, 'Carol')");
            // After Carol is added, the pivotal maximum is 2, so only Id 3 should be copied. This
            // gives three rows instead of five.
            Run(new[] { job });

            DataTable table = Read("SELECT * FROM [Order] ORDER BY Id");
            Assert.Equal(new[] { "Id", "Customer" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "1 Alice", "2 Bob", "3 Carol" }, table.Rows.Cast<DataRow>().Select(r => $"{r[0]} {r[1]}"));

            // A DateTime maximum keeps its time in the condition; the SQLite driver then refuses the # literal.
            Execute("CREATE TABLE Events (Added datetime)", "INSERT INTO Events VALUES ('2024-03-05 14:30:00')");
            Assert.Contains("Where Added >#03-05-2024 14:30:00#", Run(new[] { Job(Definition("Events", "DropCreate", "SELECT Added FROM Events", Field("Added", 5, 1)),
                Definition("Events", "Insert", "SELECT Added FROM Events", Field("Added", 5, 1, pivotal: true))) }));
        }

        [Fact]
        public void DropCreate_LeavesOneCopyInTheFieldTypes()
        {
            Execute("CREATE TABLE Products (Code int, Price decimal(10, 2), Added datetime)",
                "INSERT INTO Products VALUES (10, 1.25, '2024-03-05 14:30:00')");
            string job = Job(Definition("Products", "DropCreate", "SELECT Code, Price, Added FROM Products",
                Field("Code", 10, 1), Field("Price", 6, 2), Field("Added", 5, 3)));

            Run(new[] { job });
            // Running twice checks that the second drop-create leaves a single row, which Single
            // below enforces.
            Assert.Contains("DropCreate sync method for table Products executed successfully", Run(new[] { job }));

            DataTable table = Read("SELECT * FROM Products");
            // Field type codes 10, 6 and 5 must come back through SqlClient as int, decimal and
            // DateTime.
            Assert.Equal(new[] { typeof(int), typeof(decimal), typeof(DateTime) }, table.Columns.Cast<DataColumn>().Select(c => c.DataType));
            Assert.Equal(new object[] { 10, 1.25m, new DateTime(2024, 3, 5, 14, 30, 0) }, table.Rows.Cast<DataRow>().Single().ItemArray);
        }

        [Fact]
        public void StartWithoutArgument_ReadsTheJobPathFromTheConsole()
        {
            Execute("CREATE TABLE Products (Code int)", "INSERT INTO Products VALUES (10)");
            string job = Job(Definition("Products", "DropCreate", "SELECT Code FROM Products", Field("Code", 10, 1)));
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // The original writer is restored in finally, so a throwing Main cannot leave later
            // tests writing into this StringWriter.
            Console.SetOut(output);
            try
            {
                // The job path is followed by a newline so that the prompt's line read gets the
                // full path.
                Run(new string[0], job + Environment.NewLine);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.StartsWith("Please enter your xml file path", output.ToString());
            Assert.Single(Read("SELECT * FROM Products").Rows);
        }

        [Fact]
        public void FailedDefinitionIsLoggedAndUnknownMethodSkipped_TheNextDefinitionsStillRun()
        {
            Execute("CREATE TABLE Products (Code int)", "INSERT INTO Products VALUES (10)", "CREATE TABLE Bad (Code text)", "INSERT INTO Bad VALUES ('ten')");
            // There are four definitions: a missing source table, a text value 'ten' in a field
            // typed like the int fields, the method Copy, and a good one last. The asserts show
            // that each earlier one is logged and the last still succeeds.
            string log = Run(new[] { Job(
                Definition("Missing", "Insert", "SELECT Code FROM Missing", Field("Code", 10, 1)),
                Definition("Bad", "DropCreate", "SELECT Code FROM Bad", Field("Code", 10, 1)),
                Definition("Other", "Copy", "SELECT Code FROM Products", Field("Code", 10, 1)),
                Definition("Products", "DropCreate", "SELECT Code FROM Products", Field("Code", 10, 1))) });

            Assert.Contains("Failed to insert data : Missing", log);
            Assert.Contains("Failed to drop create data : Bad", log);
            Assert.Contains("Processing sync method : Copy", log);
            Assert.DoesNotContain("Processing table : Other", log);
            Assert.Contains("DropCreate sync method for table Products executed successfully", log);

            // An unreachable destination is a failure with its reason, not a missing table to create.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            destination = $"Data Source=127.0.0.1,{((IPEndPoint)closed.LocalEndpoint).Port};Connect Timeout=1;User ID=sa;Password=StandIn1";
            closed.Stop();
            log = Run(new[] { Job(Definition("Schema", "GetSchema", "")) });
            Assert.Contains("Failed to insert database schema to destination sql table", log);
            Assert.DoesNotContain("Failed to create", log);
        }
    }
}
