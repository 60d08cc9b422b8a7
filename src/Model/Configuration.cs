/*
 * Holds the XML sync definition after it is deserialized. The root element is Synch, carrying
 * source and destination connection strings and one entry per table, which gives its name, sync
 * method, select statement and fields.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ODBCDataConsole.Model
{
    [XmlRoot(ElementName = "Synch")]
    public class Configuration
    {
        public ConnectionStrings ConnectionStrings { get; set; }
        /// <summary>
        /// Repeated ODBCTableDefinition elements sit directly under the root, with no wrapping list
        /// element, and each becomes one entry here.
        /// </summary>
        [XmlElement(ElementName = "ODBCTableDefinition")]
        public List<ODBCTableDefinition> ODBCTableDefinition { get; set; }
    }

    public class ConnectionStrings
    {
        public string Source { get; set; }
        public string Destination { get; set; }
    }

    public class ODBCTableDefinition
    {
        public string Name { get; set; }
        public string SynchMethod { get; set; }
        public string Select { get; set; }

        [XmlElement(ElementName = "Field")]
        public List<Field> Field { get; set; }
    }

    public class Field
    {
        public string Name { get; set; }
        public int Type { get; set; }
        public string Len1 { get; set; }
        public string Len2 { get; set; }
        public int Order { get; set; }
        public bool IsPivotalColumn { get; set; }
    }
}
