using System.Xml.Serialization;

namespace DataAnalyzer.MapSerialization.G85_0703;

[XmlRoot("Map", Namespace = "http://www.semi.org")]
public class G85MapData
{
    [XmlAttribute("WaferId")]
    public string WaferId { get; set; }

    [XmlAttribute("SubstrateId")]
    public string SubstrateId { get; set; }

    [XmlAttribute("SubstrateType")]
    public string SubstrateType { get; set; } = "Wafer";

    /// <summary>
    /// Defaults name the format revision and substrate type, so callers need not set them.
    /// </summary>
    [XmlAttribute("FormatRevision")]
    public string FormatRevision { get; set; } = "SEMI G85-0703";

    [XmlElement("Device")]
    public Device Device { get; set; } = new();
}
