namespace CP_ChartAnalysis.GarravanDialog.Business
{
    /// <summary>导出格式</summary>
    public enum ExportFormat { Txt, Csv, Excel }
}
