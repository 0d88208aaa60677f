/*
 * Shows that favourites and blocked formulas are stored beyond one FavoriteService, since a new
 * instance reads back what the first added. The test also checks that a repeated add counts once,
 * that the "36项组合" entry doesn't survive a reload, and that blocking a favourite removes it from
 * the favourites.
 */
using CP_ChartAnalysis.GarravanDialog.Business;
using Xunit;

namespace TalleNia.Tests;

public class FavoriteTests
{
    [Fact]
    public void Favourites_AndBlockedFormulas_OutliveTheService_AndBlockingDropsAFavourite()
    {
        var first = new FavoriteService();
        try
        {
            first.AddFavorite("特肖.xyk#1", "[L生肖类]特肖+06");
            first.AddFavorite("特肖.xyk#1", "[L生肖类]特肖+06");   // once only
            first.AddFavorite("平肖.txt#2", "[D平肖类]一肖+02");
            first.AddFavorite("36项组合", "36项组合");             // a legacy phantom source, dropped on load
            first.AddBlocked("平肖.txt#2", "[D平肖类]一肖+02");

            // A fresh instance, so the assertions see only what was stored, not the first
            // instance's memory.
            var again = new FavoriteService();

            Assert.Equal(new[] { "特肖.xyk#1" }, again.GetFavorites().Select(f => f.UniqueId));
            // The blocked entry was added as a favourite earlier, so IsFavorite returning false
            // shows that blocking removed it.
            Assert.Equal(("平肖.txt#2", true, false), (again.GetBlockedItems().Single().UniqueId, again.IsBlocked("平肖.txt#2"), again.IsFavorite("平肖.txt#2")));
        }
        finally
        {
            // ClearAll wipes the stored lists even when an assertion fails, so other tests start
            // with none.
            first.ClearAll();
        }
    }
}
