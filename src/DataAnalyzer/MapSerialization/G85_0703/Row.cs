/*
 * Holds one row's text and serializes it itself, writing it as CDATA and stripping a literal CDATA
 * wrapper when reading.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DataAnalyzer.MapSerialization.G85_0703;

public class Row : IXmlSerializable
{
    public string Value { get; set; }

    public XmlSchema GetSchema() => null;

    public void ReadXml(XmlReader reader)
    {
        reader.MoveToContent();
        if (reader.HasValue)
        {
            Value = reader.ReadElementContentAsString();
        }
        else
        {
            // Elements report no value, so this branch usually runs. Example: "<![CDATA[AB]]>" has
            // length 14, and Substring(9, 2) returns "AB".
            var raw = reader.ReadElementContentAsString();
            if (raw != null && raw.StartsWith("<![CDATA[") && raw.EndsWith("]]>"))
            {
                Value = raw.Substring(9, raw.Length - 12);
            }
            else
            {
                Value = raw;
            }
        }
    }

    public void WriteXml(XmlWriter writer)
    {
        // A null or empty Value writes an empty element, which reads back as an empty string.
        if (!string.IsNullOrEmpty(Value))
        {
            writer.WriteCData(Value);
        }
    }
}
