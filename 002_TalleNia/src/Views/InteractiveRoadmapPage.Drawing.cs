/*
 * Draws a roadmap of path nodes onto a SkiaSharp canvas in one of two styles, traditional or
 * electronic, chosen on each paint by the bound view model's electronic tracking flag. It also
 * handles the prediction input fields. Each paint entry point first stores the surface size and
 * theme colors in page fields. The drawing helpers read those fields for their 12-column by 6-row
 * geometry and paint colors, so those fields must be set before any helper runs. The text-changed
 * and click handlers parse user input into view-model hints and a prediction configuration value.
 */
using TalleNia.ViewModels;
using TalleNia.Models;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Business.Analysis;
using CP_ChartAnalysis.Core.Analysis;
using CP_ChartAnalysis.Core.Structural;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Devices;
using System;
using CommunityToolkit.Maui.Views;
using Path = Microsoft.Maui.Controls.Shapes.Path;
using Line = Microsoft.Maui.Controls.Shapes.Line;
using Rectangle = Microsoft.Maui.Controls.Shapes.Rectangle;
using Ellipse = Microsoft.Maui.Controls.Shapes.Ellipse;
using Microsoft.Maui.Controls;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace TalleNia.Views;

public partial class InteractiveRoadmapPage : ContentPage
{
    // Cross-Page Interactive Linking: Store Pre-computation Results
    private Dictionary<int, int> _pathNodeMap = new Dictionary<int, int>();
    private List<List<int>> _chainClusters = new List<List<int>>();

    /// <summary>
    /// Pixel size of the most recent paint surface, written at the start of every paint. The
    /// helpers derive column width as width/12 and row height as height/6 from these values.
    /// </summary>
    private int _viewWidth;
    private int _viewHeight;
    /// <summary>
    /// Theme colors are read from application resources on each paint and fall back to gray when a
    /// key is missing. The red and blue colors are fixed values that do not depend on the theme.
    /// </summary>
    private SKColor _textColor;
    private SKColor _bgColor;
    private SKColor _chainColor;
    private SKColor _dragonColor;
    private SKColor _redColor;
    private SKColor _blueColor;
    /// <summary>
    /// True whenever the requested app theme is anything other than Light, so an unspecified theme
    /// counts as dark.
    /// </summary>
    private bool _isDarkTheme;

    /// <summary>
    /// The view model becomes the BindingContext. Every paint and input handler casts it back and
    /// does nothing useful when the cast fails.
    /// </summary>
    public InteractiveRoadmapPage(InteractiveRoadmapViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        HostRoadmapControls(viewModel);
        // Hide the Shell tab bar on this page
        Shell.SetTabBarIsVisible(this, false);
    }

    /// <summary>
    /// Traditional drawing, in back-to-front order: grid, then the main node path, a faded witness
    /// copy, optional tracking lines, and finally the start/end markers so they sit on top. It
    /// returns before clearing when there is no path or the path has no nodes.
    /// </summary>
    private void OnRoadmapPaint_Legacy(object? sender, SKPaintSurfaceEventArgs e)
    {
        var vm = BindingContext as InteractiveRoadmapViewModel;
        if (vm?.CurrentPath == null || vm.CurrentPath.Nodes.Count == 0) return;

        var canvas = e.Surface.Canvas;
        // The canvas is cleared to transparent rather than the background color, so whatever is
        // behind the canvas shows through.
        canvas.Clear(SKColors.Transparent);

        var info = e.Info;
        _viewWidth  = info.Width;
        _viewHeight = info.Height;

        // Master GridEngine (Professional grid)
        var gridEngine = new GridEngine(_viewWidth, _viewHeight);

        // Theme Adaptation
        _bgColor    = GetSKColorFromResource("AdaptiveRoadmapBgColor");
        _textColor  = GetSKColorFromResource("AdaptiveRoadmapTextColor");
        _chainColor = GetSKColorFromResource("AdaptiveRoadmapGridColor");
        _dragonColor = GetSKColorFromResource("AdaptiveRoadmapDragonColor");
        _redColor   = SKColor.Parse("#EF4444");
        _blueColor  = SKColor.Parse("#3B82F6");

        // The witness pass is slightly more opaque on dark themes: alpha 45 instead of 30.
        _isDarkTheme = (Microsoft.Maui.ApplicationModel.AppInfo.RequestedTheme != AppTheme.Light);
        int witnessAlpha = _isDarkTheme ? 45 : 30;

        DrawProfessionalGrid(canvas, gridEngine);

        // Draw primary path
        DrawPathWithFixedRhythm(canvas, vm.CurrentPath.Nodes, vm.CurrentRoadmapMode, 14f);

        // Stealth Witness between START and END
        if (vm.CurrentPath.Nodes.Count > 1)
        {
            var nodes = vm.CurrentPath.Nodes;
            // Because witnessBlocks * 14 equals lastY, the top edge works out to 2 * lastY. For a
            // 600px-high view, lastY is 320, so the top is 640 and the bottom is 280.
            float lastY = _viewHeight / 2f + 20;
            float witnessBlocks = lastY / 14f;
            float stealthDivTop = lastY + witnessBlocks * 14f;
            float stealthDivBot = _viewHeight / 2f - 20;
            
            // The save is paired with a Restore in finally, so the clip cannot leak into the
            // tracking paths and markers drawn afterwards, even if drawing throws.
            canvas.Save();
            try
            {
                using var clipPath = new SKPath();
                clipPath.AddRect(new SKRect(0, stealthDivTop, _viewWidth, stealthDivBot));
                canvas.ClipPath(clipPath);
                canvas.ClipRect(new SKRect(0, stealthDivTop, _viewWidth, stealthDivBot));
                // The witness pass draws the same nodes as the main pass, but with every paint's
                // alpha replaced by witnessAlpha.
                DrawPathWithFixedRhythm(canvas, nodes, vm.CurrentRoadmapMode, 14f, witnessAlpha);
            }
            finally { canvas.Restore(); }
        }

        // Last, the global electronic tracking paths
        if (vm.IsElectronicTrackingMode)
        {
            // DrawTrackingPaths repeats this flag check itself and also returns on an empty path.
            DrawTrackingPaths(canvas);
        }
        // Static Markers (START/END/Separator)
        DrawStaticMarkers(canvas, gridEngine);
    }

