/*
 * Lays out an action-sheet popup from top to bottom: the title, then one button per option in the
 * order given, then an optional cancel button. The caller awaiting the popup gets the tapped text
 * or null.
 */
using CommunityToolkit.Maui.Views;
using TalleNia.Models;

namespace TalleNia.Views.Tools;

/// <summary>
/// 操作菜单弹窗：每个选项一个按钮，点按后以选项文本关闭；取消按钮以 null 关闭
/// </summary>
public class PopupActionSheet : Popup
{
    public PopupActionSheet(ActionSheetInformation information)
    {
        var layout = new VerticalStackLayout { Spacing = 10, Padding = new Thickness(20) };
        layout.Children.Add(new Label
        {
            Text = information.Title,
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center
        });

        foreach (var option in information.Buttons)
        {
            var button = new Button { Text = option };
            // Each closure keeps its own option, so a tap returns that button's text; options with
            // duplicate texts can't be told apart.
            button.Clicked += async (_, _) => await CloseAsync(option);
            layout.Children.Add(button);
        }

        if (!string.IsNullOrEmpty(information.Cancel))
        {
            var cancel = new Button { Text = information.Cancel };
            cancel.Clicked += async (_, _) => await CloseAsync(null);
            layout.Children.Add(cancel);
        }

        Content = layout;
    }
}
