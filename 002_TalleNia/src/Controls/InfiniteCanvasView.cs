/*
 * A Grid that disposes its disposable children once and then empties itself. Repeat Dispose calls
 * return at once.
 */
using System;
using Microsoft.Maui.Controls;

namespace TalleNia.Controls;

/// <summary>
/// 画布宿主（设置页的机器人预览区 RobotGrid）：页面卸载时 Dispose，释放并移除其中的子视图。
/// </summary>
public class InfiniteCanvasView : Grid, IDisposable
{
    private bool _disposed;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Loops over a copy, so changes to Children during a child's Dispose do not break the
        // loop.
        foreach (var child in Children.ToList())
        {
            (child as IDisposable)?.Dispose();
        }
        Children.Clear();
        GC.SuppressFinalize(this);
    }
}
