/*
 * Lists the live, movie and series categories, each with a button that hides or shows it through
 * the session's hidden-categories store. The constructor first builds the list from what the
 * library already holds. LoadAsync then waits for all three kinds and rebuilds on the UI thread.
 * Each toggle flips the store and rebuilds the whole list, so labels and dimming follow the store.
 * A pill at the top returns to the settings tab.
 */
using GalriTo.Core;
using GalriTo.Core.Models;
using GalriTo.ViewModels;
using GalriTo.Views.Continue;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace GalriTo.Views.Settings;

/// <summary>The categories of each kind, each one hidden from or shown in the browse pages.</summary>
public sealed class HiddenCategoriesPage : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly StackPanel _list = new() { Spacing = 8, Margin = new Thickness(48, 0, 48, 32) };

    public HiddenCategoriesPage(ShellViewModel shell)
    {
        _shell = shell;
        FontFamily = LocalAssets.Family;
        Background = (Brush)Application.Current.Resources["BrushBackground"];
        // Arabic lays the page out right to left.
        FlowDirection = shell.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The top pill, labelled with the adult filter text, goes back to the Settings tab.
        root.Children.Add(ContinuePage.Pill(shell, shell.T(L10nKey.AdultFilter), () => shell.SelectTab(AppTab.Settings)));
        var scroll = new ScrollViewer { Content = _list };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        Content = root;

        // Rebuilding first shows cached catalog data at once; the load then refreshes it.
        Rebuild();
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Without a library the load is skipped and the list stays as first built.
        if (_shell.Session.Library is not { } library) return;
        try
        {
            await Task.WhenAll(library.LoadLiveIfNeededAsync(), library.LoadVodIfNeededAsync(), library.LoadSeriesIfNeededAsync());
        }
        catch (Exception ex) { CrashLog.Write("Hidden categories load failed", ex); }
        // The rebuild runs after success or failure, so whatever kinds did load are shown.
        DispatcherQueue.TryEnqueue(Rebuild);
    }

    private void Rebuild()
    {
        _list.Children.Clear();
        // The list is cleared first, so a signed-out session leaves the page empty.
        if (_shell.Session.Library is not { } library || _shell.Session.HiddenCategories is not { } hidden) return;
        foreach (var (title, kind, categories) in new[]
                 {
                     (L10nKey.Live, MediaKind.Live, library.LiveCategories),
                     (L10nKey.Movies, MediaKind.Movie, library.VodCategories),
                     (L10nKey.Series, MediaKind.Series, library.SeriesCategories),
                 })
        {
            _list.Children.Add(new TextBlock
            {
                Text = _shell.T(title), FontFamily = LocalAssets.Family, FontWeight = FontWeights.Bold, FontSize = 18,
                Foreground = (Brush)Application.Current.Resources["BrushGold"], Margin = new Thickness(0, 16, 0, 4),
            });
            foreach (var category in categories)
            {
                var row = new Grid
                {
                    Padding = new Thickness(14, 8, 14, 8),
                    CornerRadius = new CornerRadius(12),
                    Background = (Brush)Application.Current.Resources["BrushCard"],
                };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Hidden state is looked up by category id and kind together.
                var isHidden = hidden.IsHidden(category.CategoryId, kind);
                row.Children.Add(new TextBlock
                {
                    Text = category.CategoryName, FontSize = 16, VerticalAlignment = VerticalAlignment.Center,
                    Opacity = isHidden ? 0.5 : 1,
                });
                var toggle = new Button
                {
                    Content = _shell.T(isHidden ? L10nKey.Show : L10nKey.Hide),
                    Style = (Style)Application.Current.Resources["GhostButtonStyle"],
                    Width = 120,
                };
                toggle.Click += (_, _) =>
                {
                    // Every click rebuilds all rows, so the new button label and dimming appear at
                    // once.
                    hidden.Toggle(category.CategoryId, kind);
                    Rebuild();
                };
                Grid.SetColumn(toggle, 1);
                row.Children.Add(toggle);
                _list.Children.Add(row);
            }
        }
    }
}
