/*
 * Persists MivavikSettings as a flat JSON file under the local application-data folder, using a
 * reflection-based writer and a line-by-line reader rather than a JSON library. Save writes one
 * "name": value line per public property. Load reads each line back by splitting at its first
 * colon and assigning the value to the property of the same name. Failures are swallowed: Load
 * then returns the constructor defaults, and Save leaves the old file in place. The reader depends
 * on the one-property-per-line layout that the writer produces.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace CP_ChartAnalysis.GarravanDialog.Business
{
    /// <summary>
    /// 智能分析配置管理器 - 使用JSON格式保存
    /// </summary>
    public static class MivavikConfigManager
    {
        private const string ConfigFileName = "Config/MivavikSettings.json";
        
        private static string ConfigPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
            ConfigFileName);

        /// <summary>
        /// 加载设置
        /// </summary>
        public static MivavikSettings Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    string json = File.ReadAllText(ConfigPath, Encoding.UTF8);
                    // Properties absent from the file keep their defaults, since the reader starts
                    // from new T().
                    return DeserializeFromJson<MivavikSettings>(json);
                }
            }
            catch
            {
                // 忽略读取错误,返回默认设置
            }
            
            return new MivavikSettings();
        }

        /// <summary>
        /// 保存设置
        /// </summary>
        public static void Save(MivavikSettings settings)
        {
            try
            {
                string json = SerializeToJson(settings);
                
                // 确保目录存在
                string? directory = Path.GetDirectoryName(ConfigPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    // The relative path includes a subfolder, which must exist before
                    // WriteAllText.
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(ConfigPath, json, Encoding.UTF8);
            }
            catch
            {
                // 保存失败也不影响使用
            }
        }

        /// <summary>
        /// 序列化为JSON
        /// </summary>
        private static string SerializeToJson(object settings)
        {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            
            var properties = settings.GetType().GetProperties();
            for (int i = 0; i < properties.Length; i++)
            {
                var prop = properties[i];
                var value = prop.GetValue(settings);
                var key = prop.Name;
                bool isLast = i == properties.Length - 1;
                
                // A bool becomes lowercase true or false; int, decimal and double are written bare
                // through ToString; strings and every other type are quoted without escaping. For
                // example, MinHitRate 55m gives 55, StrictMode gives true, and QueryRange "9"
                // gives "9".
                string jsonValue = prop.PropertyType == typeof(bool)
                    ? (value?.ToString()?.ToLowerInvariant() ?? "false")
                    : prop.PropertyType == typeof(string)
                        ? $"\"{value ?? ""}\""
                        : prop.PropertyType == typeof(int) || prop.PropertyType == typeof(decimal) || prop.PropertyType == typeof(double)
                            ? (value?.ToString() ?? "0")
                            : $"\"{value ?? ""}\"";
                
                // Every property except the last gets a trailing comma, so the output parses as
                // JSON.
                sb.AppendLine($"  \"{key}\": {jsonValue}{(isLast ? "" : ",")}");
            }
            
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// 从JSON反序列化
        /// </summary>
        private static T DeserializeFromJson<T>(string json) where T : new()
        {
            var result = new T();
            var props = typeof(T).GetProperties();
            var dict = new Dictionary<string, System.Reflection.PropertyInfo>();
            foreach (var prop in props)
            {
                dict[prop.Name] = prop;
            }
            
            var lines = json.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                // Splitting into at most two parts keeps any colon that appears inside a value.
                // Lines with no colon, such as the braces, are skipped.
                var parts = line.Split(new char[] { ':' }, 2);
                if (parts.Length == 2)
                {
                    var key = parts[0].Trim().Trim('"');
                    // For the line "QueryRange": "9", the key trims to QueryRange. The value
                    // becomes "9" (still quoted) after the comma trim, and then 9 in the string
                    // branch.
                    var valueStr = parts[1].Trim().Trim(',').Trim();
                    
                    if (dict.TryGetValue(key, out var prop))
                    {
                        try
                        {
                            // Only bool, int, decimal and string are read; properties of other
                            // types keep their defaults. A value that fails to parse also keeps
                            // its default. Bool reads as true only for the text true, in any case.
                            if (prop.PropertyType == typeof(bool))
                            {
                                prop.SetValue(result, valueStr.Equals("true", StringComparison.OrdinalIgnoreCase));
                            }
                            else if (prop.PropertyType == typeof(int))
                            {
                                prop.SetValue(result, int.Parse(valueStr));
                            }
                            else if (prop.PropertyType == typeof(decimal))
                            {
                                // decimal.Parse and the writer's ToString both use the current
                                // culture, so values round-trip under the same machine settings.
                                prop.SetValue(result, decimal.Parse(valueStr));
                            }
                            else if (prop.PropertyType == typeof(string))
                            {
                                prop.SetValue(result, valueStr.Trim('"'));
                            }
                        }
                        catch
                        {
                            // 忽略解析错误
                        }
                    }
                }
            }
            
            return result;
        }
    }
}
