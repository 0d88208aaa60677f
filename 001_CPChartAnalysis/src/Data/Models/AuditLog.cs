using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CP_ChartAnalysis.Data.Models
{
    /// <summary>
    /// 审计日志模型
    /// </summary>
    public class AuditLog
    {
        /// <summary>
        /// 主键ID
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        /// <summary>
        /// 时间戳
        /// </summary>
        [Required]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// 操作类型 (Create, Update, Delete, View, Login, Logout等)
        /// </summary>
        [Required]
        [MaxLength(50)]
        public string Action { get; set; } = string.Empty;

        /// <summary>
        /// 用户ID或用户名
        /// </summary>
        [MaxLength(100)]
        public string UserId { get; set; } = string.Empty;

        /// <summary>
        /// 详细信息 (操作对象、变更内容等)
        /// </summary>
        [MaxLength(1000)]
        public string Details { get; set; } = string.Empty;

        /// <summary>
        /// IP地址
        /// </summary>
        [MaxLength(50)]
        public string IpAddress { get; set; } = string.Empty;

        /// <summary>
        /// 日志级别 (Info, Warning, Error, Debug)
        /// </summary>
        [Required]
        [MaxLength(20)]
        public string Level { get; set; } = string.Empty;

        /// <summary>
        /// 机器名
        /// </summary>
        [MaxLength(200)]
        public string MachineName { get; set; } = string.Empty;

        /// <summary>
        /// 构造函数
        /// </summary>
        public AuditLog()
        {
            // Both values are taken when the object is built, not when it is saved; a log built on
            // one machine and written later keeps that machine's name and the construction time.
            Timestamp = DateTime.Now;
            // Environment.MachineName can be longer than the 200-character limit only in unusual
            // setups; the limit is checked by validation, not here.
            MachineName = Environment.MachineName;
        }
    }
}
