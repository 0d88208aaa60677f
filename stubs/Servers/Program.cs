// Stands in for every outside host of TalleNia and CP_ChartAnalysis, on one local port
// (http://127.0.0.1:5041 unless --urls says otherwise; loopback addresses only):
//   H1 draw history   setting DrawHistoryBaseUrl       GET /api/result
//   H2 latest draw    setting LatestDrawBaseUrl        GET /USR/API/Result/getNewResultNumber.jsp
//   H3 own backend    setting ApiBaseUrl               draw proxy, licence, chat, skills, version, admin, feedback
//   H4 training sync  setting DataSyncServerUrl        /api/training/audit/batch, /api/training/weights
//   H5 LLM            setting LLMBaseUrl (…/v1)        POST /v1/chat/completions (OpenAI-compatible)
// Shapes follow the code that reads them (see the comment on each group).
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Models.AI;
using CP_ChartAnalysis.Data.Services;
using Microsoft.AspNetCore.Http.Json;
using Newtonsoft.Json;
using TalleNia.StubServers;

var app = StandInServer.Build(args);
if (app == null) return 2;
app.Run();
return 0;

namespace TalleNia.StubServers
{
    /// <summary>Builds the stand-in (not started): <c>Build(["--urls", "http://127.0.0.1:0"])</c>, then StartAsync.
    /// Null when a --urls address is not loopback.</summary>
    public static class StandInServer
    {
        public static WebApplication? Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
                builder.WebHost.UseUrls("http://127.0.0.1:5041");
            foreach (var url in builder.Configuration["urls"]!.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var host = new Uri(url.Replace("*", "unspecified").Replace("+", "unspecified")).Host;
                if (host is not ("127.0.0.1" or "localhost" or "[::1]"))
                {
                    Console.Error.WriteLine($"Refusing to listen on {url}: this stand-in only listens on 127.0.0.1.");
                    return null;
                }
            }
            builder.Services.Configure<JsonOptions>(o => o.SerializerOptions.Encoder = Json.Options.Encoder);
            builder.Services.AddSingleton<TrainingStore>();
            builder.Services.AddSingleton<SkillStore>();
            builder.Services.AddSingleton<CustomerStore>();
            builder.Services.AddSingleton<NoticeStore>();
            builder.Services.AddSingleton<FeedbackStore>();
            var app = builder.Build();

            // ---- H1 / H2 / H3 draw proxy: read by MobileLotteryApiClient.ParsePageIssues / ParseSingleIssue ----
            // Page: {"body":{"issuelist":[item…]}}, newest first. Item: {"result":{"displayballs":[7 ints],
            // "displayAnimals_native":[7 names]},"issue":{"issue":int,"subissue":int,"displayissue":"…","createtime":"yyyy-MM-dd HH:mm:ss"}}.
            static object Page(string? cbid, int? page, int? size)
            {
                int pageNumber = Math.Max(1, page ?? 1), pageSize = Math.Clamp(size ?? 20, 1, 100);
                var draws = Draws.Newest(Code(cbid), (pageNumber - 1) * pageSize, pageSize);
                return new { body = new { issuelist = draws.Select(d => d.ToJson()).ToList() } };
            }
            static object Latest(string? cbid) => Draws.Newest(Code(cbid), 0, 1)[0].ToJson();
            static string Code(string? cbid) => string.IsNullOrWhiteSpace(cbid) ? "CBMO5HK" : cbid.Trim();

            app.MapGet("/api/result", (string? cbid, int? page, int? pagesize) => Page(cbid, page, pagesize));
            app.MapGet("/USR/API/Result/getNewResultNumber.jsp", (string? txtCBID) => Latest(txtCBID));
            app.MapGet("/api/vote/proxy/latest", (string? cbid) => Latest(cbid));
            app.MapGet("/api/vote/proxy/recent", (string? cbid, int? page, int? pageSize) => Page(cbid, page, pageSize));

