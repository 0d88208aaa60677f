/*
 * Reads version and descriptive attributes from the assembly that contains this class. It exposes
 * them as properties, formatted version strings and comparisons against version text. The
 * constructor loads everything once, and Refresh reloads into the same fields. The numeric
 * components and all formatted version strings come from the assembly version, not from the file
 * or informational version. Comparisons treat text that cannot be parsed as equal to the current
 * version.
 */
using System;
using System.Reflection;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 版本管理服务 - 统一管理应用程序版本号和版本信息
    /// </summary>
    public class VersionManagementService
    {
        private static VersionManagementService? _instance;
        /// <summary>
        /// The instance is created on the first read of Instance, and its constructor reads the
        /// assembly attributes.
        /// </summary>
        public static VersionManagementService Instance => _instance ??= new VersionManagementService();

        // 从程序集中读取的版本信息
        private Version _assemblyVersion = new Version(1, 0, 0, 0);
        /// <summary>
        /// These starting values stay in place for any attribute the assembly lacks, and for every
        /// field that loading has not reached when it stops early.
        /// </summary>
        private Version _fileVersion = new Version(1, 0, 0, 0);
        private string _productVersion = string.Empty;
        private string _assemblyTitle = string.Empty;
        private string _assemblyDescription = string.Empty;
        private string _assemblyCompany = string.Empty;
        private string _assemblyProduct = string.Empty;
        private string _assemblyCopyright = string.Empty;

        private VersionManagementService()
        {
            // 初始化时从程序集加载版本信息
            LoadAssemblyInfo();
        }

        /// <summary>
        /// 从程序集加载版本信息
        /// </summary>
        private void LoadAssemblyInfo()
        {
            try
            {
                // GetExecutingAssembly returns the assembly that holds this code, which need not
                // be the program's entry assembly.
                var assembly = Assembly.GetExecutingAssembly();

                // 加载程序集版本
                _assemblyVersion = assembly.GetName().Version ?? new Version(1, 0, 0, 0);

                // 加载文件版本
                var fileVersionAttribute = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
                if (fileVersionAttribute != null)
                {
                    _fileVersion = new Version(fileVersionAttribute.Version);
                }

                // 加载产品版本
                var productVersionAttribute = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                if (productVersionAttribute != null)
                {
                    _productVersion = productVersionAttribute.InformationalVersion;
                }

                // 加载程序集标题
                var titleAttribute = assembly.GetCustomAttribute<AssemblyTitleAttribute>();
                if (titleAttribute != null)
                {
                    _assemblyTitle = titleAttribute.Title;
                }

                // 加载程序集描述
                var descriptionAttribute = assembly.GetCustomAttribute<AssemblyDescriptionAttribute>();
                if (descriptionAttribute != null)
                {
                    _assemblyDescription = descriptionAttribute.Description;
                }

                // 加载公司名称
                var companyAttribute = assembly.GetCustomAttribute<AssemblyCompanyAttribute>();
                if (companyAttribute != null)
                {
                    _assemblyCompany = companyAttribute.Company;
                }

                // 加载产品名称
                var productAttribute = assembly.GetCustomAttribute<AssemblyProductAttribute>();
                if (productAttribute != null)
                {
                    _assemblyProduct = productAttribute.Product;
                }

                // 加载版权信息
                var copyrightAttribute = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>();
                if (copyrightAttribute != null)
                {
                    _assemblyCopyright = copyrightAttribute.Copyright;
                }
            }
            catch (Exception)
            {
                // 版本加载失败不应阻止应用程序运行
            }
        }

        #region 版本信息属性

        /// <summary>
        /// 程序集版本 (如: 1.0.0.0)
        /// </summary>
        public Version AssemblyVersion => _assemblyVersion ?? new Version(1, 0, 0, 0);

        /// <summary>
        /// 文件版本 (如: 1.0.0.0)
        /// </summary>
        public Version FileVersion => _fileVersion ?? AssemblyVersion;

        /// <summary>
        /// 产品版本 (如: 1.0.0)
        /// </summary>
        public string ProductVersion => _productVersion ?? ShortVersionString;

        /// <summary>
        /// 主要版本号 (1.x.0.0 中的 1)
        /// </summary>
        public int Major => AssemblyVersion.Major;

        /// <summary>
        /// 次要版本号 (x.2.0.0 中的 2)
        /// </summary>
        public int Minor => AssemblyVersion.Minor;

        /// <summary>
        /// 构建版本号 (x.x.3.0 中的 3)
        /// </summary>
        public int Build => AssemblyVersion.Build;

        /// <summary>
        /// 修订版本号 (x.x.x.4 中的 4)
        /// </summary>
        public int Revision => AssemblyVersion.Revision;

        /// <summary>
        /// 程序集标题
        /// </summary>
        public string AssemblyTitle => _assemblyTitle ?? "甲乙分析AI";

        /// <summary>
        /// 程序集描述
        /// </summary>
        public string AssemblyDescription => _assemblyDescription ?? "";

        /// <summary>
        /// 公司名称
        /// </summary>
        public string AssemblyCompany => _assemblyCompany ?? "甲乙采集分析";

        /// <summary>
        /// 产品名称
        /// </summary>
        public string AssemblyProduct => _assemblyProduct ?? "甲乙分析AI 2026";

        /// <summary>
        /// 版权信息
        /// </summary>
        public string AssemblyCopyright => _assemblyCopyright ?? "";

        /// <summary>
        /// 完整版本号 (如: 1.0.0.0)
        /// </summary>
        public string FullVersionString => $"{Major}.{Minor}.{Build}.{Revision}";

        /// <summary>
        /// 简短版本号 (如: 1.0.0)
        /// </summary>
        public string ShortVersionString => $"{Major}.{Minor}.{Build}";

        /// <summary>
        /// 完整显示版本 (如: v1.0.0.0)
        /// </summary>
        public string DisplayVersionString => $"v{FullVersionString}";

        /// <summary>
        /// 产品显示版本 (如: 甲乙分析AI v1.0.0.0)
        /// </summary>
        public string ProductVersionString => $"{AssemblyProduct} {DisplayVersionString}";

        /// <summary>
        /// 完整产品信息 (产品、版本、版权)
        /// </summary>
        public string FullProductInfo => $"{ProductVersionString} - {AssemblyCopyright}";

        #endregion

        #region 版本比较方法

        /// <summary>
        /// 比较当前版本与指定版本
        /// </summary>
        /// <param name="versionString">版本字符串 (如: "1.0.0.0")</param>
        /// <returns>负数: 当前版本更早, 0: 相同版本, 正数: 当前版本更新</returns>
        public int CompareTo(string versionString)
        {
            try
            {
                // new Version throws on null, on empty text and on strings without two to four
                // numeric parts. The catch maps all of these to 0, so for such input IsAtLeast and
                // IsSameVersion return true while IsGreaterThan and IsLessThan return false.
                var otherVersion = new Version(versionString);
                return AssemblyVersion.CompareTo(otherVersion);
            }
            catch
            {
                // 版本解析失败，保守假设相同版本以避免不必要的操作
                return 0;
            }
        }

        /// <summary>
        /// 当前版本是否高于等于指定版本
        /// </summary>
        public bool IsAtLeast(string versionString) => CompareTo(versionString) >= 0;

        /// <summary>
        /// 当前版本是否高于指定版本
        /// </summary>
        public bool IsGreaterThan(string versionString) => CompareTo(versionString) > 0;

        /// <summary>
        /// 当前版本是否低于指定版本
        /// </summary>
        public bool IsLessThan(string versionString) => CompareTo(versionString) < 0;

        /// <summary>
        /// 当前版本是否与指定版本相同
        /// </summary>
        public bool IsSameVersion(string versionString) => CompareTo(versionString) == 0;

        #endregion

        #region 版本更新机制

        /// <summary>
        /// 重新加载版本信息（用于程序集更新后）
        /// </summary>
        public void Refresh()
        {
            // Fields are not cleared before reloading, so an attribute that is now absent, or one
            // after a failed file-version parse, keeps its previously loaded value.
            LoadAssemblyInfo();
        }

        /// <summary>
        /// 获取版本更新摘要
        /// </summary>
        public string GetVersionSummary()
        {
            return $"版本: {DisplayVersionString}, 产品: {AssemblyProduct}, 公司: {AssemblyCompany}";
        }

        #endregion
    }
}
