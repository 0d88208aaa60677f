/*
 * Loads, exposes and saves one per-user settings object for the whole process. On first access to
 * Instance, the private constructor picks a JSON path under the local application data folder, or
 * under the current directory if that lookup throws. It then reads the file into a UserSettings
 * instance and runs SanitizeSettings. Each public property reads or writes that single in-memory
 * object directly; several string properties trim their value, and most URL getters substitute a
 * built-in default for blank values. Setters change memory only: nothing reaches disk until
 * SaveConfigAsync sanitizes again, writes the file under a static semaphore and then raises
 * OnConfigChanged; property access itself takes no lock.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Business.Analysis;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 全局配置管理类（单例模式）
    /// </summary>
    public class ConfigService
    {
        /// <summary>
        /// Backed by a Lazy&lt;ConfigService&gt;, so the constructor, and with it the file read,
        /// runs once on the first read of this property; the default Lazy mode makes concurrent
        /// first readers wait for that single construction instead of each building one.
        /// </summary>
        public static ConfigService Instance => _lazy.Value;

        /// <summary>
        /// Raised only from SaveConfigAsync after the file has been written, while the save
        /// semaphore is still held; setting a property never raises it.
        /// </summary>
        public event Action? OnConfigChanged;

        /// <summary>
        /// Starts as a fresh UserSettings so properties have defaults even if loading fails;
        /// LoadConfig swaps in the deserialized instance, and nothing else in this class assigns
        /// the field afterwards.
        /// </summary>
        private UserSettings _settings = new UserSettings();
        /// <summary>
        /// Set once in the constructor and never changed afterwards; both branches end in a config
        /// subfolder with the same file name.
        /// </summary>
        private readonly string? _configPath;

        // 保存锁：防止并发保存损坏文件
        private static readonly SemaphoreSlim _saveSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Private so that Instance is the only way to obtain the service; the path must be
        /// resolved before LoadConfig runs, because LoadConfig reads from _configPath.
        /// </summary>
        private ConfigService()
        {
            try
            {
                string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                _configPath = Path.Combine(baseDir, "config", "UserSettings.json"); // 强制绑定 config 子目录
            }
            catch
            {
                // Fallback when the special-folder lookup throws; the resulting path then depends
                // on the process working directory at the moment Instance is first read.
                _configPath = Path.Combine(Directory.GetCurrentDirectory(), "config", "UserSettings.json");
            }

            // LoadConfig swallows read and parse exceptions, so a missing, unreadable or malformed
            // file still leaves a usable service running on defaults.
            LoadConfig();
        }

        public bool EnableLLM
        {
            get => _settings.EnableLLM;
            // This setter and the ones below store into _settings without range checks; ranges are
            // applied only when SanitizeSettings runs, at load and on each save.
            set => _settings.EnableLLM = value;
        }

        public string LLMProvider
        {
            get => _settings.LLMProvider;
            set => _settings.LLMProvider = value;
        }

        /// <summary>
        /// Trims on both read and write, so a key pasted with surrounding spaces or line breaks is
        /// stored and returned without them, and a null stored value reads as an empty string.
        /// </summary>
        public string LLMApiKey
        {
            get => _settings.LLMApiKey?.Trim() ?? "";
            set => _settings.LLMApiKey = value?.Trim() ?? "";
        }

        public string LLMModel
        {
            get => _settings.LLMModel?.Trim() ?? "";
            set => _settings.LLMModel = value?.Trim() ?? "";
        }

        public double LLMTemperature
        {
            get => _settings.LLMTemperature;
            set => _settings.LLMTemperature = value;
        }

        public int LLMMaxTokens
        {
            get => _settings.LLMMaxTokens;
            set => _settings.LLMMaxTokens = value;
        }

        public string LLMBaseUrl
        {
            get => _settings.LLMBaseUrl?.Trim() ?? "";
            set => _settings.LLMBaseUrl = value?.Trim() ?? "";
        }

        public bool UseLLMForChat
        {
            get => _settings.UseLLMForChat;
            set => _settings.UseLLMForChat = value;
        }
        
        public string AIFocus
        {
            get => _settings.AIFocus;
            set => _settings.AIFocus = value;
        }

        public bool EnableWeightReinforcement
        {
            get => _settings.EnableWeightReinforcement;
            set => _settings.EnableWeightReinforcement = value;
        }

        public int LLMHybridMode
        {
            get => _settings.LLMHybridMode;
            set => _settings.LLMHybridMode = value;
        }

        public bool LLMLocalFallbackToCloud
        {
            get => _settings.LLMLocalFallbackToCloud;
            set => _settings.LLMLocalFallbackToCloud = value;
        }

        public int LLMComplexityThreshold
        {
            get => _settings.LLMComplexityThreshold;
            set => _settings.LLMComplexityThreshold = value;
        }

        public bool EnableLLMCache
        {
            get => _settings.EnableLLMCache;
            set => _settings.EnableLLMCache = value;
        }

        public int LLMCacheExpirationHours
        {
            get => _settings.LLMCacheExpirationHours;
            set => _settings.LLMCacheExpirationHours = value;
        }

        public bool EnableFireworks
        {
            get => _settings.EnableFireworks;
            set => _settings.EnableFireworks = value;
        }

        public int FireworksIntensity
        {
            get => _settings.FireworksIntensity;
            set => _settings.FireworksIntensity = value;
        }

        public int FireworksStyle
        {
            get => _settings.FireworksStyle;
            set => _settings.FireworksStyle = value;
        }

        public int FireworksLaunchCount
        {
            get => _settings.FireworksLaunchCount;
            set => _settings.FireworksLaunchCount = value;
        }

        public bool EnableSound
        {
            get => _settings.EnableSound;
            set => _settings.EnableSound = value;
        }

        public int RobotTheme
        {
            get => _settings.RobotTheme;
            set => _settings.RobotTheme = value;
        }

        public int RobotScalePercent
        {
            get => _settings.RobotScalePercent;
            set => _settings.RobotScalePercent = value;
        }

        public int RobotMotionSpeedPercent
        {
            get => _settings.RobotMotionSpeedPercent;
            set => _settings.RobotMotionSpeedPercent = value;
        }

        public int SchoolTheme
        {
            get => _settings.SchoolTheme;
            set => _settings.SchoolTheme = value;
        }

        public int HistoryDepth
        {
            get => _settings.HistoryDepth;
            set => _settings.HistoryDepth = value;
        }

        public int TemporalTrueHistorySafetyBuffer
        {
            get => _settings.TemporalTrueHistorySafetyBuffer;
            set => _settings.TemporalTrueHistorySafetyBuffer = value;
        }

        public double TemporalHardRejectTriggerScore
        {
            get => _settings.TemporalHardRejectTriggerScore;
            set => _settings.TemporalHardRejectTriggerScore = value;
        }

        public double TemporalCrossSlotBonusGlobal
        {
            get => _settings.TemporalCrossSlotBonusGlobal;
            set => _settings.TemporalCrossSlotBonusGlobal = value;
        }

        public double TemporalCrossSlotBonusSingle
        {
            get => _settings.TemporalCrossSlotBonusSingle;
            set => _settings.TemporalCrossSlotBonusSingle = value;
        }

        public double TemporalCandidateMinScoreGlobal
        {
            get => _settings.TemporalCandidateMinScoreGlobal;
            set => _settings.TemporalCandidateMinScoreGlobal = value;
        }

        public double TemporalDevil123AttenuationFactor
        {
            get => _settings.TemporalDevil123AttenuationFactor;
            set => _settings.TemporalDevil123AttenuationFactor = value;
        }

        public double TemporalStrongResonanceThreshold
        {
            get => _settings.TemporalStrongResonanceThreshold;
            set => _settings.TemporalStrongResonanceThreshold = value;
        }

        public double TemporalSameSlotPenalty
        {
            get => _settings.TemporalSameSlotPenalty;
            set => _settings.TemporalSameSlotPenalty = value;
        }

        public double TemporalShapeWeight
        {
            get => _settings.TemporalShapeWeight;
            set => _settings.TemporalShapeWeight = value;
        }

        public double TemporalBall1StraightPenalty0Turn
        {
            get => _settings.TemporalBall1StraightPenalty0Turn;
            set => _settings.TemporalBall1StraightPenalty0Turn = value;
        }

        public double TemporalBall1StraightPenalty1Turn
        {
            get => _settings.TemporalBall1StraightPenalty1Turn;
            set => _settings.TemporalBall1StraightPenalty1Turn = value;
        }

        public double AutoScanBall1StraightPenalty0Turn
        {
            get => _settings.AutoScanBall1StraightPenalty0Turn;
            set => _settings.AutoScanBall1StraightPenalty0Turn = value;
        }

        public double AutoScanBall1StraightPenalty1Turn
        {
            get => _settings.AutoScanBall1StraightPenalty1Turn;
            set => _settings.AutoScanBall1StraightPenalty1Turn = value;
        }

        public double TemporalDevil123LadderPenalty
        {
            get => _settings.TemporalDevil123LadderPenalty;
            set => _settings.TemporalDevil123LadderPenalty = value;
        }

        public int StartupAntiLockStrength
        {
            get => _settings.StartupAntiLockStrength;
            set => _settings.StartupAntiLockStrength = value;
        }

        public int SmartAnalyzerReloadCooldownSeconds
        {
            get => _settings.SmartAnalyzerReloadCooldownSeconds;
            set => _settings.SmartAnalyzerReloadCooldownSeconds = value;
        }

        public string DefaultLotteryType
        {
            // Null or empty falls back to "Valrelia5Min", matching the UserSettings default, so
            // callers never see an empty type.
            get =>
                string.IsNullOrEmpty(_settings.DefaultLotteryType) ? "Valrelia5Min" : _settings.DefaultLotteryType;
            // Stores whatever it receives, including null or empty, without trimming; the getter
            // hides that from readers, and LoadConfig's check on the raw field treats it as absent
            // on the next start.
            set => _settings.DefaultLotteryType = value;
        }

        public int AutoGapTight
        {
            get => _settings.AutoGapTight;
            set => _settings.AutoGapTight = value;
        }

        public int AutoGapWide
        {
            get => _settings.AutoGapWide;
            set => _settings.AutoGapWide = value;
        }

        public int AutoToleranceTight
        {
            get => _settings.AutoToleranceTight;
            set => _settings.AutoToleranceTight = value;
        }

        public int AutoToleranceWide
        {
            get => _settings.AutoToleranceWide;
            set => _settings.AutoToleranceWide = value;
        }

        public bool EnableCrossBallScan
        {
            get => _settings.EnableCrossBallScan;
            set => _settings.EnableCrossBallScan = value;
        }

        public bool IsAiHostingEnabled
        {
            get => _settings.IsAiHostingEnabled;
            set => _settings.IsAiHostingEnabled = value;
        }

        public int ZodiacThreshold
        {
            get => _settings.ZodiacThreshold;
            set => _settings.ZodiacThreshold = value;
        }

        public int NumberThreshold
        {
            get => _settings.NumberThreshold;
            set => _settings.NumberThreshold = value;
        }

        public float AiSensitivity
        {
            get => _settings.AiSensitivity;
            set => _settings.AiSensitivity = value;
        }

        public bool EnableVfxAnimations
        {
            get => _settings.EnableVfxAnimations;
            set => _settings.EnableVfxAnimations = value;
        }

        public ScoringWeights AIWeights
        {
            get => _settings.AIWeights;
            set => _settings.AIWeights = value;
        }

        public bool EnableDataSync
        {
            get => _settings.EnableDataSync;
            set => _settings.EnableDataSync = value;
        }

        public string DataSyncServerUrl
        {
            // Blank or whitespace-only stored values read as the built-in default; any other value
            // is only trimmed, with trailing slashes kept, unlike the draw-history, latest-draw
            // and trend URLs below.
            get {
                var u = _settings.DataSyncServerUrl;
                return (string.IsNullOrWhiteSpace(u) ? "http://api.sync-service.example/sync" : u).Trim();
            }
            // Null is stored as "", which the getter maps back to the default, so clearing the
            // field in a settings form restores the default address on read; the other URL setters
            // below follow the same pattern.
            set => _settings.DataSyncServerUrl = value?.Trim() ?? "";
        }

        /// <summary>
        /// 与 Web 登录/数据 接口同一套 HTTP 基址（无尾部撇号；与 ApiClient 生成的 URL 一致）。
        /// 多供应商扇出 hub 下行接在此基址下：<c>/api/v1/hub/user/...</c>（勿从联调 axios 的 <c>/api</c> 相对前缀推断）。
        /// </summary>
        public string ApiBaseUrl
        {
            get {
                var u = _settings.ApiBaseUrl;
                // Same blank-to-default rule as DataSyncServerUrl; trailing slashes are kept here,
                // so callers that append paths receive exactly what was entered.
                return (string.IsNullOrWhiteSpace(u) ? "http://203.0.113.10:5041" : u).Trim();
            }
            set => _settings.ApiBaseUrl = value?.Trim() ?? "";
        }

        /// <summary>开奖历史接口基址（MobileLotteryApiClient 拼 /api/result）；空则回到默认地址。</summary>
        public string DrawHistoryBaseUrl
        {
            get {
                var u = _settings.DrawHistoryBaseUrl;
                // Trims before stripping slashes, so a value like "host/ " first becomes "host/"
                // and then "host"; TrimEnd removes every trailing slash, so "host//" also ends as
                // "host".
                return (string.IsNullOrWhiteSpace(u) ? "https://cccpw.cc" : u).Trim().TrimEnd('/');
            }
            set => _settings.DrawHistoryBaseUrl = value?.Trim() ?? "";
        }

        /// <summary>最新一期接口基址（MobileLotteryApiClient 拼 /USR/API/Result/getNewResultNumber.jsp）；空则回到默认地址。</summary>
        public string LatestDrawBaseUrl
        {
            get {
                var u = _settings.LatestDrawBaseUrl;
                return (string.IsNullOrWhiteSpace(u) ? "https://n9g7.ccgoin.com" : u).Trim().TrimEnd('/');
            }
            set => _settings.LatestDrawBaseUrl = value?.Trim() ?? "";
        }

        /// <summary>趋势分析微服务基址（XySmartAnalyzer 拼 /api/financialanalysis/indicators）；空则回到默认地址。</summary>
        public string TrendServiceBaseUrl
        {
            get {
                var u = _settings.TrendServiceBaseUrl;
                return (string.IsNullOrWhiteSpace(u) ? "http://localhost:5000" : u).Trim().TrimEnd('/');
            }
            set => _settings.TrendServiceBaseUrl = value?.Trim() ?? "";
        }

        /// <summary>空则与 <see cref="ApiBaseUrl"/> 共用；否则 Hub 模式拉取 api/v1/version/*。</summary>
        public string VersionManifestBaseUrl
        {
            // No default is substituted here: a blank value reads as "", leaving the choice of a
            // fallback base to the caller.
            get => _settings.VersionManifestBaseUrl?.Trim() ?? "";
            set => _settings.VersionManifestBaseUrl = value?.Trim() ?? "";
        }

        /// <summary>
        /// 后台管理员 JWT（与网页端同一账户须由联调单独登录获得 access_token）。
        /// 供安卓供应商组自适应下载：app-download/* 与 user 文档按需拉取的 MM/* 镜像目录（HTTP，服务端鉴权）。
        /// </summary>
        public string MonitorHubAccessToken
        {
            get => _settings.MonitorHubAccessToken?.Trim() ?? "";
            set => _settings.MonitorHubAccessToken = value?.Trim() ?? "";
        }

        /// <summary>上次填写的管理员登录名（仅用于预填，不存密码）。</summary>
        public string LastAdminHubUsername
        {
            get => _settings.LastAdminHubUsername?.Trim() ?? "";
            set => _settings.LastAdminHubUsername = value?.Trim() ?? "";
        }

        public DateTime LastSyncTime
        {
            get => _settings.LastSyncTime;
            set => _settings.LastSyncTime = value;
        }

        public string SyncStatus
        {
            get => _settings.SyncStatus;
            set => _settings.SyncStatus = value;
        }

        /// <summary>
        /// 训练引擎配置（扣子访客模式：模型无感训练）
        /// 对应一对多工作流：1 训练单 -> N amateur 训练节点 + 1 ai_coach 节点
        /// </summary>
        public TrainingSettings TrainingSettings
        {
            // The null-coalescing assignment writes a fresh TrainingSettings into _settings when
            // the field is null, so a read can change the in-memory settings; the setter also
            // replaces null with a new instance, so this property never returns null.
            get => _settings.TrainingSettings ??= new TrainingSettings();
            set => _settings.TrainingSettings = value ?? new TrainingSettings();
        }

        public bool IsFirstRun
        {
            get => _settings.IsFirstRun;
            set => _settings.IsFirstRun = value;
        }

        public bool EnableDrawNotification
        {
            get => _settings.EnableDrawNotification;
            set => _settings.EnableDrawNotification = value;
        }

        public bool EnableAINotification
        {
            get => _settings.EnableAINotification;
            set => _settings.EnableAINotification = value;
        }

        public bool EnableMemberNotification
        {
            get => _settings.EnableMemberNotification;
            set => _settings.EnableMemberNotification = value;
        }

        public bool EnableBroadcastNotification
        {
            get => _settings.EnableBroadcastNotification;
            set => _settings.EnableBroadcastNotification = value;
        }

        /// <summary>为 true 时发送走紧凑线路（与 Web AI 文本答疑一次请求结束）。</summary>
        public bool ChatUseCompactWire
        {
            get => _settings.ChatUseCompactWire;
            set => _settings.ChatUseCompactWire = value;
        }

        /// <summary>WebView2 调用 MessageOpenPageAsync 的最大尝试次数（启动期按兼容建议常用 4）。范围由 SanitizeSettings 钳位。</summary>
        public int RootPageRetryMaxAttempts
        {
            // Out-of-range values survive in memory until the next sanitize: setting 12 reads back
            // 12 until SaveConfigAsync clamps it to 8 and writes 8.
            get => _settings.RootPageRetryMaxAttempts;
            set => _settings.RootPageRetryMaxAttempts = value;
        }

        /// <summary>
        /// 重试间隔毫秒，逗号分隔，**每段前均等待**（首段常为 0）。长度应对齐为 MaxAttempts（不足将重复末段）。
        /// </summary>
        public string RootPageRetryDelaysMs
        {
            // Only null gets the four-entry default on read; a whitespace-only stored value reads
            // as "" until SanitizeSettings, which runs at load and on each save, swaps it for the
            // default.
            get => _settings.RootPageRetryDelaysMs?.Trim() ?? "0,200,500,1000";
            set => _settings.RootPageRetryDelaysMs = value?.Trim() ?? "0,200,500,1000";
        }

        public int AnomalyAlertDurationSeconds
        {
            get => _settings.AnomalyAlertDurationSeconds;
            set => _settings.AnomalyAlertDurationSeconds = value;
        }

        public bool EnableAutoDrawMagnifier
        {
            get => _settings.EnableAutoDrawMagnifier;
            set => _settings.EnableAutoDrawMagnifier = value;
        }

        public int AutoDrawMagnifierScalePercent
        {
            get => _settings.AutoDrawMagnifierScalePercent;
            set => _settings.AutoDrawMagnifierScalePercent = value;
        }

        public int AutoDrawMagnifierDurationSeconds
        {
            get => _settings.AutoDrawMagnifierDurationSeconds;
            set => _settings.AutoDrawMagnifierDurationSeconds = value;
        }

        public int AutoDrawMagnifierMode
        {
            get => _settings.AutoDrawMagnifierMode;
            set => _settings.AutoDrawMagnifierMode = value;
        }

        /// <summary>
        /// Called only from the constructor. A missing file keeps the initial defaults, and any
        /// read or parse exception is swallowed without logging, leaving _settings as it was before
        /// the failing step.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                if (File.Exists(_configPath))
                {
                    string json = File.ReadAllText(_configPath);
                    // Text that deserializes to null, such as the literal null, is replaced by
                    // defaults; keys missing from the file keep the UserSettings initializer
                    // values because the object is built through its constructor first.
                    _settings = JsonConvert.DeserializeObject<UserSettings>(json) ?? new UserSettings();
                    SanitizeHistory();
                }
            }
            catch { }

            if (_settings == null) _settings = new UserSettings();
            // Runs even when no file exists, so a first start also gets clamped ranges, the
            // training-mode default and a new AnonymousDeviceId; that ID reaches disk only at the
            // next SaveConfigAsync, so it changes on every start until a save happens.
            SanitizeSettings();

            // On a first start the UserSettings initializer value is non-empty, so this call still
            // runs, using that default.
            if (!string.IsNullOrEmpty(_settings.DefaultLotteryType))
            {
                // Uses the raw field, not the property, so an empty stored type skips this call
                // rather than pushing the "Valrelia5Min" fallback.
                GlobalDataManager.SetLotteryTypeQuiet(_settings.DefaultLotteryType);
            }
        }

        /// <summary>
        /// 异步保存配置（带并发保护）
        /// </summary>
        public async Task<bool> SaveConfigAsync()
        {
            // The semaphore is static with a count of one, so saves from any caller run one at a
            // time; a second call waits here until the first one releases in the finally block.
            await _saveSemaphore.WaitAsync();
            try
            {
                // Returns false without writing anything when no path was resolved; the finally
                // block still releases the semaphore.
                if (string.IsNullOrEmpty(_configPath)) return false;

                // Creates the config subfolder on the first save, since loading never creates it.
                string dir = Path.GetDirectoryName(_configPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // 写入前最后一次裁剪 LLM/离线 URL 等，保证文件与 HttpClientFactory 使用的内存一致（避免历史脏数据带控制字符）
                SanitizeSettings();
                // Indented JSON of the whole settings object, including the generated device ID
                // and TrainingSettings.
                var jsonStr = JsonConvert.SerializeObject(_settings, Formatting.Indented);
                // Overwrites the file in full with what is in memory; keys the file had that
                // UserSettings does not declare were ignored on load, so they are not written
                // back.
                await File.WriteAllTextAsync(_configPath, jsonStr);
                
                // Listeners run after the write has succeeded and before the semaphore is
                // released; an exception thrown by a listener is caught below, so the method then
                // logs and returns false even though the file was already written.
                OnConfigChanged?.Invoke();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from directory creation, serialization, the write or a listener
                // ends here; only the message is logged, and the caller receives false.
                LogHelper.LogError($"[ConfigService] 保存失败: {ex.Message}");
                return false;
            }
            finally
            {
                _saveSemaphore.Release();
            }
        }

        [Obsolete("Use SaveConfigAsync instead")]
        public void SaveConfig()
        {
            // The returned task is discarded, so this method returns before the write finishes,
            // and a failure shows up only as the log entry written by SaveConfigAsync.
            _ = SaveConfigAsync();
        }
        
        /// <summary>
        /// Declared after Instance but dereferenced only inside it, so the textual order of static
        /// initializers does not matter here.
        /// </summary>
        private static readonly Lazy<ConfigService> _lazy = new(() => new ConfigService());

        /// <summary>裁剪粘贴时常见的首尾换行/制表符，避免进 JSON 后 URI 结构段成为 ""。</summary>
        private void SanitizeSettings()
        {
            // Also called from SaveConfigAsync just before serializing, so any value set through a
            // property is normalized before it reaches disk.
            if (_settings == null) return;

            // Trim on the raw fields turns null into "" and strips pasted tabs or line breaks at
            // either end; for example, a key stored as "abc\n" becomes "abc".
            _settings.LLMApiKey = _settings.LLMApiKey?.Trim() ?? "";
            _settings.LLMBaseUrl = _settings.LLMBaseUrl?.Trim() ?? "";
            _settings.LLMModel = _settings.LLMModel?.Trim() ?? "";
            _settings.ApiBaseUrl = _settings.ApiBaseUrl?.Trim() ?? "";
            _settings.DrawHistoryBaseUrl = _settings.DrawHistoryBaseUrl?.Trim() ?? "";
            _settings.LatestDrawBaseUrl = _settings.LatestDrawBaseUrl?.Trim() ?? "";
            _settings.TrendServiceBaseUrl = _settings.TrendServiceBaseUrl?.Trim() ?? "";
            _settings.VersionManifestBaseUrl = _settings.VersionManifestBaseUrl?.Trim() ?? "";
            _settings.DataSyncServerUrl = _settings.DataSyncServerUrl?.Trim() ?? "";
            // Math.Clamp pins each value into its inclusive range and leaves values already inside
            // unchanged: a RobotScalePercent of 120 becomes 100, and a
            // TemporalHardRejectTriggerScore of 0.05 becomes 0.1.
            _settings.RobotScalePercent = Math.Clamp(_settings.RobotScalePercent, 50, 100);
            _settings.TemporalTrueHistorySafetyBuffer = Math.Clamp(_settings.TemporalTrueHistorySafetyBuffer, 50, 500);
            _settings.TemporalHardRejectTriggerScore = Math.Clamp(_settings.TemporalHardRejectTriggerScore, 0.1, 0.95);
            _settings.TemporalCrossSlotBonusGlobal = Math.Clamp(_settings.TemporalCrossSlotBonusGlobal, 1.0, 2.0);
            _settings.TemporalCrossSlotBonusSingle = Math.Clamp(_settings.TemporalCrossSlotBonusSingle, 1.0, 2.0);
            _settings.TemporalCandidateMinScoreGlobal = Math.Clamp(_settings.TemporalCandidateMinScoreGlobal, 0.5, 0.99);
            _settings.TemporalDevil123AttenuationFactor = Math.Clamp(_settings.TemporalDevil123AttenuationFactor, 0.0, 1.0);
            _settings.TemporalStrongResonanceThreshold = Math.Clamp(_settings.TemporalStrongResonanceThreshold, 0.6, 0.99);
            _settings.TemporalSameSlotPenalty = Math.Clamp(_settings.TemporalSameSlotPenalty, 0.5, 1.0);
            _settings.TemporalShapeWeight = Math.Clamp(_settings.TemporalShapeWeight, 0.5, 0.9);
            _settings.TemporalBall1StraightPenalty0Turn = Math.Clamp(_settings.TemporalBall1StraightPenalty0Turn, 0.2, 1.0);
            _settings.TemporalBall1StraightPenalty1Turn = Math.Clamp(_settings.TemporalBall1StraightPenalty1Turn, 0.2, 1.0);
            _settings.AutoScanBall1StraightPenalty0Turn = Math.Clamp(_settings.AutoScanBall1StraightPenalty0Turn, 0.2, 1.0);
            _settings.AutoScanBall1StraightPenalty1Turn = Math.Clamp(_settings.AutoScanBall1StraightPenalty1Turn, 0.2, 1.0);
            _settings.TemporalDevil123LadderPenalty = Math.Clamp(_settings.TemporalDevil123LadderPenalty, 0.2, 1.0);
            _settings.StartupAntiLockStrength = Math.Clamp(_settings.StartupAntiLockStrength, 0, 2);
            _settings.SmartAnalyzerReloadCooldownSeconds = Math.Clamp(_settings.SmartAnalyzerReloadCooldownSeconds, 1, 10);
            // Pairs with RootPageRetryDelaysMs below, whose number of entries is not compared with
            // the clamped attempt count here.
            _settings.RootPageRetryMaxAttempts = Math.Clamp(_settings.RootPageRetryMaxAttempts, 1, 8);
            // Unlike the getter, this maps blank or whitespace-only input to the default list, so
            // after load or save the stored value is never empty.
            _settings.RootPageRetryDelaysMs = string.IsNullOrWhiteSpace(_settings.RootPageRetryDelaysMs)
                ? "0,200,500,1000"
                : _settings.RootPageRetryDelaysMs.Trim();
            _settings.AnomalyAlertDurationSeconds = Math.Clamp(_settings.AnomalyAlertDurationSeconds, 1, 15);
            _settings.AutoDrawMagnifierScalePercent = Math.Clamp(_settings.AutoDrawMagnifierScalePercent, 120, 220);
            _settings.AutoDrawMagnifierDurationSeconds = Math.Clamp(_settings.AutoDrawMagnifierDurationSeconds, 1, 8);
            // Only 0 and 1 remain: a stored 3 becomes 1, and -2 becomes 0.
            _settings.AutoDrawMagnifierMode = Math.Clamp(_settings.AutoDrawMagnifierMode, 0, 1);
            _settings.TrainingSettings ??= new TrainingSettings();
            // The comparison is ordinal and case-sensitive, so any other spelling, such as
            // "Local_Only", is replaced by local_plus_cloud just like an unknown or blank mode.
            if (string.IsNullOrWhiteSpace(_settings.TrainingSettings.TrainingMode)
                || (_settings.TrainingSettings.TrainingMode != "local_only"
                    && _settings.TrainingSettings.TrainingMode != "local_plus_cloud"
                    && _settings.TrainingSettings.TrainingMode != "disabled"))
            {
                _settings.TrainingSettings.TrainingMode = "local_plus_cloud";
            }

            // Generated only when missing, so an ID already read from the file is kept across
            // starts; the "N" format yields 32 hex digits without hyphens.
            if (string.IsNullOrWhiteSpace(_settings.TrainingSettings.AnonymousDeviceId))
            {
                _settings.TrainingSettings.AnonymousDeviceId = Guid.NewGuid().ToString("N");
            }

            // Blank version strings fall back to fixed bootstrap names; non-blank ones are kept
            // but trimmed.
            _settings.TrainingSettings.CurrentBaseModelVersion =
                string.IsNullOrWhiteSpace(_settings.TrainingSettings.CurrentBaseModelVersion)
                    ? "base_bootstrap_v1"
                    : _settings.TrainingSettings.CurrentBaseModelVersion.Trim();
            _settings.TrainingSettings.CurrentFeatureSchemaVersion =
                string.IsNullOrWhiteSpace(_settings.TrainingSettings.CurrentFeatureSchemaVersion)
                    ? "fs_v1"
                    : _settings.TrainingSettings.CurrentFeatureSchemaVersion.Trim();
            // Any value other than 1, such as -1 or 2, becomes 0; LastAuditUploadScope below
            // follows the same rule.
            _settings.TrainingSettings.CleanupScope = _settings.TrainingSettings.CleanupScope == 1 ? 1 : 0;
            // Only 100 and 500 are kept as they are; every other count, for example 300 or 0,
            // becomes 200, and 200 itself also lands on 200 through the default arm.
            _settings.TrainingSettings.ExportCount = _settings.TrainingSettings.ExportCount switch
            {
                100 or 500 => _settings.TrainingSettings.ExportCount,
                _ => 200
            };
            // These text fields end up as trimmed, non-null strings, so code comparing against
            // them does not meet null after load or save.
            _settings.TrainingSettings.LastAuditUploadLotteryType =
                (_settings.TrainingSettings.LastAuditUploadLotteryType ?? string.Empty).Trim();
            _settings.TrainingSettings.LastAuditUploadScope = _settings.TrainingSettings.LastAuditUploadScope == 1 ? 1 : 0;
            _settings.TrainingSettings.LastDownloadedWeightsVersion =
                (_settings.TrainingSettings.LastDownloadedWeightsVersion ?? string.Empty).Trim();
            _settings.TrainingSettings.LastDownloadedWeightsLotteryType =
                (_settings.TrainingSettings.LastDownloadedWeightsLotteryType ?? string.Empty).Trim();
            _settings.TrainingSettings.LastAppliedWeightsVersion =
                (_settings.TrainingSettings.LastAppliedWeightsVersion ?? string.Empty).Trim();
            _settings.TrainingSettings.PreviousAppliedWeightsVersion =
                (_settings.TrainingSettings.PreviousAppliedWeightsVersion ?? string.Empty).Trim();
            _settings.TrainingSettings.PreviousAppliedWeightsLotteryType =
                (_settings.TrainingSettings.PreviousAppliedWeightsLotteryType ?? string.Empty).Trim();
            // The stored JSON text is only null-coalesced, not trimmed, so its content is kept
            // exactly as it was.
            _settings.TrainingSettings.PreviousAppliedWeightsJson =
                _settings.TrainingSettings.PreviousAppliedWeightsJson ?? string.Empty;
        }

        public void SanitizeHistory()
        {
            // 为了性能保留，历史数据现在只在内存和专属的 DataStore 中维护，避免写在 UserSettings.json 里拖慢速度
        }
    }
}
