/*
 * Three layers for zodiac analysis: a provider that exposes the main DataTable and its rows, a
 * config service that maps a ball number string to its zodiac name, and an analysis service that
 * gives frequencies, hot and cold lists and each issue's zodiacs.
 */
using System.Collections.Generic;
using System.Data;
using CP_ChartAnalysis.Business.Enums;

namespace CP_ChartAnalysis.Business.Interfaces
{
    /// <summary>
    /// 生肖数据提供者接口：为生肖分析服务提供主数据表的访问
    /// </summary>
    public interface IZodiacDataProvider
    {
        DataTable? GetMainData();
        int GetRowCount();
        DataRow? GetRow(int index);
        bool IsDataAvailable();
    }

    /// <summary>
    /// 生肖配置服务接口：号码 → 生肖的映射
    /// </summary>
    public interface IZodiacConfigService
    {
        string GetZodiacForBall(string ballNumber);
        List<string> GetAllZodiacs();
    }

    /// <summary>
    /// 生肖分析服务接口：频率、冷热、每期生肖集合
    /// </summary>
    public interface IZodiacAnalysisService
    {
        int GetZodiacFrequency(string zodiac);
        List<string> GetHotZodiacs();
        List<string> GetColdZodiacs();
        bool IsZodiacConsecutive(string zodiac, int currentRowIndex);
        List<string> GetPeriodZodiacs(int dataSourceRowIndex);
        /// <summary>
        /// Takes the same row index as GetPeriodZodiacs and answers as a ZodiacBitmask.
        /// </summary>
        ZodiacBitmask GetPeriodZodiacMask(int dataSourceRowIndex);
    }
}
