/*
 * Builds a simple loading page with a centered spinner above a wrapped message label. Its
 * background, spinner and text colors depend on whether the app currently requests the dark theme.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using Microsoft.Maui;

namespace TalleNia.Views
{
  public sealed class ShellBootstrapPage : ContentPage
  {
    public ShellBootstrapPage(string message = "正在进入主界面…")
    {
      bool isDark = false;
      // Any failure while reading the theme, including when there is no current application, is
      // swallowed and leaves the page in its light colors.
      try
      {
        isDark = Application.Current?.RequestedTheme == AppTheme.Dark;
      }
      catch
      {
      }

      BackgroundColor = isDark ? Color.FromArgb("#0B1220") : Color.FromArgb("#F8FAFC");

      // Text is white on the dark background and black on the light one, so the message stays
      // readable in both themes.
      var titleColor = isDark ? Colors.White : Colors.Black;
      var accentColor = isDark ? Color.FromArgb("#93C5FD") : Color.FromArgb("#2563EB");

      Content = new VerticalStackLayout
      {
        Padding = 32,
        Spacing = 20,
        VerticalOptions = LayoutOptions.Center,
        HorizontalOptions = LayoutOptions.Center,
        Children =
        {
          new ActivityIndicator
          {
            IsRunning = true,
            Color = accentColor,
            HorizontalOptions = LayoutOptions.Center,
            WidthRequest = 44,
            HeightRequest = 44,
          },
          new Label
          {
            Text = message,
            TextColor = titleColor,
            FontSize = 16,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap,
          },
        },
      };
    }
  }
}
