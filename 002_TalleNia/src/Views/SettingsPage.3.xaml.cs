namespace TalleNia.Views
{
  public partial class SettingsPage : ContentPage
  {
  }
}
