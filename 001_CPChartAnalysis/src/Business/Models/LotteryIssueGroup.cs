/*
 * Observable group of draw results that share one date string. Both setters use SetProperty, so
 * bound views are notified when a value is replaced.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 同日期的历史结果项分组
    /// </summary>
    public partial class LotteryIssueGroup : ObservableObject
    {
        private string _date = string.Empty;
        /// <summary>
        /// 日期 (yyyy-MM-dd)
        /// </summary>
        public string Date
        {
            get => _date;
            set => SetProperty(ref _date, value);
        }

        /// <summary>
        /// Only assigning a new list raises a change notification; adding to this List does not.
        /// </summary>
        private List<LotteryResultModel> _issues = new List<LotteryResultModel>();
        /// <summary>
        /// 该日期的所有期号
        /// </summary>
        public List<LotteryResultModel> Issues
        {
            get => _issues;
            set => SetProperty(ref _issues, value);
        }
    }
}
