/*
 * Keeps a small saved list of lessons that a language model draws from recent missed predictions,
 * and turns them back into guidance text. The singleton loads the JSON playbook from the local
 * application-data folder when it is first used. ConductRetrospectiveAsync takes up to five misses
 * from the last twenty audit items and asks LLMService for a lesson line. ParseAndAddLesson then
 * puts each parsed lesson at the front, keeps at most ten and saves the file. GetActiveGuidance
 * renders the newest three for other prompts. Every method that reads or writes the playbook takes
 * the same lock.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CP_ChartAnalysis.Business.Models.AI;
using CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem;

namespace CP_ChartAnalysis.Business.Services.AI
{
    /// <summary>
    /// AI 研判手册服务 (V1.0)
    /// 逻辑：跨期复盘 -> 提炼研判教训 -> 生成 AI 指导建议
    /// </summary>
    public class AIPlaybookService
    {
        private static readonly Lazy<AIPlaybookService> _lazy = new(() => new AIPlaybookService());
        public static AIPlaybookService Instance => _lazy.Value;

        private readonly string _playbookPath;
        /// <summary>
        /// Starts empty so callers get a valid playbook when no file exists, since LoadPlaybook
        /// only replaces it if the file is there.
        /// </summary>
        private AIPlaybook _playbook = new();
        private readonly object _lock = new();

        private AIPlaybookService()
        {
            _playbookPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AI_Playbook.json");
            LoadPlaybook();
        }

        private void LoadPlaybook()
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(_playbookPath))
                    {
                        var json = File.ReadAllText(_playbookPath);
                        // A file holding JSON null deserializes to null, and that falls back to an
                        // empty playbook.
                        _playbook = JsonConvert.DeserializeObject<AIPlaybook>(json) ?? new AIPlaybook();
                    }
                }
                catch
                {
                    // An unreadable or malformed file is dropped silently, and the next save
                    // overwrites it.
                    _playbook = new AIPlaybook();
                }
            }
        }

        public void SavePlaybook()
        {
            lock (_lock)
            {
                try
                {
                    var json = JsonConvert.SerializeObject(_playbook, Formatting.Indented);
                    // Write errors are swallowed, so the in-memory lessons stay current but will
                    // not outlive the process.
                    File.WriteAllText(_playbookPath, json);
                }
                catch { }
            }
        }

        /// <summary>
        /// 执行复盘学习：让 AI 审视最近的错误记录并自我进化
        /// </summary>
        public async Task ConductRetrospectiveAsync()
        {
            // 1. 获取最近的错误记录 (HitLabel == 0)
            var recentMisses = AISmartLearningService.Instance.GetRecentAuditItems(20)
                .Where(i => i.HitLabel == 0)
                .Take(5)
                .ToList();

            // Needs at least three misses among the five taken; with twenty recent items of which
            // only two missed, the model is never called.
            if (recentMisses.Count < 3) return; // 样本不足

            // 2. 构建复盘 Prompt
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("### AI 研判错误回溯报告 ###");
            foreach (var miss in recentMisses)
            {
                sb.AppendLine($"- 期号: {miss.Issue}, 时间: {miss.CreatedUtc:g}");
            }
            sb.AppendLine("\n[分析任务]: 请根据上述连续失败的期号，结合当前系统的演变规律，总结一条核心的「避坑指南」或「研判修正建议」。");
            // This format is the one ParseAndAddLesson splits on ASCII colons into category,
            // content and guidance.
            sb.AppendLine("[格式要求]: 请以 `[LESSON] 类别:教训内容:指导建议` 的格式输出。");

            // An unsuccessful response leaves the playbook untouched.
            var response = await LLMService.Instance.ChatAsync(sb.ToString(), taskType: "formatting");
            if (response.Success)
            {
                ParseAndAddLesson(response.Content);
            }
        }

        private void ParseAndAddLesson(string content)
        {
            lock (_lock)
            {
                // A reply without the marker changes nothing: no lesson, no timestamp, no save.
                if (content.Contains("[LESSON]"))
                {
                    var lines = content.Split('\n');
                    foreach (var line in lines)
                    {
                        if (line.Contains("[LESSON]"))
                        {
                            // Only the ASCII ':' splits, so a line written with full-width colons
                            // yields fewer than three parts and is skipped; any parts after the
                            // third are ignored.
                            var parts = line.Replace("[LESSON]", "").Split(':');
                            if (parts.Length >= 3)
                            {
                                // Newest first; when ten lessons already exist the insert makes
                                // eleven, and removing index 10 drops the oldest.
                                _playbook.Lessons.Insert(0, new AIPlaybookLesson
                                {
                                    Category = parts[0].Trim(),
                                    Content = parts[1].Trim(),
                                    Guidance = parts[2].Trim(),
                                    CreatedAt = DateTime.Now
                                });

                                // 保持手册精简
                                if (_playbook.Lessons.Count > 10) _playbook.Lessons.RemoveAt(10);
                            }
                        }
                    }
                    // The timestamp and save happen whenever the marker appears, even if no line
                    // produced a lesson.
                    _playbook.LastUpdated = DateTime.Now;
                    // SavePlaybook takes the same lock again; C# locks are re-entrant on the same
                    // thread, so this does not deadlock.
                    SavePlaybook();
                }
            }
        }

        /// <summary>
        /// 获取当前手册中对 AI 生效的指导建议
        /// </summary>
        public string GetActiveGuidance()
        {
            lock (_lock)
            {
                // Returning an empty string means appending the result to a prompt adds nothing.
                if (!_playbook.Lessons.Any()) return string.Empty;

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("\n⚠️ [历史教训与避坑指南]：");
                // Because lessons are inserted at index 0, these are the three most recent.
                foreach (var lesson in _playbook.Lessons.Take(3))
                {
                    sb.AppendLine($"- 【{lesson.Category}】{lesson.Guidance}");
                }
                return sb.ToString();
            }
        }
    }
}
