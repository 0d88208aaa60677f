/*
 * Prefers the Shell's current page and falls back to the first window's page. The result is null
 * when neither exists.
 */
using Microsoft.Maui.Controls;
using TalleNia.Utils;

namespace TalleNia.Services
{
    /// <summary>
    /// 当前可用于弹窗的页面：Shell 的当前页，否则窗口根页面
    /// </summary>
    public static class RootPageResolver
    {
        public static Page? Current => Shell.Current?.CurrentPage ?? UiHost.GetRootPage();
    }
}
