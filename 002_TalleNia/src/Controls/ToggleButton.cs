/*
 * A button whose click flips IsChecked. The property binds two-way by default, so a bound
 * view-model value follows each tap and can also set the state back.
 */
namespace TalleNia.Controls;

/// <summary>
/// 带选中状态的按钮：点按切换 IsChecked
/// </summary>
public class ToggleButton : Button
{
    public static readonly BindableProperty IsCheckedProperty =
        BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(ToggleButton), false, BindingMode.TwoWay);

    public bool IsChecked
    {
        get => (bool)GetValue(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }

    public ToggleButton()
    {
        Clicked += (_, _) => IsChecked = !IsChecked;
    }
}