    /// <summary>
    /// A missing or differently typed binding context makes the comparison with true fail, so such
    /// cases take the traditional branch.
    /// </summary>
    private void OnRoadmapPaint_SKCanvasView(object? sender, SKPaintSurfaceEventArgs e)
    {
        if ((BindingContext as InteractiveRoadmapViewModel)?.IsElectronicTrackingMode == true)
        {
            DrawElectronicRoadmap(e);
        }
        else
        {
            DrawTraditionalRoadmap(e);
        }
    }

    /// <summary>
    /// Electronic drawing refreshes the size and color fields (leaving the dragon color as it is),
    /// paints the opaque background, and then layers the staggered nodes under the orbital tracking
    /// strokes. A null node list is passed through unchanged; the staggered drawing handles it.
    /// </summary>
    private void DrawElectronicRoadmap(SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        var info = e.Info;
        _viewWidth = info.Width;
        _viewHeight = info.Height;

        _isDarkTheme = (Microsoft.Maui.ApplicationModel.AppInfo.RequestedTheme != AppTheme.Light);
        _bgColor = GetSKColorFromResource("AdaptiveRoadmapBgColor");
        _textColor = GetSKColorFromResource("AdaptiveRoadmapTextColor");
        _chainColor = GetSKColorFromResource("AdaptiveRoadmapGridColor");
        _redColor = SKColor.Parse("#EF4444");
        _blueColor = SKColor.Parse("#3B82F6");

        // Unlike the legacy path, this clears to the opaque background color.
        canvas.Clear(_bgColor);
        
        var vm = BindingContext as InteractiveRoadmapViewModel;
        var nodes = vm?.CurrentPath?.Nodes;

        // 1. Draw Mixed History
        DrawElectronicStaggered(canvas, nodes);

        // 2. Draw Orbital Tracking Paths
        DrawOrbitalTracking(canvas);
    }

