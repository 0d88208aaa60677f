namespace Valrelia_AIDataAnalysis.Services.Implementations.ExpertVoting;

/// <summary>
/// 专家投票服务（AIAnalysisView 按此全名从容器取得；尚无成员被调用）。
/// </summary>
public class ExpertVotingService
{
}
