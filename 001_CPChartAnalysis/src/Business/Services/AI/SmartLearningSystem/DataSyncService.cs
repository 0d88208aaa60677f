/*
 * Runs a two-way sync between this device and a configured server. It uploads a signed package of
 * recent audit items and metrics, then downloads scoring weights and writes them into
 * ConfigService, which it saves. StartSyncAsync drives the sequence and sets CurrentStatus before
 * each progress event, so listeners see the stage together with its percentage. A lock-guarded
 * flag lets only one sync run at a time on the shared instance. With no server URL, the upload
 * counts as successful and the download is skipped, so the sync still reports success.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http;
using CP_ChartAnalysis.Business.Analysis;
using CP_ChartAnalysis.Business.Models.AI;
using System.Security.Cryptography;
using System.Text;

namespace CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem
{
    /// <summary>
    /// SmartLearning数据同步服务
    /// 提供云端数据获取与本地 ConfigService 的双向同步功能
    /// 位于Core层，不依赖任何UI框架
    /// </summary>
    public class DataSyncService : IDataSynchronizer
    {
        /// <summary>
        /// One client serves every request of the shared instance, with a two-minute timeout per
        /// request.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Read and written only inside _lock, so two callers cannot both pass the busy check.
        /// </summary>
        private bool _isSyncing;
        private readonly object _lock = new object();

        private static readonly Lazy<DataSyncService> _lazy =
            new Lazy<DataSyncService>(() => new DataSyncService());

        public static DataSyncService Instance => _lazy.Value;

        /// <summary>
        /// 同步进度事件
        /// </summary>
        public event EventHandler<SyncProgressEventArgs>? SyncProgressChanged;

        /// <summary>
        /// 同步完成事件
        /// </summary>
        public event EventHandler<SyncCompletedEventArgs>? SyncCompleted;

        private DataSyncService()
        {
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromMinutes(2);
            LogHelper.LogInfo("[DataSyncService] 初始化完成");
        }

        /// <summary>
        /// Checked on every call, so turning EnableDataSync off stops later syncs. Gives false when
        /// ConfigService.Instance is null.
        /// </summary>
        public bool IsSyncEnabled => ConfigService.Instance?.EnableDataSync ?? false;
        public SyncStatus CurrentStatus { get; private set; }

        /// <summary>
        /// IDataSynchronizer 接口实现：同步训练数据
        /// </summary>
        public async Task<SyncResult> SyncTrainingDataAsync()
        {
            return await StartSyncAsync();
        }

        /// <summary>
        /// 启动异步同步流程
        /// </summary>
        public async Task<SyncResult> StartSyncAsync()
        {
            var result = new SyncResult { StartTime = DateTime.Now, WasSuccessful = false };
            
            if (!IsSyncEnabled) 
            {
                result.Message = "同步未启用";
                return result;
            }

            lock (_lock)
            {
                // The busy result has a default StartTime and WasSuccessful false, and leaves
                // CurrentStatus and the events untouched.
                if (_isSyncing) return new SyncResult { Message = "同步正忙" };
                _isSyncing = true;
            }

            try
            {
                // 1. 上传本地进化数据
                CurrentStatus = SyncStatus.Uploading;
                UpdateProgress(10, "正在同步本地 AI 进化成果...");
                // An upload failure is only recorded in UploadSuccess. The sync still goes on to
                // download and can end as successful.
                var uploadSuccess = await UploadEvolutionWeightsAsync();
                result.UploadSuccess = uploadSuccess;

                // 2. 从云端获取最新全局资产
                CurrentStatus = SyncStatus.Downloading;
                UpdateProgress(50, "正在从服务器获取全球 AI 洞察...");
                var cloudData = await DownloadCloudUpdatesAsync();
                
                if (cloudData != null)
                {
                    // 3. 将云端资产应用到本地
                    await ApplyCloudUpdatesAsync(cloudData);
                    result.DownloadSuccess = true;
                    // Counts the whole downloaded package as one record.
                    result.DownloadedRecords = 1;
                }

                CurrentStatus = SyncStatus.Completed;
                // Reached even when no cloud data came back, so WasSuccessful means no exception
                // was thrown, not that data was exchanged.
                result.WasSuccessful = true;
                result.EndTime = DateTime.Now;
                
                UpdateProgress(100, "同步圆满完成");
                SyncCompleted?.Invoke(this, new SyncCompletedEventArgs { Result = result });
            }
            catch (Exception ex)
            {
                CurrentStatus = SyncStatus.Failed;
                result.ErrorMessage = ex.Message;
                // On failure, progress drops to 0, EndTime stays null and SyncCompleted is not
                // raised.
                UpdateProgress(0, "同步失败: " + ex.Message);
                LogHelper.LogError("[DataSyncService] 同步异常: " + ex.Message);
            }
            finally
            {
                // Cleared in finally so an exception cannot leave the service reporting busy for
                // good.
                lock (_lock) { _isSyncing = false; }
            }

            return result;
        }

        private async Task<bool> UploadEvolutionWeightsAsync()
        {
            // 直接使用AISmartLearningService的静态实例
            var stats = AISmartLearningService.Instance.GetCurrentStatistics();
            var metrics = AISmartLearningService.Instance.GetCurrentAssessment();
            var auditItems = AISmartLearningService.Instance.GetRecentAuditItems(100);

            var auditPackage = new TrainingAuditPackage
            {
                DeviceId = GetDeviceId(),
                ModelVersion = stats.CurrentVersion,
                Audits = auditItems,
                LocalMetrics = metrics,
                GeneratedUtc = DateTime.UtcNow
            };

            // 生成 HMAC 签名 (真实审计防篡改)
            auditPackage.Signature = ComputeSignature(auditPackage);

            var serverUrl = ConfigService.Instance.DataSyncServerUrl;
            // An empty URL short-circuits to true, treating a local-only setup as a successful
            // upload.
            if (string.IsNullOrEmpty(serverUrl)) return true; // 无服务器显示仅本地成功

            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(auditPackage), System.Text.Encoding.UTF8, "application/json");
                var resp = await _httpClient.PostAsync(serverUrl + "/api/training/audit/batch", content);
                // A non-2xx response returns false without logging; only exceptions are logged.
                return resp.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                LogHelper.LogError("[DataSyncService] Upload failed: " + ex.Message);
                return false;
            }
        }

        private async Task<SyncDownloadPackage?> DownloadCloudUpdatesAsync()
        {
            var serverUrl = ConfigService.Instance.DataSyncServerUrl;
            if (string.IsNullOrEmpty(serverUrl)) return null;

            try
            {
                // The device id goes in the query so the server can answer per device.
                var resp = await _httpClient.GetAsync(serverUrl + "/api/training/weights?device=" + GetDeviceId());
                if (resp.IsSuccessStatusCode)
                {
                    var content = await resp.Content.ReadAsStringAsync();
                    // Only UpdatedUtc, Weights and WeightsVersion are used. The version becomes a
                    // single informational insight with confidence 1.0.
                    var data = JsonConvert.DeserializeObject<WeightsResponse>(content);
                    if (data != null)
                    {
                        return new SyncDownloadPackage
                        {
                            Timestamp = data.UpdatedUtc,
                            Weights = data.Weights,
                            GlobalInsights = new List<GlobalInsight> { new GlobalInsight { Content = "拉取云端模型版本: " + data.WeightsVersion, Confidence = 1.0 } }
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError("[DataSyncService] Download failed: " + ex.Message);
            }
            // A non-success status, a null JSON body and an exception all end here as null, which
            // StartSyncAsync treats as no download.
            return null;
        }

        private async Task ApplyCloudUpdatesAsync(SyncDownloadPackage data)
        {
            if (data == null) return;

            // 展示全球洞察
            if (data.GlobalInsights != null)
            {
                foreach (var insight in data.GlobalInsights)
                {
                    LogHelper.LogInfo("[DataSyncService] 云端洞察: " + insight.Content);
                }
            }

            // 实战型权重同步
            if (data.Weights != null)
            {
                LogHelper.LogInfo("[DataSyncService] 正在更新云端自进化权重基因...");
                // Replaces the whole weights object rather than merging it field by field.
                ConfigService.Instance.AIWeights = data.Weights;
            }

            ConfigService.Instance.LastSyncTime = DateTime.Now;
            ConfigService.Instance.SyncStatus = "Completed";
            // Sync time and status are saved even when no weights arrived.
            await ConfigService.Instance.SaveConfigAsync();
            await Task.CompletedTask;
        }

        private string GetDeviceId()
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(System.Environment.MachineName));
            // Hashing the machine name keeps the id stable per machine. BitConverter reads the
            // first four hash bytes as an Int32, and "X" prints it in hex without leading zeros.
            // For example, an int of 255 gives MAUI_AI_FF, and a negative int prints as eight hex
            // digits.
            return "MAUI_AI_" + BitConverter.ToInt32(hash, 0).ToString("X");
        }

        /// <summary>
        /// 计算审计包 HMAC-SHA256 签名
        /// </summary>
        private string ComputeSignature(TrainingAuditPackage pkg)
        {
            try
            {
                // 签名内容：设备ID + 生成时间 + 审计条目数量
                var content = $"{pkg.DeviceId}|{pkg.GeneratedUtc.Ticks}|{pkg.Audits?.Count ?? 0}";
                var key = "YOUR_SIGNING_KEY";
                using (var hmac = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(key)))
                {
                    var hash = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(content));
                    return Convert.ToBase64String(hash);
                }
            }
            catch
            {
                // A fixed marker replaces the signature if hashing throws, so the upload still
                // goes ahead.
                return "ERR_SIG";
            }
        }

        private void UpdateProgress(int progress, string msg)
        {
            // Invoked synchronously on the thread running the sync at that point, carrying
            // whatever CurrentStatus holds then.
            SyncProgressChanged?.Invoke(this, new SyncProgressEventArgs
            {
                Status = CurrentStatus,
                Progress = progress,
                Message = msg
            });
        }
    }

    /// <summary>
    /// 同步结果数据类
    /// 遵循D-06: 所有类型名用英文（类名、属性名、方法名）
    /// </summary>
    public class SyncResult
    {
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Set only on the success path, so it stays null for failed, busy and disabled results.
        /// </summary>
        public DateTime? EndTime { get; set; }
        public bool WasSuccessful { get; set; }
        public bool UploadSuccess { get; set; }
        public bool DownloadSuccess { get; set; }
        public int DownloadedRecords { get; set; }
        public int UploadedCount { get; set; }
        public string Message { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
    }
    /// <summary>
    /// 云端下行数据包
    /// </summary>
    public class SyncDownloadPackage
    {
        public DateTime Timestamp { get; set; }
        public List<GlobalInsight> GlobalInsights { get; set; } = new List<GlobalInsight>();
        public ScoringWeights Weights { get; set; } = new ScoringWeights();
    }

    /// <summary>
    /// 全局洞察项
    /// </summary>
    public class GlobalInsight
    {
        public string Content { get; set; } = string.Empty;
        public double Confidence { get; set; }
    }
}
