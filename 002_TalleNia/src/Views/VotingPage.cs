namespace TalleNia.Views
{
    /// <summary>
    /// 投票页。只有 MauiProgram 的 DI 注册用到它，应用里没有描述其内容，故只是一个带标题的空页面。
    /// </summary>
    public class VotingPage : ContentPage
    {
        public VotingPage()
        {
            Title = "投票";
        }
    }
}
