/*
 * Builds the electronic-view track paths from the view model's current path nodes, and hosts the
 * roadmap canvas inside the generated controls. Two SKPath objects are reused. Each property read
 * resets both of them and rebuilds them from the nodes and the current _viewWidth/_viewHeight.
 * HostRoadmapControls moves the canvas and subscribes to view model changes, and those changes
 * trigger a repaint.
 */
using System.ComponentModel;
using CP_ChartAnalysis.Core;
using CP_ChartAnalysis.Core.Analysis;
using TalleNia.ViewModels;
using SkiaSharp;
using SkiaSharp.Views.Maui;

namespace TalleNia.Views;

public partial class InteractiveRoadmapPage : ContentPage
{
    /// <summary>
    /// Allocated once and reset on every build, so callers always get the same path instances.
    /// </summary>
    private readonly SKPath _level1Path = new();
    private readonly SKPath _level2Path = new();

    /// <summary>
    /// 出格轨（电子图）：出格、主路连出 5 期以上或位于边列的节点，各画一段横线（龙则延伸到尾）。
    /// Rebuilt from the current nodes on each read, in the electronic view's row layout.
    /// </summary>
    private SKPath level1Path
    {
        get
        {
            BuildOrbitalPaths();
            return _level1Path;
        }
    }

    /// <summary>全局路（电子图）：其余已追踪节点按期序连成的折线。</summary>
    private SKPath level2Path
    {
        get
        {
            BuildOrbitalPaths();
            return _level2Path;
        }
    }

    private void BuildOrbitalPaths()
    {
        _level1Path.Reset();
        _level2Path.Reset();
        var nodes = (BindingContext as InteractiveRoadmapViewModel)?.CurrentPath?.Nodes;
        // With no nodes or an unsized view, both paths stay empty after the reset.
        if (nodes == null || nodes.Count == 0 || _viewWidth <= 0 || _viewHeight <= 0) return;

        // The view is split into a 12-column by 6-row grid. For example, 600×300 gives 50-pixel
        // cells.
        float columnWidth = _viewWidth / 12f;
        float rowHeight = _viewHeight / 6f;
        bool started = false;
        foreach (var node in nodes.OrderBy(n => n.IssueIndex))
        {
            // Untracked nodes are left out of both paths.
            if (node.TrackingStatus == null) continue;
            // Dragon nodes are placed by streak length, and all other nodes by position.
            int col = node.Mode == RoadType.Dragon ? node.StreakLength : node.Position;
            // The point is centred in its column and clamped inside the width. Column 3 with
            // 50-pixel cells gives x = 175.
            float x = Math.Min(col * columnWidth + columnWidth / 2f, _viewWidth - 1);
            // The row is chosen by the overlap index, at the vertical centre of that row.
            float y = rowHeight / 2f + node.ElectronicOverlapIndex * rowHeight;

            // A node is level one if it is out of bounds, has a banker streak of 5 or more, or
            // sits at position ≤ 1 or ≥ 12.
            bool isLevel1 = node.TrackingStatus == TrackingStatus.OutOfBounds || node.BankerStreak >= 5 ||
                            node.Position <= 1 || node.Position >= 12;
            if (isLevel1)
            {
                _level1Path.MoveTo(x, y);
                // A streak of 4 extends three columns plus one pixel. A streak of 0 or 1 still
                // draws a one-pixel stroke so the mark stays visible.
                _level1Path.LineTo(x + Math.Max(0, node.StreakLength - 1) * columnWidth + 1, y);
            }
            else if (!started)
            {
                _level2Path.MoveTo(x, y);
                started = true;
            }
            else
            {
                _level2Path.LineTo(x, y);
            }
        }
    }

    /// <summary>传统路图：即 OnRoadmapPaint 在非电子模式下所画的图。</summary>
    private void DrawTraditionalRoadmap(SKPaintSurfaceEventArgs e) => OnRoadmapPaint_Legacy(this, e);

    /// <summary>
    /// 页面内容：CreateRoadmapControls 建的工具栏与参数区，路图画布放进其画布宿主（唯一按画布尺寸绑定的 Grid），
    /// 放在 XAML 的预测区之前；路径或模式变化时重画。
    /// </summary>
    private void HostRoadmapControls(InteractiveRoadmapViewModel viewModel)
    {
        // Assumes the first Grid child is the canvas host. First throws if there is none.
        var controls = (Layout)CreateRoadmapControls();
        var canvasHost = controls.Children.OfType<Grid>().First();
        // The canvas is detached from its XAML holder first, because a view can have only one
        // parent.
        RoadmapCanvasHolder.Remove(RoadmapCanvas);
        canvasHost.Add(RoadmapCanvas);
        RoadmapControlsHost.Content = controls;

        viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only path, mode and interval changes affect the drawing, so other properties skip the
        // repaint.
        if (e.PropertyName is nameof(InteractiveRoadmapViewModel.CurrentPath)
            or nameof(InteractiveRoadmapViewModel.IsElectronicTrackingMode)
            or nameof(InteractiveRoadmapViewModel.IntervalText))
        {
            RoadmapCanvas.InvalidateSurface();
        }
    }
}
