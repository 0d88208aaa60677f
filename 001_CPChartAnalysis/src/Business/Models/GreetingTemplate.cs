using System;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 温馨提示模板
    /// </summary>
    public class GreetingTemplate
    {
        /// <summary>
        /// 问候语ID
        /// </summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// 问候语文本
        /// </summary>
        public string Text { get; set; } = string.Empty;

        /// <summary>
        /// 表情符号
        /// </summary>
        public string Emoji { get; set; } = string.Empty;

        /// <summary>
        /// 场景类型
        /// </summary>
        public GreetingScenario Scenario { get; set; }

        /// <summary>
        /// 时间范围
        /// </summary>
        public TimeRange TimeRange { get; set; } = new();

        /// <summary>
        /// 优先级（数字越大优先级越高）
        /// </summary>
        public int Priority { get; set; }
    }

    /// <summary>
    /// 时间范围
    /// </summary>
    public class TimeRange
    {
        /// <summary>
        /// 开始小时（0-23）
        /// </summary>
        public int StartHour { get; set; }

        /// <summary>
        /// 结束小时（0-23）
        /// </summary>
        public int EndHour { get; set; }
    }

    /// <summary>
    /// 问候语库结构
    /// </summary>
    public class GreetingLibrary
    {
        /// <summary>
        /// 问候语数组
        /// </summary>
        public GreetingTemplate[] Greetings { get; set; } = Array.Empty<GreetingTemplate>();
    }
}