    /// <summary>
    /// Places each node at a row given by its overlap tier and at a column offset to the right of a
    /// fixed bridge x. Nodes that share a start issue are pushed apart horizontally. Filled ovals
    /// are batched into red and blue paths, and all text is recorded separately so it can be drawn
    /// over the dots at the end.
    /// </summary>
    private void DrawElectronicStaggered(SKCanvas canvas, List<PathNode>? nodes)
    {
        float columnWidth = _viewWidth / 12f;
        float rowHeight = _viewHeight / 6f;
        // For a 1200x600 surface, the column width is 100, the row height is 100, and the dot
        // radius is 45.
        float dotRadius = Math.Min(columnWidth, rowHeight) * 0.45f;
        
        // DEBUG: Add a visible "Ping" to ensure everything is rendering
        using (var pingPaint = new SKPaint { Color = SKColors.LimeGreen, IsStroke = true, StrokeWidth = 1 }) {
            // Outlines the entire surface with a 1px lime-green rectangle before anything else is
            // drawn.
            canvas.DrawRect(0, 0, _viewWidth, _viewHeight, pingPaint);
        }

        // On a null or empty list, a red message is drawn at x=40 on the vertical middle, and
        // nothing else is drawn.
        if (nodes == null || nodes.Count == 0)
        {
            using var emptyPaint = new SKPaint { Color = _redColor, TextSize = 20, IsAntialias = true };
            canvas.DrawText("NO HISTORY DATA FOR ELECTRONIC MODE", 40, _viewHeight / 2f, emptyPaint);
            return;
        }

        // 1. HISTORY MIXED STAGING
        var sortedNodes = nodes.OrderByDescending(n => n.IssueIndex).ToList();
        // stagger maps IssueIndex to the horizontal step chosen for that node. lastByLane
        // remembers the last step used for each (column value, tier) lane.
        var stagger = new Dictionary<int, int>(); 
        var lastByLane = new Dictionary<(int pos, int tier), int>();
        var columnsByGroup = new Dictionary<int, List<int>>();
        int maxStagger = 0;

        foreach (var n in sortedNodes)
        {
            // The column value is the streak length for Dragon nodes and the position for all
            // other nodes. The same rule is repeated in the later loops.
            int c = n.Mode == CP_ChartAnalysis.Core.RoadType.Dragon ? n.StreakLength : n.Position;

            // Groups collect column values in descending issue order and may hold duplicates;
            // IndexOf later returns the first match.
            if (columnsByGroup.TryGetValue(n.StartIssueIndex, out var group)) group.Add(c);
            else columnsByGroup[n.StartIssueIndex] = new List<int> { c };
        }

        foreach (var n in sortedNodes)
        {
            int c = n.Mode == CP_ChartAnalysis.Core.RoadType.Dragon ? n.StreakLength : n.Position;
            int tier = n.ElectronicOverlapIndex;
            int step = 0;
            
            // The step is the index of the value within its group, capped at 4. For example, in
            // group [3, 5, 3], a node with value 5 gets step 1 and a node with value 3 gets step
            // 0.
            if (columnsByGroup.TryGetValue(n.StartIssueIndex, out var group) && group.Count > 0)
            {
                if (group.Contains(c)) step = Math.Min(4, group.IndexOf(c));
                else step = Math.Min(4, group.Count);
            }
            
            // A lane that has already been used forces a step at least one past its previous step,
            // still capped at 4. For example, if lane (3, 0) last used step 2 and the computed
            // step is 0, the step becomes 3. Once a lane reaches 4, every later node in that lane
            // stays at 4.
            if (lastByLane.TryGetValue((c, tier), out int lastStep))
                step = Math.Min(4, Math.Max(step, lastStep + 1));

            lastByLane[(c, tier)] = step;
            stagger[n.IssueIndex] = step;
            if (step > maxStagger) maxStagger = step;
        }

        // 2. COLLISION CHECK & GRID GUARD (Max 12 Columns, Staggered Y)
        float adaptiveColWidth = columnWidth;
        
        // If staggering exceeds 11 columns (0-indexed 11 = 12th column), compress globally
        if (maxStagger > 11)
        {
            adaptiveColWidth = (float)_viewWidth / (maxStagger + 2); // Adjust to fit
            dotRadius = Math.Min(adaptiveColWidth, rowHeight) * 0.40f;
        }

        // The bridge origin sits at the middle of column 8, which is 850 on a 1200px surface. The
        // dashed ghost paint is transparent only when that x is not inside the width, for example
        // on a zero-width surface.
        float bridgeBaseX = 8 * columnWidth + columnWidth / 2f;
        float bridgeX = bridgeBaseX;
        using var ghostPaint = new SKPaint { Color = bridgeBaseX < _viewWidth ? _chainColor.WithAlpha(40) : SKColors.Transparent, IsAntialias = true, StrokeWidth = 1.5f, IsStroke = true, PathEffect = SKPathEffect.CreateDash(new float[] { 4, 4 }, 0) };
        using var textPaint = new SKPaint { Color = _textColor, TextSize = Math.Min(14, dotRadius * 0.8f), IsAntialias = true, TextAlign = SKTextAlign.Center };
        using var strokePaint = new SKPaint { IsStroke = true, StrokeWidth = Math.Max(1f, dotRadius * 0.25f), IsAntialias = true };
        using var fillPaint = new SKPaint { IsStroke = false, IsAntialias = true };
        using var redPaint = new SKPaint { Color = _redColor, IsStroke = false, IsAntialias = true };
        using var bluePaint = new SKPaint { Color = _blueColor, IsStroke = false, IsAntialias = true };
        using var level1RedPath = new SKPath();
        using var level1BluePath = new SKPath();
        // This even-odd path serves as the template that is copied for each banker tail ring.
        using var tailPath = new SKPath { FillType = SKPathFillType.EvenOdd };
        float streakTextSize = Math.Min(12f, dotRadius * 0.7f); // Small enough for every cell
        using var digitTextPaint = new SKPaint { Color = SKColors.White, TextSize = streakTextSize, IsAntialias = true, TextAlign = SKTextAlign.Center };
        // Labels are recorded during the loop and played back after the dots are filled, so they
        // sit above the dots.
        using var labelRecorder = new SKPictureRecorder();
        // Text drawn to the labels canvas is recorded only. It reaches the screen when the picture
        // is played back after the red and blue fills.
        var labels = labelRecorder.BeginRecording(new SKRect(0, 0, _viewWidth, _viewHeight));

        // Tracks IssueIndex values that have already been drawn, so duplicate issues in the list
        // are drawn once.
        var seenNodes = new HashSet<int>();
        var vm = BindingContext as InteractiveRoadmapViewModel;
        // The interval is 50 when the interval text contains "50", and 10 otherwise, including
        // when there is no view model.
        var interval = vm?.IntervalText.Contains("50") == true ? 50 : 10;
        foreach (var node in sortedNodes)
        {
            if (seenNodes.Contains(node.IssueIndex)) continue; 
            // Only nodes whose StartIssueIndex is a multiple of the interval are drawn. With an
            // interval of 10, start 120 is drawn and start 125 is skipped.
            if (interval == 10 && node.StartIssueIndex % 10 != 0) continue;
            if (interval == 50 && node.StartIssueIndex % 50 != 0) continue;
            seenNodes.Add(node.IssueIndex);

            // Step 1: Determine bridge screen-X from position in group (or advance by 0.5 if not first in group)
            if (columnsByGroup.TryGetValue(node.StartIssueIndex, out var groupColumns))
            {
                int c = node.Mode == CP_ChartAnalysis.Core.RoadType.Dragon ? node.StreakLength : node.Position;
                // IndexOf returns -1 for a missing value; the Max below clamps that to 0.
                int posInGroup = groupColumns.IndexOf(c);
                // Later members of a group shift half a column per index; the first member and
                // values not found in the group sit at the bridge origin.
                bridgeX = bridgeBaseX + Math.Max(0, posInGroup) * 0.5f * adaptiveColWidth;
            }
            else bridgeX = bridgeBaseX;
            // The tier selects the row centre: tier 0 uses row 0 and tier 1 uses row 1. The step
            // then moves the node right by whole columns; for example, bridge 850, step 2 and a
            // 100px column give x = 1050.
            int staggerStep = stagger.TryGetValue(node.IssueIndex, out var val) ? val : 0;
            float y = rowHeight / 2 + (node.ElectronicOverlapIndex * rowHeight);
            float x = bridgeX + (staggerStep * adaptiveColWidth);
            bool isBanker = node.TrackingStatus == TrackingStatus.BankerRoad;
            bool isTail = node.TrackingStatus == TrackingStatus.OutOfBounds;

            // Red/Blue Tails (Horizontal Connections)
            // Draw tail from staggerStep to staggerStep + StreakLength - 1 (adjacent by 1 year)
            if (node.Mode == CP_ChartAnalysis.Core.RoadType.Dragon && node.StreakLength > 1)
            {
                // Find which (issueIndex, staggerStep) combos were already drawn in this session
                seenNodes.Add(node.IssueIndex);

                // A Dragon streak of length n adds n - 1 tail circles, one column apart, to the
                // right of the node. For a streak of 3, they sit at x + 100 and x + 200.
                for (int k = 1; k < node.StreakLength; k++)
                {
                    var tailPos = new SKPoint(x + k * adaptiveColWidth, y);
                    var tailBounds = new SKRect(
                        tailPos.X - dotRadius, tailPos.Y - dotRadius,
                        tailPos.X + dotRadius, tailPos.Y + dotRadius);
                    // Banker tails are drawn immediately as rings. The outer and inner ovals,
                    // combined under even-odd fill, leave a band of width dotRadius/6 (7.5px when
                    // the radius is 45).
                    using var tail = isBanker
                        ? new SKPath(tailPath) { FillType = SKPathFillType.EvenOdd }
                        : null;
                    if (isBanker)
                    {
                        tail!.AddOval(tailBounds);
                        float inset = dotRadius - dotRadius / 1.2f;
                        tail.AddOval(new SKRect(
                            tailBounds.Left   + inset, tailBounds.Top    + inset,
                            tailBounds.Right  - inset, tailBounds.Bottom - inset));
                        fillPaint.Color = _redColor;
                        canvas.DrawPath(tail!, fillPaint);
                        strokePaint.Color = _redColor;
                        // Every tail circle is labelled with the full streak length, 3px above its
                        // centre.
                        labels.DrawText(node.StreakLength.ToString(), tailPos.X, tailPos.Y - 3f, digitTextPaint);
                    }
                    else if (isTail)
                    {
                        // Non-banker tails go into the blue batch and are filled after the loop.
                        // The out-of-bounds branch and the default branch do the same thing.
                        level1BluePath.AddOval(tailBounds);
                        strokePaint.Color = _blueColor;
                        labels.DrawText(node.StreakLength.ToString(), tailPos.X, tailPos.Y - 3f, digitTextPaint);
                    }
                    else
                    {
                        level1BluePath.AddOval(tailBounds);
                        strokePaint.Color = _blueColor;
                        labels.DrawText(node.StreakLength.ToString(), tailPos.X, tailPos.Y - 3f, digitTextPaint);
                    }
                }
            }

            // Draw Main Node
            // Step 2: Ghost link right before node (Bridging Logic)
            canvas.DrawLine(bridgeX, y, x, y, ghostPaint);

            // The main dot is 80% of the cell dot radius, which leaves room between adjacent
            // columns.
            float r = dotRadius * 0.8f;
            var rect = new SKRect(x - r, y - r, x + r, y + r);
            // Ovals are collected into the red and blue paths and filled once after the loop,
            // before the recorded labels are drawn over them.
            var path = (isBanker && !isTail) ? level1RedPath : level1BluePath;
            if (!isTail) path.AddOval(rect);

            // Shifting the baseline down by a third of the text size roughly centres the digits
            // vertically on the dot.
            labels.DrawText(node.Position.ToString(), x, y + textPaint.TextSize / 3, textPaint);

            if (node.Mode == CP_ChartAnalysis.Core.RoadType.Dragon && node.StreakLength > 1)
            {
                // A Dragon streak node adds an oval 1px larger into the same path. Under the
                // default winding fill, it shows as a slightly enlarged disc, and the streak
                // length is labelled just above it.
                path.AddOval(new SKRect(rect.Left - 1f, rect.Top - 1f, rect.Right + 1f, rect.Bottom + 1f));
                labels.DrawText(node.StreakLength.ToString(), x, y - r - 1f, digitTextPaint);
            }
        }

        // Red is filled before blue, so blue wins where the two overlap. The recorded labels are
        // played back last, on top of both.
        canvas.DrawPath(level1RedPath, redPaint);
        canvas.DrawPath(level1BluePath, bluePaint);
        using var labelPicture = labelRecorder.EndRecording();
        canvas.DrawPicture(labelPicture);
    }

