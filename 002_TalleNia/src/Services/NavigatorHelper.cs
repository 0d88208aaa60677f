/*
 * Turns a chosen action-sheet command into Shell navigation. Commands in the table map to their
 * route, and any other non-blank command is used as the route itself. A missing Shell or a
 * navigation error is logged rather than thrown.
 */
using CP_ChartAnalysis;

namespace TalleNia.Services;

/// <summary>
/// 把操作菜单选中的命令转成页面导航：已知命令对应 Shell 路由，其它命令本身即路由名
/// </summary>
public class NavigatorHelper
{
    private static readonly Dictionary<string, string> CommandRoutes = new()
    {
        [Lang.UI_DialogActionSheet_Option_View] = "TrendPage"
    };

    public async Task Navigate(Page page, string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return;
        }

        var route = CommandRoutes.TryGetValue(command, out var known) ? known : command;
        try
        {
            if (Shell.Current != null)
            {
                await Shell.Current.GoToAsync(route);
            }
            else
            {
                LogHelper.LogWarning($"[Navigator] 无 Shell，无法从 {page?.Title} 导航到 {route}");
            }
        }
        catch (Exception ex)
        {
            LogHelper.LogError($"[Navigator] 导航到 {route} 失败: {ex.Message}");
        }
    }
}
