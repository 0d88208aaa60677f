// Part of the stand-in host: writes a page as text (what a person would see on the screen).
using System.Text;
using Microsoft.Maui.Controls;

namespace TalleNia.Host;

public static class PagePrinter
{
    public static string Describe(Page? page)
    {
        var sb = new StringBuilder();
        if (page is NavigationPage nav) page = nav.CurrentPage;
        if (page is Shell shell) page = shell.CurrentPage ?? page;
        if (page == null) return "(no page)";

        sb.AppendLine($"Page: {page.GetType().FullName}");
        sb.AppendLine($"Title: {page.Title}");
        if (page.BindingContext != null) sb.AppendLine($"BindingContext: {page.BindingContext.GetType().FullName}");
        foreach (var element in page.GetVisualTreeDescendants())
        {
            var text = element switch
            {
                Label l => Join("Label", l.Text ?? string.Concat(l.FormattedText?.Spans.Select(s => s.Text) ?? [])),
                Button b => Join("Button", b.Text),
                Entry e => Join("Entry", string.IsNullOrEmpty(e.Text) ? $"[{e.Placeholder}]" : e.Text),
                Editor e => Join("Editor", e.Text),
                Switch s => Join("Switch", s.IsToggled.ToString()),
                _ => null
            };
            if (text != null && element is VisualElement { IsVisible: true }) sb.AppendLine("  " + text);
        }
        return sb.ToString();
    }

    private static string? Join(string kind, string? text) => string.IsNullOrWhiteSpace(text) ? null : $"{kind}: {text}";
}
