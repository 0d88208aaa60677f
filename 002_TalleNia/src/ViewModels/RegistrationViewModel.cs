/*
 * Runs the activation screen by deciding whether this device has a valid licence, is in a
 * 30-minute trial, or is unlicensed, using SecureStorage keys and an HTTP licence server.
 * InitializeAsync computes the machine code off the UI thread, then calls VerifyLicenseAsync, then
 * starts the trial countdown. VerifyLicenseAsync checks in order: a signed admin-forced licence,
 * the cached expiry, the trial when there is no token, and finally an online re-activation with
 * the stored token. The activate and trial commands write the same storage keys that verification
 * reads, then switch to the app shell. The outcome is shared through GlobalDataManager.CurrentUser
 * and NotifyDataRefreshed.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CP_ChartAnalysis;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Core;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Helpers;
using CP_ChartAnalysis.Models;
using TalleNia.Services;
using TalleNia.Utils;
using TalleNia.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;

namespace TalleNia.ViewModels
{
    public partial class RegistrationViewModel : BaseViewModel
    {
        /// <summary>
        /// RSA public key in XML form, passed to CrossPlatformRSA.VerifySignature to check
        /// admin-forced licence signatures; being a public key it can verify signatures but cannot
        /// create them.
        /// </summary>
        private const string AdminLicensePublicKey = "<RSAKeyValue><Modulus>3c26n6nPtjPst8O0zlPQJSv5cxVKBnEdxJSFTCt5/wpFl4Kma0a+SXSyz7Awpzx2ococNsOJAyDlQ35nVaKtQXNIIpQFbdyBdlelCcmxMAWZp4VSGNkvC3bGP9Q+KIwHuJET5HORiF7zZDoz+DxRkI2hmwpgIq0jkCvGGOrApMuXgzoe+5ZsSlKqHSfTm1B/St90pFcQ7togq6TWXb7TBZvUotAhXwSmYbPMst1ClxZKIWUbxBEzywpKjGGIZJddEzs17UbOJyn/TEGAmF0qcNyrT4XV+CY51xF13nlDFe5K8VmRf6jsga/RNE2kxUhV2HJmBVmpqtPXoLpXmONohQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// One client per view model, built in the constructor. Its base address always ends in a
        /// slash, so relative paths such as "api/license/activate" are appended to it rather than
        /// replacing its last path segment.
        /// </summary>
        private readonly HttpClient _httpClient;

        public RegistrationViewModel()
        {
            // If reading the configuration or building the Uri throws, for example when new Uri
            // rejects a relative string, the catch below builds the client with the built-in
            // default address.
            try
            {
                // A blank configured value falls back to the built-in default address.
                var baseUrl = ConfigService.Instance.ApiBaseUrl;
                if (string.IsNullOrWhiteSpace(baseUrl))
                {
                    baseUrl = "http://203.0.113.10:5041/";
                }
                else
                {
                    // Ensure it ends with a slash
                    baseUrl = baseUrl.Trim().TrimEnd('/') + "/";
                }

                // The 25-second timeout applies to every request on this client;
                // VerifyLicenseAsync also sets its own 15-second limit on the online check.
                _httpClient = new HttpClient
                {
                    BaseAddress = new Uri(baseUrl),
                    Timeout = TimeSpan.FromSeconds(25)
                };
            }
            catch (Exception)
            {
                // Fallback on exception
                _httpClient = new HttpClient 
                { 
                    BaseAddress = new Uri("http://203.0.113.10:5041/"), 
                    Timeout = TimeSpan.FromSeconds(25) 
                };
            }
            // Title comes from BaseViewModel.
            Title = "系统激活";
        }

        /// <summary>
        /// ObservableProperty generates public properties (MachineCode, RegistrationCode, and so
        /// on) that raise change notifications. Code in this class assigns those properties,
        /// because writing the fields directly would skip the notification and the bound UI would
        /// not update.
        /// </summary>
        [ObservableProperty]
        private string machineCode = string.Empty;
        [ObservableProperty]
        private string registrationCode = string.Empty;
        [ObservableProperty]
        private string statusMessage = string.Empty;
        [ObservableProperty]
        private bool isRegistered = false;
        [ObservableProperty]
        private string machineCodeStatus = "未验证";
        [ObservableProperty]
        private Color machineCodeStatusColor = Color.FromArgb("#F87171");

        /// <summary>
        /// Keeps StartTrialTicker from starting a second countdown loop. The loop sets it when it
        /// starts and clears it in its finally block, however the loop ends.
        /// </summary>
        private bool _isTickerRunning = false;

        /// <summary>
        /// Set only after a full successful initialization, so a run that fails part way leaves it
        /// false and the next call tries again.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// Initial count 1 and maximum 1, so only one caller at a time runs the initialization
        /// body.
        /// </summary>
        private readonly SemaphoreSlim _initSemaphore = new(1, 1);

        /// <summary>
        /// Double-checked initialization: a fast check without the lock, then a second check after
        /// waiting on the semaphore. Concurrent callers wait for the first one and then return
        /// without repeating the work.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (_isInitialized) return;
            await _initSemaphore.WaitAsync();
            try
            {
                // Second check: a caller that waited while another finished initializing returns
                // here.
                if (_isInitialized) return;
            try
            {
                // [PERF] GetMachineCode must NOT run synchronously on UI thread
                // Wrapped in try/catch to prevent exceptions from freezing the startup flow
                try
                {
                    LogHelper.LogInfo("[RegistrationVMInitProbe] begin GetMachineCode");
                    var machineCode = await Task.Run(() =>
                    {
                        return HardwareFingerprintService.GetMachineCode();
                    });
                    // A null fingerprint is replaced with a fixed fallback, so later suffix logic
                    // and server calls always get a non-null code.
                    MachineCode = machineCode ?? "MOBILE-INIT-FALLBACK";
                    LogHelper.LogInfo($"[RegistrationVMInitProbe] done GetMachineCode len={MachineCode?.Length ?? 0}");
                    
                    string currentCode = MachineCode ?? string.Empty;
                    // The suffix is the last four characters in upper case; for example "ab12cd34"
                    // gives " (CD34)". Codes shorter than four characters get no suffix.
                    var suffix = currentCode.Length >= 4 ? " (" + currentCode.Substring(currentCode.Length - 4).ToUpper() + ")" : "";
                    MachineCodeStatus = "已就绪" + suffix;
                    MachineCodeStatusColor = Microsoft.Maui.Graphics.Color.FromArgb("#3B82F6");
                }
                catch (Exception ex)
                {
                    LogHelper.LogError("[RegistrationVMInitProbe] GetMachineCode error: " + ex.Message);
                    // The status text keeps its earlier value (initially unverified, in red) while
                    // the code takes the fallback.
                    MachineCode = "MOBILE-INIT-FALLBACK";
                }

                // Verification runs before the ticker because, when no local trial start exists,
                // it may fetch TrialStartTime from the server and store it, and the ticker reads
                // that key.
                await VerifyLicenseAsync();
                // The ticker exits by itself when a formal token exists or no trial start is
                // stored.
                StartTrialTicker();
                _isInitialized = true;
            }
            catch (Exception)
            {
                // Returning here leaves _isInitialized false, so initialization can be attempted
                // again later.
                return;
            }
            }
            finally
            {
                // Released in finally, so early returns and exceptions still free the semaphore
                // for the next caller.
                _initSemaphore.Release();
            }
        }

        /// <summary>
        /// Runs a background loop that shows the remaining trial time once a second and drops the
        /// user back to registration when the 30 minutes run out.
        /// </summary>
        private void StartTrialTicker()
        {
            if (_isTickerRunning) return;

            // Fire-and-forget: every exception inside is swallowed by the empty catch, including
            // the cancellation thrown by Task.Delay.
            _ = Task.Run(async () =>
            {
                _isTickerRunning = true;
                try
                {
                    var trialStartStr = await SecureStorage.GetAsync("TrialStartTime");
                    // Any non-empty LicenseToken counts as a formal licence, and then there is
                    // nothing to count down.
                    var hasFormalLicense = !string.IsNullOrEmpty(await SecureStorage.GetAsync("LicenseToken"));

                    if (hasFormalLicense || string.IsNullOrEmpty(trialStartStr))
                    {
                        return; // Done ticking
                    }

                    // A start value that cannot be parsed ends the task without ticking.
                    if (DateTimeOffset.TryParse(trialStartStr, out var startTime))
                    {
                        // Pulse dot for visual feedback
                        bool toggle = false;
                        
                        // The loop stops when the flag is cleared or _cts is cancelled;
                        // cancellation during the delay throws, and that lands in the empty catch.
                        while (_isTickerRunning && !_cts.IsCancellationRequested)
                        {
                            var now = DateTimeOffset.UtcNow;
                            var elapsed = now - startTime;
                            // Uses UtcNow against the stored offset-aware start. For example, a
                            // start 28m30s ago leaves 1m30s, which is shown as 01:30.
                            var remaining = TimeSpan.FromMinutes(30) - elapsed;
                            
                            // At zero or below, the update is posted to the main thread,
                            // registration is turned off, and the loop ends with return.
                            if (remaining.TotalSeconds <= 0)
                            {
                                MainThread.BeginInvokeOnMainThread(() => 
                                {
                                    StatusMessage = "试用期已结束，请激活授权";
                                    IsRegistered = false;
                                    // Replaces the root only when it is not already a
                                    // NavigationPage, resolving RegistrationPage from the DI
                                    // container and wrapping it in a new NavigationPage.
                                    if (GetRootPage() is not NavigationPage)
                                    {
                                        var reg = IPlatformApplication.Current?.Services.GetService<TalleNia.Views.RegistrationPage>();
                                        if (reg != null) UiHost.SetRootPageWithExtendedRetryAsync(new NavigationPage(reg));
                                    }
                                });
                                return;
                            }

                            // Alternates the separator between ":" and a space each second so the
                            // countdown blinks, for example "01:30" then "01 29".
                            toggle = !toggle;
                            string dot = toggle ? ":" : " ";
                            MainThread.BeginInvokeOnMainThread(() => 
                            { 
                                StatusMessage = $"试用期中 (剩余 {remaining.Minutes:D2}{dot}{remaining.Seconds:D2})"; 
                                // Re-asserts the registered state on every tick while the trial is
                                // running.
                                IsRegistered = true; 
                            });
                            // Paces the loop at one second; the _cts token lets the wait end
                            // early.
                            await Task.Delay(1000, _cts.Token);
                        }
                    }
                }
                catch { }
                finally
                {
                    // Cleared however the task ends, so a later StartTrialTicker call can start a
                    // new loop.
                    _isTickerRunning = false;
                }
            });
        }

        /// <summary>
        /// Returns true for a valid admin override, an unexpired cached QUICK_ token, a running
        /// trial, a server confirmation, or a network failure covered by the admin licence or
        /// cache. Otherwise it returns false, and any exception reaching the outer catch also gives
        /// false without changing the displayed status.
        /// </summary>
        public async Task<bool> VerifyLicenseAsync()
        {
            try
            {
                // Check admin forced license first
                var adminOverride = await VerifyAdminLicenseAsync();
                // An admin override marks the user registered but does not return yet; the
                // cached-licence and token checks below still run.
                bool hasAdminOverride = adminOverride != null;
                if (hasAdminOverride)
                {
                    IsRegistered = true;
                    await InitializeUserAsync(adminOverride!.ExpirationDate);
                }

                var cachedExpiryStr = await SecureStorage.GetAsync("LicenseExpiry");
                // IsPermanent is written with bool.ToString(), so the stored text is "True" or
                // "False".
                var cachedIsPermanent = await SecureStorage.GetAsync("IsPermanent") == "True";
                var token = await SecureStorage.GetAsync("LicenseToken");
                
                DateTime cachedExpiry = DateTime.MinValue;
                // RoundtripKind reads back the "O" round-trip format written by this class,
                // keeping the stored DateTimeKind.
                if (!string.IsNullOrEmpty(cachedExpiryStr) && DateTime.TryParse(cachedExpiryStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var tempExpiry))
                {
                    cachedExpiry = tempExpiry;
                    // For example, an expiry of tomorrow marks the user registered here; an expiry
                    // of yesterday falls through and leaves IsRegistered unchanged.
                    if (cachedIsPermanent || cachedExpiry > DateTime.Now)
                    {
                        IsRegistered = true;
                        StatusMessage = cachedIsPermanent ? "系统已永久授权" : $"系统已授权 (有效期至: {cachedExpiry:yyyy-MM-dd})";
                        
                        await InitializeUserAsync(cachedExpiry);
                        // Successful online activations always have tokens starting with ACT_
                        // Admin-forced licenses (AdminForcedLicense) start with QUICK_ or have no token
                        if (token?.StartsWith("QUICK_") == true && cachedExpiry > DateTime.Now)
                        {
                            // A QUICK_ token with an unexpired cache returns without contacting
                            // the server; every other token continues to the online check.
                            return true; 
                        }
                    }
                }
                
                // No token means no formal licence, so only the admin override or the trial can
                // grant access.
                if (string.IsNullOrEmpty(token))
                {
                    // The admin branch above already initialized the user, so the trial is not
                    // consulted.
                    if (hasAdminOverride) return true;

                    var trialStartStr = await SecureStorage.GetAsync("TrialStartTime");
                    TrialRecordResponse? serverTrial = null;
                    // Records whether a start time existed before the server lookup, so that an
                    // unparseable local value can be told apart from having no trial at all.
                    bool hadLocalStart = !string.IsNullOrEmpty(trialStartStr);

                    // If we don't have a local start time, try to fetch it from the server
                    if (!hadLocalStart)
                    {
                        try
                        {
                            // Asks the server for this machine's trial. On success the start time
                            // is stored in "O" format, so both this method and the ticker can read
                            // it locally later; any failure is silently ignored.
                            var trialResponse = await _httpClient.GetAsync($"api/license/trial/status/{MachineCode}");
                            if (trialResponse.IsSuccessStatusCode)
                            {
                                serverTrial = await trialResponse.Content.ReadFromJsonAsync<TrialRecordResponse>();
                                if (serverTrial != null && serverTrial.Success)
                                {
                                    await SecureStorage.SetAsync("TrialStartTime", serverTrial.StartTime.ToString("O"));
                                    trialStartStr = serverTrial.StartTime.ToString("O");
                                }
                            }
                        }
                        catch (Exception) 
                        { 
                        }
                    }

                    if (!string.IsNullOrEmpty(trialStartStr) && DateTimeOffset.TryParse(trialStartStr, out var offset))
                    {
                        var startTime = offset.DateTime;
                        // For example, a start 10 minutes ago leaves 20 minutes; Math.Ceiling then
                        // shows 19.2 remaining minutes as 20.
                        var elapsed = DateTime.Now - startTime;
                        var remaining = TimeSpan.FromMinutes(30) - elapsed;
                        
                        if (remaining.TotalMinutes > 0)
                        {
                            IsRegistered = true;
                            StatusMessage = $"试用期中 (剩余 {Math.Ceiling(remaining.TotalMinutes)} 分钟)";
                            // Prefers the server's ExpiryTime when it was fetched during this
                            // call; otherwise the expiry is the start plus 30 minutes.
                            var expiry = serverTrial?.ExpiryTime ?? startTime.AddMinutes(30);
                            InitializeTrialUser(expiry);
                            return true; // Still in trial
                        }
                        else
                        {
                            IsRegistered = false;
                            StatusMessage = "试用期已结束，请激活授权 (V-Expired)";
                        }
                    }
                    else if (hadLocalStart)
                    {
                        // Reached only when a locally stored start value failed to parse.
                        IsRegistered = false;
                        StatusMessage = "系统未激活 (V-Unactivated)";
                    }
                    // When no trial start exists anywhere, IsRegistered keeps whatever an earlier
                    // step set, for example true from an unexpired cached expiry.
                    return IsRegistered;
                }

                // Trigger online verification to handle expiration or revocation
                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                // The stored token is sent to the activate endpoint as the registration code. The
                // request is bounded by the 15-second token and by the client's own 25-second
                // timeout, whichever ends first.
                HttpResponseMessage response;

                try
                {
                    response = await _httpClient.PostAsJsonAsync("api/license/activate", new 
                    { 
                        machineCode = MachineCode, 
                        registrationCode = token, // Using token as key
                        platform = DeviceInfo.Platform.ToString(),
                        appVersion = AppInfo.VersionString
                    }, cts.Token);
                }
                catch (Exception ex)
                {
                    _ = ex;
                    // On a network failure, a valid admin licence or an unexpired cached licence
                    // still lets the user in. Otherwise the exception is rethrown to the outer
                    // catch, which returns false without changing the status.
                    if (await VerifyAdminLicenseAsync() != null)
                    {
                        IsRegistered = true;
                        return true;
                    }
                    // If we have a valid cached license, allow entry even if server is unreachable
                    if (IsRegistered && cachedExpiry > DateTime.Now) return true;
                    throw;
                }

                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<ActivationResult>();
                    if (result != null && result.Success)
                    {
                        // The expiry is taken from the server date; if there is none, from the
                        // cached expiry if one was parsed; otherwise it is one month from now.
                        var expiry = result.ExpirationDate ?? (cachedExpiry > DateTime.MinValue ? cachedExpiry : DateTime.Now.AddMonths(1));
                        
                        // Stores the new token only when the server returns a different, non-empty
                        // one.
                        if (!string.IsNullOrEmpty(result.Token) && result.Token != token)
                        {
                            await SecureStorage.SetAsync("LicenseToken", result.Token);
                        }

                        var timeDiff = expiry - cachedExpiry;
                        // Storage is rewritten only when the expiry moves by more than 5 minutes
                        // or permanence changes. For example, a 3-minute difference with the same
                        // permanence only refreshes the user from the cached expiry.
                        if (Math.Abs(timeDiff.TotalMinutes) > 5 || cachedIsPermanent != result.IsPermanent || (result.IsPermanent && !cachedIsPermanent))
                        {
                            await SecureStorage.SetAsync("LicenseExpiry", expiry.ToString("O"));
                            await SecureStorage.SetAsync("IsPermanent", result.IsPermanent.ToString());
                            
                            IsRegistered = true;
                            StatusMessage = result.IsPermanent ? "系统已永久授权" : $"系统已授权 (有效期至: {expiry:yyyy-MM-dd})";
                            if (!string.IsNullOrEmpty(result.Remark))
                                await SecureStorage.SetAsync("LicenseRemark", result.Remark);
                            // Refreshes CurrentUser and the status fields with the new expiry
                            // before pages are notified.
                            await InitializeUserAsync(expiry);
                            // [P4-13 FIX] 激活状态变更时通知刷新（直接触发而非依赖 CurrentUser 变化）
                            GlobalDataManager.NotifyDataRefreshed();
                        }
                        else
                        {
                            await InitializeUserAsync(cachedExpiry);
                        }
                        return true;
                    }
                    else
                    {
                        // A rejected QUICK_ token, or a rejected token alongside a valid admin
                        // licence, keeps all stored state and returns true.
                        var isAdminForced = token.StartsWith("QUICK_"); // Fallback if server has no such token, but admin license exists
                        if (!isAdminForced && await VerifyAdminLicenseAsync() != null)
                        {
                            isAdminForced = true;
                        }

                        if (isAdminForced)
                        {
                            // Admin forced license is valid, so we don't clear anything or set false
                            return true;
                        }

                        // Token invalid or subscription expired
                        SecureStorage.Remove("LicenseToken");
                        SecureStorage.Remove("LicenseExpiry");
                        SecureStorage.Remove("IsPermanent");
                        IsRegistered = false;
                        // ShowUnverified removes VIP and shows the red status; StatusMessage is
                        // assigned after it, so the server's message, when present, is the one
                        // displayed.
                        ShowUnverified();
                        StatusMessage = result?.Message ?? "授权已失效";
                        return false;
                    }
                }
                else
                {
                    // If service is unavailable/timeout and we have a stillCache-valid license, don't kick out a registered user
                    if (IsRegistered && !string.IsNullOrEmpty(StatusMessage) && StatusMessage.Contains("已授权"))
                    {
                        // A non-success HTTP status is tolerated when this call or an earlier one
                        // left an authorized status text. In that case a QUICK_ token or a stored
                        // admin licence returns without changing the display.
                        var isAdminForced = (await SecureStorage.GetAsync("LicenseToken"))?.StartsWith("QUICK_") == true;
                        if (!isAdminForced)
                        {
                            isAdminForced = await SecureStorage.GetAsync("AdminForcedLicense") != null;
                        }

                        if (isAdminForced)
                        {
                            return true;
                        }

                        // Otherwise the machine code is marked verified in green, with the same
                        // four-character suffix rule used elsewhere.
                        var suffix = MachineCode?.Length >= 4 ? " (" + MachineCode.Substring(MachineCode.Length - 4).ToUpper() + ")" : "";
                        MachineCodeStatus = "已验证" + suffix;
                        MachineCodeStatusColor = Color.FromArgb("#10B981");
                        return true;
                    }

                    // Without a valid cache, the stored licence is cleared and the user is marked
                    // unverified.
                    SecureStorage.Remove("LicenseToken");
                    SecureStorage.Remove("LicenseExpiry");
                    SecureStorage.Remove("IsPermanent");
                    IsRegistered = false;
                    ShowUnverified();
                    // Leaves the ticker's exact trial-ended text in place; any other status is
                    // replaced with the invalid-or-unreachable message.
                    if (StatusMessage != "试用期已结束，请激活授权")
                        StatusMessage = "授权已失效或服务器不可用";
                    return false;
                }
            }
            catch (Exception)
            {
                // Network error (including TaskCanceledException from timeout) — never blame the user
                // STATUS IS PRESERVED; IsRegistered is NOT changed to false.
                return false;
            }
        }

        /// <summary>
        /// The licence no longer holds: the user loses VIP, pages are told, and the machine code
        /// shows 未验证 in red.
        /// </summary>
        private void ShowUnverified()
        {
            // Only an existing user is downgraded; pages are notified either way.
            if (GlobalDataManager.CurrentUser != null)
                GlobalDataManager.CurrentUser.IsVip = false;
            GlobalDataManager.NotifyDataRefreshed();
            // Same suffix rule as elsewhere: the last four characters in upper case, or nothing
            // for shorter codes.
            var suffix2 = MachineCode?.Length >= 4 ? " (" + MachineCode.Substring(MachineCode.Length - 4).ToUpper() + ")" : "";
            MachineCodeStatus = "未验证" + suffix2;
            MachineCodeStatusColor = Color.FromArgb("#F87171");
        }

        /// <summary>
        /// Reads the stored admin licence, a Base64-encoded JSON LicenseInfo. Its HMAC is checked
        /// first, and on a mismatch both storage keys are removed. It then requires the licence to
        /// be unexpired and to carry a valid signature. Any other failure or exception returns null
        /// and leaves storage as it is.
        /// </summary>
        private async Task<LicenseInfo?> VerifyAdminLicenseAsync()
        {
            try
            {
                var adminLicenseStr = await SecureStorage.GetAsync("AdminForcedLicense");
                if (string.IsNullOrEmpty(adminLicenseStr)) return null;

                // SECURITY: Always verify HMAC integrity first
                var storedHmac = await SecureStorage.GetAsync("AdminForcedLicense_HMAC");
                if (string.IsNullOrEmpty(storedHmac) || !SecurityHelper.VerifyHmac(adminLicenseStr, storedHmac))
                {
                    LogHelper.LogWarning("[SECURITY] AdminForcedLicense HMAC validation failed.");
                    SecureStorage.Remove("AdminForcedLicense");
                    SecureStorage.Remove("AdminForcedLicense_HMAC");
                    return null;
                }

                // Reached only after the HMAC matched, so the decoded JSON is exactly the string
                // whose HMAC was stored.
                var bytes = Convert.FromBase64String(adminLicenseStr);
                var jsonString = Encoding.UTF8.GetString(bytes);
                var adminLicense = JsonConvert.DeserializeObject<LicenseInfo>(jsonString);
                
                if (adminLicense != null)
                {
                    // In Base64 a '+' often becomes a space after URL or form decoding; putting it
                    // back lets the signature decode correctly.
                    if (adminLicense.Signature != null && adminLicense.Signature.Contains(' '))
                        adminLicense.Signature = adminLicense.Signature.Replace(' ', '+');
                        
                    bool matchesMachine = adminLicense.IsMachineBound(MachineCode);
                    if (!adminLicense.IsExpired)
                    {
                        // Fast path: the licence's own consistency check avoids the costly variant
                        // search.
                        if (adminLicense.IsSignatureConsistent()) return adminLicense;

                        // Backend signature validation with torturous exhaustive variant search
                        bool sigValid = await Task.Run(async () =>
                        {
                            // Each candidate signed-data string is checked against the public key
                            // until one matches. Task.Yield every 1000 tries lets other work run,
                            // and count ends as the 1-based position of the matching variant.
                            var variants = adminLicense.GetSignatureDataVariants();
                            LogHelper.LogInfo($"[RegistrationVM] Starting exhaustive signature check: {variants.Count} variants...");
                            
                            int count = 0;
                            string? matchedVariant = null;

                            foreach (var variant in variants)
                            {
                                count++;
                                if (count % 1000 == 0) await Task.Yield(); // Yield thread occasionally to prevent UI freeze
                                
                                if (CrossPlatformRSA.VerifySignature(variant, adminLicense.Signature ?? string.Empty, AdminLicensePublicKey))
                                {
                                    matchedVariant = variant;
                                    break;
                                }
                            }
                            
                            if (matchedVariant != null)
                            {
                                LogHelper.LogInfo($"[RegistrationVM] AdminForcedLicense SIGNATURE VERIFIED (Variant #{count})!");
                                return true;
                            }

                            LogHelper.LogWarning($"[RegistrationVM] AdminForcedLicense: SIGNATURE INVALID (Checked {variants.Count} variants)!");
                            return false;
                        });

                        // An invalid signature falls through to return null; unlike the HMAC
                        // failure, it does not remove the stored licence.
                        if (sigValid) return adminLicense;
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Marks the current user as VIP until the given expiry and updates the status fields to
        /// verified. The admin labels are chosen only because the AdminForcedLicense key is
        /// present, not from a check of its validity.
        /// </summary>
        private async Task InitializeUserAsync(DateTime expiry)
        {
            var nickname = "授权会员";
            var realName = "系统已激活";
            bool isForcedVip = false;

            // SecureStorage.GetAsync returns null for a missing key, which keeps the default
            // member labels.
            if (await SecureStorage.GetAsync("AdminForcedLicense") != null)
            {
                nickname = "高级维护账号";
                realName = "远程Vip高级授权";
                isForcedVip = true;
            }

            // A new user gets a masked phone number whose last four digits come from
            // Random.Next(1000, 9999), giving 1000 to 9998 because the upper bound is exclusive.
            if (GlobalDataManager.CurrentUser == null)
            {
                GlobalDataManager.CurrentUser = new UserInfo
                {
                    Nickname = nickname,
                    RealName = realName,
                    IsVip = true,
                    VipExpiryDate = expiry,
                    Phone = "138****" + new Random().Next(1000, 9999).ToString()
                };
            }
            else
            {
                GlobalDataManager.CurrentUser.IsVip = true;
                GlobalDataManager.CurrentUser.VipExpiryDate = expiry;
                // An existing user's names are overwritten only for the admin labels; otherwise
                // only VIP and expiry change.
                if (isForcedVip)
                {
                    GlobalDataManager.CurrentUser.Nickname = nickname;
                    GlobalDataManager.CurrentUser.RealName = realName;
                }
            }
            
            // [对齐 PC] 激活成功后更新页面显示状态和硬件状态标识
            IsRegistered = true;
            // The admin case shows the remote-authorization text; every other case shows the
            // expiry date.
            StatusMessage = isForcedVip ? "系统已远程授权" : $"系统已授权 (有效期至: {expiry:yyyy-MM-dd})";
            
            var suffix = MachineCode?.Length >= 4 ? " (" + MachineCode.Substring(MachineCode.Length - 4).ToUpper() + ")" : "";
            MachineCodeStatus = "已验证" + suffix;
            MachineCodeStatusColor = Color.FromArgb("#10B981");
            
            // [P4-13 FIX] 激活后主动通知（避免依赖 CurrentUser 赋值时序）
            GlobalDataManager.NotifyDataRefreshed();
        }

        /// <summary>
        /// Grants trial VIP until the given expiry. It does not call NotifyDataRefreshed itself;
        /// StartTrialAsync notifies right after calling it.
        /// </summary>
        private void InitializeTrialUser(DateTime expiry)
        {
            if (GlobalDataManager.CurrentUser == null)
            {
                GlobalDataManager.CurrentUser = new UserInfo
                {
                    Nickname = "试用用户",
                    RealName = "30分钟限时体验",
                    Phone = "Trial",
                    IsVip = true,
                    VipExpiryDate = expiry
                };
            }
            else
            {
                GlobalDataManager.CurrentUser.IsVip = true;
                GlobalDataManager.CurrentUser.VipExpiryDate = expiry;
            }
        }

        /// <summary>
        /// RelayCommand generates ActivateCommand from this method.
        /// </summary>
        [RelayCommand]
        private async Task ActivateAsync()
        {
            // A blank code shows an alert and never contacts the server.
            if (string.IsNullOrWhiteSpace(RegistrationCode))
            {
                await ShowAlertAsync("提示", "请输入注册码", "确定");
                return;
            }

            var code = RegistrationCode.Trim();
            var machineCode = MachineCode?.Trim() ?? "";

            // IsBusy stays true until the finally block, on every exit path.
            IsBusy = true;
            StatusMessage = "正在通过在线注册服务器验证...";

            try
            {
                // 1. Online Activation (New ActivationService)
                var url = "api/license/activate";
                try
                {
                    // No per-call token is passed here, so only the client's 25-second timeout
                    // limits the request.
                    var response = await _httpClient.PostAsJsonAsync(url, new 
                    { 
                        machineCode = machineCode, 
                        registrationCode = code,
                        platform = DeviceInfo.Platform.ToString(),
                        appVersion = AppInfo.VersionString
                    });

                    if (response.IsSuccessStatusCode)
                    {
                        var result = await response.Content.ReadFromJsonAsync<ActivationResult>();
                        if (result != null && result.Success)
                        {
                            // [SEC-PRO-2026] Clear any potential remnants of admin forced license
                            await SecureStorage.SetAsync("LicenseToken", result.Token!);
                            // Clearing the admin licence makes InitializeUserAsync and later
                            // verifications treat this as an ordinary activated licence.
                            SecureStorage.Remove("AdminForcedLicense");
                            SecureStorage.Remove("AdminForcedLicense_HMAC");

                            // A missing server expiry defaults to one month from now; this value
                            // is stored in "O" format for VerifyLicenseAsync to parse.
                            var expiry = result.ExpirationDate ?? DateTime.Now.AddMonths(1);
                            await SecureStorage.SetAsync("LicenseExpiry", expiry.ToString("O"));
                            await SecureStorage.SetAsync("IsPermanent", result.IsPermanent.ToString());
                            if (!string.IsNullOrEmpty(result.Remark))
                                await SecureStorage.SetAsync("LicenseRemark", result.Remark);
                            
                            IsRegistered = true;
                            // This path sets the verified text without the machine-code suffix
                            // used elsewhere.
                            MachineCodeStatus = "已验证";
                            MachineCodeStatusColor = Microsoft.Maui.Graphics.Color.FromArgb("#10B981");
                            StatusMessage = "激活成功！欢迎使用甲乙AI系统。";
                            await ShowAlertAsync("成功", "激活成功！", "确定");

                            // Set CurrentUser with VIP status
                            GlobalDataManager.CurrentUser = new UserInfo
                            {
                                Nickname = "授权会员",
                                RealName = "系统已激活",
                                Phone = "Authorized",
                                IsVip = true,
                                VipExpiryDate = expiry
                            };

                            // [P4-13 FIX] 激活成功后立即通知刷新，确保 TabBar/HomePage 状态同步
                            GlobalDataManager.NotifyDataRefreshed();

                            // The remark is stored under both LicenseRemark and UserRemark.
                            if (!string.IsNullOrEmpty(result.Remark))
                                await SecureStorage.SetAsync("UserRemark", result.Remark);

                            // The sound call is not awaited, so playback does not delay the switch
                            // to the shell.
                            AudioService.Instance.PlaySuccessAsync();
                            // The finally block still resets IsBusy after the shell is shown.
                            await SwitchToAppShellAsync();
                            return;
                        }
                        else
                        {
                            StatusMessage = "激活失败: " + (result?.Message ?? "未知错误");
                            AudioService.Instance.PlayErrorAsync();
                            await ShowAlertAsync("失败", StatusMessage, "确定");
                        }
                    }
                    else
                    {
                        // A non-success HTTP status shows a network message rather than the
                        // server's reason.
                        StatusMessage = "服务器连接失败，请检查网络";
                        await ShowAlertAsync("失败", StatusMessage, "确定");
                    }
                }
                catch (Exception ex)
                {
                    // Covers timeouts and connection errors; the exception text is shown to the
                    // user.
                    StatusMessage = "网络异常: " + ex.Message;
                    await ShowAlertAsync("错误", StatusMessage, "确定");
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task CopyMachineCodeAsync()
        {
            // Copies the current machine code so the user can send it for a registration code.
            await Clipboard.SetTextAsync(MachineCode);
            await ShowAlertAsync("提示", "机器码已复制，请发送给管理员获取注册码。", "确定");
        }

        /// <summary>
        /// A stored start under 30 minutes old resumes the trial without contacting the server.
        /// With no stored start, the licence keys are cleared and the server is asked to begin a
        /// trial, and a server refusal means this device already used its trial.
        /// </summary>
        [RelayCommand]
        private async Task StartTrialAsync()
        {
            TrialRecordResponse? result = null;

            // 1. Local Check
            var trialStartStr = await SecureStorage.GetAsync("TrialStartTime");
            if (!string.IsNullOrEmpty(trialStartStr))
            {
                // For example, a start 31 minutes ago gives elapsed.TotalMinutes of 31, which is
                // at least 30, so the ended alert is shown.
                if (DateTime.TryParse(trialStartStr, out var startTime))
                {
                    var elapsed = DateTime.Now - startTime;
                    if (elapsed.TotalMinutes >= 30)
                    {
                        await ShowAlertAsync("提示", "您的 30 分钟试用期已结束。", "确定");
                        return;
                    }
                }
            }
            else
            {
                // New Trial Start
                SecureStorage.Remove("LicenseToken");
                // Removing the token and the admin licence sends later VerifyLicenseAsync calls
                // down the trial branch, which needs an empty token.
                SecureStorage.Remove("AdminForcedLicense");
                SecureStorage.Remove("AdminForcedLicense_HMAC");

                // 2. Server Start Trial
                try
                {
                    var code = MachineCode?.Trim() ?? "";
                    // Only the machine code and platform are sent; the server decides whether this
                    // device may start a trial.
                    var response = await _httpClient.PostAsJsonAsync("api/license/trial/start", new { machineCode = code, platform = DeviceInfo.Platform.ToString() });
                    
                    if (response.IsSuccessStatusCode)
                    {
                        result = await response.Content.ReadFromJsonAsync<TrialRecordResponse>();
                        if (result != null && result.Success)
                        {
                            await SecureStorage.SetAsync("TrialStartTime", result.StartTime.ToString("O"));
                        }
                        else
                        {
                            await ShowAlertAsync("提示", "该设备已使用过试用期。", "确定");
                            return;
                        }
                    }
                    else
                    {
                        await ShowAlertAsync("错误", "无法连接授权服务器，请检查网络后再试。", "确定");
                        return;
                    }
                }
                catch (Exception)
                {
                    await ShowAlertAsync("提示", "暂时无法连接授权服务器，请确保网络通畅。", "确定");
                    AudioService.Instance.PlayErrorAsync();
                    return;
                }
            }

            // Start/Resume Trial
            StartTrialTicker();

            // When a trial is resumed, result is null, so the expiry given to the user is 30
            // minutes from now rather than 30 minutes from the stored start.
            var trialExpiry = result != null && result.ExpiryTime > DateTime.MinValue
                ? result.ExpiryTime
                : DateTime.Now.AddMinutes(30);
                
            // Set before the user and pages are refreshed, so bound controls show the trial as
            // active.
            IsRegistered = true;
            InitializeTrialUser(trialExpiry);
            
            // [P4-13 FIX] 试用开始也必须通知刷新，否则 TabBar 按钮仍显示"申请试用"
            GlobalDataManager.NotifyDataRefreshed();
            
            AudioService.Instance.PlaySuccessAsync();
            // Presents the main shell once the trial user is in place.
            await SwitchToAppShellAsync();
        }

        /// <summary>
        /// Delegates to UiHost for the current root page.
        /// </summary>
        private static Page? GetRootPage() => UiHost.GetRootPage();

        /// <summary>统一弹窗入口：优先走防闪退的 UiHost，回退系统 Alert。</summary>
        private static async Task ShowAlertAsync(string title, string message, string cancel = "确定")
        {
            // Every alert in this class goes through UiHost.
            await UiHost.ShowAlertAsync(title, message, cancel);
        }

        /// <summary>奔溃修复：确认权限/注册后，主动切换到主界面，并等待 Shell 侧完成初始化。</summary>
        private static async Task SwitchToAppShellAsync()
        {
            try
            {
                // Waits 200 ms, then presents the shell. A false result is logged and shown as an
                // alert, and exceptions are only logged, so callers never see a failure from this
                // method.
                await Task.Delay(200);
                var ok = await UiHost.PresentAppShellWithBootstrapAsync("正在加载主界面…");
                if (!ok)
                {
                    LogHelper.LogError("[RegistrationVM] PresentAppShellWithBootstrapAsync failed after activation/trial.");
                    await ShowAlertAsync("提示", "进入主界面失败，请完全关闭应用后重试，或稍后再试。", "确定");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "RegistrationVM SwitchToAppShellAsync");
            }
        }
    }
}
