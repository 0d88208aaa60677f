/*
 * Loads the evolution-lab XAML only; with no BindingContext of its own, it inherits its host's.
 */
namespace TalleNia.Views.Tools;

/// <summary>
/// 进化实验室内容：沙盒演化与进化训练；绑定宿主页面的 EvolutionLabViewModel
/// </summary>
public partial class EvolutionLabView : ContentView
{
    public EvolutionLabView()
    {
        InitializeComponent();
    }
}