    /// <summary>
    /// Stroke widths scale with row height, with floors of 1.5 and 2 pixels. The dashed level2Path
    /// is stroked first and the gray level1Path on top of it.
    /// </summary>
    private void DrawOrbitalTracking(SKCanvas canvas)
    {
        float rowHeight = _viewHeight / 6f;
        using var levelPath1Stroke = new SKPaint { IsStroke = true, StrokeWidth = Math.Max(1.5f, rowHeight * 0.12f), IsAntialias = true, Color = SKColor.Parse("#666666").WithAlpha(120) }; // 出格軌
        using var levelPath2Stroke = new SKPaint { IsStroke = true, StrokeWidth = Math.Max(2f, rowHeight * 0.18f), IsAntialias = true, Color = _textColor.WithAlpha(160) };             // 全局路
        using var levelPath2Dash = SKPathEffect.CreateDash(new float[] { 8, 6 }, 0);
        
        // Level 3: Global Dashed (White)
        levelPath2Stroke.PathEffect = levelPath2Dash;
        canvas.DrawPath(level2Path, levelPath2Stroke);
        // Level 2: Extreme Row Outer (Gray)
        canvas.DrawPath(level1Path, levelPath1Stroke);
    }

    /// <summary>
    /// A parent whose type is named "UraniumBottomSheet" is treated as a preview and gets a red dot
    /// of radius 20 at (100,100) before dispatch. Non-electronic mode here goes to the legacy
    /// drawing.
    /// </summary>
    private void OnRoadmapPaint(object? sender, SKPaintSurfaceEventArgs e)
    {
        // Dual-Render Debug: Add a large red dot if this is the preview canvas
        bool isPreview = (this.Parent?.GetType().Name == "UraniumBottomSheet");
        if (isPreview)
        {
            e.Surface.Canvas.DrawCircle(100, 100, 20, new SKPaint { Color = SKColors.Red, IsAntialias = true });
        }

        // High-Fidelity Dispatcher: Traditional vs Electronic
        bool isElectronic = (BindingContext as InteractiveRoadmapViewModel)?.IsElectronicTrackingMode == true;
        if (isElectronic) DrawElectronicRoadmap(e);
        else OnRoadmapPaint_Legacy(sender, e);
    }

