/*
 * Describes one column of a source table in ODBC catalog terms (qualifier, owner, table, type
 * name, precision, length, scale, radix, nullability), keeping every metadata value as text
 * alongside a CLR type.
 */
namespace ODBCDataConsole.Model
{
    using System;

    public class ODBCSchemaInfo
    {
        public string TableQualifier { get; set; }
        public string TableOwner { get; set; }
        public string TableName { get; set; }
        public string ColumnName { get; set; }
        public string DataType { get; set; }
        public string TypeName { get; set; }
        public string Precision { get; set; }
        public string Length { get; set; }
        public string Scale { get; set; }
        public string Radix { get; set; }
        public string Nullable { get; set; }
        public string Remarks { get; set; }
        public Type PropertyType { get; set; }
    }
}
