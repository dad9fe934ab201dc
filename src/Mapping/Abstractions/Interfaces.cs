/*
 * Contracts shared by hosts and plugins: a die record with grid position, flags and bin code, and
 * a map origin enum. The plugin interface is disposable, reports its metadata and formats, is
 * initialized, and then serves generic Import and Export calls that return result objects.
 */
using System;
using System.Collections.Generic;
using Mapping.Abstractions.PluginModel;

namespace Mapping.Abstractions.Interfaces
{
    /// <summary>
    /// 地图原点位置
    /// </summary>
    public enum OriginLocation
    {
        LowLeft,
        UpLeft,
        LowRight,
        UpRight
    }

    /// <summary>
    /// 晶粒数据
    /// </summary>
    public interface IDieData
    {
        int X { get; set; }
        int Y { get; set; }
        int Col { get; set; }
        int Row { get; set; }
        bool NotHasChip { get; set; }
        bool IsInsideWafer { get; set; }
        bool IsMark { get; set; }
        string BinCode { get; set; }
    }

    /// <summary>
    /// 导入导出插件
    /// </summary>
    public interface IImportExportPlugin : IDisposable
    {
        PluginMetadata Metadata { get; }
        IEnumerable<string> SupportedImportFormats { get; }
        IEnumerable<string> SupportedExportFormats { get; }
        bool Initialize();
        /// <summary>
        /// Failures such as an unsupported format or non-map data are expected in the returned
        /// result's errors, not thrown.
        /// </summary>
        ExportResult Export<T>(string filePath, T data, ExportOptions options = null);
        ImportResult<T> Import<T>(string filePath, ImportOptions options = null);
    }
}
