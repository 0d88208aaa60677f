using System;

namespace CP_ChartAnalysis.Business.Services;

/// <summary>
/// API 路径注册表（唯一真理）
/// 所有 API 路径都在这里集中管理，避免硬编码和路径不一致
/// </summary>
public static class ApiRegistry
{
    /// <summary>
    /// 默认 API 基础地址
    /// </summary>
    public const string DefaultBaseUrl = "http://203.0.113.10:5041";

    /// <summary>
    /// 本地开发地址
    /// </summary>
    public const string LocalBaseUrl = "http://localhost:5041";

    /// <summary>
    /// 拼接完整地址（基础地址为空时使用默认地址）
    /// </summary>
    public static string GetFullUrl(string baseUrl, string endpoint)
    {
        // Only null or "" fall back to the default address. A string of spaces is used as it is.
        if (string.IsNullOrEmpty(baseUrl))
        {
            baseUrl = DefaultBaseUrl;
        }
        return baseUrl.TrimEnd('/') + endpoint;
    }

    /// <summary>
    /// AI 智能体 API
    /// </summary>
    public static class AI
    {
        /// <summary>
        /// AI 对话
        /// </summary>
        public const string Ask = "/api/chat/ask";

        /// <summary>
        /// AI 投票推荐
        /// </summary>
        [Obsolete("AI 推荐功能已重构为基于历史数据的统计预测，请使用新的预测预警界面")]
        public const string Recommendations = "/api/ai/recommendations";
    }

    /// <summary>
    /// 内容 API
    /// </summary>
    public static class Content
    {
        /// <summary>
        /// 新手教程
        /// </summary>
        public const string BeginnerClass = "/api/beginner-class";
    }

    /// <summary>
    /// 意见反馈 API
    /// </summary>
    public static class Feedback
    {
        /// <summary>
        /// 提交反馈
        /// </summary>
        public const string Submit = "/api/feedback";
    }

    /// <summary>
    /// 授权 API
    /// </summary>
    public static class License
    {
        /// <summary>
        /// 激活授权
        /// 用途：激活并绑定当前机器码
        /// </summary>
        public const string Activate = "/api/license/activate";

        /// <summary>
        /// 验证授权
        /// 用途：验证授权信息，返回详细过期时间和设备状态
        /// </summary>
        public const string Validate = "/api/license/validate";

        /// <summary>
        /// 获取授权到期时间
        /// </summary>
        [Obsolete("已不再需要，可直接使用 ValidateAsync 返回的到期时间")]
        public const string Verify = "/api/license/activate";

        /// <summary>
        /// 查看激活信息
        /// 用途：查看激活信息（不绑定设备）
        /// </summary>
        public const string Status = "/api/license/status";

        /// <summary>
        /// 更新备注（管理员）
        /// 用途：更新授权备注信息（管理员功能）
        /// </summary>
        public const string Remark = "/api/license/remark";

        /// <summary>
        /// 开始试用
        /// 用途：生成试用密钥并立即启动试用
        /// </summary>
        public const string TrialStart = "/api/license/trial/start";

        /// <summary>
        /// 获取试用状态
        /// 用途：获取当前机器码的试用状态和剩余天数
        /// </summary>
        public const string TrialStatus = "/api/license/trial/status";

        /// <summary>
        /// 记录用户下载点击
        /// 用途：记录用户点击下载按钮的时间（用于统计）
        /// </summary>
        public const string Track = "/api/license/track";

        /// <summary>
        /// 管理员更新激活信息
        /// </summary>
        public const string AdminUpdate = "/api/license/admin/update";
    }

    /// <summary>
    /// 统计 API
    /// </summary>
    public static class Stats
    {
        /// <summary>
        /// 获取统计
        /// </summary>
        public const string Get = "/api/stats";

        /// <summary>
        /// 增量更新统计数据
        /// </summary>
        public const string Increment = "/api/stats/increment";
    }

    /// <summary>
    /// 系统 API
    /// </summary>
    public static class System
    {
        /// <summary>
        /// Swagger API 文档
        /// </summary>
        public const string Swagger = "/swagger";

        /// <summary>
        /// 管理员 - Swagger 状态
        /// </summary>
        public const string AdminSwaggerStatus = "/api/admin/swagger/status";

        /// <summary>
        /// 管理员 - Swagger 运行时
        /// </summary>
        public const string AdminSwaggerRuntime = "/api/admin/swagger/runtime";

        /// <summary>
        /// 健康检查
        /// </summary>
        public const string Health = "/health";

        /// <summary>
        /// SignalR 投票中心
        /// </summary>
        public const string VoteHub = "/voteHub";

        /// <summary>
        /// 触发同步
        /// 用途：管理员手动触发数据同步
        /// </summary>
        public const string SyncTrigger = "/api/sync/trigger";

        /// <summary>
        /// 获取同步状态
        /// 用途：检查同步状态和后台服务状态
        /// </summary>
        public const string SyncStatus = "/api/sync/status";
    }

    /// <summary>
    /// 版本 API
    /// </summary>
    public static class Version
    {
        /// <summary>
        /// 检查更新
        /// </summary>
        public const string Check = "/api/version/check";

        /// <summary>
        /// 下载文件前缀
        /// </summary>
        public const string DownloadPrefix = "/Download/";
    }

    /// <summary>
    /// 投票 API
    /// </summary>
    public static class Zodiac
    {
        /// <summary>
        /// 获取彩种列表
        /// </summary>
        public const string LotteryTypes = "/api/vote/lotterytypes";

        /// <summary>
        /// 获取期号列表
        /// </summary>
        public const string Issues = "/api/vote/issues";

        /// <summary>
        /// 中转历史记录
        /// </summary>
        public const string ProxyRecent = "/api/vote/proxy/recent";

        /// <summary>
        /// 中转最新一期
        /// </summary>
        public const string ProxyLatest = "/api/vote/proxy/latest";

        /// <summary>
        /// 手动同步历史官方数据
        /// 用途：手动触发历史数据同步（官方源）
        /// </summary>
        public const string ManualSync = "/api/vote/sync";
    }
}