            // ---- H3 licence: read by TalleNia RegistrationViewModel (System.Net.Http.Json, camelCase) ----
            // Every answer is 200 with success=false, so the app shows the message; no key, trial or date passes.
            // activate → ActivationResult{success,token,expirationDate?,isPermanent,remark,message} (no token, no date);
            // trial/start and trial/status → TrialRecordResponse{success,startTime,expiryTime} without the times.
            app.MapPost("/api/license/activate", () => new
            {
                success = false,
                isPermanent = false,
                remark = "",
                message = "注册码无效或已失效，授权服务器不接受此激活。",
            });
            app.MapPost("/api/license/trial/start", () => new
            {
                success = false,
                message = "该设备不能开始试用。",
            });
            app.MapGet("/api/license/trial/status/{machineCode}", (string machineCode) => new
            {
                success = false,
                message = $"机器码 {machineCode} 没有试用记录。",
            });

            // ---- H3 chat advisor: for the app's VoteService.AskAdvisorAsync (ChatViewModel reads Text, Severity, Timestamp) ----
            // Request {question (or message), lotteryType, provider, apiKey, model, baseUrl}; the key is neither kept nor used.
            // Reply {text, severity: "Info" | "Warning" (nothing to read in the question), timestamp}.
            app.MapPost("/api/chat/ask", (AskRequest req) =>
            {
                var question = req.Question ?? req.Message;
                if (string.IsNullOrWhiteSpace(question)) return Results.BadRequest(new { message = "question is empty" });
                var count = PromptCount.Of(question);
                var book = new Draws.ZodiacBook();
                var cbid = MobileLotteryApiClient.GetCbid(req.LotteryType ?? "");
                var last = Draws.Newest(cbid, 0, 1)[0];
                var text = Answers.Describe(count, book);
                var inLast = count.Numbers.Select(p => p.Key).Intersect(last.Balls).ToList();
                text += $"\n{cbid} 最新一期 {last.DisplayIssue} 开出: {string.Join(" ", last.Balls.Select(b => b.ToString("D2")))}" +
                        (count.Numbers.Count == 0 ? "" : $"；提问号码中本期开出{inLast.Count}个");
                return Results.Ok(new { text, severity = count.IsEmpty ? "Warning" : "Info", timestamp = DateTime.Now });
            });

            // ---- H3 shared skills: MobileLotteryApiClient.PostSkillAsync / GetGlobalSkillsAsync ----
            // report body {LotteryType, SkillContent, WinRate, DeviceId}; global → [{"skillContent", …}].
            app.MapPost("/api/training/skills/report", (SkillReport r, SkillStore skills) =>
            {
                if (string.IsNullOrWhiteSpace(r.SkillContent)) return Results.BadRequest(new { success = false, message = "SkillContent is empty" });
                skills.Add(r);
                return Results.Ok(new { success = true });
            });
            app.MapGet("/api/training/skills/global", (string? lotteryType, SkillStore skills) => skills.Global(lotteryType));

            // ---- H3 version: SettingsViewModel.ManualCheckUpdateAsync reads the library's VersionInfo ----
            // The latest version is the setting LatestVersion (--LatestVersion 9.9.9), by default this build's own.
            app.MapGet("/api/version/check", (HttpRequest http, string? currentVersion) =>
            {
                var v = typeof(TrainingStore).Assembly.GetName().Version!.ToString(3);
                return new VersionInfo
                {
                    CurrentVersion = currentVersion ?? "",
                    LatestVersion = app.Configuration["LatestVersion"] ?? v,
                    MinRequiredVersion = v,
                    ReleaseDate = File.GetLastWriteTimeUtc(typeof(TrainingStore).Assembly.Location).ToString("yyyy-MM-dd"),
                    DownloadUrl = $"{http.Scheme}://{http.Host}/Download/",
                    ReleaseNotes = "stand-in server",
                    IsMandatory = false,
                };
            });

            // ---- H3 feedback: SettingsViewModel.SubmitFeedbackAsync posts {content, machineCode, appVersion, platform, lotteryType} ----
            app.MapPost("/api/feedback", (Feedback f, FeedbackStore store) =>
                string.IsNullOrWhiteSpace(f.Content)
                    ? Results.BadRequest(new { success = false, message = "content is empty" })
                    : Results.Ok(new { success = true, id = store.Add(f) }));

