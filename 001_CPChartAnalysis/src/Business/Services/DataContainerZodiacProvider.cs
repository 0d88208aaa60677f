/*
 * Adapts an IDataContainer to IZodiacDataProvider by exposing its MainData table and row access.
 * Each call reads MainData again, so callers see whatever table the container holds at that
 * moment.
 */
using System;
using System.Data;
using CP_ChartAnalysis.Business.Interfaces;
using CP_ChartAnalysis.Data.Interfaces;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 基于 IDataContainer 的生肖数据提供者
    /// 连接 CP_ChartAnalysis.Data 和 CP_ChartAnalysis.Business
    /// </summary>
    public class DataContainerZodiacProvider : IZodiacDataProvider
    {
        private readonly IDataContainer _dataContainer;

        public DataContainerZodiacProvider(IDataContainer dataContainer)
        {
            _dataContainer = dataContainer ?? throw new ArgumentNullException(nameof(dataContainer));
        }

        public DataTable GetMainData()
        {
            return _dataContainer?.MainData;
        }

        public int GetRowCount()
        {
            return GetMainData()?.Rows.Count ?? 0;
        }

        public DataRow GetRow(int index)
        {
            var dataTable = GetMainData();
            // A missing table or an index that is negative or past the last row returns null
            // instead of throwing.
            if (dataTable == null || index < 0 || index >= dataTable.Rows.Count)
                return null;
            return dataTable.Rows[index];
        }

        public bool IsDataAvailable()
        {
            // Also requires IsInitialized, so GetRowCount can be nonzero while this returns false.
            return _dataContainer != null
                && _dataContainer.IsInitialized
                && _dataContainer.MainData != null
                && _dataContainer.MainData.Rows.Count > 0;
        }
    }
}
