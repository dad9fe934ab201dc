/*
 * Export settings whose defaults fill map fields the caller leaves unset; this class holds no
 * logic.
 */
using System;
using System.Collections.Generic;

namespace DataAnalyzer.MapSerialization.G85_0703;

public class MapExportOptions
{
    public string DefaultWaferId { get; set; } = "UNKNOWN";
    public string DefaultProductId { get; set; } = "UNKNOWN";
    public string DefaultLotId { get; set; } = "UNKNOWN";
    /// <summary>
    /// WaferSize and RevisionNumber are ints here but strings on Device, so copying them needs a
    /// conversion.
    /// </summary>
    public int WaferSize { get; set; } = 214;
    public string NoDieBin { get; set; } = "W";
    public string NullBin { get; set; } = "F";
    public string FiducialBin { get; set; } = "Z";
    public string FrameId { get; set; }
    public string SupplierName { get; set; } = "Examplecorp";
    public DateTime? CreateDate { get; set; }
    public string Status { get; set; } = "ENG";
    public int RevisionNumber { get; set; } = 2;
    public string MapName { get; set; }
    /// <summary>
    /// Not initialised, so it is null unless assigned.
    /// </summary>
    public List<ReferenceDevice> ReferenceDevices { get; set; }
}
