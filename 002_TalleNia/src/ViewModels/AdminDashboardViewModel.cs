/*
 * Drives an admin screen that lists customer licenses in pages of 20, filters them by search text
 * and a 7-day expiry flag, revokes a license and issues new ones. LoadInitialDataAsync resets to
 * page 1 and clears the list, while LoadMoreDataAsync advances the page and appends. Both go
 * through FetchCustomersAsync, which queries CustomerAdminService.Instance and adds the results on
 * the main thread. The inherited IsBusy flag keeps loads and license generation from overlapping.
 * Revoke and generate talk to the user through the page from RootPageResolver.Current.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleNia.Models;
using TalleNia.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace TalleNia.ViewModels
{
    public partial class AdminDashboardViewModel : BaseViewModel
    {
        [ObservableProperty]
        private ObservableCollection<CustomerListItemDto> customers = new();

        [ObservableProperty]
        private string searchText = string.Empty;

        [ObservableProperty]
        private bool isExpiringFilterActive;

        /// <summary>
        /// One-based page index sent to the service: reset to 1 by every full reload and increased
        /// by one for each load-more.
        /// </summary>
        private int _currentPage = 1;
        private const int PageSize = 20;

        public AdminDashboardViewModel()
        {
            Title = "客户管理中心 (Admin)";
        }

        [RelayCommand]
        public async Task LoadInitialDataAsync()
        {
            // While another load or generation runs, the call returns at once, so SearchAsync and
            // ToggleExpiringFilterAsync do no reload then either.
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                _currentPage = 1;
                // Clearing first makes page 1 replace the old rows instead of being appended to
                // them.
                await MainThread.InvokeOnMainThreadAsync(() => Customers.Clear());
                await FetchCustomersAsync();
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task SearchAsync()
        {
            await LoadInitialDataAsync();
        }

        [RelayCommand]
        private async Task ToggleExpiringFilterAsync()
        {
            IsExpiringFilterActive = !IsExpiringFilterActive;
            await LoadInitialDataAsync();
        }

        [RelayCommand]
        private async Task LoadMoreDataAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                // The page advances before the fetch, so an empty page still moves the counter on;
                // the next load-more asks for the page after it.
                _currentPage++;
                await FetchCustomersAsync();
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task FetchCustomersAsync()
        {
            // With the filter on, the service gets 7 days; null asks for no expiry filter.
            int? daysToExpire = IsExpiringFilterActive ? 7 : null;
            
            var response = await CustomerAdminService.Instance.GetCustomersAsync(_currentPage, PageSize, SearchText, daysToExpire);
            
            // A null response or an empty page adds nothing and raises no error.
            if (response?.Items != null && response.Items.Count > 0)
            {
                // The collection is bound to the view, so changes are made on the main thread.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    foreach (var c in response.Items)
                    {
                        Customers.Add(c);
                    }
                });
            }
        }

        [RelayCommand]
        private async Task RevokeLicenseAsync(CustomerListItemDto customer)
        {
            // Null and already revoked customers are ignored before any dialog appears.
            if (customer == null || customer.IsRevoked) return;

            var page = RootPageResolver.Current;
            if (page == null) return;

            bool answer = await page.DisplayAlert("危险操作", $"是否强行吊销客户[{customer.UserName}]的访问权限并踢其下线？", "确认吊销", "取消");
            if (!answer) return;

            bool success = await CustomerAdminService.Instance.RevokeLicenseAsync(customer.LicenseId, "Admin Revoked via Mobile");
            if (success)
            {
                // The local flag changes only after the service reports success.
                customer.IsRevoked = true;
                await page.DisplayAlert("成功", "已成功远程吊销该客户端", "OK");
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    int index = Customers.IndexOf(customer);
                    if (index >= 0)
                    {
                        Customers[index] = customer;
                        var tempItem = Customers[index];
                        // Removing and re-inserting the same item at its index raises
                        // collection-change events, so the list view redraws that row with its new
                        // revoked state.
                        Customers.RemoveAt(index);
                        Customers.Insert(index, tempItem);
                    }
                });
            }
            else
            {
                await page.DisplayAlert("失败", "吊销失败，可能遇到网络错误或权限问题。", "OK");
            }
        }

        [RelayCommand]
        private async Task GenerateNewLicenseAsync()
        {
            var page = RootPageResolver.Current;
            if (page == null) return;

            var userName = await page.DisplayPromptAsync("生成新授权", "请输入客户用户名:", "下一步", "取消");
            if (string.IsNullOrWhiteSpace(userName)) return;

            var durationStr = await page.DisplayPromptAsync("授权时长", "请输入授权天数 (如 30、365):", "下一步", "取消", "30", keyboard: Microsoft.Maui.Keyboard.Numeric);
            // Cancel gives null, which fails TryParse, so cancel, non-numbers, zero and negatives
            // all stop here without a message.
            if (!int.TryParse(durationStr, out int days) || days <= 0) return;

            var machineFingerprint = await page.DisplayPromptAsync(
                "绑定机器码(选填)",
                "输入机器特征码\n留空表示允许客户端首次启动自动绑定:",
                "生成并复制",
                "取消",
                "");
            // Null means the prompt was cancelled; an empty string goes on and is stored as an
            // empty fingerprint.
            if (machineFingerprint == null) return; // cancelled

            // This check comes after the prompts, so the user can answer every prompt and still
            // have nothing generated if a load is running.
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                // IsPermanent is set from the day count: 3650 days or more is permanent, 365 is
                // not; both dates use local time.
                var payload = new RegLicensePayload
                {
                    Id = Guid.NewGuid().ToString("N"),
                    UserName = userName,
                    Type = 1,
                    Email = string.Empty,
                    CreateDate = DateTime.Now,
                    ExpirationDate = DateTime.Now.AddDays(days),
                    IsPermanent = days >= 3650,
                    Permissions = 0xFF,
                    MachineFingerprint = string.IsNullOrWhiteSpace(machineFingerprint)
                        ? string.Empty
                        : machineFingerprint.Trim(),
                    SoftwareVersion = "app-admin",
                    MaxMachines = 1
                };

                var res = await CustomerAdminService.Instance.GenerateLicenseAsync(payload);
                if (res != null && !string.IsNullOrEmpty(res.SignedLicenseBase64))
                {
                    // The signed license goes to the clipboard before the success alert shows the
                    // registration code.
                    await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(res.SignedLicenseBase64);
                    await page.DisplayAlert("生成成功",
                        $"新授权码已生成并自动【复制到了剪贴板】！\n您可以直接粘贴发给客户。\n注册短码: {res.RegistrationCode}", "OK");

                    await Task.Delay(500);

                    // The reload is done inline because IsBusy is still true here, and
                    // LoadInitialDataAsync would return without loading.
                    _currentPage = 1;
                    await MainThread.InvokeOnMainThreadAsync(() => Customers.Clear());
                    await FetchCustomersAsync();
                }
                else
                {
                    await page.DisplayAlert("失败", "生成授权码失败，请检查网络或后端签名私钥是否配置。", "OK");
                }
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