    /// <summary>
    /// Draws the nodes in ascending issue order at their visual column and row. alphaOverride is
    /// applied to every paint, so a second call can draw the same shapes faded. The lines, squares
    /// and text it draws depend on grid-boundary tests.
    /// </summary>
    private void DrawPathWithFixedRhythm(SKCanvas canvas, List<PathNode> nodes, string mode, float dotRadius, int alphaOverride = 255)
    {
        float columnWidth = _viewWidth / 12f;
        float rowHeight = _viewHeight / 6f;
        float lineWidth = 2.5f;

        using var linePaint = new SKPaint { Color = _textColor.WithAlpha((byte)alphaOverride), StrokeWidth = lineWidth, IsAntialias = true, IsStroke = true };
        using var textPaint = new SKPaint { Color = _textColor.WithAlpha((byte)alphaOverride), TextSize = Math.Min(12, dotRadius * 1.2f), IsAntialias = true, TextAlign = SKTextAlign.Center };
        using var redPaint = new SKPaint { Color = _redColor.WithAlpha((byte)alphaOverride), IsAntialias = true, IsStroke = false };
        using var bluePaint = new SKPaint { Color = _blueColor.WithAlpha((byte)alphaOverride), IsAntialias = true, IsStroke = false };

        var boundaries = new HashSet<int>();
        // Boundaries are the truncated pixel x of the 13 vertical grid lines. For a 1000px width,
        // they are 0, 83, 166, and so on up to 1000.
        for (int x = 0; x <= 12; x++) boundaries.Add((int)(x * columnWidth));

        var sortedNodes = nodes.OrderBy(n => n.IssueIndex).ToList();
        for (int i = 0; i < sortedNodes.Count; i++)
        {
            var node = sortedNodes[i];
            float x = GetGoldenCenterX(node.VisualColumn, columnWidth, boundaries);
            float y = node.VisualRow * rowHeight + rowHeight / 2;
            // A node counts as on a boundary when its x lies within 1.5px of any grid line.
            bool onBoundary = boundaries.Any(b => Math.Abs(x - b) < 1.5f);
            bool isGeographicLine = onBoundary && node.StreakLength >= 5;
            var paint = (node.TrackingStatus == TrackingStatus.BankerRoad && !isGeographicLine) ? redPaint : bluePaint;

            // Lines are drawn only where the sequence breaks. Issues 4 and 5 in the same column
            // stay unjoined, while 5 followed by 7, or a change of column, gets a line from the
            // previous node.
            if (i > 0 && (sortedNodes[i].IssueIndex != sortedNodes[i-1].IssueIndex + 1 || sortedNodes[i].VisualColumn != sortedNodes[i-1].VisualColumn))
            {
                var prevNode = sortedNodes[i-1];
                float prevX = GetGoldenCenterX(prevNode.VisualColumn, columnWidth, boundaries);
                float prevY = prevNode.VisualRow * rowHeight + rowHeight / 2;
                canvas.DrawLine(prevX, prevY, x, y, linePaint);
            }

            var rect = new SKRect(x - dotRadius, y - dotRadius, x + dotRadius, y + dotRadius);
            // The red and blue paints are shared across nodes, so IsStroke is set again for every
            // node before it is read. A geographic node gets a filled square and a line across the
            // next four column centres.
            if (isGeographicLine) { paint.IsStroke = false; canvas.DrawRect(rect, paint); DrawGridLine(canvas, node.VisualColumn, node.VisualRow, 4, columnWidth, rowHeight, paint); }
            else paint.IsStroke = true;

            // Stroked nodes draw a circle unless they sit on a boundary with a banker streak of at
            // least 5. Filled (geographic) nodes show their position as text instead.
            if (paint.IsStroke) { if (!onBoundary || node.BankerStreak < 5) canvas.DrawCircle(x, y, dotRadius, paint); }
            else canvas.DrawText(node.Position.ToString(), x, y + textPaint.TextSize / 3, textPaint);
        }
    }

