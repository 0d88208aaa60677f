/*
 * Downloads lottery draw results over HTTP and turns the JSON into LotteryIssue objects, through
 * one shared instance and one HttpClient. A caller's lottery type is first resolved to a cbid by
 * GetCbid. The direct mobile endpoints are tried first, then a proxy on the app's own backend; the
 * multi-page fetch can also fall back to a local JSON cache. Network results are announced through
 * IssuesDownloaded, and cached results are not. Concurrent FetchRecentAsync calls with the same
 * type and count share one running task through _pendingRequests. The class also posts and reads
 * shared skill texts on the backend.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Business.Services;

namespace CP_ChartAnalysis.Data.Services
{
    public class MobileLotteryApiClient : IDisposable
    {
        /// <summary>
        /// Lazy's default thread-safety mode runs the private constructor once, even when the first
        /// accesses to Instance happen at the same moment.
        /// </summary>
        private static readonly Lazy<MobileLotteryApiClient> _lazy = new Lazy<MobileLotteryApiClient>(() => new MobileLotteryApiClient());
        public static MobileLotteryApiClient Instance => _lazy.Value;
        /// <summary>
        /// Handlers receive the lottery type exactly as the caller passed it, not the resolved
        /// cbid, together with the issues just parsed.
        /// </summary>
        public static event Action<string, List<LotteryIssue>>? IssuesDownloaded;

        /// <summary>
        /// A fresh copy is built on every get. Default keys are friendly type names that map to
        /// cbids, while custom lotteries are keyed by their cbid and map to themselves. A custom
        /// cbid that equals a default key does not replace that default entry.
        /// </summary>
        public static Dictionary<string, string> CbidMap
        {
            get
            {
                var dict = new Dictionary<string, string>(_defaultCbidMap);
                var customs = CustomLotteryService.Instance.GetAll();
                foreach (var custom in customs)
                {
                    if (!dict.ContainsKey(custom.Cbid))
                        dict[custom.Cbid] = custom.Cbid;
                }
                return dict;
            }
        }

        /// <summary>
        /// Built the same way as CbidMap: custom lotteries add their Name under their cbid, and
        /// default keys are never replaced.
        /// </summary>
        public static Dictionary<string, string> DisplayNames
        {
            get
            {
                var dict = new Dictionary<string, string>(_defaultDisplayNames);
                var customs = CustomLotteryService.Instance.GetAll();
                foreach (var custom in customs)
                {
                    if (!dict.ContainsKey(custom.Cbid))
                        dict[custom.Cbid] = custom.Name;
                }
                return dict;
            }
        }
        /// <summary>
        /// Shared by every request of the instance, including the proxy and skill calls, so its
        /// headers and 15-second timeout apply to all of them.
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// GetCbid checks this table first. Its values are also accepted there as cbids passed in
        /// directly.
        /// </summary>
        private static readonly Dictionary<string, string> _defaultCbidMap = new Dictionary<string, string>
        {
            { "Valrelia5Min", "CBMO5HK" },
            { "HK", "CBHK" },
            { "OldValrelia", "CBMOLHK" },
            { "NewValrelia", "CBMACHK" }
        };

        private static readonly Dictionary<string, string> _defaultDisplayNames = new Dictionary<string, string>
        {
            { "Valrelia5Min", "澳彩5分钟" },
            { "HK", "港彩" },
            { "OldValrelia", "老澳门" },
            { "NewValrelia", "新澳门" }
        };

        // Paths only: the hosts come from the settings DrawHistoryBaseUrl and LatestDrawBaseUrl.
        private const string PAGE_API = "/api/result?cbid={0}&page={1}&pagesize={2}";
        /// <summary>
        /// {0} takes the cbid. Callers append "&amp;_t=" plus the current Unix milliseconds because
        /// the path already holds a query string, which gives each request a distinct URL.
        /// </summary>
        private const string LATEST_API = "/USR/API/Result/getNewResultNumber.jsp?txtCBID={0}";
        
        // 防止短时间内对同一源发起重复并发请求的机制
        private readonly ConcurrentDictionary<string, Task<List<LotteryIssue>>> _pendingRequests = new();

        /// <summary>
        /// Private so that only the Lazy in _lazy can create the instance.
        /// </summary>
        private MobileLotteryApiClient()
        {
            var handler = new HttpClientHandler();
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(15)
            };

            // These browser-style headers go out with every request, the backend calls included.
            _httpClient.DefaultRequestHeaders.Add("User-Agent",
                "Mozilla/5.0 (Linux; Android 11; Pixel 5) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.0.0 Mobile Safari/537.36");
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/json, */*; q=0.01");
            _httpClient.DefaultRequestHeaders.Add("Accept-Language", "zh-CN,zh;q=0.9");
            _httpClient.DefaultRequestHeaders.Add("Referer", "https://cccpw.cc/");
            _httpClient.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest");
        }

        /// <summary>
        /// Resolution order: an empty value gives "CBMO5HK"; a default key gives its cbid ("HK"
        /// gives "CBHK"); a custom lottery matching by cbid or by name gives its cbid; a default
        /// cbid such as "CBHK" passed directly is returned unchanged. Any other string silently
        /// gives "CBMO5HK".
        /// </summary>
        public static string GetCbid(string lotteryType)
        {
            if (string.IsNullOrEmpty(lotteryType)) return "CBMO5HK";

            if (_defaultCbidMap.TryGetValue(lotteryType, out var cbid)) return cbid;

            var customs = CustomLotteryService.Instance.GetAll();
            var custom = customs.FirstOrDefault(l => l.Cbid == lotteryType || l.Name == lotteryType);
            if (custom != null) return custom.Cbid;

            // If the passed lotteryType already IS a valid CBID, return it directly
            if (_defaultCbidMap.Values.Contains(lotteryType)) return lotteryType;

            return "CBMO5HK";
        }

        /// <summary>
        /// 获取最新1期——直接用 newest API，一步到位
        /// </summary>
        public async Task<LotteryIssue?> FetchLatestAsync(string lotteryType)
        {
            var cbid = GetCbid(lotteryType);
            try
            {
                // The query placeholder is filled only after the base URL and the _t parameter are
                // joined, so string.Format runs over the whole string.
                string url = ConfigService.Instance.LatestDrawBaseUrl + LATEST_API + $"&_t={DateTimeOffset.Now.ToUnixTimeMilliseconds()}";
                url = string.Format(url, cbid);

                // 1. 优先直连网络，拿到最新一手数据
                string? json = null;
                // Any exception here, and also a response that ParseSingleIssue rejects (missing
                // fields or fewer than seven balls), moves on to the proxy stage.
                try
                {
                    json = await _httpClient.GetStringAsync(url).ConfigureAwait(false);
                    var issue = ParseSingleIssue(json, cbid, lotteryType);
                    if (issue != null)
                    {
                        IssuesDownloaded?.Invoke(lotteryType, new List<LotteryIssue> { issue });
                        return issue;
                    }
                }
                catch (Exception) { }

                // 2. 直连失败，走代理
                var proxyJson = await FetchFromProxyAsync("latest", cbid).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(proxyJson))
                {
                    var issue = ParseSingleIssue(proxyJson, cbid, lotteryType);
                    if (issue != null)
                    {
                        IssuesDownloaded?.Invoke(lotteryType, new List<LotteryIssue> { issue });
                        return issue;
                    }
                }

                // 3. 兜底走批量
                return (await FetchRecentAsync(lotteryType, 1).ConfigureAwait(false)).FirstOrDefault();
            }
            catch (Exception)
            {
                // Any failure outside the inner try ends in null, not an exception.
                return null;
            }
        }

        /// <summary>
        /// 获取分页历史开奖数据 (对接移动端分页 API: /api/result)
        /// </summary>
        public async Task<List<LotteryIssue>> FetchPageAsync(string lotteryType, int page, int pageSize = 20, CancellationToken ct = default)
        {
            // Fetches a single page with no retry and no cache fallback. Only the direct request
            // observes ct; the proxy call ignores it.
            var cbid = GetCbid(lotteryType);
            try
            {
                string page_url = ConfigService.Instance.DrawHistoryBaseUrl + PAGE_API + $"&_t={DateTimeOffset.Now.ToUnixTimeMilliseconds()}";
                string url = string.Format(page_url, cbid, page, pageSize);

                // 1. 优先直连
                string json = await _httpClient.GetStringAsync(url, ct).ConfigureAwait(false);
                var result = ParsePageIssues(json, cbid, lotteryType);
                
                // A response that parses to zero issues is returned as an empty list without
                // trying the proxy. Only an exception sends the call to the proxy below.
                if (result.Count > 0)
                {
                    IssuesDownloaded?.Invoke(lotteryType, result);
                }
                return result;
            }
            catch (Exception ex)
            {
                _ = ex;
                // 直连失败，走代理
                var proxyJson = await FetchFromProxyAsync("recent", cbid, page, pageSize).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(proxyJson))
                {
                    var result = ParsePageIssues(proxyJson, cbid, lotteryType);
                    if (result.Count > 0)
                    {
                        IssuesDownloaded?.Invoke(lotteryType, result);
                        return result;
                    }
                }
                
                return new List<LotteryIssue>();
            }
        }

        /// <summary>
        /// 获取历史近期开奖数据 (对接移动端分页 API: /api/result)
        /// PAGE_API返回20期/页，通过翻页获取足够数量的历史数据
        /// </summary>
        public Task<List<LotteryIssue>> FetchRecentAsync(string lotteryType, int count = 100, CancellationToken ct = default)
        {
            // The key includes the count, so requests for ("HK", 100) and ("HK", 50) run
            // separately. The shared task uses the ct of whichever caller added it, and later
            // callers' tokens have no effect on it.
            string requestKey = $"{lotteryType}_{count}";
            
            // GetOrAdd 原子操作，确保同一时间同一数据的请求只复用
            var task = _pendingRequests.GetOrAdd(requestKey, _ => FetchRecentCoreAsync(lotteryType, count, ct));
            // The two-argument TryRemove deletes the entry only if it still holds this exact task.
            // A finished task is therefore dropped without touching a newer request stored under
            // the same key.
            if (task.IsCompleted)
                _pendingRequests.TryRemove(KeyValuePair.Create(requestKey, task));
            return task;
        }
        
        /// <summary>
        /// Collects pages of 20 until count issues are gathered. Example: count 100 gives 5 pages.
        /// Count 25 gives 2 pages and can gather up to 40, which are then trimmed to 25 at the end.
        /// A count of 0 or less skips the loop and returns an empty list from the cache path.
        /// </summary>
        public async Task<List<LotteryIssue>> FetchRecentCoreAsync(string lotteryType, int count, CancellationToken ct = default)
        {
            List<LotteryIssue> result = new List<LotteryIssue>();
            var cbid = GetCbid(lotteryType);
            try
            {
                int pageSize = 20;
                int pages = (int)Math.Ceiling((double)count / pageSize);

                int page = 1;
                // The loop also ends on cancellation and at the first page that yields nothing
                // from both the direct call and the proxy.
                while (page <= pages && result.Count < count)
                {
                    if (ct.IsCancellationRequested)
                        break;
                    string url = ConfigService.Instance.DrawHistoryBaseUrl + PAGE_API + $"&_t={DateTimeOffset.Now.ToUnixTimeMilliseconds()}";
                    url = string.Format(url, cbid, page, pageSize);

                    List<LotteryIssue>? pageIssues = null;
                    int retry = 0;
                    // Up to two direct attempts are made. The 0.5-second pause follows only an
                    // exception on the first attempt; a response that parses to zero issues is
                    // retried at once.
                    while (retry < 2)
                    {
                        try
                        {
                            // 单次请求设置10秒超时（原本15秒）
                            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                            // The linked source stops the request after 10 seconds or when ct is
                            // cancelled, whichever comes first, and the client's own 15-second
                            // timeout still applies.
                            timeoutCts.CancelAfter(TimeSpan.FromSeconds(10));
                            string json = await _httpClient.GetStringAsync(url, timeoutCts.Token).ConfigureAwait(false);
                            pageIssues = ParsePageIssues(json, cbid, lotteryType);
                            
                            // 如果解析成功且数量大于0则跳出重试，如果解析失败或为0则继续下面逻辑可能触发一次重试
                            if (pageIssues != null && pageIssues.Count > 0)
                                break;
                        }
                        catch (Exception ex)
                        {
                            _ = ex;
                            if (retry == 0)
                                await Task.Delay(500, ct); // 失败后休息0.5s重试
                        }
                        retry++;
                    }

                    // 核心直连失败，启动官方代理Fallback
                    if (pageIssues == null || pageIssues.Count == 0)
                    {
                        try
                        {
                            // The proxy is asked for the same page and page size that failed
                            // directly. A null or empty reply leaves pageIssues empty.
                            var proxyJson = await FetchFromProxyAsync("recent", cbid, page, pageSize).ConfigureAwait(false);
                            if (!string.IsNullOrEmpty(proxyJson))
                            {
                                pageIssues = ParsePageIssues(proxyJson, cbid, lotteryType);
                            }
                        }
                        catch { }
                    }

                    // A page with no issues ends paging, but the pages already gathered are kept
                    // and returned.
                    if (pageIssues == null || pageIssues.Count == 0)
                        break;

                    foreach (var pi in pageIssues)
                    {
                        // Issues are deduplicated by IssueNumber, and the first occurrence wins.
                        if (!result.Any(r => r.IssueNumber == pi.IssueNumber))
                            result.Add(pi);
                    }

                    pageIssues = null;
                    page++;
                }

                // 只有在内存 result 真正非空时才保存
                if (result.Count > 0)
                {
                    // The cache and the event both receive every gathered issue, unsorted and
                    // possibly more than count. Only the returned list is sorted newest first and
                    // trimmed to count.
                    SaveCache(lotteryType, result);
                    IssuesDownloaded?.Invoke(lotteryType, result);
                    return result.OrderByDescending(x => x.DrawTime).Take(count).ToList();
                }

                // 当前源抓取失败且内存为空时，读取本地缓存兜底
                var cached = LoadCache(lotteryType);
                if (cached != null)
                    return cached.OrderByDescending(x => x.DrawTime).Take(count).ToList();

                return result;
            }
            catch (Exception)
            {
                return new List<LotteryIssue>();
            }
            finally
            {
                // Runs when the core fetch ends, whether it succeeded, failed or was cancelled.
                // The key is removed whatever task it holds, so the next FetchRecentAsync with
                // this type and count starts a new download.
                string key = $"{lotteryType}_{count}";
                _pendingRequests.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Takes no cancellation token and turns any failure into null, which callers treat as "no
        /// proxy data".
        /// </summary>
        private async Task<string?> FetchFromProxyAsync(string action, string cbid, int page = 1, int pageSize = 20)
        {
             try
             {
                  string endpoint = action == "latest" ? ApiRegistry.Zodiac.ProxyLatest : ApiRegistry.Zodiac.ProxyRecent;
                  // The proxy lives on the own backend (setting ApiBaseUrl). "latest" takes only
                  // the cbid, while "recent" also passes page and pageSize.
                  string url = ApiRegistry.GetFullUrl(ConfigService.Instance.ApiBaseUrl, endpoint) + "?cbid=" + cbid;
                  if (action == "recent")
                  {
                      url += $"&page={page}&pageSize={pageSize}";
                  }
                  return await _httpClient.GetStringAsync(url).ConfigureAwait(false);
             }
             catch (Exception) 
             { 
                 return null; 
             }
        }

        /// <summary>
        /// Returns true only for a success status code, and false on any exception. The DeviceId is
        /// the first 8 hex characters of a new Guid on each call, so separate reports carry
        /// unrelated ids.
        /// </summary>
        public async Task<bool> PostSkillAsync(string lotteryType, string content, double rate = 0.0)
        {
             try 
             {
                  var url = ApiRegistry.GetFullUrl(ConfigService.Instance.ApiBaseUrl, "/api/training/skills/report");
                  var payload = JsonConvert.SerializeObject(new { LotteryType = lotteryType, SkillContent = content, WinRate = rate, DeviceId = "Device-" + Guid.NewGuid().ToString().Substring(0, 8) });
                  var resp = await _httpClient.PostAsync(url, new StringContent(payload, System.Text.Encoding.UTF8, "application/json"));
                  return resp.IsSuccessStatusCode;
             }
             catch (Exception) { return false; }
        }

        /// <summary>
        /// Expects a JSON array of objects and keeps their non-empty "skillContent" values. Any
        /// other response shape, or any request failure, yields an empty list.
        /// </summary>
        public async Task<List<string>> GetGlobalSkillsAsync(string lotteryType)
        {
             try 
             {
                  var url = ApiRegistry.GetFullUrl(ConfigService.Instance.ApiBaseUrl, "/api/training/skills/global?lotteryType=" + lotteryType);
                  var resp = await _httpClient.GetStringAsync(url);
                  var arr = JsonConvert.DeserializeObject<List<JObject>>(resp);
                  return arr?.Select(x => x["skillContent"]?.ToString() ?? "").Where(s => !string.IsNullOrEmpty(s)).ToList() ?? new List<string>();
             }
             catch (Exception) { return new List<string>(); }
        }


        /// <summary>
        /// Overwrites the whole file for this lottery type. Write errors are swallowed, so a failed
        /// save does not affect the fetched result.
        /// </summary>
        private void SaveCache(string lotteryType, List<LotteryIssue> issues)
        {
            try
            {
                string path = GetCachePath(lotteryType);
                string json = JsonConvert.SerializeObject(issues);
                System.IO.File.WriteAllText(path, json, System.Text.Encoding.UTF8);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the deserialized list, or an empty list when the file is absent, unreadable or
        /// holds JSON null.
        /// </summary>
        private List<LotteryIssue>? LoadCache(string lotteryType)
        {
            try
            {
                string path = GetCachePath(lotteryType);
                if (System.IO.File.Exists(path))
                {
                    string json = System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8);
                    return JsonConvert.DeserializeObject<List<LotteryIssue>>(json) ?? new List<LotteryIssue>();
                }
            }
            catch (Exception) { }
            return new List<LotteryIssue>();
        }

        /// <summary>
        /// Creates the folder when needed. Example: lottery type "HK" gives
        /// LocalApplicationData\Cache\recent_HK.json.
        /// </summary>
        private string GetCachePath(string lotteryType)
        {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cache");
            if (!System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, $"recent_{lotteryType}.json");
        }

        #region JSON 解析

        /// <summary>
        /// 解析 newest 接口（直接返回单期）
        /// { "result": { "displayballs": ..., "displayAnimals_native": [...] }, "issue": { "subissue": int, "issue": int, "displayissue": "string", "createtime": "string" } }
        /// </summary>
        private LotteryIssue? ParseSingleIssue(string json, string cbid, string lotteryType)
        {
            // A missing "subissue" or "issue" counts as 0. A missing "createtime" becomes the
            // current time, formatted here and parsed back by ParseDateTime.
            try
            {
                var jObj = JObject.Parse(json);
                var resultData = jObj["result"];
                var issueData = jObj["issue"];
                if (resultData == null || issueData == null) return null;

                int subIssue = issueData["subissue"]?.Value<int>() ?? 0;
                int issueVal = issueData["issue"]?.Value<int>() ?? 0;
                string? displayIssue = issueData["displayissue"]?.ToString();
                string createTime = issueData["createtime"]?.ToString() ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                string issueNumber = BuildIssueNumber(cbid, issueVal, subIssue, displayIssue ?? "");
                DateTime drawTime = ParseDateTime(createTime);

                var balls = ParseBalls(resultData["displayballs"]);
                var zodiacs = ParseZodiacs(resultData["displayAnimals_native"]);

                return BuildLotteryIssue(issueNumber, drawTime, balls, zodiacs, lotteryType);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 解析 page 接口（返回列表，每项格式同 newest 但是列表）
        /// </summary>
        private List<LotteryIssue> ParsePageIssues(string json, string cbid, string lotteryType)
        {
            // Accepts two shapes: {"body":{"issuelist":[...]}}, whose items look like the
            // single-issue response, or a top-level "list" array handled by ParseListFormat. Any
            // other shape yields an empty list.
            List<LotteryIssue> issues = new List<LotteryIssue>();
            try
            {
                var jObj = JObject.Parse(json);
                
                // 1. 尝试移动端格式: { "body": { "issuelist": [...] } }
                var body = jObj["body"];
                if (body == null)
                {
                    if (jObj["list"] is JArray cbListArr) 
                    {
                        return ParseListFormat(cbListArr, cbid, lotteryType);
                    }
                    return issues;
                }
                var issueListArr = body["issuelist"] as JArray;
                if (issueListArr == null || issueListArr.Count == 0) return issues;

                foreach (var item in issueListArr)
                {
                    // Each item has its own try, so one malformed item is skipped without losing
                    // the rest of the page.
                    try
                    {
                        var resultData = item["result"];
                        var issueData = item["issue"];
                        if (resultData == null || issueData == null) continue;

                        int subIssue = issueData["subissue"]?.Value<int>() ?? 0;
                        int issueVal = issueData["issue"]?.Value<int>() ?? 0;
                        string? displayIssue = issueData["displayissue"]?.ToString();
                        string createTime = issueData["createtime"]?.ToString() ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                        string issueNumber = BuildIssueNumber(cbid, issueVal, subIssue, displayIssue ?? "");
                        DateTime drawTime = ParseDateTime(createTime);

                        var balls = ParseBalls(resultData["displayballs"]);
                        var zodiacs = ParseZodiacs(resultData["displayAnimals_native"]);

                        var li = BuildLotteryIssue(issueNumber, drawTime, balls, zodiacs, lotteryType);
                        if (li != null) issues.Add(li);
                    }
                    catch { }
                }
            }
            catch (Exception) { }
            return issues;
        }

        /// <summary>
        /// Items in this shape have no animals, so the zodiac fields stay blank. The issue number
        /// is cbid, a dash and the raw subissue string, without padding: subissue "42" under "CBHK"
        /// gives "CBHK-42", and a missing subissue gives "CBHK-000".
        /// </summary>
        private List<LotteryIssue> ParseListFormat(JArray listArr, string cbid, string lotteryType)
        {
            var issues = new List<LotteryIssue>();
            foreach (var item in listArr)
            {
                try
                {
                    var balls = ParseBalls(item["displayballs"]);
                    string subIssue = item["subissue"]?.ToString() ?? "000";
                    DateTime drawTime = ParseDateTime(item["starttime"]?.ToString() ?? "");
                    
                    var li = BuildLotteryIssue(cbid + "-" + subIssue, drawTime, balls, new List<string>(), lotteryType);
                    if (li != null) issues.Add(li);
                }
                catch { }
            }
            return issues;
        }

        /// <summary>
        /// The three cbids "CBHK", "CBMOLHK" and "CBMACHK" get cbid-year-number. The year is the
        /// first four digits of displayIssue when it is longer than 4 characters and numeric, and
        /// otherwise the current year. The number is issueVal, except that "CBMOLHK"/"CBMACHK" with
        /// issueVal above 20000000 take the rest of displayIssue: "1234056" gives year 1234, number
        /// 56, printed "056". Every other cbid gives cbid-issueVal-subIssue, so "CBMO5HK" with
        /// 12345 and 7 gives "CBMO5HK-12345-007".
        /// </summary>
        private static string BuildIssueNumber(string cbid, int issueVal, int subIssue, string displayIssue)
        {
            bool isNewStyle = issueVal > 20000000;
            
            if (cbid == "CBHK" || cbid == "CBMOLHK" || cbid == "CBMACHK")
            {
                int year = DateTime.Now.Year;
                int no = issueVal;
                if (!string.IsNullOrEmpty(displayIssue) && displayIssue.Length > 4)
                {
                    if (int.TryParse(displayIssue.Substring(0, 4), out int y))
                    {
                        year = y;
                        if ((cbid == "CBMOLHK" || cbid == "CBMACHK") && isNewStyle)
                        {
                            if (int.TryParse(displayIssue.Substring(4), out int n))
                                no = n;
                        }
                    }
                }
                return $"{cbid}-{year}-{no:D3}";
            }
            else
            {
                return $"{cbid}-{issueVal}-{subIssue:D3}";
            }
        }

        /// <summary>
        /// Accepts a JSON array or a comma-separated string and left-pads each value to two digits.
        /// For example, "1, 23,5" gives "01", "23", "05".
        /// </summary>
        private static List<string> ParseBalls(JToken? displayballs)
        {
            var balls = new List<string>();
            if (displayballs is JArray ba)
            {
                balls = ba.Select(x => x?.ToString()?.PadLeft(2, '0') ?? "00").ToList();
            }
            else if (displayballs != null)
            {
                balls = displayballs.ToString().Split(',').Select(s => s.Trim().PadLeft(2, '0')).ToList();
            }
            return balls;
        }

        /// <summary>
        /// Only a JSON array is read. Any other token, or null, gives an empty list, which leaves
        /// the animal fields blank.
        /// </summary>
        private static List<string> ParseZodiacs(JToken? displayAnimals)
        {
            if (displayAnimals is JArray za)
            {
                return za.Select(x => x?.ToString() ?? "").ToList();
            }
            return new List<string>();
        }

        /// <summary>
        /// Returns null when fewer than seven balls are present, so every parser drops such draws,
        /// and balls beyond the seventh are ignored. The seventh ball fills both Ball7 and
        /// SpecialCode. Each ColorN is derived from BallN by WaveColorHelper.
        /// </summary>
        private static LotteryIssue? BuildLotteryIssue(string issueNumber, DateTime drawTime, List<string> balls, List<string> zodiacs, string lotteryType)
        {
            if (balls == null || balls.Count < 7) return null;

            var issue = new LotteryIssue
            {
                IssueNumber = issueNumber,
                DrawTime = drawTime,
                Ball1 = balls.Count > 0 ? balls[0] : "00",
                Ball2 = balls.Count > 1 ? balls[1] : "00",
                Ball3 = balls.Count > 2 ? balls[2] : "00",
                Ball4 = balls.Count > 3 ? balls[3] : "00",
                Ball5 = balls.Count > 4 ? balls[4] : "00",
                Ball6 = balls.Count > 5 ? balls[5] : "00",
                Ball7 = balls.Count > 6 ? balls[6] : "00",
                SpecialCode = balls.Count > 6 ? balls[6] : "00",
                Animal1 = zodiacs.Count > 0 ? zodiacs[0] : "",
                Animal2 = zodiacs.Count > 1 ? zodiacs[1] : "",
                Animal3 = zodiacs.Count > 2 ? zodiacs[2] : "",
                Animal4 = zodiacs.Count > 3 ? zodiacs[3] : "",
                Animal5 = zodiacs.Count > 4 ? zodiacs[4] : "",
                Animal6 = zodiacs.Count > 5 ? zodiacs[5] : "",
                Animal7 = zodiacs.Count > 6 ? zodiacs[6] : "",
                LotteryType = lotteryType,
                CreatedAt = DateTime.Now
            };

            issue.Color1 = Core.Helpers.WaveColorHelper.GetColorHex(issue.Ball1);
            issue.Color2 = Core.Helpers.WaveColorHelper.GetColorHex(issue.Ball2);
            issue.Color3 = Core.Helpers.WaveColorHelper.GetColorHex(issue.Ball3);
            issue.Color4 = Core.Helpers.WaveColorHelper.GetColorHex(issue.Ball4);
            issue.Color5 = Core.Helpers.WaveColorHelper.GetColorHex(issue.Ball5);
            issue.Color6 = Core.Helpers.WaveColorHelper.GetColorHex(issue.Ball6);
            issue.Color7 = Core.Helpers.WaveColorHelper.GetColorHex(issue.Ball7);
            
            return issue;
        }

        /// <summary>
        /// TryParse uses the current culture's formats. An empty or unparseable value falls back to
        /// the current local time, so such draws sort as the newest.
        /// </summary>
        private static DateTime ParseDateTime(string s)
        {
            if (string.IsNullOrEmpty(s)) return DateTime.Now;
            if (DateTime.TryParse(s, out var dt)) return dt;
            return DateTime.Now;
        }

        #endregion

        /// <summary>
        /// Disposes the client shared by the process-wide Instance. Later requests then throw
        /// inside their try blocks, and the methods fall back as they do on any network failure.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
