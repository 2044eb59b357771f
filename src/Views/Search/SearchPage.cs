/*
 * Builds a search screen that filters the session library's live channels, movies and series by a
 * typed query and lists the matches as clickable cards. The constructor lays out a header pill, a
 * text box and a scrolling results panel, then fills the panel. Each edit writes the query back to
 * the shell so it carries over, and rebuilds the whole results list from scratch. Loading of the
 * three catalogs starts without being awaited, so results first reflect what is already loaded and
 * refresh once the loads finish.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalriTo.Controls;
using GalriTo.Core;
using GalriTo.Core.Models;
using GalriTo.Core.Services;
using GalriTo.ViewModels;
using GalriTo.Views.Continue;
using Microsoft.UI;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace GalriTo.Views.Search;

public sealed class SearchPage : UserControl
{
    /// <summary>
    /// Supplies the library, localized strings, the saved query and the navigation and playback
    /// actions used by result rows.
    /// </summary>
    private readonly ShellViewModel _shell;
    private readonly TextBox _box = new();
    private readonly StackPanel _results = new() { Spacing = 8 };

    public SearchPage(ShellViewModel shell)
    {
        _shell = shell;
        FontFamily = LocalAssets.Family;
        Background = (Brush)Application.Current.Resources["BrushBackground"];
        FlowDirection = shell.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        layout.Children.Add(ContinuePage.Pill(shell, shell.T(L10nKey.Btn_Search), null));

        _box.PlaceholderText = shell.T(L10nKey.Search_Hint);
        _box.Style = (Style)Application.Current.Resources["FieldTextBoxStyle"];
        _box.Margin = new Thickness(48, 0, 48, 16);
        // Restores the query kept on the shell, so the page reopens showing the previous search.
        _box.Text = shell.SearchQuery;
        // A null Text is stored as an empty string, and the results are rebuilt on every
        // keystroke.
        _box.TextChanged += (_, _) => { _shell.SearchQuery = _box.Text ?? ""; Rebuild(); };
        Grid.SetRow(_box, 1);
        layout.Children.Add(_box);

        var scroll = new ScrollViewer { Content = _results, Margin = new Thickness(48, 0, 48, 24) };
        Grid.SetRow(scroll, 2);
        layout.Children.Add(scroll);
        Content = layout;
        // Deliberately not awaited: the next line renders whatever is already loaded, and this
        // call rebuilds again after all three loads complete.
        EnsureLoadedAsync();
        Rebuild();
        _box.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Waits for the live, movie and series loads to finish together, then rebuilds so newly loaded
    /// items can match the current query.
    /// </summary>
    private async Task EnsureLoadedAsync()
    {
        var lib = _shell.Session.Library;
        if (lib is null) return;
        await Task.WhenAll(
            lib.LoadLiveIfNeededAsync(), lib.LoadVodIfNeededAsync(), lib.LoadSeriesIfNeededAsync());
        Rebuild();
    }

    private void Rebuild()
    {
        // Clearing first means every early return below leaves only a hint, or an empty panel when
        // there is no library.
        _results.Children.Clear();
        var lib = _shell.Session.Library;
        if (lib is null) return;
        // A whitespace-only query such as "   " trims to length 0 and shows the hint instead of
        // matching every item.
        var q = (_box.Text ?? "").Trim();
        if (q.Length < 1)
        {
            _results.Children.Add(Hint(_shell.T(L10nKey.Search_Hint)));
            return;
        }

        // Matching is a case-insensitive substring test under the current culture, capped at 30
        // items per category, so at most 90 rows are shown.
        var live = lib.LiveChannels.Where(c => c.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)).Take(30).ToList();
        var movies = lib.VodChannels.Where(c => c.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)).Take(30).ToList();
        var series = lib.SeriesList.Where(s => s.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)).Take(30).ToList();
        if (live.Count + movies.Count + series.Count == 0)
        {
            _results.Children.Add(Hint(_shell.T(L10nKey.Search_NoResults)));
            return;
        }

        // Sections always appear in the order channels, movies, series, and an empty category gets
        // no heading.
        if (live.Count > 0)
        {
            _results.Children.Add(Section(_shell.T(L10nKey.Cat_Channels)));
            foreach (var c in live)
                _results.Children.Add(Row(c.Name, c.IconUrl, _shell.T(L10nKey.Badge_Live), () => _shell.RequestPlay(c)));
        }
        if (movies.Count > 0)
        {
            _results.Children.Add(Section(_shell.T(L10nKey.Cat_Movies)));
            foreach (var c in movies)
                _results.Children.Add(Row(c.Name, c.IconUrl, _shell.T(L10nKey.Badge_Movie), () => _shell.OpenMovieDetail(c)));
        }
        if (series.Count > 0)
        {
            _results.Children.Add(Section(_shell.T(L10nKey.Cat_Series)));
            foreach (var s in series)
                _results.Children.Add(Row(s.Name, s.CoverUrl, _shell.T(L10nKey.Badge_Series), () => _shell.OpenSeriesDetail(s)));
        }
    }

    /// <summary>
    /// Muted message with top spacing, used for the empty-query and no-results states.
    /// </summary>
    private static TextBlock Hint(string text) => new() { Text = text, FontSize = 16, Foreground = (Brush)Application.Current.Resources["BrushMuted"], Margin = new Thickness(0, 24, 0, 0) };
    private static TextBlock Section(string text) => new() { Text = text, FontFamily = LocalAssets.Family, FontWeight = FontWeights.Bold, FontSize = 18, Foreground = (Brush)Application.Current.Resources["BrushGold"], Margin = new Thickness(0, 16, 0, 8) };

    /// <summary>
    /// Builds one result card: a 56-pixel image column, a title column that takes the remaining
    /// width, and an auto-sized third column; clicking runs onClick.
    /// </summary>
    private Button Row(string title, string? image, string kind, Action onClick)
    {
        var button = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(10), Background = (Brush)Application.Current.Resources["BrushCard"], BorderBrush = (Brush)Application.Current.Resources["BrushBorder"], BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(14) };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new Border
        {
            Width = 48, Height = 72, CornerRadius = new CornerRadius(8),
            Child = new RemoteImage { Url = image, Stretch = Stretch.UniformToFill, Placeholder = title }
        });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        text.Children.Add(new TextBlock { Text = title, FontFamily = LocalAssets.Family, FontWeight = FontWeights.SemiBold, FontSize = 16, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis });
        // The kind label uses white at alpha 0x99 (153 of 255, about 60% opacity) so it reads as
        // secondary to the title.
        text.Children.Add(new TextBlock { Text = kind, FontSize = 12, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)) });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        button.Content = grid;
        button.Click += (_, _) => onClick();
        return button;
    }
}