    /// <summary>
    /// START is placed at 15% of the width, just below the vertical middle. END is placed under the
    /// first node in the list, using the grid engine's middle of its streak columns. A faint
    /// vertical ruler through the centre is topped with the total span, or with the node count when
    /// no span is set.
    /// </summary>
    private void DrawStaticMarkers(SKCanvas canvas, GridEngine gridEngine)
    {
        if (!(BindingContext is InteractiveRoadmapViewModel vm) || vm.CurrentPath == null) return;
        var nodes = vm.CurrentPath.Nodes;
        if (nodes.Count <= 0) return;

        float columnWidth = gridEngine.ColumnWidth;
        float rowHeight = gridEngine.RowHeight;
        float dotRadius = Math.Min(columnWidth, rowHeight) * 0.45f;
        
        using var markerPaint = new SKPaint { Color = _textColor, StrokeWidth = 2.0f, IsAntialias = true, IsStroke = true };
        using var totalTextPaint = new SKPaint { Color = _textColor, TextSize = dotRadius * 1.8f, IsAntialias = true, TextAlign = SKTextAlign.Center };
        using var markerTextPaint = new SKPaint { Color = _textColor, TextSize = Math.Min(14, dotRadius * 1.5f), IsAntialias = true, TextAlign = SKTextAlign.Center };

        // 1. START MARKER (Last Issue)
        float lastY = _viewHeight / 2f + 20;
        float startX = 0.15f * _viewWidth;
        canvas.DrawText("START", startX, lastY + (rowHeight * 1.8f), markerTextPaint);
        // Each marker box is 0.8 columns wide and 20px tall with 4px corners. Its left edge is
        // columnWidth/2.2 left of the marker x.
        canvas.DrawRoundRect(startX - (columnWidth / 2.2f), lastY + (rowHeight / 2 - 10), columnWidth * 0.8f, 20, 4, 4, markerPaint);

        // 2. END MARKER (First Issue)
        var firstNode = nodes[0];
        float midCol = gridEngine.GetMiddleOfKColumns(firstNode.VisualColumn, firstNode.StreakLength);
        float firstY = firstNode.VisualRow * rowHeight + rowHeight / 2;
        float endX = midCol * columnWidth;
        canvas.DrawText("END", endX, firstY + (rowHeight * 1.8f), markerTextPaint);
        canvas.DrawRoundRect(endX - (columnWidth / 2.2f), firstY + (rowHeight / 2 - 10), columnWidth * 0.8f, 20, 4, 4, markerPaint);
        
        // 3. RULER/STAMP
        float centerX = _viewWidth / 2f;
        // The ruler extends four rows beyond whichever of the two marker rows is higher or lower.
        float topY = Math.Min(lastY, firstY) - rowHeight * 4;
        float botY = Math.Max(lastY, firstY) + rowHeight * 4;
        using var rulerPaint = new SKPaint { Color = _textColor.WithAlpha(102), StrokeWidth = 1, IsStroke = true, IsAntialias = true }; // 40% alpha
        canvas.DrawLine(centerX, topY, centerX, botY, rulerPaint);

        // A null TotalSpan falls back to the number of nodes.
        string total = firstNode.TotalSpan?.ToString() ?? nodes.Count.ToString();
        canvas.DrawText(total, centerX, topY - 5, totalTextPaint);
    }

    /// <summary>
    /// Draws 13 vertical lines, with columns 3, 6 and 9 thick, and 7 horizontal lines at multiples
    /// of the row height. A horizontal line is thick only when its y exactly equals one of the
    /// three centre-based targets. With 100px rows on a 600px view, only y = 300 matches.
    /// </summary>
    private void DrawProfessionalGrid(SKCanvas canvas, GridEngine grid)
    {
        float columnWidth = grid.ColumnWidth;
        float rowHeight = grid.RowHeight;
        using var thinPaint = new SKPaint { Color = _textColor.WithAlpha(25), StrokeWidth = 1.0f, IsAntialias = true, IsStroke = true };
        using var thickPaint = new SKPaint { Color = _textColor.WithAlpha(140), StrokeWidth = 5.0f, IsAntialias = true, IsStroke = true }; // Buffed for visibility
        
        float relMain = _viewHeight / 2f;
        float relTop = relMain - rowHeight * 3.5f;
        float relBot = relMain + rowHeight * 3.5f;

        for (int x = 0; x <= 12; x++)
        {
            float px = x * columnWidth; bool m = (x == 3 || x == 6 || x == 9);
            canvas.DrawLine(px, 0, px, _viewHeight, m ? thickPaint : thinPaint);
            for (int r = 0; r <= 6; r++)
            {
                float py = r * rowHeight; bool rm = (py == relTop || py == relMain || py == relBot);
                canvas.DrawLine(0, py, _viewWidth, py, rm ? thickPaint : thinPaint);
            }
        }
    }

