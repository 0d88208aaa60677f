// The chat assistant (ChatViewModel) from the app's container, answered by the stand-in's own
// backend (/api/chat/ask), which reads the question and the newest served draw.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using TalleNia.ViewModels;
using Xunit;

namespace TalleNia.Tests;

[Collection(StandInCollection.Name)]
public class ChatScreenTests(StandInServerFixture server)
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test body, including
    /// the one that reads Preferences first.
    /// </summary>
    readonly IServiceProvider _app = TestApp.Services; // installs the platform stand-ins before Preferences is read

    [Fact]
    public async Task A_question_is_answered_by_the_backend_and_an_empty_one_is_not_sent()
    {
        // The reply is expected to quote this newest served draw.
        var newest = (await StandInDraws.ServedAsync(1))[0];
        var vm = await TestApp.OnMain(() => TestApp.Get<ChatViewModel>());
        // Both counts are taken first, so later checks see only this test's requests and messages.
        int mark = server.Received.Count, before = vm.Messages.Count;

        await TestApp.OnMain(async () =>
        {
            vm.InputText = "7 12 7 马 这期怎么看";
            await vm.SendMessageCommand.ExecuteAsync(null);
        });

        Assert.Equal("", vm.InputText);
        var (question, reply) = (vm.Messages[^2], vm.Messages[^1]);
        Assert.Equal(("7 12 7 马 这期怎么看", true), (question.Text, question.IsUser));
        Assert.False(reply.IsUser);
        Assert.Equal("Info", reply.Severity);
        // The question holds 7 twice and 12 once, so the reply ranks 7 before 12.
        Assert.Contains("出现最多的号码: 7, 12", reply.Text);
        Assert.Contains($"CBMO5HK 最新一期 {newest.DisplayIssue} 开出: {string.Join(" ", newest.Balls.Select(b => b.ToString("D2")))}", reply.Text);
        // The hit count is how many of 7 and 12 are among the newest draw's balls, with the
        // repeated 7 counted once.
        Assert.Contains($"提问号码中本期开出{newest.Balls.Intersect(new[] { 7, 12 }).Count()}个", reply.Text);
        Assert.Single(server.ReceivedSince(mark), r => r == "/api/chat/ask");

        mark = server.Received.Count;
        await TestApp.OnMain(async () =>
        {
            vm.InputText = "   ";
            await vm.SendMessageCommand.ExecuteAsync(null);
        });
        // Only the first exchange's two messages were added, because whitespace-only input is
        // neither shown nor sent.
        Assert.Equal(before + 2, vm.Messages.Count);
        Assert.DoesNotContain("/api/chat/ask", server.ReceivedSince(mark));
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task A_custom_prompt_is_kept_in_preferences_for_the_next_start()
    {
        // Preferences persist across tests, so the saved value is put back in finally.
        var saved = Preferences.Get("UserCustomPrompts", "");
        var vm = await TestApp.OnMain(() => TestApp.Get<ChatViewModel>());
        using var dialogs = await HeadlessDialogs.ShowAsync(new Shell());
        dialogs.Prompt = _ => "  马羊猴近10期走势  ";
        try
        {
            await TestApp.OnMain(() => vm.AddCustomPromptCommand.ExecuteAsync(null));

            // The padded answer is stored trimmed.
            Assert.Equal("马羊猴近10期走势", vm.CustomPrompts[^1]);
            // A fresh instance can only see the prompt if it was written to preferences.
            var next = await TestApp.OnMain(() => ActivatorUtilities.CreateInstance<ChatViewModel>(TestApp.Services));
            Assert.Equal(vm.CustomPrompts, next.CustomPrompts);

            await TestApp.OnMain(() => next.DeleteCustomPrompt("马羊猴近10期走势"));
            // Deleting the prompt restores the stored string exactly.
            Assert.Equal(saved, Preferences.Get("UserCustomPrompts", ""));
        }
        finally
        {
            Preferences.Set("UserCustomPrompts", saved);
        }
    }
}
