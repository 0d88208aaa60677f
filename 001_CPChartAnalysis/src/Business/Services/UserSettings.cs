/*
 * Plain data holder that Newtonsoft serializes to and from the settings file through
 * ConfigService. Each property initializer supplies the value used on a first start and for any
 * key absent from the file, because deserialization builds the object with its parameterless
 * constructor before it applies the keys that are present. No range checks or text normalization
 * happen in this class; ConfigService.SanitizeSettings applies them after load and before save.
 */
using System;
using CP_ChartAnalysis.Business.Analysis;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 用户级配置：与 <see cref="ConfigService"/> / UserSettings.json 一一对应。
    /// 字段无注释来源文档；功能语义以 ConfigService 属性、安卓端 ApiClient 与 LLM 相关路径的代码为准。
    /// </summary>
    public class UserSettings
    {
        #region LLM（大模型与离线合版）

        /// <summary>启用大模型分析相关流程。</summary>
        public bool EnableLLM { get; set; } = true;

        /// <summary>当前预设供应商。</summary>
        public string LLMProvider { get; set; } = "DeepSeek";

        /// <summary>本机离线/本地 LLM 密钥。</summary>
        public string LLMApiKey { get; set; } = "";

        /// <summary>模型 ID。</summary>
        public string LLMModel { get; set; } = "";

        /// <summary>采样温度。</summary>
        public double LLMTemperature { get; set; } = 0.7;

        /// <summary>最大 Token 上限。</summary>
        public int LLMMaxTokens { get; set; } = 2048;

        /// <summary>对话请求基 URL；离线包安装可能也会写本字段。</summary>
        public string LLMBaseUrl { get; set; } = "";

        /// <summary>对话是否服从全局大模型选项。</summary>
        public bool UseLLMForChat { get; set; } = true;

        /// <summary>综合推演时优先突出的维度标签。</summary>
        public string AIFocus { get; set; } = "全维度综合";

        /// <summary>强化闭环权重是否生效（用户整机开关）。</summary>
        public bool EnableWeightReinforcement
        {
            // The explicit accessors over a private field behave like the auto-properties around
            // them; Newtonsoft serializes the public property, so the JSON key is
            // EnableWeightReinforcement, and the private field is not written on its own.
            get => _enableWeightReinforcement;
            set => _enableWeightReinforcement = value;
        }
        private bool _enableWeightReinforcement = true;

        /// <summary>0=仅本机，1=仅云端，其余为自适应。</summary>
        public int LLMHybridMode { get; set; }

        /// <summary>本机失败时是否尝试云端补跑。</summary>
        public bool LLMLocalFallbackToCloud { get; set; } = true;

        /// <summary>判定为「复杂请求」的字数阈值。</summary>
        public int LLMComplexityThreshold { get; set; } = 500;

        /// <summary>
        /// Read and written only through the matching ConfigService property; no range is applied
        /// to the expiration hours on the next line.
        /// </summary>
        public bool EnableLLMCache { get; set; } = true;

        public int LLMCacheExpirationHours { get; set; } = 24;

        #endregion

        /// <summary>
        /// Neither this class nor ConfigService replaces a null here, so an explicit null in the
        /// file stays null for callers of AIWeights.
        /// </summary>
        public ScoringWeights AIWeights { get; set; } = ScoringWeights.Default;

        #region 与后端数据同步

        public bool EnableDataSync { get; set; } = true;

        /// <summary>
        /// The same literals appear again as blank-value fallbacks in the ConfigService getters, so
        /// changing a default here also needs the matching getter changed; this applies to the API
        /// base URL below as well.
        /// </summary>
        public string DataSyncServerUrl { get; set; } = "http://api.sync-service.example/sync";

        public string ApiBaseUrl { get; set; } = "http://203.0.113.10:5041";

        /// <summary>开奖历史接口基址（分页 /api/result）；空则用默认地址。</summary>
        public string DrawHistoryBaseUrl { get; set; } = "https://cccpw.cc";

        /// <summary>最新一期接口基址（/USR/API/Result/getNewResultNumber.jsp）；空则用默认地址。</summary>
        public string LatestDrawBaseUrl { get; set; } = "https://n9g7.ccgoin.com";

        /// <summary>趋势分析微服务基址（XySmartAnalyzer 预调用 /api/financialanalysis/indicators）；空则用默认地址。</summary>
        public string TrendServiceBaseUrl { get; set; } = "http://localhost:5000";

        /// <summary>appsettings.Hub 里 Version.PublicBaseUrl；留空则清单请求与 <see cref="ApiBaseUrl"/> 同一基址。</summary>
        public string VersionManifestBaseUrl { get; set; } = "";

        /// <summary>Hub JWT（与 Web/admin 后台同一账户的 access_token）；供 hub/user/* 与 MM/* 与文档拉取使用。</summary>
        public string MonitorHubAccessToken { get; set; } = "";

        /// <summary>上次成功/失败登录时输入的管理员账号，仅用于预填登录框。</summary>
        public string LastAdminHubUsername { get; set; } = "";

        /// <summary>
        /// Starts at DateTime.MinValue and keeps it until some code writes a sync time and saves.
        /// </summary>
        public DateTime LastSyncTime { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Free text with no validation in ConfigService; whatever is stored is returned unchanged.
        /// </summary>
        public string SyncStatus { get; set; } = "Idle";

        #endregion

        #region 显示偏好（动效、机器人、学校区域）

        public bool EnableVfxAnimations { get; set; } = true;

        public bool EnableFireworks { get; set; } = true;

        /// <summary>
        /// No initializer, so FireworksStyle, and likewise RobotTheme and SchoolTheme below, start
        /// at 0.
        /// </summary>
        public int FireworksStyle { get; set; }

        public int FireworksIntensity { get; set; } = 1;

        public int FireworksLaunchCount { get; set; } = 5;

        public bool EnableSound { get; set; } = true;

        public int RobotTheme { get; set; }

        /// <summary>mm-analysis-robot 根布局比例，仅缩「机器人」本体区域；默认 100。</summary>
        public int RobotScalePercent { get; set; } = 100;

        /// <summary>mm-analysis-robot 内部过渡总时长倍率，%；默认 100，越大越稳越快。</summary>
        public int RobotMotionSpeedPercent { get; set; } = 100;

        public int SchoolTheme { get; set; }

        #endregion

        #region 分析控制与阈值

        /// <summary>为 true 时走 Web<补充> 批量文本答疑紧凑帧（与碎片流分支之一）。</summary>
        public bool ChatUseCompactWire { get; set; } = true;

        /// <summary>主程序启动时单次 MessageOpenPageAsync 的最大尝试次数（默认 4，大致对应 Web 建议双次+指数退避的量级）。</summary>
        public int RootPageRetryMaxAttempts { get; set; } = 4;

        /// <summary>
        /// 与 <see cref="RootPageRetryMaxAttempts"/> 配对；每次尝试前等待的毫秒数，逗号分隔，长度应对齐为 <see cref="RootPageRetryMaxAttempts"/>。
        /// 首段可为 0 以保留「无前延」行为。
        /// </summary>
        public string RootPageRetryDelaysMs { get; set; } = "0,200,500,1000";

        /// <summary>异常告警结构化提示停顿秒数。</summary>
        public int AnomalyAlertDurationSeconds { get; set; } = 5;

        /// <summary>
        /// Not clamped by SanitizeSettings, so any integer stored in the file is passed through as
        /// is.
        /// </summary>
        public int HistoryDepth { get; set; } = 300;

        /// <summary>真实历史模式下切片时额外保留的安全缓冲条数。默认 120。</summary>
        public int TemporalTrueHistorySafetyBuffer { get; set; } = 120;

        /// <summary>Temporal 硬淘汰阈值：跨 Slot 不重复比例下限。默认 0.5，160 期场景建议 0.65～0.7。</summary>
        public double TemporalHardRejectTriggerScore { get; set; } = 0.5;

        /// <summary>全域模式跨 Slot 加成（1.0～2.0）。</summary>
        public double TemporalCrossSlotBonusGlobal { get; set; } = 1.25;

        /// <summary>单球模式跨 Slot 加成（1.0～2.0）。</summary>
        public double TemporalCrossSlotBonusSingle { get; set; } = 1.2;

        /// <summary>时序候选最小分（0.5～0.99）。</summary>
        public double TemporalCandidateMinScoreGlobal { get; set; } = 0.8;

        /// <summary>魔鬼123 衰减系数（向后兼容，实际权重在领域常量中硬编码）。</summary>
        public double TemporalDevil123AttenuationFactor { get; set; } = 0.05;

        /// <summary>强共振时「不能吃」的阈值。</summary>
        public double TemporalStrongResonanceThreshold { get; set; } = 0.85;

        /// <summary>跨 Slot 向共识权重（向后兼容，实际权重在领域常量中硬编码）。</summary>
        public double TemporalSameSlotPenalty { get; set; } = 0.92;

        /// <summary>中差异共振刹车权重（向后兼容，实际权重在领域常量中硬编码）。</summary>
        public double TemporalShapeWeight { get; set; } = 0.65;

        /// <summary>时序扫描第1球直刷惩罚：0 转弯。</summary>
        public double TemporalBall1StraightPenalty0Turn { get; set; } = 0.45;

        /// <summary>时序扫描第1球直刷惩罚：1 转弯。</summary>
        public double TemporalBall1StraightPenalty1Turn { get; set; } = 0.75;

        /// <summary>全球自动扫描第1球直刷惩罚：0 转弯。</summary>
        public double AutoScanBall1StraightPenalty0Turn { get; set; } = 0.72;

        /// <summary>全球自动扫描第1球直刷惩罚：1 转弯。</summary>
        public double AutoScanBall1StraightPenalty1Turn { get; set; } = 0.88;

        /// <summary>魔鬼123 阶梯硝化惩罚（向后兼容，实际权重在领域常量中硬编码）。</summary>
        public double TemporalDevil123LadderPenalty { get; set; } = 0.60;

        /// <summary>启动防锁强度：0 宽松 / 1 平衡 / 2 严格。</summary>
        public int StartupAntiLockStrength { get; set; } = 2;

        /// <summary>智能分析强制抓取节流窗口（秒）。默认 3。</summary>
        public int SmartAnalyzerReloadCooldownSeconds { get; set; } = 3;

        /// <summary>
        /// The tight and wide pairs start at 5 versus 8 for gaps and 0 versus 2 for tolerances, but
        /// ConfigService never checks that the tight value stays below the wide one.
        /// </summary>
        public int AutoGapTight { get; set; } = 5;

        public int AutoGapWide { get; set; } = 8;

        public int AutoToleranceTight { get; set; }

        public int AutoToleranceWide { get; set; } = 2;

        public bool EnableCrossBallScan { get; set; } = true;

        public bool IsAiHostingEnabled { get; set; } = true;

        /// <summary>
        /// Neither threshold here nor on the next line is range-checked when loading or saving.
        /// </summary>
        public int ZodiacThreshold { get; set; } = 30;

        public int NumberThreshold { get; set; } = 100;

        /// <summary>
        /// A float, unlike the double-typed temporal values; it is written to JSON as a plain
        /// number and read back into float precision.
        /// </summary>
        public float AiSensitivity { get; set; } = 0.5f;

        #endregion

        #region 通知

        /// <summary>
        /// Each notification switch is stored and read independently, and all of them start
        /// enabled.
        /// </summary>
        public bool EnableDrawNotification { get; set; } = true;

        public bool EnableAINotification { get; set; } = true;

        public bool EnableMemberNotification { get; set; } = true;

        public bool EnableBroadcastNotification { get; set; } = true;

        #endregion

        /// <summary>
        /// Starts true for a fresh object; ConfigService never changes it, so it stays true on disk
        /// until some caller sets it and then saves.
        /// </summary>
        public bool IsFirstRun { get; set; } = true;

        /// <summary>默认彩种: Valrelia5Min/HK5Min/HK1Min/TW3PM/TW11AM/JND28/PC28</summary>
        public string DefaultLotteryType { get; set; } = "Valrelia5Min";

        /// <summary>
        /// The magnifier defaults below already sit inside the ranges SanitizeSettings enforces: a
        /// scale of 150 in 120..220, a duration of 3 in 1..8, and a mode of 0 in 0..1.
        /// </summary>
        public bool EnableAutoDrawMagnifier { get; set; } = true;

        /// <summary>
        /// 开奖分析侧自动放大「近 10 期」位图倍数（见 MagnifierScaleHelper.ScalePercentToLinear + ChartCanvasControl.SetPreviewLensScale）。
        /// 默认 150（约 1.5×）；相对 120/160 多一档过渡。Web 对齐=累积检查倍后连续 1/3 次超 100 才生效；Windows 为距初始约 15% 以上。敬请注意：与「扩大 TAB 站队格」(160/200) 无关。
        /// </summary>
        public int AutoDrawMagnifierScalePercent { get; set; } = 150;

        /// <summary>自动扩图停顿秒数：3～5 秒。</summary>
        public int AutoDrawMagnifierDurationSeconds { get; set; } = 3;

        /// <summary>
        /// 开奖分析：站队「特殊提醒」扩图。
        /// <c>0</c>=首次提醒 + 复写延续，防误触前自动复位；<c>1</c>=连扩≥3 次总停顿才落地。
        /// </summary>
        public int AutoDrawMagnifierMode { get; set; }

        /// <summary>牛马/训练引擎配置（默认开启，方便开箱游玩）。</summary>
        public TrainingSettings TrainingSettings { get; set; } = new TrainingSettings();
    }
}
