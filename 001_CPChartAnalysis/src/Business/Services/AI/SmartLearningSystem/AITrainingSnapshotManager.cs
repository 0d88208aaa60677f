/*
 * Saves and restores whole LLMSelfLearningData objects as indented JSON files in a Snapshots
 * folder under local application data, through one lazily created shared instance. CreateSnapshot
 * writes the file, then adds a timestamp|reason|fileName entry to the object's own
 * SnapshotHistory. It then trims that history to the newest ten entries and deletes the files of
 * dropped entries. Because the history lives inside the passed object, the caller has to persist
 * that object for the change to last. GetSnapshotList reads the folder directly instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem
{
    public class AITrainingSnapshotManager
    {
        private readonly string _snapshotDir;
        private const int MaxSnapshots = 10;

        private static readonly Lazy<AITrainingSnapshotManager> _lazy =
            new Lazy<AITrainingSnapshotManager>(() => new AITrainingSnapshotManager());

        public static AITrainingSnapshotManager Instance => _lazy.Value;

        /// <summary>
        /// Creating the folder here lets every later method assume it exists.
        /// </summary>
        private AITrainingSnapshotManager()
        {
            _snapshotDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AI_SmartLearning", "Snapshots");
            if (!Directory.Exists(_snapshotDir))
            {
                Directory.CreateDirectory(_snapshotDir);
            }
        }

        public string CreateSnapshot(LLMSelfLearningData data, string reason)
        {
            try
            {
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var fileName = $"AI_Snapshot_{timestamp}.json";
                var path = Path.Combine(_snapshotDir, fileName);

                // The object is serialized before the history entry and count increment below, so
                // each snapshot file holds the history as it stood just before that snapshot.
                var json = JsonConvert.SerializeObject(data, Formatting.Indented);
                File.WriteAllText(path, json);

                var item = $"{timestamp}|{reason}|{fileName}";
                data.SnapshotHistory.Add(item);
                data.SnapshotCount++;

                CleanupOldSnapshots(data);
                return fileName;
            }
            catch (Exception ex)
            {
                LogHelper.LogError("[SnapshotManager] 创建快照失败: " + ex.Message);
                // A failure in writing or in cleanup is logged and reported as an empty file name
                // rather than thrown. If cleanup failed, the history may already hold the new
                // entry.
                return string.Empty;
            }
        }

        public LLMSelfLearningData? RestoreSnapshot(string fileName)
        {
            try
            {
                var path = Path.Combine(_snapshotDir, fileName);
                // A missing file and unreadable JSON both give null, so callers cannot tell the
                // two apart.
                if (!File.Exists(path)) return null;

                var json = File.ReadAllText(path);
                return JsonConvert.DeserializeObject<LLMSelfLearningData>(json);
            }
            catch (Exception ex)
            {
                LogHelper.LogError("[SnapshotManager] 恢复快照失败: " + ex.Message);
                return null;
            }
        }

        private void CleanupOldSnapshots(LLMSelfLearningData data)
        {
            // With 13 entries, the first three are removed from disk and from the list, leaving
            // ten. These are the oldest, since entries are appended.
            if (data.SnapshotHistory.Count > MaxSnapshots)
            {
                // 移除最旧的 (索引0开始)
                var oldItems = data.SnapshotHistory.Take(data.SnapshotHistory.Count - MaxSnapshots).ToList();
                foreach (var item in oldItems)
                {
                    // 格式: timestamp|reason|filename
                    var parts = item.Split('|');
                    // Entries without three parts are still dropped from the history; only their
                    // file removal is skipped.
                    if (parts.Length >= 3)
                    {
                        var fileToDelete = Path.Combine(_snapshotDir, parts[2]);
                        if (File.Exists(fileToDelete)) File.Delete(fileToDelete);
                    }
                    data.SnapshotHistory.Remove(item);
                }
            }
        }

        public List<string> GetSnapshotList()
        {
            // Reflects files on disk, in the order the file system returns them, so it can list
            // files that no history entry names.
            var files = Directory.GetFiles(_snapshotDir, "AI_Snapshot_*.json")
                .Select(Path.GetFileName)
                .Where(n => n != null)
                .Cast<string>()
                .ToList();
            return files;
        }
    }
}
