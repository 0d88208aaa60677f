/*
 * Keeps a user-maintained list of name and Cbid pairs in a JSON file under the local application
 * data folder, behind a lazily created singleton. The constructor loads the file once. Add and
 * Remove change the in-memory list and then rewrite the whole file through Save. Entries are
 * matched by Cbid without regard to case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 自定义彩票模型
    /// </summary>
    public class CustomLotteryModel
    {
        public string Name { get; set; } = string.Empty;
        public string Cbid { get; set; } = string.Empty;
    }

    /// <summary>
    /// 自定义彩票服务 - 负责读取和管理本地的 JSON 自定义彩票接口
    /// </summary>
    public class CustomLotteryService
    {
        private static readonly Lazy<CustomLotteryService> _instance = new Lazy<CustomLotteryService>(() => new CustomLotteryService());
        public static CustomLotteryService Instance => _instance.Value;

        /// <summary>
        /// The path is fixed once per process from the per-user local application data folder.
        /// </summary>
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CustomLotteries.json");

        private List<CustomLotteryModel> _customLotteries = new List<CustomLotteryModel>();
        /// <summary>
        /// Set only when reading or parsing throws, and never cleared, so later Add and Remove
        /// change memory but are not written to disk.
        /// </summary>
        private bool _loadFailed;

        private CustomLotteryService()
        {
            Load();
        }

        /// <summary>
        /// A read-only wrapper over the live list, so later Add and Remove calls show through it.
        /// </summary>
        public IReadOnlyList<CustomLotteryModel> GetAll() => _customLotteries.AsReadOnly();

        public void Add(string name, string cbid)
        {
            // A null or blank name or cbid is ignored, and nothing is saved.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(cbid)) return;
            
            // A matching Cbid renames the existing entry instead of adding a second one; the
            // stored Cbid keeps its original casing.
            if (_customLotteries.Any(l => l.Cbid.Equals(cbid, StringComparison.OrdinalIgnoreCase)))
            {
                // 已经存在则更新
                var existing = _customLotteries.FirstOrDefault(l => l.Cbid.Equals(cbid, StringComparison.OrdinalIgnoreCase));
                if (existing != null) existing.Name = name;
            }
            else
            {
                _customLotteries.Add(new CustomLotteryModel { Name = name, Cbid = cbid });
            }

            Save();
        }

        public void Remove(string cbid)
        {
            // With no match, nothing changes and nothing is written.
            var item = _customLotteries.FirstOrDefault(l => l.Cbid.Equals(cbid, StringComparison.OrdinalIgnoreCase));
            if (item != null)
            {
                _customLotteries.Remove(item);
                Save();
            }
        }

        private void Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    string json = File.ReadAllText(FilePath);
                    // A missing file leaves the list empty, and a JSON null gives an empty list.
                    // Unreadable or malformed content also yields an empty list, and saves are
                    // then held back so the file is not overwritten with it.
                    _customLotteries = System.Text.Json.JsonSerializer.Deserialize<List<CustomLotteryModel>>(json) ?? new List<CustomLotteryModel>();
                }
            }
            catch (Exception)
            {
                _customLotteries = new List<CustomLotteryModel>();
                _loadFailed = true;
            }
        }

        private void Save()
        {
            try
            {
                if (_loadFailed) return;
                string dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                string json = System.Text.Json.JsonSerializer.Serialize(_customLotteries);
                // Write errors are caught and dropped; the in-memory list keeps the change either
                // way.
                File.WriteAllText(FilePath, json);
            }
            catch (Exception)
            {
                // Ignore
            }
        }
    }
}
