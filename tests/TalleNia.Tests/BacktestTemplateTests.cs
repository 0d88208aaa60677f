/*
 * Round-trips the built-in backtest template through JSON under a new name and checks the copy in
 * the saved templates file. It also checks that an import without a name and an export of an
 * unknown template both give null. The copy is deleted in finally so the shared template file is
 * left as it was found.
 */
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Services;
using Newtonsoft.Json;
using Xunit;

namespace TalleNia.Tests;

public class BacktestTemplateTests
{
    [Fact]
    public void Template_ExportedToJson_ImportsUnderItsNewName_AndIsSaved()
    {
        var service = BacktestConfigService.Instance;
        // The Replace matches the exported JSON's exact key-colon-space text, so a different
        // format would import the copy under the original name.
        var json = service.ExportTemplateToJson("深度回测").Replace("\"TemplateName\": \"深度回测\"", "\"TemplateName\": \"深度回测-副本\"");
        try
        {
            var imported = service.ImportTemplateFromJson(json);

            Assert.Equal(("深度回测-副本", "深度回测", 500, 60), (imported.TemplateName, imported.Configuration.ConfigName,
                imported.Configuration.BacktestPeriods, imported.Configuration.FeatureConfig.AnalysisPeriod));
            var saved = JsonConvert.DeserializeObject<List<ConfigTemplate>>(File.ReadAllText(
                Path.Combine(TestEnvironment.LocalAppData, "Data", "BacktestConfig", "ConfigTemplates.json")));
            Assert.Equal(500, saved.Single(t => t.TemplateName == "深度回测-副本").Configuration.BacktestPeriods);
            Assert.Null(service.ImportTemplateFromJson("{\"Description\":\"没有名字\"}"));
            Assert.Null(service.ExportTemplateToJson("不存在"));
        }
        finally
        {
            service.DeleteTemplate("深度回测-副本");
        }
    }
}
