/*
 * Checks the admin customer dashboard and the notice editor against the fixture's backend, reading
 * its CustomerStore and NoticeStore directly to compare with what the view models hold. Each page
 * is shown through HeadlessDialogs and then left to finish its first load, which showing it
 * starts, before any command runs on the main thread. Dialogs come back as "title|message" strings
 * in the order shown, and prompts are answered by the Prompt callback, so the assertions cover
 * both the data and the exact dialog sequence.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using TalleNia.Models;
using TalleNia.StubServers;
using TalleNia.ViewModels;
using TalleNia.Views;
using Xunit;

namespace TalleNia.Tests;

/// <summary>
/// The admin screens from the app's container on the stand-in's own backend: the customer list with its
/// search, expiring filter, revoke and (refused) licence generation, and the notices.
/// </summary>
[Collection(StandInCollection.Name)]
public class AdminTests(StandInServerFixture server)
{
    [Fact]
    public async Task Customers_list_search_expiring_filter_and_revoke_round_trip_and_generating_a_licence_is_refused()
    {
        // The route comes from the tools hub's entry, so the test also fails if the hub stops
        // listing the dashboard.
        var entry = TestApp.Get<ToolsHubViewModel>().Tools.Single(t => t.Route == nameof(AdminDashboardPage));
        // This has to run before GetOrCreateContent, which can only build content for a route that
        // is already registered.
        RuntimeHelpers.RunClassConstructor(typeof(AppShell).TypeHandle); // registers the routes
        var page = await HeadlessDialogs.WithAppResources(() => (AdminDashboardPage)Routing.GetOrCreateContent(entry.Route, TestApp.Services));
        var vm = page.PageVm;
        // The store's unfiltered page of up to 100 rows is the expected order for every list check
        // below, while the view model pages by 20.
        var all = server.Server.Services.GetRequiredService<CustomerStore>().Page(1, 100, null, null);
        using var dialogs = await HeadlessDialogs.ShowAsync(page);
        Task Run(Func<Task> command) => TestApp.OnMain(command);
        List<string> Ids() => vm.Customers.Select(c => c.LicenseId).ToList();

        await Wait.Until(() => !vm.IsBusy, 5); // shown, the page loads the first page
        Assert.Equal(all.Take(20).Select(c => c.LicenseId), Ids());
        // Equality with the full list also proves that each load appends in order and repeats no
        // row.
        for (int i = 0; i < 3; i++) await Run(() => vm.LoadMoreDataCommand.ExecuteAsync(null));
        Assert.Equal(all.Select(c => c.LicenseId), Ids()); // 60 customers in three pages; the fourth is empty

        vm.SearchText = "客户1";
        await Run(() => vm.SearchCommand.ExecuteAsync(null));
        // Search keeps the store's order, and the expected list is filtered the same way by user
        // name.
        Assert.Equal(all.Where(c => c.UserName.Contains("客户1")).Select(c => c.LicenseId), Ids());

        vm.SearchText = "";
        await Run(() => vm.ToggleExpiringFilterCommand.ExecuteAsync(null));
        var now = DateTime.Now;
        // Expiring means later than now and no more than seven days ahead, so customers who have
        // already expired are excluded.
        var expiring = all.Where(c => c.ExpirationDate > now && c.ExpirationDate <= now.AddDays(7)).Select(c => c.LicenseId).ToList();
        // Without this check, an empty filter result would pass the equality trivially.
        Assert.NotEmpty(expiring);
        Assert.Equal(expiring, Ids());

        var customer = vm.Customers[0];
        await Run(() => vm.RevokeLicenseCommand.ExecuteAsync(customer));
        Assert.True(customer.IsRevoked);
        // Reloading from the server shows the revocation was stored, not only set on the in-memory
        // item.
        await Run(vm.LoadInitialDataAsync);
        Assert.True(vm.Customers.Single(c => c.LicenseId == customer.LicenseId).IsRevoked);
        Assert.Equal(new[] { $"危险操作|是否强行吊销客户[{customer.UserName}]的访问权限并踢其下线？", "成功|已成功远程吊销该客户端" }, dialogs.Shown);

        // The clipboard is seeded so the last check can show that a refused generation leaves it
        // untouched.
        await Clipboard.Default.SetTextAsync("before");
        // The two prompts are answered by their titles, and any other prompt gets an empty string.
        dialogs.Prompt = a => a.Title switch { "生成新授权" => "新客户", "授权时长" => "365", _ => "" };
        int mark = server.Received.Count;
        await Run(() => vm.GenerateNewLicenseCommand.ExecuteAsync(null));
        // Only the generate request reaches the server between the mark and the end of the
        // command.
        Assert.Equal(new[] { "/api/admin/licenses/generate" }, server.ReceivedSince(mark));
        Assert.Equal("失败|生成授权码失败，请检查网络或后端签名私钥是否配置。", dialogs.Shown.Last());
        Assert.Equal("before", await Clipboard.Default.GetTextAsync());
        // The customer count is unchanged, so the refused generation added nothing to the store.
        Assert.Equal(all.Count, server.Server.Services.GetRequiredService<CustomerStore>().Page(1, 100, null, null).Count);
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task A_notice_edited_without_retyping_keeps_its_content_and_order()
    {
        var page = await HeadlessDialogs.WithAppResources(() => new NoticeAdminPage());
        var vm = page.PageVm;
        // The page is hosted in a Shell before HeadlessDialogs shows it.
        var shell = await TestApp.OnMain(() => new Shell { Items = { new ShellContent { Content = page } } });
        using var dialogs = await HeadlessDialogs.ShowAsync(shell);
        // The random suffix keeps the Single lookups below from matching a notice left by an
        // earlier run.
        var content = "商务合作请联系 QQ 10086-" + Guid.NewGuid().ToString("N")[..6];
        await Wait.Until(() => !vm.IsBusy, 5); // shown, the page loads the list

        await TestApp.OnMain(async () =>
        {
            (vm.NewCategory, vm.NewDisplayOrder, vm.NewContent) = ("contact", 5, content);
            await vm.AddCommand.ExecuteAsync(null);
        });
        var added = vm.Messages.Single(m => m.Content == content);
        Assert.Equal(("contact", 5), (added.Category, added.DisplayOrder));

        await TestApp.OnMain(() => vm.EditCommand.ExecuteAsync(added));
        var edited = vm.Messages.Single(m => m.Id == added.Id);
        Assert.Equal(("contact", 5, content), (edited.Category, edited.DisplayOrder, edited.Content));
        // Edit prompts for the content, then the order, then the category, and the content
        // prompt's message carries the current category and order.
        Assert.Equal(new[] { "编辑内容|分类=contact  排序=5", "编辑排序|DisplayOrder（数字，越小越靠前）", "选择分类|notice/contact/qq/footer" }, dialogs.Shown);

        await TestApp.OnMain(() => vm.DeleteCommand.ExecuteAsync(edited));
        Assert.DoesNotContain(vm.Messages, m => m.Id == added.Id);
        // Deletion is checked in the server's store as well as in the view model's list.
        Assert.DoesNotContain(server.Server.Services.GetRequiredService<NoticeStore>().All(), n => n.Id == added.Id);
        server.AssertOnlyLoopback();
    }
}
