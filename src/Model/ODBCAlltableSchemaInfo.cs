/*
 * Holds one row of the ODBC Tables schema collection, filled column by column when source tables
 * are listed.
 */
namespace ODBCDataConsole.Model
{
    public class ODBCAlltableSchemaInfo
    {
        public string TableQualifier { get; set; }
        public string TableOwner { get; set; }
        public string TableName { get; set; }
        public string TableType { get; set; }
        public string Remarks { get; set; }
    }
}
