/*
 * Looks up one issue among the current lottery type's latest 200 and formats its seven balls with
 * their zodiacs. The Search command trims the key, fetches the issues, tries an exact match and
 * then a suffix match, and writes a header line and a ball line to bound properties. IsSearching
 * stays raised for the whole lookup.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CP_ChartAnalysis.Data;
using Microsoft.Maui;
using TalleNia.Modules.Core;
using TalleNia.Services;

namespace TalleNia.Modules.Implements.Gameplays;

/// <summary>
/// 历史回查模块：按期号（完整期号或期号末段）查当前彩种近期某一期的开奖号码与生肖。
/// </summary>
public partial class HistoryBackModule : ModuleBase
{
    /// <summary>可回查的期数</summary>
    private const int SearchDepth = 200;

    private HistoryBackModuleView? _view;

    public override string Id => "history_back";
    public override string Name => "历史回查";
    public override string Description => "输入期号，回查当前彩种近200期内该期的开奖号码与生肖。";

    public HistoryBackModule()
    {
        Metadata = new ModuleMetadata
        {
            Category = "Gameplays",
            Icon = "history"
        };
    }

    [ObservableProperty]
    private string searchIssue = string.Empty;

    [ObservableProperty]
    private bool isSearching;

    [ObservableProperty]
    private string resultHeader = string.Empty;

    [ObservableProperty]
    private string resultBalls = string.Empty;

    public override IView GetView() => _view ??= new HistoryBackModuleView { BindingContext = this };

    [RelayCommand]
    private async Task Search()
    {
        var key = SearchIssue?.Trim() ?? string.Empty;
        // Blank input returns before any fetch and clears the ball line.
        if (key.Length == 0)
        {
            ResultHeader = "请输入期号";
            ResultBalls = string.Empty;
            return;
        }

        IsSearching = true;
        try
        {
            var issues = await LotterySyncManager.Instance.GetRecentIssuesAsync(GlobalDataManager.CurrentLotteryType, SearchDepth);
            // An exact match wins over a suffix match. Typing "123" finds issue "123" itself
            // before any longer number ending in "123". Among suffix matches, the first one in the
            // returned list is taken.
            var issue = issues.FirstOrDefault(i => string.Equals(i.IssueNumber, key, StringComparison.OrdinalIgnoreCase))
                ?? issues.FirstOrDefault(i => i.IssueNumber.EndsWith(key, StringComparison.OrdinalIgnoreCase));

            if (issue == null)
            {
                ResultHeader = $"未找到第 {key} 期（近 {issues.Count} 期内）";
                ResultBalls = string.Empty;
                return;
            }

            var animals = issue.Animals;
            // Pairs each ball with the zodiac at the same position. The first six are joined with
            // spaces, and the seventh, the special ball, follows a plus sign.
            var balls = issue.Numbers.Select((b, i) => $"{b}{animals[i]}").ToList();
            ResultHeader = $"第 {issue.IssueNumber} 期 · {issue.DrawTime:yyyy-MM-dd HH:mm}";
            ResultBalls = $"{string.Join(" ", balls.Take(6))} + {balls[6]}";
        }
        catch (Exception ex)
        {
            // Any failure in fetching or formatting is shown in the header instead of being
            // thrown.
            ResultHeader = "查询失败: " + ex.Message;
            ResultBalls = string.Empty;
        }
        finally
        {
            IsSearching = false;
        }
    }
}
