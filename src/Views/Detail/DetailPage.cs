/*
 * Shows a full-screen detail view for either a movie or a series, using whichever item the shell
 * held when the page was constructed. The constructor creates the controls that later code fills
 * in, and Build arranges them. LoadAsync then fetches details from the session library and writes
 * the plot, meta line, backdrop and watch progress. For a series, LoadAsync also builds the season
 * buttons and calls RebuildEpisodes. That method fills the episode cards and the _episodeRows
 * list, which PlayPrimary uses to pick the episode to resume. Clicking a season button changes
 * _selectedSeasonKey and rebuilds the episode list.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalriTo;
using GalriTo.Controls;
using GalriTo.Core;
using GalriTo.Core.Models;
using GalriTo.ViewModels;
using GalriTo.Views.Continue;
using Windows.UI;

namespace GalriTo.Views.Detail;

/// <summary>Full-screen detail for a VOD movie or a series with season/episode picker.</summary>
public sealed class DetailPage : UserControl
{
    private readonly ShellViewModel _shell;
    /// <summary>
    /// LoadAsync and PlayPrimary check _movie before _series, so a movie takes precedence if both
    /// are set; Build can still show the movie actions and the series sections together.
    /// </summary>
    private readonly Channel? _movie;
    private readonly XtreamSeries? _series;
    private readonly TextBlock _plot;
    private readonly TextBlock _meta;
    private readonly SimpleProgressBar _watchProgress;
    private readonly VariableSizedWrapGrid _seasonCards;
    private readonly StackPanel _episodes;
    private readonly RemoteImage _backdrop;
    /// <summary>
    /// Stays null until SeriesInfoAsync returns; RebuildEpisodes clears the episode list while it
    /// is null.
    /// </summary>
    private XtreamSeriesInfo? _seriesInfo;
    /// <summary>
    /// Compared ordinally with each season button's Tag string; after loading it is replaced by the
    /// first season key in sorted order.
    /// </summary>
    private string _selectedSeasonKey = "1";

    public DetailPage(ShellViewModel shell)
    {
        // The detail items are read once here, so later changes to the shell's DetailChannel or
        // DetailSeries do not affect this page.
        _shell = shell;
        _movie = shell.DetailChannel;
        _series = shell.DetailSeries;

        FontFamily = LocalAssets.Family;
        Background = (Brush)Application.Current.Resources["BrushBackground"];
        FlowDirection = FlowDirection.LeftToRight;

        _plot = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15, LineHeight = 24 };
        _meta = new TextBlock { FontSize = 14, Foreground = (Brush)Application.Current.Resources["BrushMuted"] };
        _watchProgress = new SimpleProgressBar { Height = 8, Visibility = Visibility.Collapsed };
        _seasonCards = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, MaximumRowsOrColumns = 8, ItemHeight = 52, HorizontalAlignment = HorizontalAlignment.Left };
        _episodes = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed };
        _backdrop = new RemoteImage
        {
            Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Placeholder = "",
            IsHitTestVisible = false,
        };

        // Build must run before LoadAsync so the shared controls are already in the visual tree
        // when their text and images are set.
        Content = Build();
        // The returned task is not awaited; the code up to the first await runs inside the
        // constructor, and failures after that are logged by LoadAsync's own catch.
        LoadAsync();
    }

    private UIElement Build()
    {
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // The backdrop spans both rows and is added first, so the overlay and content draw on top
        // of it.
        Grid.SetRowSpan(_backdrop, 2);
        root.Children.Add(_backdrop);
        // The gradient's alpha rises from 0x88 at the top to 0xF2 at the bottom, so the backdrop
        // is darkened most behind the scrolling text.
        var overlay = new Border
        {
            IsHitTestVisible = false,
            Background = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0.5, 0),
                EndPoint = new Windows.Foundation.Point(0.5, 1),
                GradientStops =
                {
                    new GradientStop { Color = Color.FromArgb(0x88, 0x0B, 0x0B, 0x0C), Offset = 0 },
                    new GradientStop { Color = Color.FromArgb(0xD9, 0x0B, 0x0B, 0x0C), Offset = 0.45 },
                    new GradientStop { Color = Color.FromArgb(0xF2, 0x0B, 0x0B, 0x0C), Offset = 1 },
                },
            },
        };
        Grid.SetRowSpan(overlay, 2);
        root.Children.Add(overlay);

        // Falls back from the movie name to the series name, then to the localized "Series" label.
        var title = _movie?.Name ?? _series?.Name ?? _shell.T(L10nKey.Series);
        // A series shows its list backdrop immediately; a movie gets a backdrop only after
        // VodInfoAsync returns.
        ApplyBackdrop(_series?.BackdropUrl);

        root.Children.Add(ContinuePage.Pill(_shell, title, _shell.CloseDetail));

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);

        var body = new Grid
        {
            Margin = new Thickness(48, 8, 48, 32),
            FlowDirection = FlowDirection.LeftToRight, // two-column; internal text uses per-element direction
        };
        // The poster sits in a fixed 240-wide column and the info panel takes the rest of the
        // width.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Poster
        var poster = new Border
        {
            Width = 220,
            Height = 330,
            CornerRadius = new CornerRadius(16),
            BorderBrush = (Brush)Application.Current.Resources["BrushBorder"],
            BorderThickness = new Thickness(1.5),
            Background = (Brush)Application.Current.Resources["BrushCard"],
            Child = new RemoteImage { Url = _movie?.IconUrl ?? _series?.CoverUrl, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill, Placeholder = title },
        };
        body.Children.Add(poster);

        // Only the info panel switches to right-to-left for Arabic, so the poster column stays on
        // the left.
        var info = new StackPanel { Margin = new Thickness(28, 0, 0, 0), Spacing = 14, FlowDirection = _shell.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
        Grid.SetColumn(info, 1);
        info.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = LocalAssets.Family,
            FontWeight = FontWeights.Bold,
            FontSize = 32,
            Foreground = (Brush)Application.Current.Resources["BrushGold"],
        });
        info.Children.Add(_meta);
        info.Children.Add(_watchProgress);
        info.Children.Add(_plot);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var play = new Button { Content = _shell.T(L10nKey.Play), Style = (Style)Application.Current.Resources["GoldButtonStyle"], Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
        play.Click += (_, _) => PlayPrimary();
        actions.Children.Add(play);
        // Favorites and download are offered only for a movie; each series episode card gets its
        // own download panel instead.
        if (_movie is not null)
        {
            var fav = new Button { Content = _shell.T(L10nKey.AddToFavorites), Style = (Style)Application.Current.Resources["GhostButtonStyle"], Width = 140, HorizontalAlignment = HorizontalAlignment.Left };
            // If the session has no favorites store, the click does nothing.
            fav.Click += (_, _) => _shell.Session.Favorites?.Toggle(_movie);
            actions.Children.Add(fav);
            actions.Children.Add(new DownloadActionPanel(_shell, _movie, startWidth: 140));
        }
        info.Children.Add(actions);

        // The episode panel is collapsed in the constructor and becomes visible only here, for a
        // series.
        if (_series is not null)
        {
            info.Children.Add(new TextBlock
            {
                Text = _shell.T(L10nKey.Seasons),
                FontFamily = LocalAssets.Family,
                FontWeight = FontWeights.Bold,
                FontSize = 18,
                Foreground = (Brush)Application.Current.Resources["BrushGold"],
                Margin = new Thickness(0, 12, 0, 0),
            });
            info.Children.Add(_seasonCards);
            info.Children.Add(new TextBlock
            {
                Text = _shell.T(L10nKey.Episodes),
                FontFamily = LocalAssets.Family,
                FontWeight = FontWeights.Bold,
                FontSize = 18,
                Foreground = (Brush)Application.Current.Resources["BrushGold"],
            });
            _episodes.Visibility = Visibility.Visible;
            info.Children.Add(_episodes);
        }

        body.Children.Add(info);
        scroll.Content = body;
        root.Children.Add(scroll);
        return root;
    }

    private async Task LoadAsync()
    {
        var library = _shell.Session.Library;
        // Without a library nothing is fetched, and the plot and meta line stay empty.
        if (library is null)
        {
            return;
        }

        try
        {
            if (_movie is not null)
            {
                var result = await library.VodInfoAsync(_movie.StreamId);
                var info = result.Info;
                _plot.Text = info?.Plot ?? "";
                // Blank parts are dropped before joining; for example, Genre "Drama", an empty
                // ReleaseDate, Duration "01:50:00" and Rating "7.1" give "Drama · 01:50:00 · ★
                // 7.1".
                _meta.Text = string.Join(" · ", new[] { info?.Genre, info?.ReleaseDate, info?.Duration, string.IsNullOrWhiteSpace(info?.Rating) ? null : "★ " + info!.Rating }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
                // The watch-progress bar is bound only for movies; episode progress is shown on
                // each episode card.
                BindWatchProgress(_movie);
                ApplyBackdrop(info?.BackdropUrl);
                return;
            }

            if (_series is not null)
            {
                _seriesInfo = await library.SeriesInfoAsync(_series.SeriesId);
                var info = _seriesInfo.Info;
                // Uses the fetched backdrop and plot when present, otherwise the values already on
                // the series list item.
                ApplyBackdrop(info?.BackdropUrl ?? _series.BackdropUrl);
                _plot.Text = info?.Plot ?? _series.Plot;
                // The list item's release date is used only when the fetched info has no name, and
                // the cast is added only when it is not blank.
                _meta.Text = string.Join(" · ", new[] { info?.Genre ?? _series.Genre, info?.Name == null ? _series.ReleaseDate : null, string.IsNullOrWhiteSpace(info?.Cast) ? null : info.Cast! }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));

                // BuildSeasonRows always returns at least one row, because it adds season "1" when
                // it finds no keys.
                var seasons = BuildSeasonRows(_seriesInfo);
                if (seasons.Count > 0)
                {
                    _selectedSeasonKey = seasons[0].Key;
                }

                BindSeasonCards(seasons);
                RebuildEpisodes();
            }
        }
        catch (Exception ex)
        {
            // On failure the page keeps the series list plot if there is one and shows the
            // localized loading error in the meta line.
            CrashLog.Write("Detail LoadAsync failed", ex);
            _plot.Text = _series?.Plot ?? "";
            _meta.Text = _shell.T(L10nKey.LoadingError);
        }
    }

    private void ApplyBackdrop(string? url)
    {
        // Blank URLs are ignored, so an earlier backdrop is never cleared by a missing one.
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        // Can be called after an await, so the image update is queued onto the control's
        // dispatcher when not on its thread.
        if (DispatcherQueue.HasThreadAccess)
        {
            _backdrop.Url = url;
        }
        else
        {
            DispatcherQueue.TryEnqueue(() => _backdrop.Url = url);
        }
    }

    private void BindWatchProgress(Channel channel)
    {
        // Defaults to 0 when there is no progress store or entry; the bar appears only above 1%,
        // so 0.005 stays hidden.
        var fraction = _shell.Session.Progress?.For(channel)?.FractionComplete ?? 0;
        _watchProgress.Value = fraction;
        _watchProgress.Visibility = fraction > 0.01 ? Visibility.Visible : Visibility.Collapsed;
    }

    private sealed record SeasonRow(string Key, string Name);

    /// <summary>
    /// Merges the episode dictionary keys with the season numbers into one ordinal set, so "2" from
    /// both sources yields one row.
    /// </summary>
    private static List<SeasonRow> BuildSeasonRows(XtreamSeriesInfo info)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        if (info.Episodes is not null)
        {
            foreach (var k in info.Episodes.Keys)
            {
                keys.Add(k);
            }
        }

        if (info.Seasons is not null)
        {
            foreach (var s in info.Seasons)
            {
                keys.Add(s.SeasonNumber.ToString());
            }
        }

        if (keys.Count == 0)
        {
            keys.Add("1");
        }

        // Sorts numeric keys by value and puts non-numeric keys last at 999; for example,
        // {"10","2","Extras"} becomes 2, 10, Extras, and numeric sorting keeps "10" after "2".
        return keys
            .OrderBy(k => int.TryParse(k, out var n) ? n : 999)
            .Select(k =>
            {
                var season = info.Seasons?.FirstOrDefault(s => s.SeasonNumber.ToString() == k);
                // The label is the matching season's name when it is non-blank, otherwise the raw
                // key.
                var name = string.IsNullOrWhiteSpace(season?.Name) ? k : season!.Name!;
                return new SeasonRow(k, name);
            })
            .ToList();
    }

    private void BindSeasonCards(List<SeasonRow> seasons)
    {
        _seasonCards.Children.Clear();
        foreach (var row in seasons)
        {
            // Tag keeps the season key so the click handler can restyle buttons without a separate
            // lookup.
            var button = new Button
            {
                MinWidth = 96,
                Height = 44,
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(16, 8, 16, 8),
                CornerRadius = new CornerRadius(12),
                FontFamily = LocalAssets.Family,
                FontWeight = FontWeights.Bold,
                FontSize = 15,
                Content = row.Name,
                Tag = row.Key,
            };
            ApplySeasonStyle(button, row.Key == _selectedSeasonKey);
            button.Click += (_, _) =>
            {
                _selectedSeasonKey = row.Key;
                // Every button is restyled on each click, so exactly the buttons whose Tag equals
                // the new key appear selected.
                foreach (var child in _seasonCards.Children)
                {
                    if (child is Button b)
                    {
                        ApplySeasonStyle(b, b.Tag as string == _selectedSeasonKey);
                    }
                }

                RebuildEpisodes();
            };
            _seasonCards.Children.Add(button);
        }
    }

    /// <summary>
    /// The selected style removes the border but leaves BorderBrush unchanged, which does not
    /// matter because the thickness is zero.
    /// </summary>
    private static void ApplySeasonStyle(Button button, bool selected)
    {
        if (selected)
        {
            button.Background = (Brush)Application.Current.Resources["BrushGold"];
            button.Foreground = (Brush)Application.Current.Resources["BrushBackground"];
            button.BorderThickness = new Thickness(0);
        }
        else
        {
            button.Background = (Brush)Application.Current.Resources["BrushCard"];
            button.Foreground = (Brush)Application.Current.Resources["BrushGold"];
            button.BorderBrush = (Brush)Application.Current.Resources["BrushGold"];
            button.BorderThickness = new Thickness(1.5);
        }
    }

    /// <summary>
    /// Replaced on each rebuild; PlayPrimary only sees the episodes of the currently selected
    /// season.
    /// </summary>
    private List<EpisodeRow> _episodeRows = new();

    private sealed record EpisodeRow(string Title, Channel Channel, double Progress);

    private void RebuildEpisodes()
    {
        if (_series is null || _seriesInfo?.Episodes is null)
        {
            _episodes.Children.Clear();
            _episodeRows = new List<EpisodeRow>();
            return;
        }

        // Resolve episodes for the chosen season; also accept zero-padded lookups.
        if (!_seriesInfo.Episodes.TryGetValue(_selectedSeasonKey, out var list) || list.Count == 0)
        {
            // Matches keys after trimming leading zeros; for example, a selected key "1" finds
            // episodes stored under "01". The results of all matching keys are concatenated.
            list = _seriesInfo.Episodes
                .Where(kv => kv.Key.TrimStart('0') == _selectedSeasonKey.TrimStart('0'))
                .SelectMany(kv => kv.Value)
                .ToList();
        }

        var progress = _shell.Session.Progress;
        // The channel from FromEpisode supplies only the stream id and container extension. The
        // copy adds the series cover, category, series id and the display title so playback and
        // progress use series context.
        _episodeRows = list
            .OrderBy(e => e.EpisodeNum)
            .Select(e =>
            {
                var ch = Channel.FromEpisode(e, _series.SeriesId, _series.CategoryId);
                // An untitled episode 5 of "Show" in season "2" gets the title "Show · 2x05".
                var title = string.IsNullOrWhiteSpace(e.Title) ? $"{_series.Name} · {_selectedSeasonKey}x{e.EpisodeNum:00}" : e.Title;
                ch = new Channel
                {
                    StreamId = ch.StreamId,
                    Kind = MediaKind.Series,
                    Name = title,
                    IconUrl = _series.CoverUrl,
                    CategoryId = _series.CategoryId,
                    ContainerExtension = ch.ContainerExtension,
                    SeriesId = _series.SeriesId,
                };
                // The card label prefixes the zero-padded episode number, such as "05. Pilot".
                // Progress is read once here and is not refreshed until the next rebuild.
                return new EpisodeRow($"{e.EpisodeNum:00}. {title}", ch, progress?.For(ch)?.FractionComplete ?? 0);
            })
            .ToList();

        _episodes.Children.Clear();
        foreach (var episode in _episodeRows)
        {
            var card = new Border
            {
                Background = (Brush)Application.Current.Resources["BrushCard"],
                BorderBrush = (Brush)Application.Current.Resources["BrushBorder"],
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14),
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var meta = new StackPanel { Spacing = 8 };
            meta.Children.Add(new TextBlock { Text = episode.Title, FontWeight = FontWeights.Bold, FontSize = 16 });
            meta.Children.Add(new SimpleProgressBar { Height = 6, Value = episode.Progress });
            grid.Children.Add(meta);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            var play = new Button
            {
                Content = _shell.T(L10nKey.Play),
                Style = (Style)Application.Current.Resources["GoldButtonStyle"],
                Width = 110,
                Margin = new Thickness(12, 0, 0, 0),
            };
            // Each card's handler captures its own row, so every button plays its own episode.
            play.Click += (_, _) => _shell.RequestPlay(episode.Channel);
            actions.Children.Add(play);
            // The download panel receives the rebuilt series channel, the same one passed to
            // playback.
            actions.Children.Add(new DownloadActionPanel(_shell, episode.Channel, startWidth: 110));
            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);

            card.Child = grid;
            _episodes.Children.Add(card);
        }
    }

    /// <summary>
    /// A movie always plays directly; for a series the choice depends on saved progress across the
    /// loaded rows.
    /// </summary>
    private void PlayPrimary()
    {
        if (_movie is not null)
        {
            _shell.RequestPlay(_movie);
            return;
        }

        // Prefer the most recently watched in-progress/resumable episode; otherwise the first.
        var store = _shell.Session.Progress;
        EpisodeRow? best = null;
        var bestAt = DateTime.MinValue;
        foreach (var row in _episodeRows)
        {
            var entry = store?.For(row.Channel);
            // Entries at 10 seconds or less, or nearly finished, are skipped, so only episodes
            // with real partial progress can be resumed.
            if (entry is null || entry.PositionSeconds <= 10 || entry.IsNearlyFinished)
            {
                continue;
            }

            // The newest UpdatedAt wins; for example, rows last updated on two different evenings
            // resolve to the later one.
            if (entry.UpdatedAt > bestAt)
            {
                best = row;
                bestAt = entry.UpdatedAt;
            }
        }

        // Without a resumable episode the first row in episode order plays; if no rows are loaded
        // yet, the click does nothing.
        var target = best ?? _episodeRows.FirstOrDefault();
        if (target is not null)
        {
            _shell.RequestPlay(target.Channel);
        }
    }
}
