namespace TalleNia.Modules.Implements.AIAnalysis;

/// <summary>
/// 多源输入分析服务（AIAnalysisView 从容器取得；尚无成员被调用）。
/// </summary>
public interface IMultiInAnalyzerService
{
}