    /// <summary>
    /// Starts from the right edge of column colIndex, clamped inside the width, and tries
    /// candidates one and two columns to the right and to the left. It returns the first candidate
    /// whose rounded x is not in the boundary set, shifted by half a column. On a 1200px width,
    /// every candidate is a boundary, so the fallback returns x - 50, the centre of colIndex. On a
    /// 1000px width, column 0 gives r = 166.67, which rounds to 167 while the set holds 166, so 125
    /// is returned.
    /// </summary>
    private float GetGoldenCenterX(int colIndex, float columnWidth, HashSet<int> boundaries)
    {
        float x = (colIndex + 1f) * columnWidth; if (x >= _viewWidth) x = _viewWidth - 1;
        for (int s = 1; s <= 2; s++) {
            float r = x + (s * columnWidth); if (!boundaries.Contains((int)Math.Round(r))) return r - columnWidth / 2f;
            float l = x - (s * columnWidth); if (l > 0 && !boundaries.Contains((int)Math.Round(l))) return l + columnWidth / 2f;
        }
        return x - (columnWidth / 2f);
    }

    /// <summary>
    /// Joins the centres of columns col through col + count along one row, with each segment
    /// running between consecutive centres.
    /// </summary>
    private void DrawGridLine(SKCanvas canvas, int col, int row, int count, float cw, float rh, SKPaint p)
    {
        for (int i = 1; i <= count; i++) {
            float x1 = GetGoldenCenterX(col + i - 1, cw, GetBoundaries(cw)); float x2 = GetGoldenCenterX(col + i, cw, GetBoundaries(cw));
            float y = row * rh + rh / 2; canvas.DrawLine(x1, y, x2, y, p);
        }
    }

    /// <summary>
    /// Builds the same truncated 13-line boundary set that DrawPathWithFixedRhythm builds inline.
    /// </summary>
    private HashSet<int> GetBoundaries(float cw) {
        var b = new HashSet<int>(); for (int x = 0; x <= 12; x++) b.Add((int)(x * cw)); return b;
    }

    /// <summary>
    /// Accepts a brush, a MAUI color, or any value whose text SKColor.Parse can read. A missing key
    /// or any exception during conversion returns the fallback.
    /// </summary>
    private SKColor GetSKColorFromResource(string key, SKColor fallback) {
        try { if (Application.Current?.Resources.TryGetValue(key, out var val) == true) return val switch { SolidColorBrush b => b.Color.ToSKColor(), Microsoft.Maui.Graphics.Color c => c.ToSKColor(), _ => SKColor.Parse(val.ToString()!) }; } catch {} return fallback;
    }

    private SKColor GetSKColorFromResource(string key) => GetSKColorFromResource(key, SKColors.Gray);

