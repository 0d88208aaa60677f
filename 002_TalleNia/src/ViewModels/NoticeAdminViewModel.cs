/*
 * Admin view model for notice and cooperation messages: it loads them from the shared
 * NoticeAdminService into Messages, and adds, edits or deletes entries through the same service,
 * reloading the list after each change. IsBusy is the one guard shared by all four commands, and
 * each returns at once while it is set. The changing commands clear IsBusy just before calling
 * RefreshAsync, because otherwise that call would hit its own guard and skip the reload.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleNia.Services;
using Microsoft.Maui.Controls;

namespace TalleNia.ViewModels;

public partial class NoticeAdminViewModel : BaseViewModel
{
    /// <summary>
    /// Filled only by RefreshAsync, so bound views show exactly the last fetched server list.
    /// </summary>
    public ObservableCollection<NoticeMessageDto> Messages { get; } = new();
    /// <summary>
    /// Choices offered by the category action sheet in EditAsync.
    /// </summary>
    public List<string> CategoryOptions { get; } = new()
    {
        "notice", "contact", "qq", "footer"
    };

    [ObservableProperty] private bool isBusy;

    [ObservableProperty] private string newCategory = "notice";
    [ObservableProperty] private int newDisplayOrder = 10;
    [ObservableProperty] private string newContent = string.Empty;

    public NoticeAdminViewModel()
    {
        Title = "公告/合作消息管理";
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // The list is cleared before the fetch, so it is empty while the request runs, and it
            // stays empty if the service returns null.
            Messages.Clear();
            var list = await NoticeAdminService.Instance.GetMessagesAsync();
            if (list != null)
            {
                foreach (var m in list)
                    Messages.Add(m);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task AddAsync()
    {
        if (IsBusy) return;
        // A null or whitespace-only entry shows an alert and returns before IsBusy is set, so
        // nothing is sent.
        var txt = (NewContent ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(txt))
        {
            await Shell.Current.DisplayAlert("提示", "内容不能为空。", "确定");
            return;
        }

        IsBusy = true;
        try
        {
            // Id 0 is sent for a new entry, while EditAsync passes the existing message Id to the
            // same call.
            var ok = await NoticeAdminService.Instance.UpsertAsync(new NoticeUpsertRequest
            {
                Id = 0,
                Category = NewCategory,
                DisplayOrder = NewDisplayOrder,
                Content = txt
            });

            if (!ok)
            {
                // On failure NewContent is kept so the text can be resent, and the finally block
                // clears IsBusy.
                await Shell.Current.DisplayAlert("失败", "保存失败（请确认已进入 Admin 模式，且服务器可访问）。", "确定");
                return;
            }

            NewContent = string.Empty;
            // Cleared here, not only in finally, so RefreshAsync passes its IsBusy check and
            // reloads.
            IsBusy = false;
            await RefreshAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task EditAsync(NoticeMessageDto msg)
    {
        if (msg == null || IsBusy) return;

        var content = await Shell.Current.DisplayPromptAsync(
            "编辑内容",
            $"分类={msg.Category}  排序={msg.DisplayOrder}",
            "保存",
            "取消",
            initialValue: msg.Content,
            maxLength: -1,
            keyboard: Microsoft.Maui.Keyboard.Text);
        // A null result means the prompt was cancelled, so the edit is dropped with nothing saved.
        if (content == null) return;

        var orderStr = await Shell.Current.DisplayPromptAsync(
            "编辑排序",
            "DisplayOrder（数字，越小越靠前）",
            "保存",
            "取消",
            initialValue: msg.DisplayOrder.ToString(),
            maxLength: -1,
            keyboard: Microsoft.Maui.Keyboard.Numeric);
        if (orderStr == null) return;

        // The parse result is not checked, so text like "abc" or an empty entry sends order 0
        // rather than the old order.
        int.TryParse(orderStr, out var order);

        var cat = await Shell.Current.DisplayActionSheet("选择分类", "取消", null, CategoryOptions.ToArray());
        // A dismissed sheet or the cancel button keeps the message's current category.
        if (string.IsNullOrWhiteSpace(cat) || cat == "取消")
            cat = msg.Category;

        IsBusy = true;
        try
        {
            var ok = await NoticeAdminService.Instance.UpsertAsync(new NoticeUpsertRequest
            {
                Id = msg.Id,
                Category = cat,
                DisplayOrder = order,
                Content = content.Trim()
            });

            // The list is refreshed even after a failed update, so it shows the server's state.
            if (!ok)
                await Shell.Current.DisplayAlert("失败", "更新失败。", "确定");

            IsBusy = false;
            await RefreshAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task DeleteAsync(NoticeMessageDto msg)
    {
        if (msg == null || IsBusy) return;

        var confirm = await Shell.Current.DisplayAlert(
            "确认删除",
            $"删除该条消息？\n[{msg.Category}] #{msg.Id}",
            "删除", "取消");
        if (!confirm) return;

        IsBusy = true;
        try
        {
            var ok = await NoticeAdminService.Instance.DeleteAsync(msg.Id);
            if (!ok)
                await Shell.Current.DisplayAlert("失败", "删除失败。", "确定");

            IsBusy = false;
            await RefreshAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }
}
