/*
 * Command-line host that imports the G85 file named by the first argument through the plugin and
 * prints the lot, grid size, die count and per-bin totals. It then re-exports the same map as g85
 * to the second argument, returning 1 after printing the errors of a failed step and 0 otherwise.
 */
using System;
using Mapping.Abstractions.Interfaces;
using Mapping.Abstractions.Model;
using Mapping.Abstractions.PluginModel;
using Mapping.Plugins.G85;

// 宿主示例：加载G85插件，导入G85文件后再导出
// 用法: dotnet run --project examples/G85Host -- <input.g85.xml> <output.xml>
using IImportExportPlugin plugin = new G85Plugin();
plugin.Initialize();
Console.WriteLine($"插件: {plugin.Metadata.Name} {plugin.Metadata.Version}");

var imported = plugin.Import<WaferMapBase<DieData>>(args[0]);
if (!imported.Success)
{
    imported.Errors.ForEach(Console.WriteLine);
    return 1;
}

var map = imported.Data;
Console.WriteLine($"导入: Lot {map.LotId}, {map.MapLayout.Row} x {map.MapLayout.Column}, {map.DieDatas.Count} dies");
foreach (var bin in map.BinSummary)
    Console.WriteLine($"  Bin {bin.Key}: {bin.Value}");

var exported = plugin.Export(args[1], map, new ExportOptions { Format = "g85" });
if (!exported.Success)
{
    exported.Errors.ForEach(Console.WriteLine);
    return 1;
}
Console.WriteLine($"导出: Success={exported.Success}, {exported.FilePath}, {exported.FileSize} bytes");
return 0;
