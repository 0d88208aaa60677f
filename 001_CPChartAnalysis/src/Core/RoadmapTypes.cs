/*
 * Small roadmap types spread over three namespaces: two status enums, and a grid that splits a
 * canvas into 12 columns by 6 rows and measures each cell in pixels.
 */
using System;

namespace CP_ChartAnalysis.Core
{
    /// <summary>路图节点的走势形态：Normal 单点，Dragon 同位连出（长龙）。</summary>
    public enum RoadType
    {
        Normal,
        Dragon
    }
}

namespace CP_ChartAnalysis.Core.Analysis
{
    /// <summary>电子追踪状态：BankerRoad 主路（紧贴上一节点），OutOfBounds 出格（大幅跳位）。</summary>
    public enum TrackingStatus
    {
        BankerRoad,
        OutOfBounds
    }
}

namespace CP_ChartAnalysis.Core.Structural
{
    /// <summary>路图画布网格：12 列 × 6 行，按画布像素尺寸给出列宽与行高。</summary>
    public sealed class GridEngine
    {
        public const int Columns = 12;
        public const int Rows = 6;

        /// <summary>
        /// Sizes are fixed at construction, so a resized canvas needs a new instance.
        /// </summary>
        public GridEngine(int width, int height)
        {
            Width = width;
            Height = height;
            // Float division keeps the fractions: a 1000×300 canvas gives columns of about 83.33
            // px and rows of 50 px.
            ColumnWidth = width / (float)Columns;
            RowHeight = height / (float)Rows;
        }

        public int Width { get; }
        public int Height { get; }
        public float ColumnWidth { get; }
        public float RowHeight { get; }

        /// <summary>从第 column 列起连续 k 列的中点（以列为单位），如 (3, 2) 为 4.0；k 小于 1 按 1 计。</summary>
        public float GetMiddleOfKColumns(int column, int k) => column + Math.Max(1, k) / 2f;
    }
}