    /// <summary>
    /// Builds two batched paths from non-banker nodes that have a tracking status. Level 1 nodes
    /// become short horizontal runs on two rows near the middle. All other nodes become vertical
    /// lines from the bottom or top edge. Dragon streaks extend each run by n - 1 columns to the
    /// right.
    /// </summary>
    private void DrawTrackingPaths(SKCanvas canvas)
    {
        var vm = BindingContext as InteractiveRoadmapViewModel;
        if (vm?.IsElectronicTrackingMode != true || vm.CurrentPath == null || vm.CurrentPath.Nodes.Count == 0) return;

        float columnWidth = _viewWidth / 12f;
        float rowHeight = _viewHeight / 6f;
        float relMain = _viewHeight / 2f;
        float relTop = relMain - rowHeight;
        float relBot = relMain + rowHeight;

        using var pathPaintL1 = new SKPaint { Color = _textColor.WithAlpha(120), StrokeWidth = 4.5f, IsAntialias = true, IsStroke = true };
        using var pathPaintL2 = new SKPaint { Color = _textColor.WithAlpha(180), StrokeWidth = 6.0f, IsAntialias = true, IsStroke = true };
        using var pathPaintDash = new SKPaint { Color = _textColor.WithAlpha(180), StrokeWidth = 6.0f, IsAntialias = true, IsStroke = true, PathEffect = SKPathEffect.CreateDash(new float[] { 8, 8 }, 0) };
        
        using var pathL1 = new SKPath();
        using var pathL2 = new SKPath();
        bool hasL1 = false;
        bool hasL2 = false;

        float lastL1Y = -1;
        float lastL2Y = -1;

        foreach (var node in vm.CurrentPath.Nodes)
        {
            if (node.TrackingStatus == null || node.TrackingStatus == TrackingStatus.BankerRoad) continue;

            int col = node.Mode == CP_ChartAnalysis.Core.RoadType.Dragon ? node.StreakLength : node.Position;
            // Unlike GetGoldenCenterX, this uses the centre of column col itself, clamped just
            // inside the width.
            float x = (col * columnWidth) + (columnWidth / 2f);
            if (x >= _viewWidth) x = _viewWidth - 1;

            // LEVEL 1: Outlier Path (Out of bounds OR long streak on physical edge/boundary)
            bool isLevel1 = node.TrackingStatus == TrackingStatus.OutOfBounds || 
                            (node.BankerStreak >= 5) || 
                            (node.Position <= 1 || node.Position >= 12);

            if (isLevel1)
            {
                // With row height h/6, tier 0 sits at 5h/12 and tier 1 at 9h/12, which is 250 and
                // 450 on a 600px view. Other tiers are skipped entirely.
                if (node.ElectronicOverlapIndex == 0) { lastL1Y = relTop + rowHeight / 2f; pathL1.MoveTo(x, lastL1Y); hasL1 = true; }
                else if (node.ElectronicOverlapIndex == 1) { lastL1Y = relBot + rowHeight / 2f; pathL1.MoveTo(x, lastL1Y); hasL1 = true; }
                else continue;

                // MoveTo followed by LineTo to the same point gives a zero-length segment when
                // there is no streak to extend.
                pathL1.LineTo(x, lastL1Y);
                if (node.Mode == CP_ChartAnalysis.Core.RoadType.Dragon && node.StreakLength > 1)
                    pathL1.LineTo(x + (node.StreakLength - 1) * columnWidth, lastL1Y);
            }
            else
            {
                // LEVEL 2: Vertical Support (Height Split)
                if (node.ElectronicOverlapIndex == 0) { lastL2Y = _viewHeight / 2f + 20; pathL2.MoveTo(x, rowHeight * 6f); hasL2 = true; }
                else if (node.ElectronicOverlapIndex == 1) { lastL2Y = 20; pathL2.MoveTo(x, 0); hasL2 = true; }
                else continue;

                pathL2.LineTo(x, lastL2Y);
                if (node.Mode == CP_ChartAnalysis.Core.RoadType.Dragon && node.StreakLength > 1)
                    pathL2.LineTo(x + (node.StreakLength - 1) * columnWidth, lastL2Y);
            }
        }

        if (hasL1) 
        {
            bool isDark = (Microsoft.Maui.ApplicationModel.AppInfo.RequestedTheme != AppTheme.Light);
            // A phone whose page is shorter than 400 units is treated as a preview. In light
            // theme, it gets slate gray for contrast; everywhere else, the text color at alpha 160
            // replaces the initial alpha 120.
            bool isPreview = Microsoft.Maui.Devices.DeviceInfo.Idiom == DeviceIdiom.Phone && this.Height < 400;
            if (!isDark && isPreview) pathPaintL1.Color = SKColors.SlateGray; // High-Contrast Light Mode Preview
            else pathPaintL1.Color = _textColor.WithAlpha(160);
            
            canvas.DrawPath(pathL1, pathPaintL1);
        }
        // Level 2 is stroked with the 8-on/8-off dashed paint.
        if (hasL2) canvas.DrawPath(pathL2, pathPaintDash);
    }

    // ── Prediction input handlers ──

    private void OnAlgoChanged(object? sender, TextChangedEventArgs e)
    {
        if (BindingContext is not InteractiveRoadmapViewModel vm) return;
        // Values from 25 to 50 inclusive are treated as golden, so 24.9 warns and 25 does not.
        // Blank or unparsable text clears the hint.
        var txt = e.NewTextValue?.Trim() ?? "";
        
        if (double.TryParse(txt, out double val))
        {
            vm.AlgoHint = (val > 50 || val < 25) ? "⚠️ Optimal Range: 25.0 - 50.0" : "✨ Golden Range";
        }
        else vm.AlgoHint = "";

        UpdatePredictionManualOverride(vm);
    }

    private void OnHistoryChanged(object? sender, TextChangedEventArgs e)
    {
        if (BindingContext is not InteractiveRoadmapViewModel vm) return;
        // Only the upper bound is checked: 100 or a negative number still shows the scientific
        // hint.
        if (int.TryParse(e.NewTextValue, out int val))
        {
            vm.HistoryHint = val > 500 ? "⚠️ Optimal Range: 300 - 500" : "✨ Scientific Range";
        }
        else vm.HistoryHint = "";

        UpdatePredictionManualOverride(vm);
    }

    /// <summary>
    /// Converts the view model's percentage text to a fraction, so 35 becomes 0.35. Unparsable
    /// text, or a missing service or configuration, leaves the current value unchanged.
    /// </summary>
    private void UpdatePredictionManualOverride(InteractiveRoadmapViewModel vm)
    {
        // Provide manual physics override for this attempt
        if (double.TryParse(vm.AlgorithmMaxFailRate, out double pVal))
        {
            if (vm.PredictionService != null && vm.PredictionService.Configuration != null)
            {
                vm.PredictionService.Configuration.MaxFailRate = pVal / 100.0;
            }
        }
    }

    /// <summary>
    /// The range exclusion runs only for a positive integer history; zero or non-numeric text skips
    /// it. The fail-rate override is applied after the exclusion call, whether or not that call
    /// ran.
    /// </summary>
    private void OnRunPredictionClicked(object? sender, EventArgs e)
    {
        if (BindingContext is InteractiveRoadmapViewModel vm)
        {
            if (int.TryParse(vm.HistoryValue, out int h) && h > 0)
            {
                vm.ExecuteRangeExclude(h);
            }
            UpdatePredictionManualOverride(vm);
        }
    }
}
