/*
 * Keeps a numbered list of learned rules in a text file under the per-user local application data
 * config folder and hands a cleaned copy to prompt builders. LoadSkills reads and sanitizes the
 * file and serves the result from a 60-second in-memory cache. SaveSkills and MergeCloudSkills
 * parse the stored numbered lines and put the incoming rules ahead of them. They drop rules whose
 * first eight characters repeat, cap the list at 20 and rewrite the whole file under a '#' header.
 * Both writers refresh the cache themselves, and InvalidateCache sends the next LoadSkills back to
 * disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CP_ChartAnalysis.Business.Services.AI;

/// <summary>
/// LLM 进化经验库管理器 — 读写 config/LLM_Learned_Skills.txt
/// 实现 AI 的经验积累与全局传播: 本地学习 → Skills 持久化 → 云端同步 → 协作共享
/// </summary>
public static class LLMSkillsManager
{
    /// <summary>
    /// The static constructor fixes these paths once, so every reader and writer below uses the
    /// same file; only SaveSkills writes the backup.
    /// </summary>
    private static readonly string ConfigDir;
    private static readonly string SkillsFile;
    private static readonly string SkillsBackupFile;

    // 每次调用 AI 时从磁盘读取 Skills (60 秒缓存防止频繁 IO)
    private static string? _cachedSkills;
    /// <summary>
    /// InvalidateCache puts this back to MinValue so the age check can never pass after a reset.
    /// </summary>
    private static DateTime _cacheTime = DateTime.MinValue;
    private const int CACHE_SEC = 60;

    static LLMSkillsManager()
    {
        var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        ConfigDir = Path.Combine(baseDir, "config");
        SkillsFile = Path.Combine(ConfigDir, "LLM_Learned_Skills.txt");
        SkillsBackupFile = Path.Combine(ConfigDir, "LLM_Learned_Skills_backup.txt");
    }

    // ==================== 加载 (注入到 prefix 的内容) ====================

    /// <summary>
    /// 从磁盘加载 LLM_Learned_Skills.txt 并清洗为 Prompt 友好格式
    /// 返回 null 表示暂无有效 Skills
    /// </summary>
    public static string? LoadSkills()
    {
        try
        {
            // 缓存检查
            if (_cachedSkills != null && (DateTime.Now - _cacheTime).TotalSeconds < CACHE_SEC)
                return _cachedSkills;

            // A missing or blank file clears the cache but does not touch _cacheTime. Because the
            // fast path also needs a non-null value, an empty result is never cached and every
            // call reads the disk again.
            if (!File.Exists(SkillsFile))
            {
                _cachedSkills = null;
                return null;
            }

            var raw = File.ReadAllText(SkillsFile, Encoding.UTF8).Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                _cachedSkills = null;
                return null;
            }

            // 清洗: 移除空行, 截断单行过长的内容
            _cachedSkills = SanitizeSkills(raw);
            // The timestamp changes only after a successful read, so the 60-second window counts
            // from the last real load.
            _cacheTime = DateTime.Now;

            LogHelper.LogInfo($"[LLMSkillsManager] 已加载 Skills，长度={_cachedSkills?.Length ?? 0}");
            return _cachedSkills;
        }
        catch (Exception ex)
        {
            // Any exception is logged and reported as null, the same result as having no skills,
            // so callers cannot tell the two apart.
            LogHelper.LogError("[LLMSkillsManager] 加载 Skills 失败: " + ex.Message);
            return null;
        }
    }

    // ==================== 保存 (学习后写回的内容) ====================

    /// <summary>
    /// 将新提炼的经验追加到 LLM_Learned_Skills.txt
    /// 自动去重 + 备份旧文件 + 20 条经验上限
    /// </summary>
    public static void SaveSkills(string newSkillsText, string? sessionTag = null)
    {
        try
        {
            // Blank input returns before the backup step, so the backup file keeps its previous
            // content.
            if (string.IsNullOrWhiteSpace(newSkillsText)) return;

            // 备份旧文件
            if (!Directory.Exists(ConfigDir))
                Directory.CreateDirectory(ConfigDir);

            // The copy is taken before anything is rewritten. On the first save there is no file
            // yet, so no backup is made.
            if (File.Exists(SkillsFile))
                File.Copy(SkillsFile, SkillsBackupFile, overwrite: true);

            // 读取当前所有条目
            var existing = ParseSkillItems(LoadSkillsRaw());
            // Incoming text goes through the same parser as the stored file, so numbering such as
            // '1.' or '2、' and bullets are stripped before fingerprinting.
            var incoming = ParseSkillItems(newSkillsText);

            // 合并 + 去重 (比较前 8 个字符，相同前缀视为同一规则)
            var merged = MergeAndDeduplicate(existing, incoming);

            // 限制最大 20 条
            if (merged.Count > 20)
                merged = merged.Take(20).ToList();

            // 构建输出
            var sb = new StringBuilder();
            // The header starts with '#'. ParseSkillItems and SanitizeSkills both skip such lines,
            // so the header never comes back as a rule.
            sb.AppendLine($"# LLM 自我迭代经验库 | 最后更新: {DateTime.Now:yyyy-MM-dd HH:mm} | 共 {merged.Count} 条");
            if (!string.IsNullOrEmpty(sessionTag))
                sb.AppendLine($"# 本次来源: {sessionTag}");
            sb.AppendLine();

            // Renumbering from 1 on each save replaces whatever numbers the items had, and the
            // parser strips them again on the next read.
            for (int i = 0; i < merged.Count; i++)
                sb.AppendLine($"{i + 1}. {merged[i].Trim()}");

            var content = sb.ToString();

            File.WriteAllText(SkillsFile, content, Encoding.UTF8);
            // The cache is rebuilt from the text just written, so a LoadSkills call within 60
            // seconds sees the new rules without reading the file.
            _cachedSkills = SanitizeSkills(content);
            _cacheTime = DateTime.Now;

            LogHelper.LogInfo($"[LLMSkillsManager] Skills 已保存，合计 {merged.Count} 条");
        }
        catch (Exception ex)
        {
            // Failures are only logged. If the write fails after the copy, the backup still holds
            // the previous file.
            LogHelper.LogError("[LLMSkillsManager] 保存 Skills 失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 强制刷新缓存（供自学习服务调用）
    /// </summary>
    public static void InvalidateCache()
    {
        // Setting the value to null is already enough to force LoadSkills past its cache check.
        _cachedSkills = null;
        _cacheTime = DateTime.MinValue;
    }

    /// <summary>
    /// 读取原始文本（不做清洗，供 GetRawSkillsList 使用）
    /// </summary>
    private static string LoadSkillsRaw()
    {
        // A missing file and a read error both give an empty string, which ParseSkillItems turns
        // into an empty list.
        try { return File.Exists(SkillsFile) ? File.ReadAllText(SkillsFile, Encoding.UTF8) : ""; }
        catch { return ""; }
    }

    /// <summary>
    /// 从完整内容中提取编号条目 (1. xxx, 2. xxx)
    /// </summary>
    private static List<string> ParseSkillItems(string text)
    {
        var items = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return items;

        foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.Trim();
            // 跳过注释行和空行
            if (trimmed.StartsWith("#") || trimmed.Length < 6) continue;
            // 去掉 "N. " 前缀
            trimmed = Regex.Replace(trimmed, @"^[\d]+[\.、）)]\s*", "");
            // Numbering is removed first, then one bullet. For example, '3. 大小交替' passes the
            // length-6 check at 7 characters but is only 4 characters after stripping, so the
            // check below drops it.
            trimmed = Regex.Replace(trimmed, @"^[-•●▸►]\s*", "");
            trimmed = trimmed.Trim();
            // Items must be longer than 5 characters after stripping, which is stricter than
            // SanitizeSkills, where a line of exactly 5 is kept.
            if (!string.IsNullOrWhiteSpace(trimmed) && trimmed.Length > 5)
                items.Add(trimmed);
        }
        return items;
    }

    /// <summary>
    /// 合并去重：比较前 8 字符判断是否相同规则
    /// </summary>
    private static List<string> MergeAndDeduplicate(List<string> existing, List<string> newItems)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 先放新追加的（最新最重要）
        foreach (var item in newItems.Concat(existing))
        {
            if (string.IsNullOrWhiteSpace(item)) continue;

            // 用前 8 个字符作为指纹判断重复
            var fingerprint = item.Length >= 8 ? item[..8] : item;
            // HashSet.Add returns false for a fingerprint already seen, so the first occurrence
            // wins. Because new items come first, an incoming '连续三期出现大号后必回补' replaces a stored
            // '连续三期出现大号后转小', since both start with the same eight characters. Items shorter than 8
            // characters use their whole text as the fingerprint.
            if (seen.Add(fingerprint))
                result.Add(item);
        }

        // The order is new items, then the surviving old ones, so the callers' Take(20) cuts the
        // oldest rules from the tail.
        return result;
    }

    /// <summary>
    /// 获取原始 pattern 列表 (不经过 Prompt 序列化，供自学习服务使用)
    /// </summary>
    public static List<string> GetRawSkillsList()
    {
        // Unlike LoadSkills, this returns rules without numbers or the header and reads the disk
        // on every call.
        return ParseSkillItems(LoadSkillsRaw());
    }

    // ==================== 清洗工具 ====================

    private static string? SanitizeSkills(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var sb = new StringBuilder();
        var lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        int count = 0;
        foreach (var line in lines)
        {
            var trimmed = line.Trim();

            // 跳过注释行
            if (trimmed.StartsWith("#")) continue;

            // 跳过太短的无效行
            if (trimmed.Length < 5) continue;

            // 截断单行超过 200 字符的
            if (trimmed.Length > 200)
                trimmed = trimmed[..200] + "...";

            // Lines keep their '1.' numbering here, because only ParseSkillItems strips it. For
            // example, a 250-character line becomes its first 200 characters plus '...'.
            sb.AppendLine(trimmed);
            count++;

            // 最多 20 条
            if (count >= 20) break;
        }

        // The result is null when every line was a comment or too short, and LoadSkills passes
        // that on as having no skills.
        return sb.Length > 0 ? sb.ToString().Trim() : null;
    }

    // ==================== 合并云端共享经验 ====================

    /// <summary>
    /// 将从云端同步获取的共享 Pattern 合并到本地 Skills 文件
    /// </summary>
    public static void MergeCloudSkills(List<string> cloudSkills)
    {
        // Cloud items go into MergeAndDeduplicate without passing through ParseSkillItems, so they
        // keep any numbering and skip its length filter. They also win over local rules with the
        // same fingerprint.
        if (cloudSkills == null || cloudSkills.Count == 0) return;

        var existing = ParseSkillItems(LoadSkillsRaw());
        var merged = MergeAndDeduplicate(existing, cloudSkills);
        if (merged.Count > 20) merged = merged.Take(20).ToList();

        var sb = new StringBuilder();
        // No session line is written here, so any earlier '本次来源' line disappears when the file is
        // rewritten.
        sb.AppendLine($"# LLM 自我迭代经验库 | 最后更新: {DateTime.Now:yyyy-MM-dd HH:mm} | 共 {merged.Count} 条");
        sb.AppendLine();
        for (int i = 0; i < merged.Count; i++)
            sb.AppendLine($"{i + 1}. {merged[i].Trim()}");

        // Unlike saving, this writes without taking a backup, and any IO
        // exception reaches the caller.
        if (!Directory.Exists(ConfigDir))
            Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(SkillsFile, sb.ToString(), Encoding.UTF8);
        _cachedSkills = SanitizeSkills(sb.ToString());
        _cacheTime = DateTime.Now;
    }
}
