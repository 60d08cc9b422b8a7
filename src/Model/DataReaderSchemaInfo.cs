/*
 * Carries data between the ODBC and SQL sides. It holds one schema row per source column with its
 * values kept as text, a short column description used to build destination tables, and a generic
 * result holding a success flag, a message and a payload.
 */
using System;

namespace ODBCDataConsole.Model
{
    /// <summary>
    /// GETSCHEMA builds its destination table by reflecting every public property here, including
    /// PropertyType and the audit fields, so adding a property adds a column there.
    /// </summary>
    public class DataReaderSchemaInfo
    {
        public string BaseTableName { get; set; }
        public string ColumnName { get; set; }
        public string ColumnOrdinal { get; set; }
        public string ColumnSize { get; set; }
        public string NumericPrecision { get; set; }
        public string DataType { get; set; }
        public string NumericScale { get; set; }
        public string ProviderType { get; set; }
        public string IsLong { get; set; }
        public string AllowDBNull { get; set; }
        public string IsReadOnly { get; set; }
        public string IsRowVersion { get; set; }
        public string IsUnique { get; set; }
        public string IsKey { get; set; }
        public string IsAutoIncrement { get; set; }
        public string BaseSchemaName { get; set; }
        public string BaseCatalogName { get; set; }
        public string BaseColumnName { get; set; }
        public Type PropertyType { get; set; }
        //for additional audit informations
        public string SourceInfo { get; set; }
        public DateTime SourceDate { get; set; }
        public Int32 RecordCount { get; set; }
    }

    public class ColumnInfo
    {
        public string Name { get; set; }
        public int Type { get; set; }
        public string Length { get; set; }
        public string Precision { get; set; }
    }

    /// <summary>
    /// Reports failure through Result and Message instead of throwing; ReadSchema sets Data to null
    /// whenever Result is false.
    /// </summary>
    public class CallResult<T>
    {
        public bool Result { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }
}
