/*
 * Keeps a single process-wide store of named backtest configuration templates, held in memory as a
 * list and saved as one indented JSON file under the local application data folder. The first
 * access to Instance builds the service, which prepares the directory, loads the file and merges
 * in the built-in defaults, in that order. Public methods look templates up by exact name, change
 * the list and then call SaveTemplates, which rewrites the entire file. A failed load sets a flag
 * that blocks every save until ResetAllTemplates clears it, so an unreadable file is kept rather
 * than replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 回测配置管理服务
    /// </summary>
    public class BacktestConfigService
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once, even when several threads
        /// ask at the same time, and the disk work in the constructor happens on that first access
        /// to Instance.
        /// </summary>
        private static readonly Lazy<BacktestConfigService> _lazy = 
            new Lazy<BacktestConfigService>(() => new BacktestConfigService());
        
        public static BacktestConfigService Instance => _lazy.Value;

        private readonly string _storageDirectory;
        private readonly string _templatesFile;
        /// <summary>
        /// Lookups match TemplateName exactly, and SaveTemplate keeps at most one entry per name by
        /// removing the old entry before adding the new one.
        /// </summary>
        private List<ConfigTemplate> _templates = new List<ConfigTemplate>();
        private readonly object _lock = new object();
        /// <summary>
        /// Set only when reading or parsing the file throws. SaveTemplates refuses to write while
        /// it is true, and only ResetAllTemplates sets it back to false.
        /// </summary>
        private bool _loadFailed;

        private BacktestConfigService()
        {
            _storageDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Data",
                "BacktestConfig"
            );
            _templatesFile = Path.Combine(_storageDirectory, "ConfigTemplates.json");
            
            // The order matters. The directory must exist before a save can write the file, and
            // loading must come before the defaults so they are merged into what was read rather
            // than replacing it.
            InitializeStorage();
            LoadTemplates();
            CreateDefaultTemplates();
        }

        /// <summary>
        /// 初始化存储目录
        /// </summary>
        private void InitializeStorage()
        {
            // A failure here is only logged and the service still starts. The first save that
            // needs the directory then throws and is handled by its caller.
            try
            {
                if (!Directory.Exists(_storageDirectory))
                {
                    Directory.CreateDirectory(_storageDirectory);
                    LogHelper.LogInfo("[回测配置] 存储目录已创建");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "[回测配置] 初始化存储失败");
            }
        }

        /// <summary>
        /// 加载模板
        /// </summary>
        private void LoadTemplates()
        {
            try
            {
                // A missing file is not an error. The list stays empty, _loadFailed stays false,
                // and CreateDefaultTemplates then writes the defaults to a new file.
                if (File.Exists(_templatesFile))
                {
                    string json = File.ReadAllText(_templatesFile);
                    // A file holding the JSON literal null deserializes to null and is treated as
                    // an empty list.
                    _templates = JsonConvert.DeserializeObject<List<ConfigTemplate>>(json) 
                        ?? new List<ConfigTemplate>();
                }
                
                if (_templates == null)
                {
                    _templates = new List<ConfigTemplate>();
                }
                
                LogHelper.LogInfo($"[回测配置] 已加载 {_templates.Count} 个配置模板");
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "[回测配置] 加载模板失败");
                // The empty list lets the service keep working in memory, and the flag keeps that
                // empty state from being written over the unreadable file.
                _templates = new List<ConfigTemplate>();
                _loadFailed = true;
            }
        }

        /// <summary>
        /// 保存模板
        /// </summary>
        private void SaveTemplates()
        {
            try
            {
                lock (_lock)
                {
                    // A templates file that could not be read is not overwritten until the
                    // templates are reset.
                    if (_loadFailed) throw new IOException($"模板文件未能加载，不覆盖: {_templatesFile}");
                    var json = JsonConvert.SerializeObject(_templates, Formatting.Indented);
                    // The whole list is rewritten on each save. A failure is logged and rethrown,
                    // so callers such as SaveTemplate report it.
                    File.WriteAllText(_templatesFile, json);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "[回测配置] 保存模板失败");
                throw;
            }
        }

        /// <summary>
        /// 创建默认模板
        /// </summary>
        private void CreateDefaultTemplates()
        {
            // The first default's name acts as a marker. If it is present, nothing is added or
            // saved, even when other defaults were deleted.
            if (_templates.Any(t => t.TemplateName == "快速回测"))
            {
                return; // 已存在，不重复创建
            }

            var defaultTemplates = new List<ConfigTemplate>
            {
                new ConfigTemplate
                {
                    TemplateName = "快速回测",
                    Description = "适合快速验证，回测30期数据",
                    Configuration = new BacktestConfiguration
                    {
                        ConfigName = "快速回测",
                        BacktestPeriods = 30,
                        EnableAdaptiveLearning = false
                    }
                },
                new ConfigTemplate
                {
                    TemplateName = "标准回测",
                    Description = "标准配置，回测100期数据，启用自适应学习",
                    Configuration = new BacktestConfiguration
                    {
                        ConfigName = "标准回测",
                        BacktestPeriods = 100,
                        EnableAdaptiveLearning = true
                    }
                },
                new ConfigTemplate
                {
                    TemplateName = "深度回测",
                    Description = "深度分析，回测全部可用数据，完整学习优化",
                    Configuration = new BacktestConfiguration
                    {
                        ConfigName = "深度回测",
                        BacktestPeriods = 500,
                        EnableAdaptiveLearning = true,
                        FeatureConfig = new ZodiacFeatureConfig
                        {
                            AnalysisPeriod = 60,
                            EnableAdaptiveWeights = true
                        }
                    }
                },
                new ConfigTemplate
                {
                    TemplateName = "生肖专用",
                    Description = "专注于生肖分析的回测配置",
                    Configuration = new BacktestConfiguration
                    {
                        ConfigName = "生肖专用",
                        BacktestPeriods = 100,
                        EnableAdaptiveLearning = true,
                        FeatureConfig = new ZodiacFeatureConfig
                        {
                            FeatureWeights = new Dictionary<string, double>
                            {
                                { "Frequency", 0.4 },
                                { "Trend", 0.2 },
                                { "Missing", 0.2 },
                                { "Combination", 0.1 },
                                { "Stability", 0.1 }
                            },
                            AnalysisPeriod = 50
                        }
                    }
                }
            };

            // Only names not already present are added, so a user template that shares a name with
            // a later default is kept. For example, a loaded file holding only 标准回测 gains the
            // other three defaults.
            foreach (var template in defaultTemplates)
            {
                if (!_templates.Any(t => t.TemplateName == template.TemplateName))
                {
                    _templates.Add(template);
                }
            }
            
            // This runs on every start when the marker template is missing. If loading failed, the
            // file that could not be read is left as it is and the defaults stay in memory.
            try
            {
                SaveTemplates();
            }
            catch (Exception)
            {
                // SaveTemplates has already logged the failure.
            }
            // This message is logged whether or not the save above succeeded.
            LogHelper.LogInfo("[回测配置] 已创建默认配置模板");
        }

        /// <summary>
        /// 获取所有模板
        /// </summary>
        public List<ConfigTemplate> GetAllTemplates()
        {
            // Returns a new list, so adding or removing entries in it does not change the store.
            // The template objects are the same instances the service holds and saves.
            return new List<ConfigTemplate>(_templates);
        }

        /// <summary>
        /// 获取指定模板
        /// </summary>
        public ConfigTemplate? GetTemplate(string templateName)
        {
            // Returns null when no template has that exact name. String == compares ordinally, so
            // the match is case-sensitive.
            return _templates.FirstOrDefault(t => t.TemplateName == templateName);
        }

        /// <summary>
        /// 保存模板
        /// </summary>
        public bool SaveTemplate(ConfigTemplate template)
        {
            try
            {
                // 删除旧的同名模板
                var existing = _templates.FirstOrDefault(t => t.TemplateName == template.TemplateName);
                // Replacing removes the old entry and appends the new one at the end, so a resaved
                // template moves to the last position in the list and in the file. Any CreatedAt
                // on the passed object is overwritten either way, with the current time for a new
                // name.
                if (existing != null)
                {
                    _templates.Remove(existing);
                }

                // 保留原创建时间
                template.CreatedAt = existing?.CreatedAt ?? DateTime.Now;
                
                _templates.Add(template);
                SaveTemplates();
                
                LogHelper.LogInfo($"[回测配置] 已保存模板: {template.TemplateName}");
                return true;
            }
            catch (Exception ex)
            {
                // SaveTemplates rethrows its failures, including the refusal after a failed load,
                // and they end here as a false result. The list change made above stays in memory.
                LogHelper.LogException(ex, "[回测配置] 保存模板失败");
                return false;
            }
        }

        /// <summary>
        /// 删除模板
        /// </summary>
        public bool DeleteTemplate(string templateName)
        {
            try
            {
                var template = _templates.FirstOrDefault(t => t.TemplateName == templateName);
                // An unknown name returns false without touching the file.
                if (template != null)
                {
                    _templates.Remove(template);
                    SaveTemplates();
                    LogHelper.LogInfo($"[回测配置] 已删除模板: {templateName}");
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "[回测配置] 删除模板失败");
                return false;
            }
        }

        /// <summary>
        /// 标记模板已使用
        /// </summary>
        public void MarkTemplateUsed(string templateName)
        {
            try
            {
                var template = _templates.FirstOrDefault(t => t.TemplateName == templateName);
                if (template != null)
                {
                    // The counters change in memory before the save, and a save failure is only
                    // logged. Usage is therefore still counted for this run even when it cannot be
                    // saved.
                    template.LastUsed = DateTime.Now;
                    template.UsageCount++;
                    SaveTemplates();
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "[回测配置] 更新模板使用记录失败");
            }
        }

        /// <summary>
        /// 从模板创建配置
        /// </summary>
        public BacktestConfiguration CreateConfiguration(
            string configName,
            int backtestPeriods = 30,
            DateTime? startDate = null,
            DateTime? endDate = null,
            string lotteryType = null,
            bool enableAdaptiveLearning = true)
        {
            // Builds a new configuration only from the arguments, with no template lookup. A null
            // lotteryType becomes an empty string, and the feature settings start from a default
            // ZodiacFeatureConfig.
            return new BacktestConfiguration
            {
                ConfigName = configName,
                BacktestPeriods = backtestPeriods,
                StartDate = startDate,
                EndDate = endDate,
                LotteryType = lotteryType ?? string.Empty,
                EnableAdaptiveLearning = enableAdaptiveLearning,
                FeatureConfig = new ZodiacFeatureConfig()
            };
        }

        /// <summary>
        /// 克隆模板配置
        /// </summary>
        public BacktestConfiguration? CloneTemplate(string templateName, string newName)
        {
            var template = GetTemplate(templateName);
            if (template == null)
            {
                return null;
            }

            // 深拷贝配置
            var json = JsonConvert.SerializeObject(template.Configuration);
            // The JSON round trip gives the clone its own copies of the serialized nested objects,
            // so renaming or editing it leaves the stored template unchanged. A template whose
            // Configuration is null serializes to null, and the method then returns null.
            var cloned = JsonConvert.DeserializeObject<BacktestConfiguration>(json);
            
            if (cloned != null)
            {
                cloned.ConfigName = newName;
            }
            
            return cloned;
        }

        /// <summary>
        /// 获取常用模板
        /// </summary>
        public List<ConfigTemplate> GetFrequentlyUsedTemplates(int count = 5)
        {
            // Sorts by UsageCount, highest first, and breaks ties by the latest LastUsed. A
            // never-used template has no LastUsed and sorts after dated ones in a tie. With counts
            // 3, 3 and 0, the two with 3 come first, the more recently used one ahead. A count
            // larger than the list returns every template.
            return _templates
                .OrderByDescending(t => t.UsageCount)
                .ThenByDescending(t => t.LastUsed)
                .Take(count)
                .ToList();
        }

        /// <summary>
        /// 获取最近使用的模板
        /// </summary>
        public List<ConfigTemplate> GetRecentlyUsedTemplates(int count = 5)
        {
            // Templates never marked used are left out, so the result can be shorter than count
            // even when more templates exist.
            return _templates
                .Where(t => t.LastUsed.HasValue)
                .OrderByDescending(t => t.LastUsed)
                .Take(count)
                .ToList();
        }

        /// <summary>
        /// 导出模板
        /// </summary>
        public string? ExportTemplateToJson(string templateName)
        {
            var template = GetTemplate(templateName);
            if (template == null)
            {
                return null;
            }
            
            // Serializes the whole template object, not only its Configuration, so the text can be
            // fed back to ImportTemplateFromJson.
            return JsonConvert.SerializeObject(template, Formatting.Indented);
        }

        /// <summary>
        /// 导入模板
        /// </summary>
        public ConfigTemplate? ImportTemplateFromJson(string json)
        {
            try
            {
                var template = JsonConvert.DeserializeObject<ConfigTemplate>(json);
                // A template without a name is rejected. One whose name matches an existing
                // template replaces it through SaveTemplate, which keeps the existing CreatedAt.
                if (template != null && !string.IsNullOrEmpty(template.TemplateName))
                {
                    if (SaveTemplate(template))
                    {
                        return template;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "[回测配置] 导入模板失败");
            }
            // Null covers malformed JSON, a missing name and a failed save alike.
            return null;
        }

        /// <summary>
        /// 重置所有模板为默认
        /// </summary>
        public void ResetAllTemplates()
        {
            // Clearing the list drops user templates. Clearing the flag lets the defaults written
            // by CreateDefaultTemplates overwrite the file, including a file that failed to load
            // earlier.
            _templates.Clear();
            _loadFailed = false;
            CreateDefaultTemplates();
            LogHelper.LogInfo("[回测配置] 已重置所有模板为默认");
        }
    }
}