            // ---- H3 admin: TalleNia CustomerAdminService and NoticeAdminService (System.Net.Http.Json, camelCase) ----
            // customers → {items:[CustomerListItemDto]}; revoke → 404 for an unknown licence. Generating a licence
            // is a licence request and is refused like all of them: no licence or registration code is made.
            app.MapGet("/api/admin/customers", (int? page, int? pageSize, string? search, int? daysToExpire, CustomerStore store) =>
                new { items = store.Page(page ?? 1, pageSize ?? 20, search, daysToExpire) });
            app.MapPost("/api/admin/customers/{licenseId}/revoke", (string licenseId, CustomerStore store) =>
                store.Revoke(licenseId) ? Results.Ok(new { success = true }) : Results.NotFound(new { success = false, message = $"没有授权 {licenseId}" }));
            app.MapPost("/api/admin/licenses/generate", () => new
            {
                success = false,
                message = "授权服务器不签发授权。",
            });
            // notices → [NoticeMessageDto]; POST with Id 0 adds, another id updates (404 when it does not exist).
            app.MapGet("/api/admin/notices", (NoticeStore store) => store.All());
            app.MapPost("/api/admin/notices", (Notice n, NoticeStore store) =>
                store.Upsert(n) is { } saved ? Results.Ok(saved) : Results.NotFound(new { success = false, message = $"没有消息 #{n.Id}" }));
            app.MapDelete("/api/admin/notices/{id:int}", (int id, NoticeStore store) =>
                store.Delete(id) ? Results.Ok(new { success = true }) : Results.NotFound(new { success = false, message = $"没有消息 #{id}" }));

            // ---- H5 LLM, OpenAI-compatible: LLMService.CallOpenAICompatAsync reads choices[0].message.content ----
            app.MapPost("/v1/chat/completions", (ChatCompletionRequest req) =>
            {
                var msgs = (req.Messages ?? new()).Select(m => (m.Role ?? "", m.Content ?? "")).ToList();
                if (msgs.Count == 0) return Results.BadRequest(new { error = new { message = "messages is empty" } });
                var content = Answers.Complete(msgs);
                return Results.Ok(new
                {
                    id = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12],
                    @object = "chat.completion",
                    created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    model = req.Model ?? "stub",
                    choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" } },
                    usage = new { prompt_tokens = msgs.Sum(m => m.Item2.Length), completion_tokens = content.Length, total_tokens = msgs.Sum(m => m.Item2.Length) + content.Length },
                });
            });

            // ---- H4 training sync: DataSyncService (Newtonsoft, PascalCase: TrainingAuditPackage in, WeightsResponse out) ----
            app.MapPost("/api/training/audit/batch", async (HttpRequest http, TrainingStore store) =>
            {
                using var reader = new StreamReader(http.Body);
                TrainingAuditPackage? pkg;
                try { pkg = JsonConvert.DeserializeObject<TrainingAuditPackage>(await reader.ReadToEndAsync()); }
                catch (Newtonsoft.Json.JsonException) { pkg = null; }
                if (pkg == null || string.IsNullOrEmpty(pkg.DeviceId))
                    return Newton(new { Success = false, Message = "not a TrainingAuditPackage" }, 400);
                if (pkg.Signature != TrainingStore.Sign(pkg))
                    return Newton(new { Success = false, Message = "signature does not match DeviceId|GeneratedUtc.Ticks|Audits.Count" }, 400);
                int added = store.Add(pkg);
                return Newton(new { Success = true, pkg.PackageId, Received = pkg.Audits?.Count ?? 0, Added = added });
            });
            app.MapGet("/api/training/weights", (string? device, TrainingStore store) => Newton(store.Weights(device)));

            static IResult Newton(object o, int status = 200) =>
                Results.Content(JsonConvert.SerializeObject(o), "application/json", System.Text.Encoding.UTF8, status);

            return app;
        }
    }
}

record AskRequest(string? Question, string? Message, string? LotteryType, string? Provider, string? ApiKey, string? Model, string? BaseUrl);
record ChatMessage(string? Role, string? Content);
record ChatCompletionRequest(string? Model, List<ChatMessage>? Messages, double? Temperature, int? Max_Tokens);
