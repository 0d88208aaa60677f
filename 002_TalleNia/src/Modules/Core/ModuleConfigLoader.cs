/*
 * Stores each module's configuration as a JSON file named after its moduleId in a ModuleConfigs
 * folder under the app data directory. Saving serializes and overwrites the file, and loading
 * reads it back. Both methods swallow every exception, so a failed save is silent, and a missing,
 * unreadable or malformed file loads as null.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace TalleNia.Modules.Core;

/// <summary>
/// 模块配置加载器（读写应用数据目录下 ModuleConfigs/ 中的 JSON）
/// </summary>
public static class ModuleConfigLoader
{
    private static readonly string ConfigDir =
        Path.Combine(FileSystem.AppDataDirectory, "ModuleConfigs");

    /// <summary>
    /// 保存模块配置
    /// </summary>
    public static async Task SaveConfigAsync(string moduleId, object config)
    {
        try
        {
            // The folder must exist before writing, because WriteAllTextAsync does not create
            // missing directories.
            if (!Directory.Exists(ConfigDir))
                Directory.CreateDirectory(ConfigDir);

            var path = Path.Combine(ConfigDir, $"{moduleId}.json");
            var json = JsonSerializer.Serialize(config);
            await File.WriteAllTextAsync(path, json);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 加载模块配置
    /// </summary>
    public static async Task<T?> LoadConfigAsync<T>(string moduleId) where T : class
    {
        try
        {
            var path = Path.Combine(ConfigDir, $"{moduleId}.json");
            // A null result means nothing has been saved yet for this moduleId.
            if (!File.Exists(path)) return null;

            var json = await File.ReadAllTextAsync(path);
            return JsonSerializer.Deserialize<T>(json);
        }
        catch
        {
            return null;
        }
    }
}
