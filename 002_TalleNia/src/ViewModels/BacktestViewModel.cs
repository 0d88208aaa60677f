/*
 * Runs three independent backtests over the same period count and fills a hit-count and hit-rate
 * string pair for each category. The selected rule names a template in the backtest config
 * service, and choosing one copies its period count into TestPeriod. StartTestAsync loads draws,
 * then replays the rule configuration through the backtest engine, replays AI judgments, and
 * scores aggregated recommendations by last digit. It writes stage text into TestResults between
 * steps. The cut-zodiac lines come from the cached AI judgment report and are refreshed at
 * construction and after a completed run.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CP_ChartAnalysis;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Business.Services.AI;
using CP_ChartAnalysis.GarravanDialog.Business;
using TalleNia.Helpers;

namespace TalleNia.ViewModels;

/// <summary>
/// 回测：按所选规则（分析库的回测配置模板）回放最近若干期——
/// 平肖看 BacktestEngine（预测生肖是否出现在七个开奖生肖中），
/// 九肖、九肖截取（九肖号码池截取的 20 码）与九肖自动截取（10/15/20 码任一）看 AIJudgmentService.RunBacktestAsync，
/// 特码尾看 BacktestService 的聚合推荐号码尾数是否含特码尾数
/// </summary>
public partial class BacktestViewModel : BaseViewModel
{
    /// <summary>
    /// Filled once in the constructor from template names and not refreshed afterwards.
    /// </summary>
    public ObservableCollection<string> AvailableRules { get; } = new();

    [ObservableProperty]
    private string? selectedRule;

    [ObservableProperty]
    private int testPeriod = 30;

    [ObservableProperty]
    private bool isTesting;

    [ObservableProperty]
    private bool hasResults;

    [ObservableProperty]
    private string testResults = "选择规则与期数后开始测试";

    [ObservableProperty]
    private string hitRate = "--";

    [ObservableProperty] private string jiuXiaoHitText = "--";
    [ObservableProperty] private string jiuXiaoHitRateDisplay = "--";
    [ObservableProperty] private string jiuXiaoCutHitText = "--";
    [ObservableProperty] private string jiuXiaoCutHitRateDisplay = "--";
    [ObservableProperty] private string jiuXiaoAutoCutHitText = "--";
    [ObservableProperty] private string jiuXiaoAutoCutHitRateDisplay = "--";
    [ObservableProperty] private string pingXiaoHitText = "--";
    [ObservableProperty] private string pingXiaoHitRateDisplay = "--";
    [ObservableProperty] private string temaWeiHitText = "--";
    [ObservableProperty] private string temaWeiHitRateDisplay = "--";

    [ObservableProperty]
    private string kanxiaoStatusLine = string.Empty;

    [ObservableProperty]
    private string kanxiaoHintLine = string.Empty;

    public BacktestViewModel()
    {
        Title = "回测";
        foreach (var template in BacktestConfigService.Instance.GetAllTemplates())
        {
            AvailableRules.Add(template.TemplateName);
        }

        // Assigning the first template triggers OnSelectedRuleChanged, so TestPeriod starts at
        // that template's configured periods.
        SelectedRule = AvailableRules.FirstOrDefault();
        RefreshKanxiaoDisplay();
    }

    partial void OnSelectedRuleChanged(string? value)
    {
        // An unknown name, or a template without a configuration, leaves TestPeriod unchanged.
        var template = value == null ? null : BacktestConfigService.Instance.GetTemplate(value);
        if (template?.Configuration != null)
        {
            TestPeriod = template.Configuration.BacktestPeriods;
        }
    }

    /// <summary>
    /// 砍肖（AI 研判提前排除的特肖）状态：取当前期的研判报告；还没有报告时提示先做 AI 研判
    /// </summary>
    public void RefreshKanxiaoDisplay()
    {
        var report = AIJudgmentService.Instance.GetCachedReport(DrawDataHelper.CurrentLotteryType);
        if (report == null)
        {
            KanxiaoStatusLine = "砍肖：暂无本期研判";
            KanxiaoHintLine = "先在专家智库运行 AI 研判，九肖与砍肖会显示在这里";
            return;
        }

        // A null list is treated like an empty one and shown as not cut this issue.
        var cut = report.TeXiaoExcluded ?? new List<string>();
        KanxiaoStatusLine = cut.Count == 0 ? "砍肖：本期未砍" : $"砍肖：{string.Join(",", cut)}";
        KanxiaoHintLine = $"第 {report.TargetIssue} 期九肖：{report.PredictedZodiacs}";
    }

    [RelayCommand]
    private async Task StartTestAsync()
    {
        // Prevents a second run from starting while one is in progress.
        if (IsTesting)
        {
            return;
        }

        // The period count is kept within 1..500; for example, 0 becomes 1 and 800 becomes 500.
        var periods = Math.Clamp(TestPeriod, 1, 500);
        var type = DrawDataHelper.CurrentLotteryType;
        IsTesting = true;
        try
        {
            TestResults = "正在获取开奖数据...";
            // AI 研判回测至少需要 期数 + 10 期数据
            var issues = await DrawDataHelper.LoadRecentAsync(Math.Max(100, periods + 20), _cts.Token);
            if (issues.Count == 0)
            {
                TestResults = "暂无开奖数据，请检查网络后重试";
                return;
            }

            var summary = new StringBuilder();

            // 1. 规则回测（平肖）
            TestResults = "正在回测规则...";
            // Uses the configuration returned by CloneTemplate. When no rule is selected or
            // cloning returns null, CreateConfiguration supplies one, and the period and lottery
            // overrides below apply either way.
            var config = (SelectedRule == null ? null : BacktestConfigService.Instance.CloneTemplate(SelectedRule, SelectedRule))
                         ?? BacktestConfigService.Instance.CreateConfiguration(SelectedRule ?? "回测");
            config.BacktestPeriods = periods;
            config.LotteryType = type;
            if (SelectedRule != null)
            {
                BacktestConfigService.Instance.MarkTemplateUsed(SelectedRule);
            }

            // The engine call is synchronous, so it runs on a worker thread to keep the UI
            // responsive.
            var ruleResult = await Task.Run(() => BacktestEngine.Instance.RunBacktest(config));
            // Hit counts come from counting correct period results, while HitRate uses the
            // engine's own Accuracy.
            var tested = ruleResult.PeriodResults.Count;
            var pingHits = ruleResult.PeriodResults.Count(p => p.IsPredictionCorrect);
            SetHit(tested, pingHits, v => PingXiaoHitText = v, v => PingXiaoHitRateDisplay = v);
            HitRate = tested == 0 ? "--" : $"{ruleResult.Accuracy:P1}";
            summary.AppendLine($"规则「{config.ConfigName}」回测 {tested} 期，平肖命中 {pingHits} 期，F1 {ruleResult.F1Score:F2}");

            // 2. AI 研判回测（九肖）
            TestResults = "正在回测 AI 研判...";
            await XyCalculator.Instance.InitDataAsync();
            var aiResults = await AIJudgmentService.Instance.RunBacktestAsync(type, periods, _cts.Token);
            // Each AI result carries three separate flags, so one replay fills three categories.
            SetHit(aiResults.Count, aiResults.Count(r => r.Hit9), v => JiuXiaoHitText = v, v => JiuXiaoHitRateDisplay = v);
            SetHit(aiResults.Count, aiResults.Count(r => r.HitCodes20), v => JiuXiaoCutHitText = v, v => JiuXiaoCutHitRateDisplay = v);
            SetHit(aiResults.Count, aiResults.Count(r => r.IsAnyCodeHit), v => JiuXiaoAutoCutHitText = v, v => JiuXiaoAutoCutHitRateDisplay = v);
            summary.AppendLine(aiResults.Count == 0
                ? "AI 研判回测：数据不足"
                : $"AI 研判回测 {aiResults.Count} 期，九肖命中 {aiResults.Count(r => r.Hit9)} 期");

            // 3. 聚合推荐回测（特码尾）
            var cardResult = BacktestService.Instance.RunBacktest(type, periods);
            var details = cardResult.Details;
            // A tail hit means any predicted number shares its last digit with the actual number;
            // for example, predictions {12, 35} against 45 hit through 35.
            var tailHits = details.Count(d => d.PredictedNumbers.Any(n => n % 10 == d.ActualNumber % 10));
            SetHit(details.Count, tailHits, v => TemaWeiHitText = v, v => TemaWeiHitRateDisplay = v);
            summary.Append(details.Count == 0
                ? "聚合推荐回测：暂无历史推荐记录"
                : $"聚合推荐回测 {details.Count} 期，特码命中 {cardResult.HitCount} 期，特码尾命中 {tailHits} 期");

            TestResults = summary.ToString();
            HasResults = true;
            // Re-reads the cached report so the cut-zodiac lines match the current state after the
            // run.
            RefreshKanxiaoDisplay();
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from the base token when the view model is disposed mid-run.
            TestResults = "已取消";
        }
        catch (Exception ex)
        {
            LogHelper.LogError("[Backtest] 回测失败: " + ex.Message);
            TestResults = "回测失败: " + ex.Message;
        }
        finally
        {
            IsTesting = false;
        }
    }

    private static void SetHit(int total, int hits, Action<string> setText, Action<string> setRate)
    {
        // A zero total shows "--" instead of dividing by zero. Example: 7 hits of 20 gives "7/20"
        // and "35.0%".
        setText(total == 0 ? "--" : $"{hits}/{total}");
        setRate(total == 0 ? "--" : $"{(double)hits / total:P1}");
    }
}
