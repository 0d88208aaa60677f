/*
 * Defines a family of exceptions for failures while switching lottery type. Every type derives
 * from LotterySwitchException, which carries the lottery type name, so a single catch of the base
 * type handles them all, and each subclass adds the details of its own case.
 */
using System;

namespace CP_ChartAnalysis.Business.Exceptions
{
    /// <summary>
    /// 彩票类型切换异常基类
    /// </summary>
    public class LotterySwitchException : Exception
    {
        /// <summary>
        /// 彩票类型
        /// </summary>
        public string? LotteryType { get; set; }
        
        public LotterySwitchException(string message, string? lotteryType) : base(message)
        {
            LotteryType = lotteryType;
        }
        
        /// <summary>
        /// Keeps the underlying exception as InnerException so its stack trace survives the rewrap.
        /// </summary>
        public LotterySwitchException(string message, string? lotteryType, Exception innerException) 
            : base(message, innerException)
        {
            LotteryType = lotteryType;
        }
    }
    
    /// <summary>
    /// API连接异常
    /// </summary>
    public class ApiConnectionException : LotterySwitchException
    {
        /// <summary>
        /// API地址
        /// </summary>
        public string ApiUrl { get; set; }
        
        public ApiConnectionException(string message, string? lotteryType, string apiUrl) 
            : base(message, lotteryType)
        {
            ApiUrl = apiUrl;
        }
        
        public ApiConnectionException(string message, string? lotteryType, string apiUrl, Exception innerException) 
            : base(message, lotteryType, innerException)
        {
            ApiUrl = apiUrl;
        }
    }
    
    /// <summary>
    /// 数据加载异常
    /// </summary>
    public class DataLoadException : LotterySwitchException
    {
        /// <summary>
        /// 尝试加载的数据条数
        /// </summary>
        public int AttemptedRecordCount { get; set; }
        
        /// <summary>
        /// The record count defaults to 0 when omitted.
        /// </summary>
        public DataLoadException(string message, string? lotteryType, int attemptedRecordCount = 0) 
            : base(message, lotteryType)
        {
            AttemptedRecordCount = attemptedRecordCount;
        }
        
        /// <summary>
        /// This overload leaves AttemptedRecordCount at 0, so a count of zero does not show whether
        /// a count was known.
        /// </summary>
        public DataLoadException(string message, string? lotteryType, Exception innerException) 
            : base(message, lotteryType, innerException)
        {
        }
    }
    
    /// <summary>
    /// 无效的彩票类型异常
    /// </summary>
    public class InvalidLotteryTypeException : LotterySwitchException
    {
        /// <summary>
        /// Adds no fields; the rejected type name travels in LotteryType.
        /// </summary>
        public InvalidLotteryTypeException(string message, string? lotteryType) 
            : base(message, lotteryType)
        {
        }
    }
    
    /// <summary>
    /// 数据隔离异常
    /// </summary>
    public class DataIsolationException : LotterySwitchException
    {
        /// <summary>
        /// 期望的彩票类型
        /// </summary>
        public string? ExpectedLotteryType { get; set; }
        
        /// <summary>
        /// 实际的彩票类型
        /// </summary>
        public string? ActualLotteryType { get; set; }
        
        /// <summary>
        /// The expected type also fills the base LotteryType, so handlers that read only the base
        /// property see the expected type, not the actual one.
        /// </summary>
        public DataIsolationException(string message, string? expectedType, string? actualType) 
            : base(message, expectedType)
        {
            ExpectedLotteryType = expectedType;
            ActualLotteryType = actualType;
        }
    }
}
