/*
 * Keeps one process-wide, in-memory list of alerts behind a lazily created singleton and a single
 * lock. RaiseAlert is the single entry point that stores an alert, trims the list to its newest
 * 100, notifies AlertRaised subscribers and logs it. The three Raise*Alert helpers only build an
 * Alert with a fixed level, title and category and pass it to RaiseAlert. Readers get new lists
 * built under the lock, but the Alert objects in them are the same ones stored here, which is how
 * MarkAsRead and MarkAllAsRead change what later reads return.
 */
using CP_ChartAnalysis.Business.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 预警系统 - 实时趋势预警
    /// </summary>
    public class AlertSystem
    {
        /// <summary>
        /// Lazy&lt;T&gt; with its default mode builds the instance once even if several threads ask
        /// for it at the same time.
        /// </summary>
        private static readonly Lazy<AlertSystem> _lazy = new Lazy<AlertSystem>(() => new AlertSystem());
        public static AlertSystem Instance => _lazy.Value;
        
        private readonly List<Alert> _alerts = new List<Alert>();
        /// <summary>
        /// Guards every read and write of _alerts, since alerts may be raised and read from
        /// different threads.
        /// </summary>
        private readonly object _lock = new object();
        
        public event EventHandler<Alert> AlertRaised;
        
        private AlertSystem()
        {
            _alerts = new List<Alert>();
        }
        
        /// <summary>
        /// 发出预警
        /// </summary>
        public void RaiseAlert(Alert alert)
        {
            if (alert == null) return;
            
            try
            {
                lock (_lock)
                {
                    _alerts.Add(alert);
                    
                    // 保留最近 100 条预警
                    if (_alerts.Count > 100)
                    {
                        // Removes from the front, which holds the earliest inserted alerts; for
                        // example at 105 entries the first 5 are dropped.
                        _alerts.RemoveRange(0, _alerts.Count - 100);
                    }
                }
                
                // 触发事件
                AlertRaised?.Invoke(this, alert);
                
                // The event above is raised outside the lock, so other threads are not blocked
                // while handlers run; if a handler throws, later handlers and this log line are
                // skipped, the alert stays stored, and the catch logs the exception instead.
                LogHelper.LogInfo($"【预警系统】- {alert.Level}: {alert.Title}");
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【预警系统】- 发出预警失败");
            }
        }
        
        /// <summary>
        /// 获取未读预警
        /// </summary>
        public List<Alert> GetUnreadAlerts()
        {
            lock (_lock)
            {
                // Unread alerts are ordered newest first by CreatedAt, with no count limit beyond
                // the 100 kept.
                return _alerts
                    .Where(a => !a.IsRead)
                    .OrderByDescending(a => a.CreatedAt)
                    .ToList();
            }
        }
        
        /// <summary>
        /// 获取所有预警
        /// </summary>
        public List<Alert> GetAllAlerts(int count = 50)
        {
            lock (_lock)
            {
                // A count of zero or less makes Take return an empty list.
                return _alerts
                    .OrderByDescending(a => a.CreatedAt)
                    .Take(count)
                    .ToList();
            }
        }
        
        /// <summary>
        /// 标记为已读
        /// </summary>
        public void MarkAsRead(string alertId)
        {
            lock (_lock)
            {
                // An unknown id changes nothing; if ids repeat, only the earliest stored match is
                // marked.
                var alert = _alerts.FirstOrDefault(a => a.Id == alertId);
                if (alert != null)
                {
                    alert.IsRead = true;
                }
            }
        }
        
        /// <summary>
        /// 标记所有为已读
        /// </summary>
        public void MarkAllAsRead()
        {
            lock (_lock)
            {
                foreach (var alert in _alerts)
                {
                    alert.IsRead = true;
                }
            }
        }
        
        /// <summary>
        /// 清空所有预警
        /// </summary>
        public void ClearAll()
        {
            lock (_lock)
            {
                _alerts.Clear();
            }
        }
        
        /// <summary>
        /// 发出异常检测预警
        /// </summary>
        public void RaiseAnomalyAlert(AnomalyDetectionResult anomaly)
        {
            // 将异常严重程度映射到预警级别
            AlertLevel level;
            // Critical maps to Critical, High maps to Warning, and every other severity falls to
            // Info.
            switch (anomaly.Severity)
            {
                case AnomalySeverity.Critical:
                    level = AlertLevel.Critical;
                    break;
                case AnomalySeverity.High:
                    level = AlertLevel.Warning;
                    break;
                default:
                    level = AlertLevel.Info;
                    break;
            }
            
            var alert = new Alert
            {
                Level = level,
                Title = "检测到" + anomaly.AnomalyType,
                Message = $"期号 {anomaly.IssueNumber}: {anomaly.Description}",
                Category = "异常检测"
            };
            
            RaiseAlert(alert);
        }
        
        /// <summary>
        /// 发出模式失效预警
        /// </summary>
        public void RaisePatternFailureAlert(string patternName, double accuracy)
        {
            var alert = new Alert
            {
                Level = AlertLevel.Warning,
                Title = "模式准确率下降",
                Message = $"{patternName} 准确率降至 {accuracy:P0}",
                Category = "模式分析"
            };
            
            RaiseAlert(alert);
        }
        
        /// <summary>
        /// 发出数据质量预警
        /// </summary>
        public void RaiseDataQualityAlert(string message)
        {
            var alert = new Alert
            {
                Level = AlertLevel.Warning,
                Title = "数据质量问题",
                Message = message,
                Category = "数据质量"
            };
            
            RaiseAlert(alert);
        }
    }
}
