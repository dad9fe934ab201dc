/*
 * Metadata, options and result types exchanged with plugins. Results carry a success flag plus an
 * error list instead of exceptions.
 */
using System.Collections.Generic;

namespace Mapping.Abstractions.PluginModel
{
    public enum PluginType
    {
        ImportExport
    }

    /// <summary>
    /// 插件元数据
    /// </summary>
    public class PluginMetadata
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
        public PluginType Type { get; set; }
        public List<string> SupportedFormats { get; set; }
    }

    /// <summary>
    /// 导出选项
    /// </summary>
    public class ExportOptions
    {
        /// <summary>
        /// Checked by the plugin; the tests expect "csv" to be rejected with a single error naming
        /// it.
        /// </summary>
        public string Format { get; set; }
    }

    /// <summary>
    /// 导入选项
    /// </summary>
    public class ImportOptions
    {
    }

    /// <summary>
    /// 导出结果
    /// </summary>
    public class ExportResult
    {
        public bool Success { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// Expected to equal the written file's length in bytes.
        /// </summary>
        public long FileSize { get; set; }
        /// <summary>
        /// Initialized empty so callers can iterate errors without a null check, as the host does.
        /// </summary>
        public List<string> Errors { get; set; } = new List<string>();
    }

    /// <summary>
    /// 导入结果
    /// </summary>
    public class ImportResult<T>
    {
        public bool Success { get; set; }
        public T Data { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
    }
}
