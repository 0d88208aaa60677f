/*
 * Holds one process-wide IServiceProvider set through Initialize and resolves services from it. A
 * later Initialize call replaces the earlier provider.
 */
using System;

namespace CP_ChartAnalysis.Business.Helpers
{
    /// <summary>
    /// Core层服务提供者
    /// 纯逻辑类，不依赖任何UI框架（ASP.NET Core等）
    /// </summary>
    public static class CoreServiceProvider
    {
        private static IServiceProvider? _serviceProvider;

        /// <summary>
        /// 初始化服务提供者
        /// </summary>
        public static void Initialize(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// 获取服务实例
        /// </summary>
        public static T? GetService<T>() where T : class
        {
            // Yields null before Initialize runs, when T is not registered, or when the resolved
            // object is not a T.
            return _serviceProvider?.GetService(typeof(T)) as T;
        }
    }
}
