/*
 * Drives the first-run module picker. It lists every module from ModuleManager except sticky-top
 * modules and school_module, with MivaVikModule preselected. Complete writes the selections back
 * to the real modules, then forces MivaVik on, pinned and first. It retires disabled modules and
 * warms enabled ones, marks the first run done, rebuilds the active set and raises RequestClose so
 * the view can close.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleNia.Models;
using TalleNia.Modules.Core;

namespace TalleNia.ViewModels
{
    public partial class OnboardingViewModel : ObservableObject
    {
        public ObservableCollection<SelectionModuleItem> Modules { get; } = new();
        
        /// <summary>
        /// Raised only at the end of Complete, after module state has been saved and rebuilt.
        /// </summary>
        public event Action? RequestClose;

        public OnboardingViewModel()
        {
            LoadModules();
        }

        private void LoadModules()
        {
            var allModules = ModuleManager.Instance.AllModules;
            
            // 过滤掉置顶模块和 school_module，不在开屏页展示
            foreach (var module in allModules)
            {
                if (!module.Metadata.IsStickyTop && module.Id != "school_module")
                {
                    Modules.Add(new SelectionModuleItem
                    {
                        Id = module.Id,
                        Name = module.Name,
                        Icon = GetMaterialIcon(module.Metadata.Icon),
                        Description = module.Description,
                        IsSelected = module.Id == "MivaVikModule" // MivaVik 默认帮选中
                    });
                }
            }
        }

        /// <summary>
        /// Maps an icon name to an emoji by the first keyword found, checked top to bottom. For
        /// example "trend_chart" matches "trend" before "chart" and gives 📈. Null or empty gives ❔,
        /// an unmatched ".svg" name gives 🧩, and anything else gives ✨.
        /// </summary>
        private string GetMaterialIcon(string? icon)
        {
            if (string.IsNullOrEmpty(icon))
                return "❔";

            // Lowercased so the keyword checks ignore case; the ".svg" check below uses the
            // original string with a case-insensitive comparison.
            var text = icon.ToLower();
            if (text.Contains("analysis")) return "📊";
            if (text.Contains("recommend")) return "✨";
            if (text.Contains("trend")) return "📈";
            if (text.Contains("history")) return "🕘";
            if (text.Contains("chart")) return "📉";
            if (text.Contains("school")) return "🎓";
            if (text.Contains("hub")) return "🧩";
            if (text.Contains("psychology")) return "🧠";
            if (text.Contains("dynamic_feed")) return "📰";
            if (text.Contains("monitor")) return "👁\uFE0F";
            if (text.Contains("shake")) return "📳";
            if (text.Contains("card")) return "🃏";
            if (icon.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                return "🧩";

            return "✨";
        }

        [RelayCommand]
        private async Task Complete()
        {
            var allModules = ModuleManager.Instance.AllModules;
            
            // 更新内存中的启用状态
            foreach (var modItem in Modules)
            {
                // Items are matched back by Id; an item with no matching module is skipped.
                var actualModule = allModules.FirstOrDefault(x => x.Id == modItem.Id);
                if (actualModule != null)
                {
                    actualModule.IsEnabled = modItem.IsSelected;
                }
            }

            // MivaVik 默认开启，这里需要确保它的状态被保存（就算是没修改过的默认）
            var mivaVik = allModules.FirstOrDefault(x => x.Id == "MivaVikModule");
            // This runs after the selection loop, so MivaVik stays enabled and pinned at order 1
            // even if the user deselected it.
            if (mivaVik != null)
            {
                mivaVik.IsEnabled = true; // 默认第一个需为开启状态
                mivaVik.Metadata.IsPinned = true;
                mivaVik.Order = 1; // 设在前面
            }

            // This covers every module, including those hidden from the picker, which keep
            // whatever IsEnabled they already had.
            foreach (var module in allModules)
            {
                // An exception from one module is swallowed, so the remaining modules are still
                // processed and first run still completes.
                try
                {
                    if (!module.IsEnabled)
                    {
                        await ModuleManager.Instance.RetireModuleToWarehouseAsync(module);
                    }
                    else
                    {
                        await ModuleManager.Instance.WarmModuleIfNeededAsync(module);
                    }
                }
                catch (Exception)
                {
                }
            }

            ModuleManager.Instance.CompleteFirstRun();
            // Runs after all enabled flags and MivaVik's order are final, so the rebuild sees the
            // chosen state.
            ModuleManager.Instance.RebuildActiveModules(false);
            RequestClose?.Invoke();
        }
    }
}
