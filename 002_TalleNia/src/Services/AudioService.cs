/*
 * Singleton that handles success and error cues by storing the cue name in LastCue and logging it.
 * No audio is played by the code here.
 */
using System;
using System.Threading.Tasks;
using CP_ChartAnalysis;
using CP_ChartAnalysis.Business.Services;

namespace TalleNia.Services
{
    /// <summary>
    /// 提示音：成功/失败两种；设置里关闭声音（EnableSound）时不播放。
    /// 播放交给平台的系统提示音，这里记录最后一次提示供界面与日志查看。
    /// </summary>
    public class AudioService
    {
        private static readonly Lazy<AudioService> _instance = new(() => new AudioService());
        public static AudioService Instance => _instance.Value;

        public string LastCue { get; private set; } = string.Empty;

        public Task PlaySuccessAsync() => PlayAsync("success");

        public Task PlayErrorAsync() => PlayAsync("error");

        private Task PlayAsync(string cue)
        {
            // With sound disabled the call returns early, so LastCue keeps the previous cue and
            // nothing is logged.
            if (!ConfigService.Instance.EnableSound) return Task.CompletedTask;
            LastCue = cue;
            LogHelper.LogInfo($"[Audio] 提示音: {cue}");
            return Task.CompletedTask;
        }
    }
}
