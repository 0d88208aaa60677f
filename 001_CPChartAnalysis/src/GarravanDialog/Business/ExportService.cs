/*
 * Turns a list of FormulaAnalysisResult objects into a text report or a CSV table and writes it to
 * a path in one call. ExportToTxt and ExportToCsv each build the whole document in a
 * StringBuilder, number entries by their position in the list, and then overwrite the target file
 * as UTF-8. ExportToExcel and ExportSingle only route to those two writers; ExportSingle first
 * wraps one result in a one-item list. GetDefaultFileName supplies a timestamped name whose
 * extension matches what the chosen writer produces. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CP_ChartAnalysis.GarravanDialog.Models;

namespace CP_ChartAnalysis.GarravanDialog.Business
{
    /// <summary>
    /// 导出服务
    /// </summary>
    public class ExportService
    {
        /// <summary>
        /// 导出数据到TXT文件
        /// </summary>
        public void ExportToTxt(List<FormulaAnalysisResult> results, string filePath)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=".PadRight(80, '='));
            sb.AppendLine("智能分析结果导出");
            sb.AppendLine($"导出时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"结果数量: {results.Count}");
            sb.AppendLine("=".PadRight(80, '='));
            sb.AppendLine();

            // Rank follows list order only, because nothing is sorted here, so callers must pass
            // results already ranked. An empty list still writes the header with a count of 0.
            int rank = 1;
            foreach (var result in results)
            {
                sb.AppendLine($"【排名 #{rank}】");
                sb.AppendLine($"文件: {result.FileName}");
                sb.AppendLine($"公式: {result.FormulaName}");
                // Unlike the CSV writer, these numbers use the current culture, so the decimal
                // separator can differ between machines.
                sb.AppendLine($"命中率: {result.HitRate:F1}%");
                sb.AppendLine($"连准期数: {result.CurLianRight}期 (最大{result.MaxLianRight}期)");
                sb.AppendLine($"综合评分: {result.Score:F2}");
                
                if (result.RecentHits != null && result.RecentHits.Count > 0)
                {
                    sb.AppendLine("最近连中:");
                    foreach (var hit in result.RecentHits)
                    {
                        // Only the exact string "special" gets the filled star; "normal", an empty
                        // string or any other value gets the hollow star.
                        var hitTypeStr = hit.HitType == "special" ? "★" : "☆";
                        sb.AppendLine($"  {hit.Period} → {hitTypeStr} {hit.ZodiacName}");
                    }
                }
                
                // The model starts this property as an empty PeriodPrediction. Unless it was set
                // to null, the line is written, with a blank period and name if nothing filled it.
                if (result.NextPeriodPrediction != null)
                {
                    sb.AppendLine($"【预测】{result.NextPeriodPrediction.Period} → {result.NextPeriodPrediction.ZodiacName}");
                }
                
                sb.AppendLine();
                sb.AppendLine("-".PadRight(80, '-'));
                sb.AppendLine();
                rank++;
            }

            // WriteAllText replaces any existing file, and Encoding.UTF8 makes it write a
            // byte-order mark ahead of the text.
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// 导出到CSV
        /// </summary>
        public void ExportToCsv(List<FormulaAnalysisResult> results, string filePath)
        {
            var sb = new StringBuilder();
            sb.AppendLine("排名,文件名,公式名称,命中率(%),连准期数,最大连准,综合评分,最近连中,未来预测");
            
            int rank = 1;
            foreach (var result in results)
            {
                // A null hit list and an empty one both produce an empty quoted field, so the two
                // cases look alike in the CSV.
                var hitsStr = result.RecentHits != null 
                    ? string.Join(" ", result.RecentHits.Select(h => $"{h.Period}→{h.ZodiacName}"))
                    : "";
                var predictionStr = result.NextPeriodPrediction != null 
                    ? $"{result.NextPeriodPrediction.Period}→{result.NextPeriodPrediction.ZodiacName}"
                    : "";
                
                // Names are wrapped in quotes but embedded quotes are not doubled. HitRate is
                // printed as stored with one decimal and a '.' in every culture, so 62.5 appears as 62.5.
                sb.AppendLine($"{rank},\"{result.FileName}\",\"{result.FormulaName}\",{result.HitRate.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)},{result.CurLianRight},{result.MaxLianRight},{result.Score.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)},\"{hitsStr}\",\"{predictionStr}\"");
                rank++;
            }

            // The UTF-8 byte-order mark lets Excel detect the encoding when it opens the file
            // directly.
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// 导出到Excel（使用CSV格式，Excel可直接打开）
        /// </summary>
        public void ExportToExcel(List<FormulaAnalysisResult> results, string filePath)
        {
            // Excel可以打开CSV文件
            ExportToCsv(results, filePath);
        }

        /// <summary>
        /// 根据格式导出选中结果
        /// </summary>
        public void ExportSingle(FormulaAnalysisResult result, string filePath, ExportFormat format)
        {
            // Wrapping the result in a list reuses the batch writers, so a single export still
            // carries the report header and rank #1.
            var results = new List<FormulaAnalysisResult> { result };
            // A format value outside the three cases matches nothing, and then no file is written.
            switch (format)
            {
                case ExportFormat.Txt:
                    ExportToTxt(results, filePath);
                    break;
                case ExportFormat.Csv:
                    ExportToCsv(results, filePath);
                    break;
                case ExportFormat.Excel:
                    ExportToExcel(results, filePath);
                    break;
            }
        }

        /// <summary>
        /// 获取默认文件名
        /// </summary>
        public string GetDefaultFileName(ExportFormat format)
        {
            // The timestamp has one-second resolution, so two calls in the same second give the
            // same name; a call at 14:05:09 gives a name ending in _140509.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // Excel maps to csv because ExportToExcel writes CSV; an unknown format falls back to
            // txt.
            var extension = format switch
            {
                ExportFormat.Txt => "txt",
                ExportFormat.Csv => "csv",
                ExportFormat.Excel => "csv",
                _ => "txt"
            };
            return $"智能分析结果_{timestamp}.{extension}";
        }
    }
}
