using System;
using System.ComponentModel.DataAnnotations;

namespace CP_ChartAnalysis.Models
{
    /// <summary>
    /// 授权类型
    /// </summary>
    public enum LicenseType
    {
        /// <summary>
        /// 试用版
        /// </summary>
        Trial = 0,
        
        /// <summary>
        /// 基础版
        /// </summary>
        Basic = 1,
        
        /// <summary>
        /// 专业版
        /// </summary>
        Professional = 2,
        
        /// <summary>
        /// 企业版
        /// </summary>
        Enterprise = 3,
        
        /// <summary>
        /// 开发者版（全功能）
        /// </summary>
        Developer = 4
    }

    /// <summary>
    /// 功能权限标志
    /// </summary>
    [Flags]
    public enum FeaturePermissions
    {
        /// <summary>
        /// 无权限
        /// </summary>
        None = 0,
        
        /// <summary>
        /// 基础分析
        /// </summary>
        BasicAnalysis = 1 << 0,
        
        /// <summary>
        /// 高级分析
        /// </summary>
        AdvancedAnalysis = 1 << 1,
        
        /// <summary>
        /// 数据导出
        /// </summary>
        DataExport = 1 << 2,
        
        /// <summary>
        /// 自定义公式
        /// </summary>
        CustomFormula = 1 << 3,
        
        /// <summary>
        /// 自动更新数据
        /// </summary>
        AutoUpdate = 1 << 4,
        
        /// <summary>
        /// 优先支持
        /// </summary>
        PrioritySupport = 1 << 5,
        
        /// <summary>
        /// 所有权限
        /// </summary>
        All = 255
    }
}
