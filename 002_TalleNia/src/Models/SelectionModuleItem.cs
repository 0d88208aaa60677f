/*
 * Holds one selectable module's display data. Only IsSelected, generated by the toolkit from its
 * field, raises change notifications, so changes to the other properties do not reach bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalleNia.Models
{
    /// <summary>
    /// 开屏模块选择中的一项：对应一个功能模块，IsSelected 决定完成后是否启用。
    /// </summary>
    public partial class SelectionModuleItem : ObservableObject
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;

        [ObservableProperty]
        private bool isSelected;
    }
}
