/*
 * Describes the Device element of a wafer map for XmlSerializer. Dimensions, bin conventions and
 * lot metadata are written as attributes, while reference devices, bins and the data block are
 * written as child elements. Initialised defaults mean a new Device writes those attributes even
 * when the caller never sets them.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DataAnalyzer.MapSerialization.G85_0703;

public class Device
{
    [XmlAttribute("ProductId")]
    public string ProductId { get; set; }

    [XmlAttribute("LotId")]
    public string LotId { get; set; }

    [XmlAttribute("WaferSize")]
    public string WaferSize { get; set; }

    [XmlAttribute("DeviceSizeX")]
    public string DeviceSizeX { get; set; }

    [XmlAttribute("DeviceSizeY")]
    public string DeviceSizeY { get; set; }

    [XmlAttribute("StepSizeX")]
    public string StepSizeX { get; set; }

    [XmlAttribute("StepSizeY")]
    public string StepSizeY { get; set; }

    /// <summary>
    /// Rows, Columns and GoodDevices are ints, so they are always written, as 0 when unset, unlike
    /// null string attributes, which XmlSerializer omits.
    /// </summary>
    [XmlAttribute("Rows")]
    public int Rows { get; set; }

    [XmlAttribute("Columns")]
    public int Columns { get; set; }

    [XmlAttribute("Orientation")]
    public string Orientation { get; set; } = "0";

    [XmlAttribute("BinType")]
    public string BinType { get; set; } = "Ascii";

    [XmlAttribute("NoDieBin")]
    public string NoDieBin { get; set; } = "W";

    [XmlAttribute("NullBin")]
    public string NullBin { get; set; } = "F";

    [XmlAttribute("FrameId")]
    public string FrameId { get; set; }

    [XmlAttribute("MapType")]
    public string MapType { get; set; } = "Array";

    [XmlAttribute("Status")]
    public string Status { get; set; } = "ENG";

    /// <summary>
    /// The property name differs from the XML name, so the attribute appears as eMapRevisionNumber.
    /// </summary>
    [XmlAttribute("eMapRevisionNumber")]
    public string RevisionNumber { get; set; } = "2";

    [XmlAttribute("SupplierName")]
    public string SupplierName { get; set; }

    [XmlAttribute("OriginLocation")]
    public string OriginLocation { get; set; }

    [XmlAttribute("GoodDevices")]
    public int GoodDevices { get; set; }

    [XmlAttribute("CreateDate")]
    public string CreateDate { get; set; }

    /// <summary>
    /// Because XmlElement is on a list, each item becomes a sibling ReferenceDevice element
    /// directly under Device with no wrapper element, and an empty list writes nothing.
    /// </summary>
    [XmlElement("ReferenceDevice")]
    public List<ReferenceDevice> ReferenceDevices { get; set; } = new();

    [XmlElement("Bin")]
    public List<Bin> Bins { get; set; } = new();

    /// <summary>
    /// Initialised so Data is never null after construction.
    /// </summary>
    [XmlElement("Data")]
    public Data Data { get; set; } = new();
}
