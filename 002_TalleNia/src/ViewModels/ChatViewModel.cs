/*
 * View model for a chat screen that sends each user question to VoteService.AskAdvisorAsync and
 * appends the reply to Messages. Each request carries the current lottery type and the LLM
 * settings from the shared ConfigService instance. A question can come from typed input, a tapped
 * quick or custom prompt, a RobotPromptSelectedMessage from the messenger, or a pending prompt
 * stored in Preferences before construction; all of them end in ProcessChatInteractionAsync.
 * Custom prompts persist in Preferences as one '|'-joined string. IsBusy blocks the send and
 * select commands while a reply is pending, but the messenger and pending-prompt paths do not
 * check it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using TalleNia.Helpers;
using TalleNia.Models;
using TalleNia.Services;
using System.Collections.ObjectModel;
using AppMessages = TalleNia.AppMessages;

namespace TalleNia.ViewModels
{
    public partial class ChatViewModel : ObservableObject, IRecipient<AppMessages.OpenChatPromptsMessage>, IRecipient<AppMessages.RobotPromptSelectedMessage>
    {
        private readonly VoteService _voteService;
        /// <summary>
        /// Preferences key for a prompt queued before this view model runs; it is removed once
        /// handled so the same stored prompt is not sent twice.
        /// </summary>
        private const string PendingRobotPromptKey = "PendingRobotPrompt";
        /// <summary>
        /// Because LoadCustomPrompts splits on '|', a saved prompt that itself contains '|' comes
        /// back as separate entries.
        /// </summary>
        private const string CustomPromptsKey = "UserCustomPrompts";

        public ObservableCollection<ChatMessageModel> Messages { get; set; } = new();

        // --- 快捷提示词逻辑 ---
        public ObservableCollection<string> QuickPrompts { get; } = new()
        {
            "分析一下下期生肖趋势",
            "根据量子模型推荐冷码",
            "当前三肖计划的胜率如何",
            "解释一下现在的偏态指数",
            "最近100期出现最多的组合"
        };

        public ObservableCollection<string> CustomPrompts { get; } = new();

        [ObservableProperty]
        private string _inputText = string.Empty;

        [ObservableProperty]
        private bool _isBusy;

        [ObservableProperty]
        private bool _showPrompts;

        public ChatViewModel(VoteService voteService)
        {
            _voteService = voteService;
            LoadCustomPrompts();
            
            // 初始消息
            Messages.Add(new ChatMessageModel
            {
                Text = "您好！我是您的‘甲乙分析AI’助手。您可以点击输入框上方的图标来选择常用提示词，或添加您自己的专属词条。",
                IsUser = false
            });

            // 必须激活该组件的消息侦听注册，否则 Receive 方法永不触发
            WeakReferenceMessenger.Default.RegisterAll(this);
            // This runs after RegisterAll and the greeting are in place, so a pending exchange
            // appears below the greeting; the dispatch also moves the actual send out of the
            // constructor.
            TryConsumePendingRobotPrompt();
        }

        public void Receive(AppMessages.OpenChatPromptsMessage message)
        {
            ShowPrompts = true;
        }

        public void Receive(AppMessages.RobotPromptSelectedMessage message)
        {
            // Blank payloads are ignored without touching the stored pending prompt.
            if (string.IsNullOrWhiteSpace(message.Value))
            {
                return;
            }

            // Clearing the stored key means a later-constructed instance finds nothing pending to
            // send.
            Preferences.Remove(PendingRobotPromptKey);

            // The exchange is dispatched to the main thread, and this handler returns without
            // awaiting it.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                ShowPrompts = false;
                await ProcessChatInteractionAsync(message.Value.Trim());
            });
        }

        private void LoadCustomPrompts()
        {
            var saved = Preferences.Get(CustomPromptsKey, "");
            CustomPrompts.Clear();
            if (!string.IsNullOrEmpty(saved))
            {
                // RemoveEmptyEntries drops blanks from doubled or trailing separators, e.g.
                // "a||b|" loads as "a" and "b".
                var items = saved.Split('|', StringSplitOptions.RemoveEmptyEntries);
                foreach(var item in items) CustomPrompts.Add(item);
            }
        }

        private void SaveCustomPrompts()
        {
            var combined = string.Join("|", CustomPrompts);
            Preferences.Set(CustomPromptsKey, combined);
        }

        [RelayCommand]
        public void TogglePrompts()
        {
            ShowPrompts = !ShowPrompts;
        }

        private void TryConsumePendingRobotPrompt()
        {
            // The catch covers only the synchronous Preferences work, so construction never fails
            // on it; the dispatched exchange handles its own errors inside
            // ProcessChatInteractionAsync.
            try
            {
                var pending = Preferences.Get(PendingRobotPromptKey, "");
                if (string.IsNullOrWhiteSpace(pending))
                {
                    return;
                }

                Preferences.Remove(PendingRobotPromptKey);
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    ShowPrompts = false;
                    await ProcessChatInteractionAsync(pending.Trim());
                });
            }
            catch
            {
            }
        }

        [RelayCommand]
        public async Task AddCustomPromptAsync()
        {
            var input = await Shell.Current.DisplayPromptAsync("添加词条", "请输入您的自定义提示词:", "添加", "取消");
            // A cancelled dialog yields null or empty, and this check skips it. Duplicates are
            // allowed, and DeleteCustomPrompt removes only the first match.
            if (!string.IsNullOrWhiteSpace(input))
            {
                CustomPrompts.Add(input.Trim());
                SaveCustomPrompts();
            }
        }

        [RelayCommand]
        public void DeleteCustomPrompt(string prompt)
        {
            // A prompt that is not in the list leaves Preferences unwritten.
            if (CustomPrompts.Contains(prompt))
            {
                CustomPrompts.Remove(prompt);
                SaveCustomPrompts();
            }
        }

        [RelayCommand]
        public async Task SelectPromptAsync(string prompt)
        {
            if (string.IsNullOrWhiteSpace(prompt) || IsBusy) return;

            ShowPrompts = false;
            // Unlike the messenger and pending paths, the prompt is passed without Trim.
            await ProcessChatInteractionAsync(prompt);
        }

        [RelayCommand]
        public async Task SendMessageAsync()
        {
            if (string.IsNullOrWhiteSpace(InputText) || IsBusy)
                return;

            // The text is copied to a local and the box is cleared before the await, so the input
            // empties immediately while the request runs.
            var userMsg = InputText;
            InputText = string.Empty;
            
            await ProcessChatInteractionAsync(userMsg);
        }

        private async Task ProcessChatInteractionAsync(string userMsg)
        {
            // The user's line is added before the request, so it stays visible even when the call
            // fails. The finally block resets IsBusy in every outcome.
            Messages.Add(new ChatMessageModel { Text = userMsg, IsUser = true });
            IsBusy = true;

            try
            {
                // 必须将当前配置的 API Key 和 Model 传给后端
                var config = CP_ChartAnalysis.Business.Services.ConfigService.Instance;
                
                // 提取当前彩种上下文 (如 Valrelia5Min)
                string currentLottery = DrawDataHelper.CurrentLotteryType;

                var response = await _voteService.AskAdvisorAsync(
                    userMsg, 
                    currentLottery,
                    config.LLMProvider,
                    config.LLMApiKey,
                    config.LLMModel,
                    config.LLMBaseUrl
                );

                // A null response gets a fixed connection message instead of a reply bubble.
                if (response != null)
                {
                    Messages.Add(new ChatMessageModel 
                    { 
                        Text = response.Text, 
                        IsUser = false, 
                        Severity = response.Severity,
                        Timestamp = response.Timestamp
                    });
                }
                else
                {
                    var errorText = "抱歉，我现在无法连接到 AI 服务器。请检查网络或 5041 端口。";
                    Messages.Add(new ChatMessageModel { Text = errorText, IsUser = false });
                }
            }
            catch (Exception ex)
            {
                var errorMsg = "AI 对话异常: " + ex.Message;
                if (ex.InnerException != null) errorMsg += "\n内部错误: " + ex.InnerException.Message;
                
                // The chat line shows the outer exception and the service BaseUrl. The alert also
                // adds the inner exception's message, and it is shown only when a Shell exists.
                Messages.Add(new ChatMessageModel { Text = $"⚠️ 连接异常: {ex.Message}\nURL: {_voteService.BaseUrl}", IsUser = false });
                
                if (Shell.Current != null)
                {
                    await Shell.Current.DisplayAlert("连接助手失败", errorMsg, "确定");
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        public void ClearMessages()
        {
            // After clearing, a fresh greeting is added so the list is never left empty; custom
            // prompts and IsBusy are untouched.
            Messages.Clear();
            Messages.Add(new ChatMessageModel { Text = "对话记录已清理。我是‘甲乙分析AI’，随时准备为您提供深度的数理研判建议。", IsUser = false });
        }
    }
}
