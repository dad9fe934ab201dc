/*
 * xUnit tests for the G85 plugin, generator, parser and XML model. Maps are built from rows of bin
 * characters, exported or generated to XML, and read back with LINQ to XML in the G85 namespace to
 * check row text, bin counts, good-device totals and layout. Import and export report failures as
 * prefixed error messages, while the parser throws FormatException directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using DataAnalyzer.MapSerialization.G85_0703;
using Mapping.Abstractions.Interfaces;
using Mapping.Abstractions.Model;
using Mapping.Abstractions.PluginModel;
using Mapping.Plugins.G85;
using Mapping.Plugins.G85.G85_0703;
using Xunit;

namespace Mapping.Plugins.G85.Tests
{
    public class G85Tests
    {
        /// <summary>
        /// Namespace of the G85 elements; every element lookup in these tests must be qualified
        /// with it.
        /// </summary>
        private static readonly XNamespace Semi = "http://www.semi.org";
        /// <summary>
        /// Three rows of four dies: bin 1 appears five times, W four times, X twice and Z once,
        /// twelve dies in all.
        /// </summary>
        private static readonly string[] Grid = { "W11W", "1XZ1", "W1XW" };

        // 按行文本建立晶圆地图，Z为标记
        private static WaferMapBase<IDieData> Map(params string[] rows)
        {
            var map = new WaferMapBase<IDieData> { WaferId = "W01", LotId = "L123", DeviceName = "DEV" };
            // Each character becomes one die with 1-based Row and Col and its character as bin
            // code. Every die is inside the wafer and only 'Z' dies are marked, so in Grid the
            // mark sits at row 2, column 3.
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    map.DieDatas.Add(new DieData
                    {
                        Row = r + 1, Col = c + 1, BinCode = rows[r][c].ToString(),
                        IsInsideWafer = true, IsMark = rows[r][c] == 'Z'
                    });
            return map;
        }

        private static string TempFile() => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

        /// <summary>
        /// Returns the namespaced Device child of the document root.
        /// </summary>
        private static XElement Device(string xml) => XDocument.Parse(xml).Root.Element(Semi + "Device");

        /// <summary>
        /// Maps each Bin element's code to its count. ToDictionary throws on a repeated code and
        /// the int cast throws when BinCount is missing, so either case fails the test.
        /// </summary>
        private static Dictionary<string, int> BinCounts(XElement device) =>
            device.Elements(Semi + "Bin").ToDictionary(b => b.Attribute("BinCode").Value, b => (int)b.Attribute("BinCount"));

        [Fact]
        public void Export_WritesG85File()
        {
            var path = TempFile();
            // No bin definitions are set, so the expected counts show how undefined codes are
            // reported: the five '1' dies appear under bin A and count as good devices, while X, W
            // and Z keep their own codes.
            var result = new G85Plugin().Export(path, Map(Grid), new ExportOptions { Format = "g85" });

            Assert.True(result.Success);
            Assert.Equal(path, result.FilePath);
            Assert.Equal(new FileInfo(path).Length, result.FileSize);
            var device = Device(File.ReadAllText(path));
            Assert.Equal(Grid, device.Element(Semi + "Data").Elements(Semi + "Row").Select(r => r.Value));
            Assert.Equal(5, (int)device.Attribute("GoodDevices"));
            var counts = BinCounts(device);
            Assert.Equal(5, counts["A"]);
            Assert.Equal(2, counts["X"]);
            Assert.Equal(4, counts["W"]);
            Assert.Equal(1, counts["Z"]);
            File.Delete(path);
        }

        [Fact]
        public void Export_ReportsErrorsInsteadOfThrowing()
        {
            var plugin = new G85Plugin();

            // An unsupported format yields exactly one message naming it, with no exception.
            var unknown = plugin.Export(TempFile(), Map(Grid), new ExportOptions { Format = "csv" });
            Assert.False(unknown.Success);
            Assert.Equal(new[] { "不支持的格式: csv" }, unknown.Errors);

            // Data that is not a map is also expected to produce a single prefixed error rather
            // than a thrown exception.
            var notAMap = plugin.Export(TempFile(), "not a map", new ExportOptions { Format = "g85" });
            Assert.False(notAMap.Success);
            Assert.StartsWith("G85导出失败: ", Assert.Single(notAMap.Errors));
        }

        [Fact]
        public void Import_ReadsExportedFileBack()
        {
            var map = Map(Grid);
            // A layout and a described bin are set so the round trip can check that sizes,
            // spacing, description and per-bin count survive both export and import.
            map.MapLayout = new MapLayout { Row = 3, Column = 4, DieWidth = 500, DieHeight = 400, HorizontalSpacing = 510, VerticalSpacing = 410 };
            map.BinDefinitions["1"] = new BinDefinition { BinCode = "1", BinQuality = "Pass", BinDescription = "Good" };
            IImportExportPlugin plugin = new G85Plugin();
            var path = TempFile();
            Assert.True(plugin.Export(path, map, new ExportOptions { Format = "g85" }).Success);

            var result = plugin.Import<WaferMapBase<DieData>>(path);

            Assert.True(result.Success);
            var layout = result.Data.MapLayout;
            Assert.Equal((3, 4, 500d, 400d, 510d, 410d), (layout.Row, layout.Column, layout.DieWidth, layout.DieHeight, layout.HorizontalSpacing, layout.VerticalSpacing));
            Assert.Equal(map.DieDatas.Select(d => (d.Row, d.Col, d.BinCode)), result.Data.DieDatas.Select(d => (d.Row, d.Col, d.BinCode)));
            // Imported definitions are expected in this order: the declared bin 1, then Z, X and W
            // from the grid, plus F, which no die in Grid uses.
            Assert.Equal(new[] { "1", "Z", "X", "W", "F" }, result.Data.BinDefinitions.Keys);
            Assert.Equal(5, result.Data.BinDefinitions["1"].BinCount);
            Assert.Equal("Good", result.Data.BinDefinitions["1"].BinDescription);
            // Re-exporting the imported map must reproduce the original rows, which shows that the
            // import keeps each die's position and code.
            Assert.True(plugin.Export(path, result.Data, new ExportOptions { Format = "g85" }).Success);
            Assert.Equal(Grid, Device(File.ReadAllText(path)).Element(Semi + "Data").Elements(Semi + "Row").Select(r => r.Value));
            File.Delete(path);
        }

        [Fact]
        public void Import_ReportsDocumentWithoutDevice()
        {
            var path = TempFile();
            // The root has no Device element; the plugin is expected to turn the parser's error
            // into one prefixed message.
            File.WriteAllText(path, "<Map xmlns=\"http://www.semi.org\" />");

            var result = new G85Plugin().Import<WaferMapBase<DieData>>(path);

            Assert.False(result.Success);
            Assert.StartsWith("G85导入失败: ", Assert.Single(result.Errors));
            File.Delete(path);
        }

        [Fact]
        public void GenerateXml_HonoursOptionsAndInfersSize()
        {
            var options = new MapExportOptions
            {
                CreateDate = new DateTime(2024, 1, 2, 3, 4, 0),
                ReferenceDevices = new List<ReferenceDevice> { new ReferenceDevice { ReferenceDeviceX = "5", ReferenceDeviceY = "6" } }
            };
            // MapLayout is not set, so the expected 3 rows and 4 columns must be inferred from the
            // dies.
            var device = Device(G85Generator<IDieData>.GenerateXml(Map(Grid), options));

            // The create date is formatted as year, month, day, hour and minute digits and is
            // reused as the data's MapVersion.
            Assert.Equal("202401020304", device.Attribute("CreateDate").Value);
            Assert.Equal("202401020304", device.Element(Semi + "Data").Attribute("MapVersion").Value);
            Assert.Equal("L12302", device.Attribute("FrameId").Value);
            var reference = Assert.Single(device.Elements(Semi + "ReferenceDevice"));
            Assert.Equal("5", reference.Attribute("ReferenceDeviceX").Value);
            Assert.Equal("6", reference.Attribute("ReferenceDeviceY").Value);
            Assert.Equal(3, (int)device.Attribute("Rows"));
            Assert.Equal(4, (int)device.Attribute("Columns"));
        }

        [Fact]
        public void GenerateXml_DefinedBinQualityDecidesGoodDevices()
        {
            var map = Map(Grid);
            // Declaring bin 1 as Fail overrides the default, so GoodDevices drops from 5 to 0. A
            // stays first with Pass quality, and bin 1 gets its own count of 5.
            map.BinDefinitions["1"] = new BinDefinition { BinCode = "1", BinQuality = "Fail" };
            var device = Device(G85Generator<IDieData>.GenerateXml(map));

            Assert.Equal(0, (int)device.Attribute("GoodDevices"));
            var bins = device.Elements(Semi + "Bin").ToList();
            Assert.Equal("A", bins[0].Attribute("BinCode").Value);
            Assert.Equal("Pass", bins[0].Attribute("BinQuality").Value);
            Assert.Equal(5, BinCounts(device)["1"]);
        }

        /// <summary>
        /// Two rows by three columns that declare only bins 1 and X, with the row text inside CDATA
        /// sections.
        /// </summary>
        private const string SemiDoc =
            "<Map xmlns=\"http://www.semi.org\" WaferId=\"W01\" SubstrateId=\"S01\"><Device LotId=\"L1\" Rows=\"2\" Columns=\"3\">" +
            "<Bin BinCode=\"1\" BinQuality=\"Pass\" BinCount=\"3\" /><Bin BinCode=\"X\" BinQuality=\"Fail\" BinCount=\"1\" />" +
            "<Data><Row><![CDATA[1X1]]></Row><Row><![CDATA[W1Z]]></Row></Data></Device></Map>";

        [Fact]
        public void Parse_ReadsWithOrWithoutNamespaceAndCData()
        {
            // Stripping the namespace and the CDATA wrappers gives an equivalent plain document
            // that must parse to the same map.
            var plain = SemiDoc.Replace(" xmlns=\"http://www.semi.org\"", "").Replace("<![CDATA[", "").Replace("]]>", "");
            var semi = new SemiG85XmlWaferMapParser<DieData>();
            var bare = new SemiG85XmlWaferMapParser<DieData>();
            Assert.True(semi.Parse(SemiDoc));
            Assert.True(bare.Parse(plain));

            foreach (var map in new[] { semi.WaferMap, bare.WaferMap })
            {
                Assert.Equal("L1", map.LotId);
                Assert.Equal("S01", map.OtherInfo["SubstrateId"]);
                Assert.Equal("1X1W1Z", string.Concat(map.DieDatas.OrderBy(d => d.Row).ThenBy(d => d.Col).Select(d => d.BinCode)));
                var mark = map.DieDatas.Single(d => d.Row == 2 && d.Col == 3);
                Assert.True(mark.IsMark);
                Assert.True(map.DieDatas.Single(d => d.BinCode == "W").NotHasChip);
                // BinSummary counts every die's code, including W and Z. BinDefinitions holds only
                // the two declared Bin elements, and bin 1 keeps its declared quality and count.
                Assert.Equal(new Dictionary<string, int> { ["1"] = 3, ["X"] = 1, ["W"] = 1, ["Z"] = 1 }, map.BinSummary);
                Assert.Equal(new[] { "1", "X" }, map.BinDefinitions.Keys);
                Assert.Equal("Pass", map.BinDefinitions["1"].BinQuality);
                Assert.Equal(3, map.BinDefinitions["1"].BinCount);
            }
        }

        [Fact]
        public void Parse_ThrowsFormatExceptionWithoutDeviceOrData()
        {
            Assert.Throws<FormatException>(() => new SemiG85XmlWaferMapParser<DieData>().Parse("<Map xmlns=\"http://www.semi.org\" />"));
            // Cutting the document just before Data leaves a Device with no rows, which must also
            // throw.
            var noData = SemiDoc.Substring(0, SemiDoc.IndexOf("<Data>")) + "</Device></Map>";
            Assert.Throws<FormatException>(() => new SemiG85XmlWaferMapParser<DieData>().Parse(noData));
        }

        [Fact]
        public void XmlModel_ReadsGeneratedMapBack()
        {
            var xml = G85Generator<IDieData>.GenerateXml(Map(Grid));
            // Deserializing with XmlSerializer checks the generated XML against the serialization
            // model, with DeviceName expected as the device's ProductId.
            var map = (G85MapData)new XmlSerializer(typeof(G85MapData)).Deserialize(new StringReader(xml));

            Assert.Equal("W01", map.WaferId);
            Assert.Equal("DEV", map.Device.ProductId);
            Assert.Equal("L123", map.Device.LotId);
            Assert.Equal(3, map.Device.Rows);
            Assert.Equal(5, map.Device.GoodDevices);
            Assert.Equal(Grid, map.Device.Data.Rows.Select(r => r.Value));
            var standard = (G85MapData)new XmlSerializer(typeof(G85MapData)).Deserialize(new StringReader(SemiDoc.Replace("<Device ", "<Device WaferSize=\"200\" ")));
            Assert.Equal("200", standard.Device.WaferSize);
        }
    }
}
