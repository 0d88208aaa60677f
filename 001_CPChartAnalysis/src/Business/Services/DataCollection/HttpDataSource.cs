/*
 * Fetches lottery draws from a server as JSON and maps each draw object to a LotteryIssue,
 * formatting ball numbers as two-digit strings. Single-issue fetches log errors and rethrow them,
 * while latest-issue fetches log errors and return whatever was parsed, often an empty list.
 * IsAvailable starts false and changes only through ValidateConnectionAsync, which calls the
 * server's health path. One HttpClient, with an optional bearer key set once in its default
 * headers, serves every request until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Business.Interfaces;

namespace CP_ChartAnalysis.Business.Services.DataCollection
{
    /// <summary>
    /// HTTP数据源实现-MAUI核心层HTTP数据源
    /// </summary>
    public class HttpDataSource : IDataSource
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        private readonly string _apiKey;

        public string Name => "HTTP Data Source";

        public bool IsAvailable { get; private set; }

        /// <summary>
        /// A null baseUrl throws. The URL is otherwise used exactly as given, so a trailing slash
        /// produces a double slash in request paths.
        /// </summary>
        public HttpDataSource(string baseUrl, string apiKey = null)
        {
            _baseUrl = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
            _apiKey = apiKey;
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            if (!string.IsNullOrEmpty(_apiKey))
            {
                // The key is trimmed before use; a null or empty key sends no Authorization
                // header.
                _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_apiKey.Trim()}");
            }

            IsAvailable = false;
        }

        public async Task<LotteryIssue> FetchIssueAsync(string lotteryType, string issueNumber)
        {
            try
            {
                var url = $"{_baseUrl}/lottery/{lotteryType}/issue/{issueNumber}";
                LogHelper.LogInfo($"[HTTP数据源] 请求: {url}");

                // GetStringAsync throws on a non-success status, and the catches below log the
                // error and rethrow it.
                var response = await _httpClient.GetStringAsync(url);
                var issue = ParseIssueFromJson(response, lotteryType);

                LogHelper.LogInfo($"[HTTP数据源] 成功获取期号: {issueNumber}");
                return issue;
            }
            catch (HttpRequestException ex)
            {
                LogHelper.LogError($"[HTTP数据源] 网络请求失败: {ex.Message}");
                // Network errors and parse errors both reach the caller after logging; the two
                // catches differ only in their log text.
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[HTTP数据源] 获取数据失败: {ex.Message}");
                throw;
            }
        }

        public async Task<List<LotteryIssue>> FetchLatestIssuesAsync(string lotteryType, int count)
        {
            try
            {
                // count goes into the query string without a range check.
                var url = $"{_baseUrl}/lottery/{lotteryType}/latest?count={count}";
                LogHelper.LogInfo($"[HTTP数据源] 请求最新 {count} 期数据");

                var response = await _httpClient.GetStringAsync(url);
                var issues = ParseIssuesFromJson(response, lotteryType);

                LogHelper.LogInfo($"[HTTP数据源] 成功获取 {issues.Count} 期数据");
                return issues;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[HTTP数据源] 获取最新数据失败: {ex.Message}");
                // Any failure becomes an empty list, so callers cannot tell an error from a server
                // with no issues.
                return new List<LotteryIssue>();
            }
        }

        public async Task<bool> ValidateConnectionAsync()
        {
            try
            {
                var healthUrl = $"{_baseUrl}/health";
                var response = await _httpClient.GetAsync(healthUrl);
                // Any non-2xx health response marks the source unavailable.
                IsAvailable = response.IsSuccessStatusCode;

                LogHelper.LogInfo($"[HTTP数据源] 连接验证: {(IsAvailable ? "成功" : "失败")}");
                return IsAvailable;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[HTTP数据源] 连接验证失败: {ex.Message}");
                IsAvailable = false;
                return false;
            }
        }

        private LotteryIssue CreateLotteryIssueFromJObject(JObject data, string lotteryType)
        {
            // A missing or unparseable drawTime falls back to the current local time, and a
            // missing issueNumber to an empty string. The seven balls come from positions 0 to 6
            // of the numbers array.
            var issue = new LotteryIssue
            {
                IssueNumber = data["issueNumber"]?.ToString() ?? "",
                DrawTime = DateTime.TryParse(data["drawTime"]?.ToString(), out var dt) ? dt : DateTime.Now,
                Ball1 = GetBall(data, 0),
                Ball2 = GetBall(data, 1),
                Ball3 = GetBall(data, 2),
                Ball4 = GetBall(data, 3),
                Ball5 = GetBall(data, 4),
                Ball6 = GetBall(data, 5),
                Ball7 = GetBall(data, 6),
                SpecialCode = GetBall(data, 6),
                LotteryType = lotteryType,
                CreatedAt = DateTime.Now
            };
            return issue;
        }

        private static string GetBall(JObject data, int index)
        {
            var numbers = data["numbers"] as JArray;
            // An absent array or an index past its end gives "00", so short arrays are padded with
            // "00". A value of 7 becomes "07".
            if (numbers == null || index >= numbers.Count) return "00";
            // A JSON null element also gives "00".
            return numbers[index]?.ToObject<int?>()?.ToString("D2") ?? "00";
        }

        private LotteryIssue ParseIssueFromJson(string json, string lotteryType)
        {
            var data = JsonConvert.DeserializeObject<JObject>(json);
            // DeserializeObject returns null for literal JSON null text; this line turns that case
            // into an exception for the caller.
            if (data == null) throw new InvalidOperationException("[HTTP数据源] 响应不是有效JSON对象");
            return CreateLotteryIssueFromJObject(data, lotteryType);
        }

        private List<LotteryIssue> ParseIssuesFromJson(string json, string lotteryType)
        {
            var issues = new List<LotteryIssue>();

            try
            {
                var data = JsonConvert.DeserializeObject<JObject>(json);
                if (data == null)
                {
                    LogHelper.LogError("[HTTP数据源] JSON根对象为空");
                    return issues;
                }

                var issuesArray = data["issues"];
                // Expects a root object holding an issues array, such as {"issues":[{...}]}.
                // Anything else is logged and gives an empty list.
                if (issuesArray == null || issuesArray.Type != JTokenType.Array)
                {
                    LogHelper.LogWarning("[HTTP数据源] JSON中缺少 issues 数组，返回空列表");
                    return issues;
                }

                foreach (var item in issuesArray)
                {
                    // Array items that are not objects are skipped without logging.
                    if (item is JObject itemObj)
                    {
                        issues.Add(CreateLotteryIssueFromJObject(itemObj, lotteryType));
                    }
                }
            }
            catch (Exception ex)
            {
                // Issues parsed before the exception stay in the returned list, so one bad item
                // yields a partial result.
                LogHelper.LogError($"[HTTP数据源] JSON解析失败: {ex.Message}");
            }

            return issues;
        }

        public void Dispose()
        {
            // After this call, later fetches on this instance fail.
            _httpClient?.Dispose();
        }
    }
}
