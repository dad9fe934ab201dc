/*
 * Plain data model of a wafer map. The map is generic over its die type and carries identifiers,
 * an optional layout, the die list, bin definitions keyed by bin code, per-code die counts and
 * free-form extra attributes, with DieData as the concrete die.
 */
using System.Collections.Generic;
using Mapping.Abstractions.Interfaces;

namespace Mapping.Abstractions.Model
{
    /// <summary>
    /// 晶圆地图
    /// </summary>
    public class WaferMapBase<TDie> where TDie : IDieData
    {
        public string WaferId { get; set; }
        public string DeviceName { get; set; }
        public string LotId { get; set; }
        public MapLayout MapLayout { get; set; }
        /// <summary>
        /// Collections start empty rather than null, so dies and bins can be added straight away,
        /// while MapLayout stays null unless set.
        /// </summary>
        public List<TDie> DieDatas { get; set; } = new List<TDie>();
        /// <summary>
        /// Definitions come from declared bins and may hold fewer codes than BinSummary, which
        /// counts every die's code; parsing a map that declares bins 1 and X still yields summary
        /// entries for W and Z.
        /// </summary>
        public Dictionary<string, BinDefinition> BinDefinitions { get; set; } = new Dictionary<string, BinDefinition>();
        public Dictionary<string, int> BinSummary { get; set; } = new Dictionary<string, int>();
        /// <summary>
        /// Holds extra map attributes with no dedicated property, such as SubstrateId after
        /// parsing.
        /// </summary>
        public Dictionary<string, string> OtherInfo { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// 地图布局
    /// </summary>
    public class MapLayout
    {
        public int Row { get; set; }
        public int Column { get; set; }
        public MapLotInfo MapLotInfo { get; set; }
        public double DieWidth { get; set; }
        public double DieHeight { get; set; }
        public double HorizontalSpacing { get; set; }
        public double VerticalSpacing { get; set; }
        public OriginLocation OriginLocation { get; set; }
        public int ReferenceCoordinatesX { get; set; }
        public int ReferenceCoordinatesY { get; set; }
    }

    /// <summary>
    /// 批次信息
    /// </summary>
    public class MapLotInfo
    {
        public string WaferID { get; set; }
        public string LotID { get; set; }
    }

    /// <summary>
    /// Bin定义
    /// </summary>
    public class BinDefinition
    {
        public string BinCode { get; set; }
        public int BinCount { get; set; }
        public string BinQuality { get; set; }
        public string BinDescription { get; set; }
    }

    /// <summary>
    /// 晶粒数据
    /// </summary>
    public class DieData : IDieData
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Col { get; set; }
        /// <summary>
        /// The tests fill Row and Col 1-based from a text grid, independently of X and Y.
        /// </summary>
        public int Row { get; set; }
        public bool NotHasChip { get; set; }
        public bool IsInsideWafer { get; set; }
        public bool IsMark { get; set; }
        public string BinCode { get; set; }
    }
}
