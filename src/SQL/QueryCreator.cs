/*
 * Builds SQL Server statement text from column metadata and row objects, and pulls column and
 * table names out of simple SELECT text. SelectDataTypeForSql turns an integer type code into a
 * SQL Server column type. CreateSqlDataTableQuery uses that mapping for its column definitions,
 * and InsertDataQueryforAllTableSchema uses it to decide how each value is written as a literal.
 * SelectPropertyType maps the same codes to a .NET type instead. No fields are kept, so each
 * method works only on its arguments.
 */
using ODBCDataConsole.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ODBCDataConsole.SQL
{
    public class QueryCreator
    {
        /// <summary>
        /// The table and each column name are bracket-quoted through QuoteIdentifier. For example,
        /// table " Orders " with Id (code 10) and Name (code 4, length "50") gives "CREATE TABLE
        /// [Orders] (  [Id] int,  [Name] nvarchar (50))".
        /// </summary>
        public string CreateSqlDataTableQuery(List<ColumnInfo> columnInfo, string tableName)
        {
            StringBuilder strBld = new StringBuilder();
            SqlCommandBuilder quoter = new SqlCommandBuilder();
            strBld.Append("CREATE TABLE " + quoter.QuoteIdentifier(tableName.Trim()));
            strBld.Append(" ( ");

            foreach (var item in columnInfo)
            {
                var dataType = SelectDataTypeForSql(item.Type, item.Length, item.Precision);
                strBld.Append(" ");
                strBld.Append(quoter.QuoteIdentifier(item.Name));
                strBld.Append(" ");
                strBld.Append(dataType);
                strBld.Append(", ");
            }
            // Removes the ", " after the last column. With an empty column list it removes the "(
            // " of the opening instead, so the list needs at least one column.
            strBld.Length -= 2;
            strBld.Append(")");

            return strBld.ToString();
        }
        /// <summary>
        /// Single quotes in both compared values are doubled, so a condition of O'Neil becomes
        /// 'O''Neil'. A row is deleted only when the given column and SourceInfo both match.
        /// </summary>
        public string DeleteSqlDataQuery(string tableName, string columnName, string condition, string ODBCConnection)
        {
            StringBuilder strBld = new StringBuilder();
            strBld.Append("DELETE FROM  " + tableName.Trim() + " WHERE  " + columnName.Trim() + "= '"
                             + condition.Trim().Replace("'", "''") + "' AND SourceInfo = '" + ODBCConnection.Trim().Replace("'", "''") + "'");
            return strBld.ToString();
        }
        /// <summary>
        /// Builds one multi-row INSERT with one tuple per schemaData item. The columns are the
        /// item's public instance property names. Each value is written by the SQL type that the
        /// ColumnInfo of the same name maps to.
        /// </summary>
        public string InsertDataQueryforAllTableSchema(string tableName, List<ColumnInfo> schemacolumnInfo, List<DataReaderSchemaInfo> schemaData)
        {
            List<string> Items = new List<string>();

            List<string> columns = new List<string>();
            List<string> values = new List<string>();
            foreach (var item in schemaData)
            {
                Type type = item.GetType();
                PropertyInfo[] props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);

                // This is reassigned for each item, so the column header comes from the last
                // item's properties. With an empty schemaData the result is "INSERT INTO
                // t()VALUES".
                columns = props.Select(x => x.Name).ToList();

                List<string> propertyvalue = new List<string>();
                foreach (var prop in props)
                {
                    // A property with no ColumnInfo of the same name falls back to a new
                    // ColumnInfo. Its Type then chooses the SQL type, and any code not listed in
                    // SelectDataTypeForSql ends up as nvarchar(MAX), so the value is quoted as
                    // text.
                    var column = schemacolumnInfo.FirstOrDefault(c => c.Name == prop.Name) ?? new ColumnInfo();
                    var selectedDataType = SelectDataTypeForSql(column.Type, column.Length, column.Precision);
                    object curentPropValue = type.GetProperty(prop.Name).GetValue(item, null);

                    // check if value is not null
                    if (curentPropValue != null)
                    {
                        // Text types, both sized and MAX, are trimmed and quoted, with single
                        // quotes doubled. The "datetime" test has to come before "date" because
                        // "datetime" also contains "date".
                        if (selectedDataType.Contains("nvarchar"))
                        {
                            var stringvalue = curentPropValue.ToString().Trim();
                            if (stringvalue.Contains("'"))
                            {
                                stringvalue = stringvalue.Replace("'", "''");
                            }
                            propertyvalue.Add("'" + stringvalue + "'");
                        }
                        else if (selectedDataType.Contains("datetime"))
                        {
                            var dateTimeValue = curentPropValue.ToString().Trim();
                            propertyvalue.Add("'" + dateTimeValue.Replace("'", "''") + "'");
                        }
                        else if (selectedDataType.Contains("date"))
                        {
                            var dateValue = curentPropValue.ToString().Trim();
                            propertyvalue.Add("'" + dateValue.Replace("'", "''") + "'");
                        }
                        else if (IsNumericValue(curentPropValue))
                            propertyvalue.Add(Convert.ToString(curentPropValue, CultureInfo.InvariantCulture));
                        else
                            propertyvalue.Add("'" + curentPropValue.ToString().Replace("'", "''") + "'");
                    }
                    else
                        propertyvalue.Add("NULL");

                }
                // One parenthesized tuple per item, in the same order as the properties.
                Items.Add("(" + string.Join(",", propertyvalue) + ")");
            }
            values.Add("(" + string.Join(",", columns) + ")");
            StringBuilder strBldr = new StringBuilder();
            // The result has no spaces around the lists, for example "INSERT INTO
            // t(A,B)VALUES(1,'x'),(2,'y')".
            strBldr.Append("INSERT INTO " + tableName.Trim());
            strBldr.Append(string.Join(",", values));
            strBldr.Append("VALUES");
            strBldr.Append(string.Join(",", Items));
            return strBldr.ToString();
        }

        /// <summary>
        /// True only for boxed built-in numeric types. A bool, a char or a string of digits gives
        /// false.
        /// </summary>
        private static bool IsNumericValue(object value)
        {
            return value is byte || value is sbyte || value is short || value is ushort
                || value is int || value is uint || value is long || value is ulong
                || value is float || value is double || value is decimal;
        }

        /// <summary>
        /// Length and precision are inserted as given, and only for the binary, decimal and sized
        /// nvarchar codes. For example, code 6 with "18" and "2" gives "decimal (18, 2)". Code 15
        /// is not listed, so it becomes nvarchar(MAX) here, while SelectPropertyType maps it to
        /// Guid.
        /// </summary>
        public string SelectDataTypeForSql(int type, string length, string precision)
        {
            var datatype = "";
            switch (type)
            {
                case 1:
                    datatype = "bigint"; break;
                case 2:
                case 9:
                case 19:
                case 21:
                    datatype = "binary (" + length + ")"; break;
                case 3:
                    datatype = "bit"; break;
                case 6:
                    datatype = "decimal (" + length + ", " + precision + ")"; break;
                case 7:
                    datatype = "decimal (" + length + ", " + precision + ")"; break;
                case 8:
                    datatype = "float"; break;
                case 4:
                    datatype = "nvarchar (" + length + ")"; break;
                case 11:
                case 12:
                case 13:
                case 14:
                case 18:
                    datatype = "nvarchar(MAX)"; break;
                case 22:
                    datatype = "nvarchar (" + length + ")"; break;
                case 5:
                    datatype = "datetime"; break;
                case 16:
                case 23:
                    datatype = "date"; break;
                case 24:
                    datatype = "datetime"; break;
                case 10:
                    datatype = "int"; break;
                case 20:
                    datatype = "tinyint"; break;
                case 17:
                    datatype = "smallint"; break;
                default:
                    datatype = "nvarchar(MAX)"; break;

            }
            return datatype;
        }

        /// <summary>
        /// Takes the text between the first "SELECT " and the last " FROM ", splits it on commas
        /// and appends the trimmed pieces. For example, "select a, b from t" adds "a" and "b" and
        /// returns true. The search is upper-cased, but both keywords need their spaces, so a
        /// newline after SELECT is not matched.
        /// </summary>
        public static bool GetColumnNames(string queryString, List<string> columns)
        {
            bool result = false;
            if (columns == null)
            {
                columns = new List<string>();
            }
            //FIND COLUMN NAMES
            string selectKeyword = "SELECT ";
            string fromKeyword = " FROM ";

            if ((queryString.ToUpper().Contains(selectKeyword)) && (queryString.ToUpper().Contains(fromKeyword)))
            {
                try
                {
                    int start = queryString.ToUpper().IndexOf(selectKeyword, 0) + selectKeyword.Length;
                    int end = queryString.ToUpper().LastIndexOf(fromKeyword);

                    // A comma inside a call also splits, so "COALESCE(a, b)" gives two entries. If
                    // FROM comes before SELECT the length is negative, Substring throws, and false
                    // is returned.
                    foreach (string s in queryString.Substring(start, end - start).Split(','))
                    {
                        columns.Add(s.Trim());
                    }
                    result = true;
                }
                catch (Exception)
                {
                    result = false;
                }
            }
            return result;
        }
        /// <summary>
        /// Takes the first word after the last " FROM ", so "SELECT a FROM dbo.T WHERE x=1" gives
        /// "dbo.T". Because the last FROM is used, a nested SELECT after the main FROM supplies the
        /// name. Text ending in " FROM " returns true with an empty name.
        /// </summary>
        public static bool GetTableName(string queryString, out string tableName)
        {
            tableName = "";
            //FIND TABLE NAMES
            bool result = false;
            try
            {
                string FROM = " FROM ";
                int start = queryString.ToUpper().LastIndexOf(FROM);
                if (start >= 0)
                {
                    // Only the first word after FROM names the table; a WHERE or ORDER clause follows it.
                    tableName = queryString.Substring(start + FROM.Length).Trim().Split()[0];
                    result = true;
                }
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Returns the .NET type name for a type code and sets the matching Type through type.
        /// Unknown codes give "String" and typeof(string), which is also the starting value of
        /// type.
        /// </summary>
        public string SelectPropertyType(int dataType, out Type type)
        {
            var Prop = "";
            type = typeof(string);
            switch (dataType)
            {
                case 1:
                    Prop = "Int64";
                    type = typeof(long);
                    break;
                case 2:
                case 9:
                case 19:
                case 21:
                    Prop = "Byte[]";
                    type = typeof(byte[]);
                    break;
                case 20:
                    Prop = "Byte";
                    type = typeof(byte);
                    break;
                case 3:
                    Prop = "Boolean";
                    type = typeof(bool);
                    break;
                case 4:
                    Prop = "String";
                    type = typeof(string);
                    break;
                case 11:
                case 12:
                case 13:
                case 14:
                case 18:
                    Prop = "String";
                    type = typeof(string);
                    break;
                case 22:
                    Prop = "String";
                    type = typeof(string);
                    break;
                case 5:
                case 16:
                case 23:
                    Prop = "DateTime";
                    type = typeof(DateTime);
                    break;
                case 24:
                    Prop = "DateTime";
                    type = typeof(DateTime);
                    break;
                case 6:
                case 7:
                    Prop = "Decimal";
                    type = typeof(decimal);
                    break;
                case 8:
                    Prop = "Double";
                    type = typeof(double);
                    break;
                case 10:
                    Prop = "Int32";
                    type = typeof(int);
                    break;
                case 15:
                    Prop = "Guid";
                    type = typeof(Guid);
                    break;
                case 17:
                    Prop = "Int16";
                    type = typeof(short);
                    break;
                default:
                    Prop = "String";
                    type = typeof(string);
                    break;
            }
            return Prop;
        }
    }
}
