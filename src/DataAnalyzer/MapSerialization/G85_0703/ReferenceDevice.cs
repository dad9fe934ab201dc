/*
 * One reference die position, written as two string attributes on a ReferenceDevice element.
 */
using System.Xml.Serialization;

namespace DataAnalyzer.MapSerialization.G85_0703;

public class ReferenceDevice
{
    [XmlAttribute("ReferenceDeviceX")]
    public string ReferenceDeviceX { get; set; }

    [XmlAttribute("ReferenceDeviceY")]
    public string ReferenceDeviceY { get; set; }
}
