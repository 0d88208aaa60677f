/*
 * Holds an async Main that only prints a notice and returns, alongside simple types.
 * LotteryTypesConfig has five string properties whose defaults equal their own names. AppConfig
 * exposes static settable properties. LotteryDbContext has a Dispose that does nothing.
 */
using System;
using System.Threading.Tasks;

namespace CP_ChartAnalysis
{
    internal class MigrationRunner
    {
        private static async Task Main(string[] args)
        {
            Console.WriteLine("迁移工具在当前平台模板下不支持控制台交互，已退出。");
            await Task.CompletedTask;
        }
    }

    // 模拟旧版核心类型
    public class LotteryTypesConfig {
        public string Valrelia5Min { get; set; } = "Valrelia5Min";
        public string Valrelia1Min { get; set; } = "Valrelia1Min";
        public string HK { get; set; } = "HK";
        public string OldValrelia { get; set; } = "OldValrelia";
        public string NewValrelia { get; set; } = "NewValrelia";
        /// <summary>
        /// Builds a new list on each call in fixed declaration order, reading the current property
        /// values, so reassigned names appear.
        /// </summary>
        public System.Collections.Generic.List<string> GetAll() {
            return new System.Collections.Generic.List<string> { Valrelia5Min, Valrelia1Min, HK, OldValrelia, NewValrelia };
        }
    }
    public class AppConfig {
        public static LotteryTypesConfig LotteryTypes { get; set; } = new LotteryTypesConfig();
        /// <summary>
        /// Each is an ExpandoObject typed as object; callers must treat it as dynamic or as a
        /// dictionary to add or read members.
        /// </summary>
        public static object Settings { get; set; } = new System.Dynamic.ExpandoObject();
        public static object TextDataSources { get; set; } = new System.Dynamic.ExpandoObject();
        public static object RemoteServer { get; set; } = new System.Dynamic.ExpandoObject();
        public static object Api { get; set; } = new System.Dynamic.ExpandoObject();
    }
    public class LotteryDbContext : IDisposable { public void Dispose() {} }
}
