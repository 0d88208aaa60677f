/*
 * Keeps two persisted lists of IDs, favorites and blocked items, and mirrors each to its own
 * indented JSON file in a fixed subfolder of the roaming application-data directory. The
 * constructor loads favorites, purges two fixed legacy names from them, and then loads blocked
 * items. Each public method takes one lock, changes the in-memory list and rewrites that list's
 * whole file. Blocking an ID first drops it from favorites. Load errors fall back to empty lists,
 * and write failures are dropped silently.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

using CP_ChartAnalysis.GarravanDialog.Models;

namespace CP_ChartAnalysis.GarravanDialog.Business
{
    /// <summary>
    /// 收藏结果项
    /// </summary>
    public class FavoriteItem
    {
        /// <summary>
        /// Every lookup matches this by exact, case-sensitive string equality.
        /// </summary>
        public string UniqueId { get; set; } = string.Empty;
        /// <summary>
        /// AddFavorite always stores an empty string here; only entries read back from the JSON
        /// file can carry a value, which LoadFavorites logs.
        /// </summary>
        public string FilePath { get; set; } = string.Empty;
        public string FormulaName { get; set; } = string.Empty;
        public DateTime AddedTime { get; set; }
    }

    /// <summary>
    /// 屏蔽结果项
    /// </summary>
    public class BlockedItem
    {
        public string UniqueId { get; set; } = string.Empty;
        public string FormulaName { get; set; } = string.Empty;
        public DateTime AddedTime { get; set; }
    }

    /// <summary>
    /// 收藏服务 - 持久化收藏列表与屏蔽名单到本地
    /// </summary>
    public class FavoriteService
    {
        /// <summary>
        /// The lock is static, so every FavoriteService instance shares it, while each instance
        /// keeps its own lists; all instances still write the same two files.
        /// </summary>
        private static readonly object _lock = new();
        private const string FavoritesFileName = "smart_analysis_favorites.json";
        private const string BlockedFileName = "smart_analysis_blocked.json";
        private readonly string _favoritesFilePath;
        private readonly string _blockedFilePath;
        /// <summary>
        /// LoadFavorites and LoadBlockedItems replace these lists wholesale; everywhere else they
        /// are changed in place under _lock.
        /// </summary>
        private System.Collections.Generic.List<FavoriteItem> _favorites = new();
        private System.Collections.Generic.List<BlockedItem> _blockedItems = new();

        public FavoriteService()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var directory = System.IO.Path.Combine(appData, "LordaTec2026");
            // CreateDirectory does nothing if the folder already exists. The folder must exist
            // before any later save can write its file.
            System.IO.Directory.CreateDirectory(directory);
            _favoritesFilePath = System.IO.Path.Combine(directory, FavoritesFileName);
            _blockedFilePath = System.IO.Path.Combine(directory, BlockedFileName);

            // The purge runs after loading so it sees the file's contents; it rewrites the
            // favorites file only if it removed something.
            LoadFavorites();
            RemoveLegacyPhantomSources();
            LoadBlockedItems();
        }

        public System.Collections.Generic.List<FavoriteItem> GetFavorites()
        {
            lock (_lock)
            {
                // Returns a new list so callers can iterate while others change _favorites; the
                // FavoriteItem objects inside are shared, not copied.
                return _favorites.ToList();
            }
        }

        public void AddFavorite(string uniqueId, string formulaName)
        {
            lock (_lock)
            {
                // A duplicate ID is ignored without a save, so the first name and AddedTime stay.
                if (_favorites.Any(f => f.UniqueId == uniqueId))
                    return;

                _favorites.Add(new FavoriteItem
                {
                    UniqueId = uniqueId,
                    FilePath = "",
                    FormulaName = formulaName,
                    AddedTime = DateTime.Now
                });
                SaveFavorites();
            }
        }

        public void RemoveFavorite(string uniqueId)
        {
            lock (_lock)
            {
                // Removes every entry with this ID, and rewrites the file even when nothing
                // matched.
                _favorites.RemoveAll(f => f.UniqueId == uniqueId);
                SaveFavorites();
            }
        }

        public bool IsFavorite(string uniqueId)
        {
            lock (_lock)
            {
                return _favorites.Any(f => f.UniqueId == uniqueId);
            }
        }

        public void ClearAll()
        {
            lock (_lock)
            {
                _favorites.Clear();
                _blockedItems.Clear();
                SaveFavorites();
                SaveBlockedItems();
            }
        }

        /// <summary>
        /// 启动时剔除本地收藏中的旧残留项（如 36项组合、Sys Algo 011）
        /// </summary>
        private void RemoveLegacyPhantomSources()
        {
            lock (_lock)
            {
                // An entry is removed if either its name or its ID equals one of the two strings,
                // so an entry keyed by the bare name is caught too.
                int removed = _favorites.RemoveAll(f =>
                    f.FormulaName == "36项组合" || f.FormulaName == "Sys Algo 011" ||
                    f.UniqueId == "36项组合" || f.UniqueId == "Sys Algo 011");

                if (removed > 0)
                {
                    SaveFavorites();
                    CP_ChartAnalysis.LogHelper.LogInfo($"[收藏服务] 已自动清理 {removed} 个残留的幽灵订阅源");
                }
            }
        }

        public System.Collections.Generic.List<BlockedItem> GetBlockedItems()
        {
            lock (_lock)
            {
                return _blockedItems.ToList();
            }
        }

        public void AddBlocked(string uniqueId, string formulaName)
        {
            lock (_lock)
            {
                // 屏蔽前先取消收藏
                if (IsFavorite(uniqueId))
                {
                    // IsFavorite and RemoveFavorite take _lock again on the same thread. C# lock
                    // is reentrant, so this does not deadlock. The favorites file is rewritten
                    // before the blocked file, even when the ID is already blocked.
                    RemoveFavorite(uniqueId);
                }

                // This check runs only after unfavoriting, so blocking an ID again still removes a
                // favorite but writes no blocked file.
                if (_blockedItems.Any(b => b.UniqueId == uniqueId))
                    return;

                _blockedItems.Add(new BlockedItem
                {
                    UniqueId = uniqueId,
                    FormulaName = formulaName,
                    AddedTime = DateTime.Now
                });
                SaveBlockedItems();
                CP_ChartAnalysis.LogHelper.LogInfo($"🚫 [屏蔽服务] 已屏蔽: {formulaName}");
            }
        }

        public void RemoveBlocked(string uniqueId)
        {
            lock (_lock)
            {
                _blockedItems.RemoveAll(b => b.UniqueId == uniqueId);
                SaveBlockedItems();
                CP_ChartAnalysis.LogHelper.LogInfo($"⭕ [屏蔽服务] 已取消屏蔽: {uniqueId}");
            }
        }

        public bool IsBlocked(string uniqueId)
        {
            lock (_lock)
            {
                return _blockedItems.Any(b => b.UniqueId == uniqueId);
            }
        }

        /// <summary>
        /// Runs only from the constructor, so it takes no lock. A missing file, a file holding JSON
        /// null, or any read or parse error each leaves an empty list. Only the first five entries
        /// are logged, then a count of the rest: 8 items log five lines and then "还有 3 个".
        /// </summary>
        private void LoadFavorites()
        {
            try
            {
                if (System.IO.File.Exists(_favoritesFilePath))
                {
                    var json = System.IO.File.ReadAllText(_favoritesFilePath);
                    _favorites = JsonConvert.DeserializeObject<System.Collections.Generic.List<FavoriteItem>>(json) ?? new();
                    CP_ChartAnalysis.LogHelper.LogInfo($"📂 [收藏服务] 已加载 {_favorites.Count} 个收藏项");
                    foreach (var fav in _favorites.Take(5))
                    {
                        CP_ChartAnalysis.LogHelper.LogInfo($"  - {fav.FormulaName}: {fav.FilePath}");
                    }
                    if (_favorites.Count > 5)
                    {
                        CP_ChartAnalysis.LogHelper.LogInfo($"  ... 还有 {_favorites.Count - 5} 个");
                    }
                }
                else
                {
                    _favorites = new();
                    CP_ChartAnalysis.LogHelper.LogInfo($"📂 [收藏服务] 收藏文件不存在,创建空列表");
                }
            }
            catch (System.Exception ex)
            {
                _favorites = new();
                CP_ChartAnalysis.LogHelper.LogError($"📂 [收藏服务] 加载失败: {ex.Message}");
            }
        }

        private void SaveFavorites()
        {
            try
            {
                // Any exception is caught and discarded, so a failed write keeps the change only
                // in memory, and it is gone after the next start.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(_favorites, Newtonsoft.Json.Formatting.Indented);
                System.IO.File.WriteAllText(_favoritesFilePath, json);
            }
            catch (System.Exception)
            {
            }
        }

        private void LoadBlockedItems()
        {
            try
            {
                if (System.IO.File.Exists(_blockedFilePath))
                {
                    var json = System.IO.File.ReadAllText(_blockedFilePath);
                    // Same fallbacks as LoadFavorites, except that items are not listed in the log
                    // and a missing file is not logged.
                    _blockedItems = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<BlockedItem>>(json) ?? new();
                    CP_ChartAnalysis.LogHelper.LogInfo($"📂 [屏蔽服务] 已加载 {_blockedItems.Count} 个屏蔽项");
                }
                else
                {
                    _blockedItems = new();
                }
            }
            catch (System.Exception ex)
            {
                _blockedItems = new();
                CP_ChartAnalysis.LogHelper.LogError($"📂 [屏蔽服务] 加载失败: {ex.Message}");
            }
        }

        private void SaveBlockedItems()
        {
            try
            {
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(_blockedItems, Newtonsoft.Json.Formatting.Indented);
                System.IO.File.WriteAllText(_blockedFilePath, json);
            }
            catch (System.Exception)
            {
            }
        }
    }
}
