using Foundation;
using ObjCRuntime;
using UIKit;

namespace TalleNia
{
    /// <summary>
    /// 程序入口点
    /// </summary> 
    public class Program
    {
        /// <summary>
        /// 主函数 - 启动iOS应用程序
        /// </summary>
        /// <param name="args">命令行参数</param>
        static void Main(string[] args)
        {
            // Null keeps the default UIApplication class; AppDelegate handles lifecycle events.
            UIApplication.Main(args, null, typeof(AppDelegate));
        }
    }
}
