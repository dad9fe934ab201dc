/*
 * Converts wafer maps to and from an XML bin-map layout in the SEMI namespace, where each Row
 * element is a string with one character per die position. G85Generator builds a G85MapData from a
 * WaferMapBase and serializes it as ASCII text. That object holds the header attributes, a bin
 * list with counts and a character matrix of the dies. SemiG85XmlWaferMapParser reads such XML
 * back into its WaferMap property, filling in the layout, the bin definitions, one die per
 * character and a per-code summary. G85Plugin connects both to the import/export plugin interface,
 * writing and reading files, and Data and Bin are the serialization shapes for the grid and the
 * bin entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using DataAnalyzer.MapSerialization.G85_0703;
using Mapping.Abstractions.Interfaces;
using Mapping.Abstractions.Model;
using Mapping.Abstractions.PluginModel;
using Mapping.Plugins.G85;
using Mapping.Plugins.G85.G85_0703;

// 使用G85Generator的命名空间
namespace Mapping.Plugins.G85.G85_0703
{
    /// <summary>
    /// G85 XML格式晶圆分箱图生成器
    /// </summary>
    /// <typeparam name="TDie">晶粒数据类型</typeparam>
    public partial class G85Generator<TDie> where TDie : IDieData
    {
        /// <summary>
        /// 生成G85 XML格式的晶圆地图
        /// </summary>
        /// <param name="waferMap">晶圆地图数据</param>
        /// <param name="options">生成选项</param>
        /// <returns>G85 XML字符串</returns>
        public static string GenerateXml(WaferMapBase<TDie> waferMap, MapExportOptions options = null)
        {
            // A null options argument is replaced by a fresh MapExportOptions, so every default
            // used below comes from its initial values: the IDs, the wafer size and the special
            // bin characters.
            if (options == null) options = new MapExportOptions();

            // The whole map object is built before serialization starts, and an exception from
            // either step reaches the caller unchanged because nothing here catches it.
            var g85Map = CreateG85Map(waferMap, options);
            return SerializeMap(g85Map);
        }

        /// <summary>
        /// 创建G85地图对象
        /// </summary>
        private static G85MapData CreateG85Map(WaferMapBase<TDie> waferMap, MapExportOptions options)
        {
            var mapLayout = waferMap.MapLayout;
            // A missing layout gives 0 rows and 0 columns, which triggers the inference below;
            // lotInfo may stay null, and every use of it below is null-conditional.
            int rows = mapLayout?.Row ?? 0;
            int columns = mapLayout?.Column ?? 0;
            var lotInfo = mapLayout?.MapLotInfo;

            // 如果没有布局信息，尝试从数据中推断
            if (rows == 0 || columns == 0)
            {
                // Both out parameters are overwritten, so a layout with 20 rows but 0 columns
                // loses its row count, and both sizes come from the die data.
                InferLayoutFromDieData(waferMap, out rows, out columns);
            }

            // 计算统计数据
            var stats = CalculateStatistics(waferMap, options);

            // WaferId and SubstrateId use the same fallback chain (the map's WaferId, then the lot
            // info, then the option default), so they always carry the same value. Rows and
            // Columns here are the same sizes CreateData uses to draw the grid, so the header
            // matches the matrix.
            var map = new G85MapData
            {
                WaferId = waferMap.WaferId ?? lotInfo?.WaferID ?? options.DefaultWaferId,
                SubstrateId = waferMap.WaferId ?? lotInfo?.WaferID ?? options.DefaultWaferId,
                Device = new Device
                {
                    // 产品信息
                  ProductId = waferMap.DeviceName ?? options.DefaultProductId,
                    LotId = waferMap.LotId ?? lotInfo?.LotID ?? options.DefaultLotId,

                    // 晶圆和设备尺寸
                    WaferSize = options.WaferSize.ToString(),
                    DeviceSizeX = FormatDouble(mapLayout?.DieWidth),
                    DeviceSizeY = FormatDouble(mapLayout?.DieHeight),
                    StepSizeX = FormatDouble(mapLayout?.HorizontalSpacing),
                    StepSizeY = FormatDouble(mapLayout?.VerticalSpacing),

                    // 行列数
                    Rows = rows,
                    Columns = columns,

                    // 制造信息
                    FrameId = options.FrameId ?? GenerateFrameId(waferMap.LotId ?? lotInfo?.LotID),
                    SupplierName = options.SupplierName,
                    OriginLocation = GetOriginLocationValue(mapLayout?.OriginLocation),
                    GoodDevices = stats.GoodDevices,

                    // 时间和版本
                    CreateDate = options.CreateDate?.ToString("yyyyMMddHHmm") ?? DateTime.Now.ToString("yyyyMMddHHmm"),
                    RevisionNumber = options.RevisionNumber.ToString(),

                    // 参考设备
                    ReferenceDevices = CreateReferenceDevices(mapLayout, options.ReferenceDevices),

                    // Bin定义和统计
                    Bins = CreateBins(waferMap, stats, options),

                    // Wafer数据
                    Data = CreateData(waferMap, rows, columns, options)
                }
            };

            return map;
        }

        /// <summary>
        /// 从晶粒数据推断布局
        /// </summary>
        private static void InferLayoutFromDieData(WaferMapBase<TDie> waferMap, out int rows, out int columns)
        {
            rows = 0;
            columns = 0;

            if (waferMap.DieDatas != null && waferMap.DieDatas.Any())
            {
                // Dies are placed by their absolute 1-based Row/Col, so the size runs up to the
                // largest index. For example, rows 3 to 10 give 10 rows.
                rows = waferMap.DieDatas.Max(d => d.Row);
                columns = waferMap.DieDatas.Max(d => d.Col);
            }
            else
            {
                // 默认大小
                rows = 168;
                // With no dies at all, the grid falls back to a fixed 168 by 144 size, so the map
                // still has a full grid made only of the null bin character.
                columns = 144;
            }
        }

        /// <summary>
        /// 格式化尺寸值
        /// </summary>
        private static string FormatDouble(double? value)
        {
            // "F0" rounds to a whole number, so 812.6 becomes "813", and a null value becomes an
            // empty attribute string.
            return value?.ToString("F0") ?? "";
        }

        /// <summary>
        /// 生成MES Frame ID
        /// </summary>
        private static string GenerateFrameId(string lotId)
        {
            // The suffix is appended to the lot ID, so lot "L123" gives "L12302"; a null or empty
            // lot gives "UNKNOWN02".
            return string.IsNullOrEmpty(lotId) ? "UNKNOWN02" : $"{lotId}02";
        }

        /// <summary>
        /// 获取原点位置对应的数值
        /// </summary>
        private static string GetOriginLocationValue(Mapping.Abstractions.Interfaces.OriginLocation? originLocation)
        {
            // Maps the four corners to the codes "0" to "3"; null or any other enum value falls to
            // "2", the lower-right default.
            return originLocation switch
            {
                Mapping.Abstractions.Interfaces.OriginLocation.LowLeft => "0",
                Mapping.Abstractions.Interfaces.OriginLocation.UpLeft => "1",
                Mapping.Abstractions.Interfaces.OriginLocation.LowRight => "2",
                Mapping.Abstractions.Interfaces.OriginLocation.UpRight => "3",
                _ => "2" // 默认为右下角
            };
        }

        /// <summary>
        /// 计算良品数和各Bin数量
        /// </summary>
        private static (int GoodDevices, Dictionary<string, int> BinCounts) CalculateStatistics(WaferMapBase<TDie> waferMap, MapExportOptions options)
        {
            // Counts are keyed by the full BinCode string with the default case-sensitive
            // comparison, so "a" and "A" are counted separately.
            var binCounts = new Dictionary<string, int>();
            int goodDevices = 0;

            // A null die list gives zero counts, and EnsureRequiredBins still adds the default
            // bins with count 0.
            if (waferMap.DieDatas != null)
            {
                foreach (var die in waferMap.DieDatas)
                {
                    // Dies with a null or empty code are left out of both the per-bin counts and
                    // the good-device total.
                    if (string.IsNullOrEmpty(die.BinCode))
                        continue;

                    // Counts go by BinCode alone, so dies flagged as marks or as outside the wafer
                    // are still counted under their code, even though the matrix draws them with
                    // another character. For example, the codes "1", "1", "X" give {"1": 2, "X":
                    // 1}.
                    binCounts[die.BinCode] = binCounts.TryGetValue(die.BinCode, out int count) ? count + 1 : 1;
                    // IsPassBin runs once per die, so GoodDevices counts dies rather than distinct
                    // bins: two dies in pass bin "1" make GoodDevices 2.
                    if (IsPassBin(die.BinCode, waferMap))
                        goodDevices++;
                }
            }

            return (goodDevices, binCounts);
        }

        /// <summary>
        /// 判断是否为PASS Bin
        /// </summary>
        private static bool IsPassBin(string binCode, WaferMapBase<TDie> waferMap)
        {
            // When a definition exists for the code, it alone decides: the bin passes only if its
            // BinQuality equals "Pass" ignoring case, and a null quality counts as fail. Only
            // codes with no definition fall through to the fixed rule below, where "1" and "A"
            // pass.
            if (waferMap.BinDefinitions != null &&
                waferMap.BinDefinitions.TryGetValue(binCode, out var binDef))
            {
                return binDef.BinQuality?.Equals("Pass", StringComparison.OrdinalIgnoreCase) == true;
            }

            // 默认规则：1或A为PASS
            return binCode == "1" || binCode == "A";
        }

        /// <summary>
        /// 创建参考设备
        /// </summary>
        private static List<ReferenceDevice> CreateReferenceDevices(MapLayout mapLayout, List<ReferenceDevice> customRefs)
        {
            // Caller-supplied reference devices take priority, and that same list object is
            // returned.
            if (customRefs != null && customRefs.Any())
                return customRefs;

            // Layout coordinates are used when either one is non-zero; a layout at exactly (0,0)
            // takes the fallback below, which writes the same "0", "0".
            if (mapLayout != null &&
                (mapLayout.ReferenceCoordinatesX != 0 || mapLayout.ReferenceCoordinatesY != 0))
            {
                return new List<ReferenceDevice>
            {
                new ReferenceDevice
                {
                    ReferenceDeviceX = mapLayout.ReferenceCoordinatesX.ToString(),
                    ReferenceDeviceY = mapLayout.ReferenceCoordinatesY.ToString()
                }
            };
            }

            // With neither custom references nor layout coordinates there is still one reference
            // device at (0,0), so the returned list is never empty.
            return new List<ReferenceDevice> { new ReferenceDevice { ReferenceDeviceX = "0", ReferenceDeviceY = "0" } };
        }

        /// <summary>
        /// 创建Bin定义列表
        /// </summary>
        private static List<Bin> CreateBins(WaferMapBase<TDie> waferMap, (int GoodDevices, Dictionary<string, int> BinCounts) stats, MapExportOptions options)
        {
            var bins = new List<Bin>();

            // Bins appear in the enumeration order of BinDefinitions; EnsureRequiredBins then
            // inserts a pass bin at the front and appends the fixed special bins after these.
            if (waferMap.BinDefinitions != null)
            {
                foreach (var binDef in waferMap.BinDefinitions)
                {
                    var definition = binDef.Value;
                    // Counts come from the die statistics, not from the definition's own BinCount,
                    // so a defined bin with no dies is written with 0.
                    var count = stats.BinCounts.ContainsKey(definition.BinCode) ? stats.BinCounts[definition.BinCode] : 0;

                    // Quality defaults to "Fail", while the description falls back to the raw
                    // BinQuality, so the description stays null when both are missing.
                    bins.Add(new Bin
                    {
                        BinCode = definition.BinCode,
                        BinQuality = definition.BinQuality ?? "Fail",
                        BinCount = count,
                        BinDescription = definition.BinDescription ?? definition.BinQuality
                    });
                }
            }

            // 确保有基本的Bin定义
            EnsureRequiredBins(bins, stats, options);

            return bins;
        }

        /// <summary>
        /// 确保包含必需的Bin定义
        /// </summary>
        private static void EnsureRequiredBins(List<Bin> bins, (int GoodDevices, Dictionary<string, int> BinCounts) stats, MapExportOptions options)
        {
            // Pass bin
            bool hasPass = bins.Any(b => b.BinQuality?.Equals("Pass", StringComparison.OrdinalIgnoreCase) == true &&
                                        (b.BinCode == "A" || b.BinCode == "1"));
            // The check needs both a Pass quality and the code "A" or "1". A pass bin under
            // another code, or an "A" defined with another quality, does not satisfy it, and an
            // "A" Pass bin is added anyway.
            if (!hasPass)
            {
                // Count preference is the dies coded "A", then the dies coded "1", then the total
                // of all pass dies. For example, no "A" dies, five "1" dies and two dies in some
                // other pass bin give 5, not 7.
                int goodCount = stats.BinCounts.ContainsKey("A") ? stats.BinCounts["A"] :
                               stats.BinCounts.ContainsKey("1") ? stats.BinCounts["1"] : stats.GoodDevices;

                bins.Insert(0, new Bin
                {
                    BinCode = "A",
                    BinQuality = "Pass",
                    BinCount = goodCount,
                    BinDescription = "Pass from"
                });
            }

            // Fiducial bin
            if (!bins.Any(b => b.BinCode == "Z"))
            {
                // The fiducial, fail, no-die and null bins are each added only when no bin with
                // that exact code exists yet. Their counts come from dies whose BinCode is that
                // letter, which can differ from the character the matrix draws for those dies.
                int fiducialCount = stats.BinCounts.ContainsKey("Z") ? stats.BinCounts["Z"] : 0;
                bins.Add(new Bin
                {
                    BinCode = "Z",
                    BinQuality = "Fail",
                    BinCount = fiducialCount,
                    BinDescription = "Fiducial"
                });
            }

            // Fail bin
            if (!bins.Any(b => b.BinCode == "X"))
            {
                int failCount = stats.BinCounts.ContainsKey("X") ? stats.BinCounts["X"] : 0;
                bins.Add(new Bin
                {
                    BinCode = "X",
                    BinQuality = "Fail",
                    BinCount = failCount,
                    BinDescription = "AVI Fail"
                });
            }

            // 没有die
            if (!bins.Any(b => b.BinCode == "W"))
            {
                int noDieCount = stats.BinCounts.ContainsKey("W") ? stats.BinCounts["W"] : 0;
                bins.Add(new Bin
                {
                    BinCode = "W",
                    BinQuality = "No Die",
                    BinCount = noDieCount,
                    BinDescription = "No Die"
                });
            }

            // 数据空
            if (!bins.Any(b => b.BinCode == "F"))
            {
                // These letters are fixed here and do not follow options.NullBin, NoDieBin or
                // FiducialBin, so changing those options changes the grid characters but not this
                // bin list.
                int nullCount = stats.BinCounts.ContainsKey("F") ? stats.BinCounts["F"] : 0;
                bins.Add(new Bin
                {
                    BinCode = "F",
                    BinQuality = "Null",
                    BinCount = nullCount,
                    BinDescription = "Null"
                });
            }
        }

        /// <summary>
        /// 创建Wafer数据
        /// </summary>
        private static Data CreateData(WaferMapBase<TDie> waferMap, int rows, int columns, MapExportOptions options)
        {
            // 创建晶圆矩阵
            var waferMatrix = CreateWaferMatrix(waferMap, rows, columns, options);

            // 转换为XML列表
            var rowsList = new List<Row>();
            // Matrix row 0 becomes the first Row element, so die Row 1 is written first, and each
            // string has exactly columns characters.
            for (int y = 0; y < rows; y++)
            {
                var sb = new StringBuilder(columns);
                for (int x = 0; x < columns; x++)
                {
                    sb.Append(waferMatrix[y, x]);
                }
                rowsList.Add(new Row { Value = sb.ToString() });
            }
            
            // MapName defaults to WaferId plus ".xml", and a null WaferId gives just ".xml";
            // MapVersion uses the same yyyyMMddHHmm pattern as the header date.
            return new Data
            {
                MapName = options.MapName ?? waferMap.WaferId + ".xml",
                MapVersion = options.CreateDate?.ToString("yyyyMMddHHmm") ?? DateTime.Now.ToString("yyyyMMddHHmm"),
                Rows = rowsList
            };
        }

        /// <summary>
        /// 创建晶圆矩阵
        /// </summary>
        private static char[,] CreateWaferMatrix(WaferMapBase<TDie> waferMap, int rows, int columns, MapExportOptions options)
        {
            var matrix = new char[rows, columns];
            
            // 初始化为未放置区域
            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < columns; x++)
                {
                    // Every cell starts as the first character of NullBin, so positions with no
                    // die stay null; an empty NullBin would throw here, outside the per-die try
                    // block.
                    matrix[y, x] = options.NullBin[0];
                }
            }

            // 填充晶粒数据
            if (waferMap.DieDatas != null)
            {
                // Dies are drawn in list order, so when two dies share a Row and Col, the later
                // one wins.
                foreach (var die in waferMap.DieDatas)
                {
                    // Each die is handled in its own try block, so one bad die is logged and
                    // skipped while the rest are still drawn. Dies whose 1-based Row or Col falls
                    // outside the grid are skipped silently.
                    try
                    {
                        // 直接使用Row/Col值（已经是1-based）
                        if (die.Row >= 1 && die.Row <= rows && die.Col >= 1 && die.Col <= columns)
                        {
                            char binChar;
                            // The character is chosen by priority. A die outside the wafer draws
                            // NullBin, otherwise the first character of its BinCode, and with no
                            // code NoDieBin. A '.' is then turned into NullBin, and the mark flag
                            // overrides everything with FiducialBin.
                            if (!die.IsInsideWafer)
                            {
                                // die不在晶圆内部
                                binChar = options.NullBin[0];
                            }
                            else if (!string.IsNullOrEmpty(die.BinCode))
                            {
                                // Only the first character is kept, so the code "12" is drawn as
                                // '1' and cannot be told apart from bin "1".
                                binChar = die.BinCode[0];
                            }
                            else
                            {
                                // 没有bin码
                                binChar = options.NoDieBin[0];
                            }
                            //bin码是.则显示为默认F
                            if(binChar=='.')
                                binChar = options.NullBin[0];
                            // fiducial移到bincode处理
                            if (die.IsMark)
                            {
                                // This is applied last, so a mark die outside the wafer or with a
                                // '.' code is still drawn as the fiducial character.
                                binChar = options.FiducialBin[0];
                            }

                            // 注意：数组索引需要减1，因为Row/Col是1-based
                            matrix[die.Row - 1, die.Col - 1] = binChar;
                        }
                    }
                    catch(Exception ex)
                    {
                        // Errors go only to the console, so the caller of GenerateXml gets no sign
                        // that a die was dropped.
                        Console.WriteLine(ex.ToString());
                    }
                   
                }
            }

            return matrix;
        }

        /// <summary>
        /// 序列化地图为XML字符串
        /// </summary>
        private static string SerializeMap(G85MapData map)
        {
            var serializer = new XmlSerializer(typeof(G85MapData));

            // 设置XML编码
            using (var ms = new MemoryStream())
            {
                // The output is ASCII with a two-space indent. The writer's own declaration is
                // suppressed and a fixed declaration is prepended below instead. CloseOutput makes
                // disposing the writer also close the memory stream.
                var writer = System.Xml.XmlWriter.Create(ms, new System.Xml.XmlWriterSettings
                {
                    Encoding = Encoding.ASCII,
                    Indent = true,
                    IndentChars = "  ",
                    OmitXmlDeclaration = true, // 手动添加声明
                    CloseOutput = true
                });

                try
                {
                    // 添加默认命名空间
                    var namespaces = new XmlSerializerNamespaces();
                    // An empty prefix bound to the SEMI namespace makes it the default namespace
                    // of the root element, and no xsi or xsd prefixes are emitted.
                    namespaces.Add("", "http://www.semi.org");
                    serializer.Serialize(writer, map, namespaces);
                    // Flush must run before the stream is read; without it, buffered output would
                    // be missing from ToArray.
                    writer.Flush();

                    // The bytes are decoded back to text while the stream is still open; the
                    // result has no declaration yet.
                    string xmlContent = Encoding.ASCII.GetString(ms.ToArray());

                    // 添加XML声明（使用ASCII编码）
                    string declaration = "<?xml version=\"1.0\" encoding=\"ASCII\" standalone=\"no\"?>";
                    // Environment.NewLine depends on the platform, so the separator after the
                    // declaration is CRLF on Windows and LF elsewhere.
                    return declaration + Environment.NewLine + xmlContent;
                }
                finally
                {
                    // Disposing the writer also closes ms through CloseOutput; the using block
                    // then disposes ms a second time, which streams allow.
                    writer?.Dispose();
                }
            }
        }
    }

}
namespace Mapping.Plugins.G85.G85_0703
{
    /// <summary>
    /// Reads the XML bin-map text into WaferMap, which starts as an empty map and is filled in
    /// place. A second Parse clears the dies and the bin summary and replaces the layout, but
    /// earlier bin definitions are kept and only overwritten by code.
    /// </summary>
    public class SemiG85XmlWaferMapParser<TDie> where TDie : IDieData, new()
        {
            public WaferMapBase<TDie> WaferMap { get; private set; } = new WaferMapBase<TDie>();

            /// <summary>
            /// 解析XML格式的MAP数据
            /// </summary>
            /// <param name="content">XML格式的MAP数据</param>
            /// <returns>解析结果</returns>
            public bool Parse(string content)
            {
                // Every failure, including the FormatExceptions thrown below, is rewrapped in one
                // FormatException with the cause as InnerException, so the method either returns
                // true or throws; it never returns false.
                try
                {
                    // 解析XML文档
                    var doc = System.Xml.Linq.XDocument.Parse(content);

                    // 获取命名空间
                    System.Xml.Linq.XNamespace ns = doc.Root.GetDefaultNamespace();
                    // A document with no default namespace is searched under the SEMI namespace,
                    // and the lookups below then retry without any namespace.
                    if (ns.NamespaceName == string.Empty)
                    {
                        // 使用默认SEMI命名空间
                        ns = System.Xml.Linq.XNamespace.Get("http://www.semi.org");
                    }

                    // 查找Device节点
                    var deviceElement = doc.Descendants(ns + "Device").FirstOrDefault();
                    if (deviceElement == null)
                    {
                        // 尝试查找无命名空间要求的Device节点
                        deviceElement = doc.Descendants("Device").FirstOrDefault();
                    }

                    // Only the first Device element is used. The steps below run in order (header,
                    // bin definitions, then grid), and the grid step re-reads Rows and Columns
                    // strictly.
                    if (deviceElement == null)
                        throw new FormatException("未找到Device节点");

                    // 解析Device属性
                    ParseDeviceInfo(deviceElement);

                    // 解析Bin定义
                    ParseBinDefinitions(deviceElement, ns);

                    // 解析Wafer数据
                    ParseWaferData(deviceElement, ns);

                    return true;
                }
                catch (Exception ex)
                {
                    throw new FormatException("SEMI G85 XML格式解析失败", ex);
                }
            }

            /// <summary>
            /// Header fields are read leniently: missing or unparsable values become null or 0
            /// rather than errors.
            /// </summary>
            private void ParseDeviceInfo(System.Xml.Linq.XElement device)
            {
                // 基本信息
                WaferMap.OtherInfo["SubstrateId"] = device.Parent?.Attribute("SubstrateId")?.Value;
                // SubstrateId is read from the Device element's parent. SubstrateId and ProductId
                // go into OtherInfo, while LotId is set on the map itself.
                WaferMap.LotId = device.Attribute("LotId")?.Value;
                WaferMap.OtherInfo["ProductId"] = device.Attribute("ProductId")?.Value;

                // 尺寸和布局
                int.TryParse(device.Attribute("Rows")?.Value, out int rows);
                // A failed parse leaves 0 here; ParseWaferData later rejects such values with its
                // own stricter check.
                int.TryParse(device.Attribute("Columns")?.Value, out int columns);

                // A new layout replaces any earlier one, and only Row, Column and the four sizes
                // below are set on it.
                WaferMap.MapLayout = new MapLayout
                {
                    Row = rows,
                    Column = columns
                };

               
                // 计算物理尺寸
                string deviceSizeXStr = device.Attribute("DeviceSizeX")?.Value;
                string deviceSizeYStr = device.Attribute("DeviceSizeY")?.Value;
                string stepSizeXStr = device.Attribute("StepSizeX")?.Value;
                string stepSizeYStr = device.Attribute("StepSizeY")?.Value;

                // 初始化五个变量为0
                double deviceSizeX = 0;
                double deviceSizeY = 0;
                double stepSizeX = 0;
                double stepSizeY = 0;
                double result = 0;

                // 尝试转换并赋值
                if (!string.IsNullOrEmpty(deviceSizeXStr) && double.TryParse(deviceSizeXStr, out result))
                    deviceSizeX = result;

                // double.TryParse here uses the current culture, so a value like "5.5" can fail on
                // a comma-decimal system and stay 0.
                if (!string.IsNullOrEmpty(deviceSizeYStr) && double.TryParse(deviceSizeYStr, out result))
                    deviceSizeY = result;

                if (!string.IsNullOrEmpty(stepSizeXStr) && double.TryParse(stepSizeXStr, out result))
                    stepSizeX = result;

                if (!string.IsNullOrEmpty(stepSizeYStr) && double.TryParse(stepSizeYStr, out result))
                    stepSizeY = result;

               

                // 如果步距值为0，使用设备尺寸作为默认值
                if (stepSizeX == 0 && deviceSizeX > 0)
                    stepSizeX = deviceSizeX;
                // A missing step falls back to the die size: DeviceSizeX "5000" with no StepSizeX
                // gives a horizontal step of 5000, and with neither value both stay 0.
                if (stepSizeY == 0 && deviceSizeY > 0)
                    stepSizeY = deviceSizeY;

                WaferMap.MapLayout.DieWidth = deviceSizeX;
                WaferMap.MapLayout.DieHeight = deviceSizeY;
                WaferMap.MapLayout.HorizontalSpacing = stepSizeX;
                WaferMap.MapLayout.VerticalSpacing = stepSizeY;
            }

            private void ParseBinDefinitions(System.Xml.Linq.XElement device, System.Xml.Linq.XNamespace ns)
            {
                // 查找所有Bin元素
                var binElements = device.Elements(ns + "Bin");
                // The no-namespace lookup runs only when the namespaced one finds nothing, so a
                // file's bins are never read under both.
                if (!binElements.Any())
                {
                    // 尝试无命名空间查找
                    binElements = device.Elements("Bin");
                }

                foreach (var binElement in binElements)
                {
                    string binCode = binElement.Attribute("BinCode")?.Value;
                    if (string.IsNullOrEmpty(binCode))
                        continue;

                    // A BinCount that is missing or fails to parse is stored as 0.
                    var binDef = new BinDefinition
                    {
                        BinCode = binCode,
                        BinCount = int.TryParse(binElement.Attribute("BinCount")?.Value, out int count) ? count : 0,
                        BinQuality = binElement.Attribute("BinQuality")?.Value,
                        BinDescription = binElement.Attribute("BinDescription")?.Value
                    };

                    // A repeated BinCode replaces the earlier definition, so the last one in the
                    // document wins.
                    WaferMap.BinDefinitions[binCode] = binDef;
                }
            }

            private void ParseWaferData(System.Xml.Linq.XElement device, System.Xml.Linq.XNamespace ns)
            {
                // Earlier dies and summary counts are removed first, so both reflect only this
                // document.
                WaferMap.DieDatas.Clear();
                WaferMap.BinSummary.Clear();

                // 获取布局信息
                var rowsAttr = device.Attribute("Rows");
                var columnsAttr = device.Attribute("Columns");
                var originAttr = device.Attribute("OriginLocation");

                // Unlike ParseDeviceInfo, a missing or non-numeric Rows or Columns attribute is an
                // error here, and Parse rewraps it.
                if (rowsAttr == null || columnsAttr == null ||
                    !int.TryParse(rowsAttr.Value, out int statedRows) ||
                    !int.TryParse(columnsAttr.Value, out int statedColumns))
                {
                    throw new FormatException("未找到Rows或Columns属性");
                }

                // 解析原点位置
                var originLocation = Mapping.Abstractions.Interfaces.OriginLocation.UpLeft;
                if (originAttr != null && Enum.TryParse<Mapping.Abstractions.Interfaces.OriginLocation>(originAttr.Value, out var origin))
                {
                    originLocation = origin;
                }
                // From here on originLocation is UpLeft, whatever the attribute held, so the
                // switch below sets X to col - 1 and Y to actualRow - 1.
                originLocation = Mapping.Abstractions.Interfaces.OriginLocation.UpLeft;

                // 查找Data节点
                var dataElement = device.Element(ns + "Data");
                if (dataElement == null)
                {
                    dataElement = device.Element("Data");
                    if (dataElement == null)
                        throw new FormatException("未找到Data节点");
                }

                // 查找所有Row节点
                var rowElements = dataElement.Elements(ns + "Row");
                // As with Bin and Data, the plain Row lookup runs only when no namespaced Row
                // element is found.
                if (!rowElements.Any())
                {
                    rowElements = dataElement.Elements("Row");
                }

                // 获取特殊Bin代码定义
                string noDieBinCode = device.Attribute("NoDieBin")?.Value ?? "W";
                // The special codes can be overridden by Device attributes and are compared
                // against the whole one-character cell string, so a multi-character attribute
                // value never matches any cell.
                string nullBinCode = device.Attribute("NullBin")?.Value ?? "F";
                string markBinCode = device.Attribute("MarkBin")?.Value ?? "Z";

                // 注意：SEMI标准中Row和Col是从1开始的
                int actualRow = 1;
                // actualRow counts only rows that have data, so an empty Row element is skipped
                // without advancing: the rows "" and "AB" put "AB" at Row 1.
                foreach (var rowElement in rowElements)
                {
                    string rowData = GetRowData(rowElement);
                    if (string.IsNullOrEmpty(rowData))
                        continue;

                    // 遍历行数据中的每个字符
                    for (int col = 1; col <= rowData.Length; col++)
                    {
                        // Every character becomes a die, including no-die and null cells, so
                        // DieDatas holds one entry per character of each non-empty row.
                        string binCode = rowData[col-1].ToString();

                        // 计算实际坐标（从0开始）
                        int x = 0, y = 0;

                        // 根据原点位置计算坐标
                        switch (originLocation)
                        {
                            // For example, the third character of the second data row gives Col 3,
                            // Row 2, X 2 and Y 1.
                            case Mapping.Abstractions.Interfaces.OriginLocation.UpLeft:
                                x = col - 1;
                                y = actualRow - 1;
                                break;
                            case Mapping.Abstractions.Interfaces.OriginLocation.LowLeft:
                                x = col - 1;
                                y = statedRows - actualRow;
                                break;
                            case Mapping.Abstractions.Interfaces.OriginLocation.LowRight:
                                x = statedColumns - col;
                                y = actualRow - 1;
                                break;
                            case Mapping.Abstractions.Interfaces.OriginLocation.UpRight:
                                x = statedColumns - col;
                                y = statedRows - actualRow;
                                break;
                        }

                        // 创建Die数据
                        var die = new TDie
                        {
                            
                            // X和Y使用芯片坐标（0-based）
                            X = x,
                            Y = y,
                            // Col和Row使用地图位置（1-based）
                            Col = col,  // 地图网格位置（1开始）
                            Row = actualRow,  // 地图网格位置（1开始）
                            
                            NotHasChip = binCode == noDieBinCode || binCode == nullBinCode,
                            IsInsideWafer = binCode != nullBinCode,
                            IsMark = binCode == markBinCode,
                            BinCode = binCode
                        };

                        // NotHasChip is set for the no-die and null codes, IsInsideWafer is false
                        // only for the null code, and IsMark is set for the mark code; all three
                        // come from the raw character.
                        WaferMap.DieDatas.Add(die);

                        // 更新Bin统计
                        if (!WaferMap.BinSummary.ContainsKey(binCode))
                            WaferMap.BinSummary[binCode] = 0;
                        // Every character is counted, so the no-die and null codes get totals too.
                        WaferMap.BinSummary[binCode]++;
                    }

                    actualRow++;
                }

                // 验证行数匹配
                int parsedRows = actualRow - 1;
                // A row-count mismatch is only printed as a warning, and row lengths are never
                // checked against the stated Columns.
                if (parsedRows != statedRows)
                {
                    Console.WriteLine($"警告：解析的行数({parsedRows})与声明的行数({statedRows})不一致");
                }
            }

            /// <summary>
            /// 获取Row元素中的实际数据
            /// </summary>
            private string GetRowData(System.Xml.Linq.XElement rowElement)
            {
                // 直接获取元素的值（这将是纯文本，因为XML中是直接文本）
                // XML中是：<Row>WWWWWWWWFFFF</Row>
                // 所以直接获取值即可

                // 先检查是否有CDATA节点
                var cdata = rowElement.FirstNode as System.Xml.Linq.XCData;
                // A CDATA first node is returned as it is; otherwise Value joins all descendant
                // text. Neither result is trimmed, so whitespace inside a Row becomes extra cells.
                if (cdata != null)
                {
                    return cdata.Value;
                }

                // 否则获取整个元素的文本值
                return rowElement.Value;
            }
        }
    }
namespace Mapping.Plugins.G85
{
    /// <summary>
    /// Exposes the XML generator and parser through IImportExportPlugin, using only the format key
    /// "g85".
    /// </summary>
    public class G85Plugin : IImportExportPlugin
    {
        public PluginMetadata Metadata { get; } = new PluginMetadata
        {
            Id = "g85-plugin",
            Name = "G85 Format Plugin",
            Version = "1.0.0",
            Description = "支持G85格式的导入导出插件",
            Type = PluginType.ImportExport,
            SupportedFormats = new List<string> { "g85" }
        };

        public IEnumerable<string> SupportedImportFormats => new[] { "g85" };
        public IEnumerable<string> SupportedExportFormats => new[] { "g85" };


        /// <summary>
        /// Nothing needs setting up, so initialization always reports success, and Dispose has
        /// nothing to release.
        /// </summary>
        public bool Initialize()
        {
            return true;
        }

        public void Dispose()
        {
        }

        public ExportResult Export<T>(string filePath, T data, ExportOptions options = null)
        {
            var result = new ExportResult();
            try
            {
                // With no options the format defaults to "g85". Matching is exact and
                // case-sensitive, so "G85" goes to the unsupported branch.
                options ??= new ExportOptions { Format = "g85" };
                switch (options.Format)
                {
                   
                    case "g85":
                        // A map of a concrete die type is copied to WaferMapBase<IDieData>. Any other
                        // type fails in the copy, which is reported through the catch below.
                        return ExportG85Xml(filePath,data as WaferMapBase<IDieData> ?? ToIDieDataMap((dynamic)data), options);
                    default:
                        result.Errors.Add($"不支持的格式: {options.Format}");
                        return result;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed die-type conversion or a file write error, is
                // reduced to one error message.
                result.Errors.Add($"G85导出失败: {ex.Message}");
                return result;
            }
           
        }

        private ExportResult ExportG85Xml(string filePath,WaferMapBase<IDieData> waferMap, ExportOptions options)
        {
            // The export options are not passed on, so the generator runs with default
            // MapExportOptions, and the IDs, wafer size and special characters all come from those
            // defaults.
            string xml = G85_0703.G85Generator<IDieData>.GenerateXml(waferMap, null);
                // Writes ASCII text with no byte-order mark, overwriting any existing file.
                File.WriteAllText(filePath,xml , Encoding.ASCII);

            // With ASCII each character is one byte, so the character count of xml equals the file
            // size in bytes.
            return new ExportResult { Success = true, FilePath = filePath, FileSize = xml.Length };
        }
        // 转为IDieData晶圆地图
        private static WaferMapBase<IDieData> ToIDieDataMap<TDie>(WaferMapBase<TDie> map) where TDie : IDieData
        {
            // Only these six properties are carried over, and the die list is rebuilt as a new
            // List<IDieData>; a null DieDatas throws in Cast, which Export reports.
            return new WaferMapBase<IDieData>
            {
                WaferId = map.WaferId,
                DeviceName = map.DeviceName,
                LotId = map.LotId,
                MapLayout = map.MapLayout,
                DieDatas = map.DieDatas.Cast<IDieData>().ToList(),
                BinDefinitions = map.BinDefinitions
            };
        }

        public ImportResult<T> Import<T>(string filePath, ImportOptions options = null)
        {
            var result = new ImportResult<T>();
            try
            {
                // Import always parses into DieData, whatever T is.
                var parser = new G85_0703.SemiG85XmlWaferMapParser<DieData>();
                parser.Parse(File.ReadAllText(filePath));
                // The cast succeeds only when T accepts a WaferMapBase<DieData>; otherwise the
                // InvalidCastException is reported through the catch below. Parse's return value
                // is not checked, since Parse throws on every failure.
                return new ImportResult<T> { Success = true, Data = (T)(object)parser.WaferMap };
            }
            catch (Exception ex)
            {
                // For parse failures, ex.Message is the wrapper text from Parse rather than the
                // inner cause.
                result.Errors.Add($"G85导入失败: {ex.Message}");
                return result;
            }
        }

        
    }

}

namespace DataAnalyzer.MapSerialization.G85_0703
{
    /// <summary>
    /// XML shape of the grid, with MapName and MapVersion as attributes and one Row element per
    /// grid line.
    /// </summary>
    public class Data
    {
        [XmlAttribute("MapName")]
        public string MapName { get; set; }

        [XmlAttribute("MapVersion")]
        public string MapVersion { get; set; }

        /// <summary>
        /// XmlElement on the list writes each Row directly under this element, with no wrapping
        /// list element.
        /// </summary>
        [XmlElement("Row")]
        public List<Row> Rows { get; set; } = new List<Row>();
    }

  
    /// <summary>
    /// One bin entry, with all four fields written as attributes of a Bin element.
    /// </summary>
    public class Bin
    {
        [XmlAttribute("BinCode")]
        public string BinCode { get; set; }

        [XmlAttribute("BinQuality")]
        public string BinQuality { get; set; }

        /// <summary>
        /// Written as a plain integer, so an unset count serializes as 0 rather than being left
        /// out.
        /// </summary>
        [XmlAttribute("BinCount")]
        public int BinCount { get; set; }

        [XmlAttribute("BinDescription")]
        public string BinDescription { get; set; }
    }
}
