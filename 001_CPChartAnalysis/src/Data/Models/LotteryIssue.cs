using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CP_ChartAnalysis.Data.Models
{
    /// <summary>
    /// 彩票开奖期号模型
    /// </summary>
    [Preserve(AllMembers = true)]
    public class LotteryIssue
    {
        /// <summary>
        /// 主键ID
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        /// <summary>
        /// 期号 (如 2024001)
        /// </summary>
        [Required]
        [MaxLength(50)]
        public string IssueNumber { get; set; } = string.Empty;

        /// <summary>
        /// 开奖时间
        /// </summary>
        [Required]
        public DateTime DrawTime { get; set; }

        /// <summary>
        /// 记录创建时间
        /// </summary>
        [Required]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// 记录更新时间
        /// </summary>
        [Required]
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// 第1球号码
        /// </summary>
        [Required]
        [MaxLength(2)]
        public string Ball1 { get; set; } = string.Empty;

        /// <summary>
        /// 第2球号码
        /// </summary>
        [Required]
        [MaxLength(2)]
        public string Ball2 { get; set; } = string.Empty;

        /// <summary>
        /// 第3球号码
        /// </summary>
        [Required]
        [MaxLength(2)]
        public string Ball3 { get; set; } = string.Empty;

        /// <summary>
        /// 第4球号码
        /// </summary>
        [Required]
        [MaxLength(2)]
        public string Ball4 { get; set; } = string.Empty;

        /// <summary>
        /// 第5球号码
        /// </summary>
        [Required]
        [MaxLength(2)]
        public string Ball5 { get; set; } = string.Empty;

        /// <summary>
        /// 第6球号码
        /// </summary>
        [Required]
        [MaxLength(2)]
        public string Ball6 { get; set; } = string.Empty;

        /// <summary>
        /// 第7球号码 (特码)
        /// </summary>
        [Required]
        [MaxLength(2)]
        public string Ball7 { get; set; } = string.Empty;

        /// <summary>
        /// 特码
        /// </summary>
        [Required]
        [MaxLength(2)]
        public string SpecialCode { get; set; } = string.Empty;

        /// <summary>
        /// 生肖
        /// </summary>
        [MaxLength(20)]
        public string Zodiac { get; set; } = string.Empty;

        /// <summary>
        /// 第一个号码的生肖
        /// </summary>
        [MaxLength(5)]
        public string Animal1 { get; set; } = string.Empty;

        /// <summary>
        /// 第二个号码的生肖
        /// </summary>
        [MaxLength(5)]
        public string Animal2 { get; set; } = string.Empty;

        /// <summary>
        /// 第三个号码的生肖
        /// </summary>
        [MaxLength(5)]
        public string Animal3 { get; set; } = string.Empty;

        /// <summary>
        /// 第四个号码的生肖
        /// </summary>
        [MaxLength(5)]
        public string Animal4 { get; set; } = string.Empty;

        /// <summary>
        /// 第五个号码的生肖
        /// </summary>
        [MaxLength(5)]
        public string Animal5 { get; set; } = string.Empty;

        /// <summary>
        /// 第六个号码的生肖
        /// </summary>
        [MaxLength(5)]
        public string Animal6 { get; set; } = string.Empty;

        /// <summary>
        /// 第七个号码的生肖 (特码生肖)
        /// </summary>
        [MaxLength(5)]
        public string Animal7 { get; set; } = string.Empty;

        /// <summary>
        /// 第一个号码的颜色 (红/蓝/绿)
        /// </summary>
        [MaxLength(10)]
        public string Color1 { get; set; } = string.Empty;

        /// <summary>
        /// 第二个号码的颜色
        /// </summary>
        [MaxLength(10)]
        public string Color2 { get; set; } = string.Empty;

        /// <summary>
        /// 第三个号码的颜色
        /// </summary>
        [MaxLength(10)]
        public string Color3 { get; set; } = string.Empty;

        /// <summary>
        /// 第四个号码的颜色
        /// </summary>
        [MaxLength(10)]
        public string Color4 { get; set; } = string.Empty;

        /// <summary>
        /// 第五个号码的颜色
        /// </summary>
        [MaxLength(10)]
        public string Color5 { get; set; } = string.Empty;

        /// <summary>
        /// 第六个号码的颜色
        /// </summary>
        [MaxLength(10)]
        public string Color6 { get; set; } = string.Empty;

        /// <summary>
        /// 第七个号码的颜色 (特码颜色)
        /// </summary>
        [MaxLength(10)]
        public string Color7 { get; set; } = string.Empty;

        /// <summary>
        /// 原始 JSON 数据
        /// </summary>
        public string RawJson { get; set; } = string.Empty;

        /// <summary>
        /// 彩票类型 (如 CBMO5HK)
        /// </summary>
        public string LotteryType { get; set; } = "CBMO5HK";

        /// <summary>
        /// 关联的分析结果
        /// </summary>
        public virtual ICollection<AnalysisResult> AnalysisResults { get; set; } = new List<AnalysisResult>();

        /// <summary>
        /// 获取所有7个号码
        /// </summary>
        /// <returns>号码数组</returns>
        [NotMapped]
        public string[] Numbers => new[] { Ball1, Ball2, Ball3, Ball4, Ball5, Ball6, Ball7 };

        /// <summary>
        /// 获取所有7个号码的生肖（不写入 JSON）
        /// </summary>
        /// <returns>生肖数组</returns>
        [NotMapped]
        [Newtonsoft.Json.JsonIgnore]
        public string[] Animals => new[] { Animal1, Animal2, Animal3, Animal4, Animal5, Animal6, Animal7 };

        /// <summary>
        /// 处理状态
        /// </summary>
        [NotMapped]
        public string ProcessStatus { get; set; } = string.Empty;

        /// <summary>
        /// 构造函数
        /// </summary>
        public LotteryIssue()
        {
            // Reassigning the collection here is redundant with the property initializer but keeps
            // it non-null even if the initializer is removed.
            AnalysisResults = new List<AnalysisResult>();
            // CreatedAt and UpdatedAt are read from the clock separately, so they can differ by a
            // few ticks on a fresh object; compare them with a tolerance rather than for equality.
            CreatedAt = DateTime.Now;
            UpdatedAt = DateTime.Now;
            // Repeats the property default; both places must change together, or new issues will
            // get the property default before this line overwrites it.
            LotteryType = "CBMO5HK";
        }
    }
}
