/*
 * Shows one media kind from the session library as a category list beside either a poster grid
 * (movies, series) or a numbered channel list with an embedded preview column (live). The
 * constructor builds the whole UI in code and starts LoadAsync, which waits for the library, then
 * BindLoaded fills the categories and restores a selection. Category, search and favorites changes
 * all funnel into RebuildItems, which reads the current filters and replaces the items source.
 * Poster art is loaded per realized container, with the Image Tag holding the URL so late loads
 * for recycled tiles are dropped. The page is disposed on unload unless ParkForPlayer marked it
 * parked, and ResumeAfterPlayer clears that mark.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Dispatching;
using Windows.Storage.Streams;
using GalriTo.Core;
using GalriTo.Core.Models;
using GalriTo.Core.Persistence;
using GalriTo.ViewModels;

namespace GalriTo.Views.Browse;

/// <summary>
/// Content browsing for one media kind: category rail + search, then a grid of
/// poster tiles (Live shows a channel list with a preview column instead). Movies → MovieDetail,
/// Series → SeriesDetail, Live → preview, double-click plays.
/// </summary>
public sealed class ContentBrowsePage : UserControl, IDisposable
{
    /// <summary>
    /// Shared shell state: the library, favorites, progress, hidden categories, translations and
    /// navigation all come through it.
    /// </summary>
    private readonly ShellViewModel _shell;
    private readonly MediaKind _kind;
    /// <summary>
    /// Fixed 260 wide inside a 280 wide column, and single selection, because each selection picks
    /// the one category the items are filtered by.
    /// </summary>
    private readonly ListView _categories = new() { Width = 260, SelectionMode = ListViewSelectionMode.Single };
    /// <summary>
    /// Used only for movies and series; for live it is built but never added to the layout.
    /// </summary>
    private readonly GridView _grid = new();
    /// <summary>
    /// Used only for live; single-click selection feeds the preview and double-tap opens the
    /// player.
    /// </summary>
    private readonly ListView _liveList = new();
    /// <summary>Live-only preview column; kept alive while parked behind the player.</summary>
    private readonly BrowsePreviewColumn? _preview;
    /// <summary>
    /// Debounce for live previews: each selection restarts it, so only a selection that stays put
    /// for 350 ms starts playback.
    /// </summary>
    private readonly DispatcherTimer _previewDelay = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Null means the "All" row, which is also what ChannelsIn and SeriesIn receive for no category
    /// filter.
    /// </summary>
    private string? _selectedCategoryId;
    /// <summary>
    /// Channel waiting for the debounce tick; cleared when the live list loses its selection.
    /// </summary>
    private Channel? _pendingLive;
    /// <summary>
    /// Set while a full-screen player covers the page, so the Unloaded handler skips Dispose and
    /// the preview column survives.
    /// </summary>
    private bool _parked;
    /// <summary>
    /// Checked after every await and in the tick handler so work that finishes after disposal does
    /// nothing.
    /// </summary>
    private bool _disposed;
    private readonly TextBox _search = new();
    private readonly ToggleButton _favorites = new();

    public ContentBrowsePage(ShellViewModel shell, MediaKind kind)
    {
        _shell = shell;
        _kind = kind;
        // Only live pages get a preview column; every later use goes through a null check or sits
        // inside a Live branch.
        _preview = kind == MediaKind.Live ? new BrowsePreviewColumn(shell) : null;
        FontFamily = LocalAssets.Family;
        Background = (Brush)Application.Current.Resources["BrushBackground"];
        FlowDirection = FlowDirection.LeftToRight;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // header
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // body

        root.Children.Add(BuildHeader());

        // Live uses five columns: categories, a 1 px separator, the list, another 1 px separator
        // and a 380 wide preview; other kinds use the first three.
        var body = new Grid { Margin = new Thickness(16, 0, 16, 16), FlowDirection = FlowDirection.LeftToRight };
        Grid.SetRow(body, 1);
        if (_kind == MediaKind.Live)
        {
            // Live browse: category(280) | list(*) | preview(380).
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // list
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });                 // preview
        }
        else
        {
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        // --- Categories ---
        // Text must stay LTR (ListViewItem may stretch & RTL-flip its content).
        _categories.Background = new SolidColorBrush(Colors.Transparent);
        _categories.FlowDirection = FlowDirection.LeftToRight;
        _categories.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        _categories.ItemContainerStyle = CategoryContainerStyle();
        // A template that fails to load is logged and the list keeps its default rendering instead
        // of breaking the page.
        try { _categories.ItemTemplate = CreateCategoryItemTemplate(); }
        catch (Exception ex) { CrashLog.Write("Category template assign failed", ex); }
        // The handler ignores a null selection, which happens while ItemsSource is being replaced,
        // so the filter survives a rebind.
        _categories.SelectionChanged += (_, _) =>
        {
            if (_categories.SelectedItem is CategoryRow row)
            {
                _selectedCategoryId = row.Id;
                // Shared shell state so other browse pages open on the same category.
                _shell.BrowseCategoryId = row.Id;
                RebuildItems();
            }
        };
        Grid.SetColumn(_categories, 0);
        body.Children.Add(_categories);

        // --- Separator ---
        var separator = new Rectangle { Fill = (Brush)Application.Current.Resources["BrushBorder"], Width = 1 };
        Grid.SetColumn(separator, 1);
        body.Children.Add(separator);

        // --- Items ---
        if (_kind == MediaKind.Live)
        {
            _liveList.FlowDirection = FlowDirection.LeftToRight;
            _liveList.IsItemClickEnabled = false;               // single-click previews; double-click opens
            _liveList.SelectionMode = ListViewSelectionMode.Single;
            _liveList.SelectionChanged += Live_SelectionChanged;
            _liveList.DoubleTapped += Live_DoubleTapped;
            Grid.SetColumn(_liveList, 2);
            body.Children.Add(_liveList);

            var sep2 = new Rectangle { Fill = (Brush)Application.Current.Resources["BrushBorder"], Width = 1 };
            Grid.SetColumn(sep2, 3);
            body.Children.Add(sep2);

            // The preview column's own open-full request goes to the same path as a double-tap.
            _preview!.OpenFullRequested += OpenSelectedFull;
            Grid.SetColumn(_preview, 4);
            body.Children.Add(_preview);
        }
        else
        {
            _grid.HorizontalAlignment = HorizontalAlignment.Stretch;
            _grid.VerticalAlignment = VerticalAlignment.Stretch;
            _grid.IsItemClickEnabled = true;
            _grid.SelectionMode = ListViewSelectionMode.None;
            _grid.Padding = new Thickness(8);
            // The container style fixes the tile size and the template draws the tile; poster
            // images are set separately in GridContainerChanging.
            _grid.ItemContainerStyle = PosterContainerStyle();
            try { _grid.ItemTemplate = CreatePosterItemTemplate(); }
            catch (Exception ex) { CrashLog.Write("Poster template assign failed", ex); }
            _grid.ContainerContentChanging += GridContainerChanging;
            _grid.ItemClick += Grid_ItemClick;
            Grid.SetColumn(_grid, 2);
            body.Children.Add(_grid);
        }

        root.Children.Add(body);
        Content = root;

        _previewDelay.Tick += PreviewDelay_Tick;
        // A parked page is kept because the player will return to it; any other unload releases
        // the preview and the shell subscription.
        Unloaded += (_, _) => { if (!_parked) Dispose(); };

        // Started before the shell subscription; a later shell change simply runs LoadAsync again.
        _ = LoadAsync();
        _shell.PropertyChanged += ShellOnPropertyChanged;
    }

    /// <summary>
    /// Reacts to every shell property change, with no filter on the property name, including the
    /// BrowseCategoryId this page writes on selection.
    /// </summary>
    private void ShellOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        _ = LoadAsync();

    private UIElement BuildHeader()
    {
        var header = new Border
        {
            Margin = new Thickness(16, 16, 16, 12),
            Padding = new Thickness(16, 10, 16, 10),
            Background = (Brush)Application.Current.Resources["BrushCard"],
            BorderBrush = (Brush)Application.Current.Resources["BrushBorder"],
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(40),
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var back = new Button
        {
            Style = (Style)Application.Current.Resources["CircleIconButtonStyle"],
            Content = new FontIcon { Glyph = "\uE76B", FontSize = 16, Foreground = (Brush)Application.Current.Resources["BrushGold"] },
        };
        // Back returns to the Home tab.
        back.Click += (_, _) => _shell.SelectTab(AppTab.Home);
        grid.Children.Add(back);

        var title = new TextBlock
        {
            Text = Title,
            FontFamily = LocalAssets.Family,
            FontWeight = FontWeights.Bold,
            FontSize = 28,
            Foreground = (Brush)Application.Current.Resources["BrushGold"],
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);

        _search.PlaceholderText = _shell.T(L10nKey.Search);
        _search.Width = 220;
        _search.Style = (Style)Application.Current.Resources["FieldTextBoxStyle"];
        // Every keystroke rebuilds the items from the library with the trimmed text as a
        // case-insensitive substring match on the name.
        _search.TextChanged += (_, _) => RebuildItems();

        _favorites.Content = _shell.T(L10nKey.Favorites);
        _favorites.Click += (_, _) => RebuildItems();

        var refresh = new Button
        {
            Content = _shell.T(L10nKey.RefreshContent),
            Style = (Style)Application.Current.Resources["GhostButtonStyle"],
            Width = 120,
        };
        // Refreshes the whole library when one exists, then reloads, which rebinds categories and
        // items from the refreshed data.
        refresh.Click += async (_, _) =>
        {
            if (_shell.Session.Library is { } lib)
                await lib.RefreshAllAsync();
            await LoadAsync();
        };

        var filters = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        filters.Children.Add(_search);
        filters.Children.Add(_favorites);
        filters.Children.Add(refresh);
        Grid.SetColumn(filters, 2);
        grid.Children.Add(filters);

        header.Child = grid;
        return header;
    }

    /// <summary>
    /// Any kind other than Live or Movie gets the series title.
    /// </summary>
    private string Title => _kind switch
    {
        MediaKind.Live => _shell.T(L10nKey.Live),
        MediaKind.Movie => _shell.T(L10nKey.Movies),
        _ => _shell.T(L10nKey.Series),
    };

    /// <summary>
    /// Two disposed checks bracket the await because the page may be unloaded while the library
    /// loads. A load failure is only logged, and binding still runs with whatever the library
    /// already holds.
    /// </summary>
    private async Task LoadAsync()
    {
        if (_disposed) return;
        var lib = _shell.Session.Library;
        if (lib is null) return;
        try
        {
            if (_kind == MediaKind.Live) await lib.LoadLiveIfNeededAsync();
            else if (_kind == MediaKind.Movie) await lib.LoadVodIfNeededAsync();
            else await lib.LoadSeriesIfNeededAsync();
        }
        catch (Exception ex) { CrashLog.Write("Browse LoadAsync failed", ex); }
        if (_disposed) return;

        // ListView.ItemsSource must be bound on the UI thread (we're across an
        // await that may resume off-apartment).
        if (!DispatcherQueue.HasThreadAccess)
            DispatcherQueue.TryEnqueue(BindLoaded);
        else
            BindLoaded();
    }

    /// <summary>
    /// Builds the category rows and then restores a selection, which in turn triggers RebuildItems.
    /// </summary>
    private void BindLoaded()
    {
        if (_disposed) return;
        var lib = _shell.Session.Library;
        if (lib is null) return;

        var raw = _kind switch
        {
            MediaKind.Live => lib.LiveCategories,
            MediaKind.Movie => lib.VodCategories,
            _ => lib.SeriesCategories,
        };
        // With no hidden-category store the raw list is used unchanged; otherwise only the
        // categories it reports as visible for this kind are shown.
        var hidden = _shell.Session.HiddenCategories;
        var cats = hidden is null ? raw : hidden.Visible(raw, _kind).ToList();
        // The "All" row comes first with a null Id; its count is the whole series list for series,
        // and the unfiltered channel count for the other kinds.
        var rows = new List<CategoryRow>
        {
            new(null, _shell.T(L10nKey.All), _kind == MediaKind.Series ? lib.SeriesList.Count : lib.ChannelsIn(null, _kind).Count()),
        };
        // Per-category counts come from ChannelCount for every kind, series included.
        rows.AddRange(cats.Select(c => new CategoryRow(c.CategoryId, c.CategoryName, lib.ChannelCount(c.CategoryId, _kind))));
        _categories.ItemsSource = rows;

        // Restore selection: prefer our own category, else the shared one (so
        // switching Live ↔ Movies keeps the same category), else "All".
        var restoreId = _selectedCategoryId ?? _shell.BrowseCategoryId;
        // A null restoreId matches the "All" row, so a page with no remembered category lands on
        // index 0. An Id no longer present, for example a category now hidden, also falls back to
        // 0.
        var index = rows.FindIndex(r => r.Id == restoreId);
        if (index < 0) index = rows.Count > 0 ? 0 : -1;
        if (index >= 0)
        {
            // Setting SelectedIndex to its current value raises no SelectionChanged, so in that
            // case the filter and rebuild are applied directly.
            if (_categories.SelectedIndex == index)
            {
                _selectedCategoryId = rows[index].Id;
                RebuildItems();
            }
            else _categories.SelectedIndex = index;
        }
        else RebuildItems();
    }

    /// <summary>
    /// Reads the search box and favorites toggle, so it must run on the UI thread; a call from
    /// elsewhere is re-queued there and returns.
    /// </summary>
    private void RebuildItems()
    {
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(RebuildItems);
            return;
        }

        var lib = _shell.Session.Library;
        if (lib is null) return;
        var query = _search.Text?.Trim() ?? "";
        // IsChecked is a nullable bool; only an explicit true turns the favorites filter on.
        var favOnly = _favorites.IsChecked == true;
        var fav = _shell.Session.Favorites;
        // The progress store may be null; then every tile gets a progress of 0 and shows an empty
        // bar.
        var progStore = _shell.Session.Progress;

        if (_kind == MediaKind.Series)
        {
            // Series filtering applies the search text; the favorites step keeps every series when
            // the toggle is off and none when it is on.
            var list = lib.SeriesIn(_selectedCategoryId)
                .Where(s => string.IsNullOrEmpty(query) || s.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                .Where(_ => !favOnly)
                .ToList();
            // Series tiles use the series cover and their series-level progress, and carry the
            // series object in Tag for OnPosterChosen.
            var posters = list.Select(s =>
                new PosterRow(
                    s.Name, s.CoverUrl, s,
                    Progress: progStore?.FractionForSeries(s.SeriesId) ?? 0))
                .ToList();
            _grid.ItemsSource = posters;
            CrashLog.Write($"Browse series posters {posters.Count}");
            return;
        }

        // Channels are filtered by category, then by name, then, with the toggle on, by the
        // favorites store; a null store counts nothing as favorite.
        var items = lib.ChannelsIn(_selectedCategoryId, _kind)
            .Where(c => string.IsNullOrEmpty(query) || c.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .Where(c => !favOnly || (fav?.IsFavorite(c) ?? false))
            .ToList();

        if (_kind == MediaKind.Live)
        {
            // Live rows are numbered from 1 in the order they are shown after filtering, so the
            // numbers change with every search or category.
            _liveList.ItemsSource = items.Select((c, i) => new LiveRow(i + 1, c)).ToList();
            return;
        }

        // Movie tiles use the channel icon as poster and the per-item progress, and carry the
        // channel in Tag.
        var rows = items.Select(c =>
            new PosterRow(
                c.Name,
                c.IconUrl,
                c,
                Progress: progStore?.FractionFor(c.Id) ?? 0))
            .ToList();
        _grid.ItemsSource = rows;
        CrashLog.Write($"Browse movie posters {rows.Count}");
    }

    /// <summary>Category name left-justified with its count on the right.</summary>
    private static DataTemplate CreateCategoryItemTemplate() =>
        (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
        """
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
          <Grid Padding="12,8" FlowDirection="LeftToRight">
            <Grid.ColumnDefinitions>
              <ColumnDefinition Width="*"/>
              <ColumnDefinition Width="Auto"/>
            </Grid.ColumnDefinitions>
            <TextBlock Text="{Binding Name}" Foreground="White" FontSize="15"
                       TextTrimming="CharacterEllipsis" TextWrapping="NoWrap"
                       TextAlignment="Left" HorizontalAlignment="Stretch"
                       VerticalAlignment="Center" FlowDirection="LeftToRight"/>
            <TextBlock Grid.Column="1" Text="{Binding CountLabel}" Foreground="#D4A64A"
                       FontSize="14" Margin="12,0,0,0" VerticalAlignment="Center"
                       FlowDirection="LeftToRight"/>
          </Grid>
        </DataTemplate>
        """);

    /// <summary>
    /// Stretching the item content lets the category template push the count to the right edge; 44
    /// is the minimum row height.
    /// </summary>
    private static Style CategoryContainerStyle()
    {
        var style = new Style(typeof(ListViewItem));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 44d));
        return style;
    }

    /// <summary>Poster tile; the image itself is filled in from ContainerContentChanging.</summary>
    private static DataTemplate CreatePosterItemTemplate()
    {
        try
        {
            // The fallback title sits under the Image, so it shows until a source is set; the bar
            // at the bottom scales from its left edge, so a Progress of 0.4 fills 40% of the
            // width.
            return (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
            """
            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
              <Border Width="148" Height="222" CornerRadius="14" Background="#141414"
                      BorderBrush="#3A2E12" BorderThickness="1.5" Margin="4">
                <Grid>
                  <TextBlock Text="{Binding Title}" Foreground="#B3FFFFFF" FontSize="13"
                             TextWrapping="Wrap" TextAlignment="Center" MaxLines="4"
                             HorizontalAlignment="Center" VerticalAlignment="Center" Margin="10"/>
                  <Image Stretch="UniformToFill"/>
                  <Border VerticalAlignment="Bottom" Background="#99000000" Padding="8,8,8,10">
                    <StackPanel>
                      <TextBlock Text="{Binding Title}" Foreground="White" FontSize="13"
                                 FontWeight="Bold" TextWrapping="Wrap" MaxLines="2" TextAlignment="Center"/>
                      <Grid Height="5" Margin="0,6,0,0" Background="#66000000">
                        <Border Background="#D4A64A" HorizontalAlignment="Stretch"
                                RenderTransformOrigin="0,0.5">
                          <Border.RenderTransform>
                            <ScaleTransform ScaleX="{Binding Progress}"/>
                          </Border.RenderTransform>
                        </Border>
                      </Grid>
                    </StackPanel>
                  </Border>
                </Grid>
              </Border>
            </DataTemplate>
            """);
        }
        catch (Exception ex)
        {
            // Logged here and rethrown, so the constructor's own catch logs it again and leaves
            // the grid with no template.
            CrashLog.Write("Poster ItemTemplate failed", ex);
            throw;
        }
    }

    /// <summary>
    /// The fixed container size gives every tile the same slot whatever its content.
    /// </summary>
    private static Style PosterContainerStyle()
    {
        // Explicit 160×236 matches the tile template so the GridView never measures items at zero width.
        var style = new Style(typeof(GridViewItem));
        style.Setters.Add(new Setter(FrameworkElement.WidthProperty, 160d));
        style.Setters.Add(new Setter(FrameworkElement.HeightProperty, 236d));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch));
        return style;
    }

    /// <summary>Loads poster art as containers are realized, keeping scrolling smooth.</summary>
    private void GridContainerChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // A container entering the recycle queue loses its image at once, before it is reused for
        // another item.
        if (args.InRecycleQueue)
        {
            // Clear recycled image so stale art cannot flash back.
            if (FindPosterImage(args.ItemContainer) is { } old)
                old.Source = null;
            return;
        }
        if (args.Item is not PosterRow row) return;

        // Before the template is applied the Image is not yet in the visual tree, so the handler
        // asks to be called again in a later phase.
        if (FindPosterImage(args.ItemContainer) is not { } img)
        {
            args.RegisterUpdateCallback(GridContainerChanging);
            return;
        }

        // The Tag records which URL this container now wants; FillPosterImageAsync compares
        // against it before assigning, so a load that finishes after the container was reused is
        // discarded.
        img.Tag = row.Image;
        _ = FillPosterImageAsync(img, row.Image);
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first Image found, which in the
    /// poster template is the single art image.
    /// </summary>
    private static Image? FindPosterImage(DependencyObject root)
    {
        if (root is Image direct) return direct;
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            if (FindPosterImage(VisualTreeHelper.GetChild(root, i)) is { } found)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Continuations stay on the UI thread because the image is read and written after each await.
    /// A cached file is decoded into a BGRA8 premultiplied bitmap, the format SoftwareBitmapSource
    /// accepts, and assigned with UniformToFill. Otherwise the bundled app icon is shown with
    /// Uniform.
    /// </summary>
    private static async Task FillPosterImageAsync(Microsoft.UI.Xaml.Controls.Image image, string? url)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(url))
            {
                var path = await ImageCache.GetLocalPathAsync(url).ConfigureAwait(true);
                // The Tag check skips the read and decode entirely when the container was already
                // reused for another URL.
                if (path is not null && File.Exists(path) && image.Tag as string == url)
                {
                    var bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(true);
                    var stream = new InMemoryRandomAccessStream();
                    try
                    {
                        await stream.WriteAsync(bytes.AsBuffer());
                        stream.Seek(0);
                        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
                        var bmp = await decoder.GetSoftwareBitmapAsync(
                            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
                        var source = new SoftwareBitmapSource();
                        await source.SetBitmapAsync(bmp);
                        // Checked again after decoding, since the container may have been recycled
                        // during the awaits.
                        if (image.Tag as string != url) return;
                        image.Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill;
                        image.Source = source;
                        return;
                    }
                    finally
                    {
                        // The in-memory stream is disposed on every path, including the early
                        // return after a Tag mismatch.
                        stream.Dispose();
                    }
                }
            }

            // Missing art: bundled logo as visible placeholder (never a white tile).
            var placeholder = await LocalAssets.LoadLocalBitmapAsync(LocalAssets.AppIconPath).ConfigureAwait(true);
            // A tile with no URL gets the placeholder whatever its Tag; one with a URL only when
            // its Tag still matches.
            if (placeholder is not null && (string.IsNullOrWhiteSpace(url) || image.Tag as string == url))
            {
                image.Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform;
                image.Source = placeholder;
            }
        }
        catch (Exception ex)
        {
            // On any failure the placeholder is tried once more under the same Tag check; if that
            // also fails, the image keeps whatever it had.
            CrashLog.Write($"Poster image failed ({url})", ex);
            try
            {
                var placeholder = await LocalAssets.LoadLocalBitmapAsync(LocalAssets.AppIconPath).ConfigureAwait(true);
                if (placeholder is not null && image.Tag as string == url)
                {
                    image.Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform;
                    image.Source = placeholder;
                }
            }
            catch { /* keep existing */ }
        }
    }

    private sealed record CategoryRow(string? Id, string Name, int Count)
    {
        /// <summary>
        /// Shown by the category template at the right, e.g. Count 12 gives "(12)".
        /// </summary>
        public string CountLabel => $"({Count})";
        public override string ToString() => $"{Name}  ({Count})";
    }
    /// <summary>
    /// Tag holds the Channel for movies or the XtreamSeries for series; OnPosterChosen chooses the
    /// detail page by its type.
    /// </summary>
    public sealed record PosterRow(string Title, string? Image, object Tag, double Progress = 0);
    private sealed record LiveRow(int Number, Channel Channel)
    {
        /// <summary>
        /// The "00" format pads to at least two digits: 1 gives "01", 123 stays "123".
        /// </summary>
        public override string ToString() => $"{Number:00}  {Channel.Name}";
    }

    private void Grid_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is PosterRow row) OnPosterChosen(row);
    }

    /// <summary>Main movies/series grid: items open detail pages (no inline preview).</summary>
    private void OnPosterChosen(PosterRow row)
    {
        // Stores the current category in the shell so a page that is later opened starts on it.
        _shell.BrowseCategoryId = _selectedCategoryId; // remember position
        if (row.Tag is Channel ch)
            _shell.OpenMovieDetail(ch);
        else if (row.Tag is XtreamSeries series)
            _shell.OpenSeriesDetail(series);
    }

    /// <summary>Single click: bind the preview, then start it after ~350ms.</summary>
    private void Live_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The preview is bound at once for immediate feedback, and playback waits for the timer;
        // selecting A and then B 200 ms later plays only B, 350 ms after B.
        if (_liveList.SelectedItem is LiveRow row)
        {
            _pendingLive = row.Channel;
            _preview?.Bind(row.Channel);
            _previewDelay.Stop();
            _previewDelay.Start();
        }
        else _pendingLive = null;
    }

    /// <summary>Double click on a channel opens the full player.</summary>
    private void Live_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        e.Handled = true;
        OpenSelectedFull();
    }

    /// <summary>
    /// Stopping first makes the timer fire once per selection. A null stream URL, including one
    /// from a missing library, shows the poster instead of playing.
    /// </summary>
    private void PreviewDelay_Tick(object? sender, object e)
    {
        _previewDelay.Stop();
        if (_disposed || _pendingLive is not { } ch) return;
        var stream = _shell.Session.Library?.StreamUrl(ch);
        if (stream is null)
            _preview?.ShowPoster(ch.Name, ch.IconUrl, ch);
        else
            _preview?.PlayLive(ch, stream);
    }

    /// <summary>Plays the selected channel in the full-height player (live).</summary>
    private void OpenSelectedFull()
    {
        // Reached by the preview column's request as well as by double-taps, so the kind and
        // selection are checked again here.
        if (_kind != MediaKind.Live) return;
        if (_liveList.SelectedItem is not LiveRow row) return;
        // The embedded preview is stopped before the full player takes over.
        _preview?.Stop();
        // The queue is the currently shown, filtered channel list in its displayed order.
        var queue = (_liveList.ItemsSource as IEnumerable<LiveRow>)?
            .Select(r => r.Channel).ToList();
        _shell.RequestPlay(row.Channel, true, queue);
    }

    /// <summary>Page behind a full-screen player: stop preview (BrowsePreviewColumn is preserved for return).</summary>
    public void ParkForPlayer()
    {
        // Marks the page so the Unloaded handler keeps it, and stops any pending preview start
        // while the player is in front.
        _parked = true;
        _previewDelay.Stop();
        _preview?.ReleasePlayer();
    }

    /// <summary>Back from full-screen player: reselect the channel and restart the embedded preview.</summary>
    public void ResumeAfterPlayer(Channel? channel)
    {
        // Clears the park mark first, so a later unload disposes the page even when no channel
        // comes back.
        _parked = false;
        if (channel is null) return;
        if (_kind == MediaKind.Live)
        {
            // The match is by channel Id, so an equal channel from a rebuilt list is found; if it
            // is no longer listed, the selection is left as it is.
            if (_liveList.ItemsSource is IEnumerable<LiveRow> rows)
            {
                foreach (var row in rows)
                {
                    if (row.Channel.Id == channel.Id)
                    {
                        _liveList.SelectedItem = row;
                        break;
                    }
                }
            }
            _pendingLive = channel;
            _preview?.Bind(channel);
            // Playback restarts right away rather than through the debounce timer, using the same
            // stream-or-poster choice as the tick handler.
            var stream = _shell.Session.Library?.StreamUrl(channel);
            if (stream is null) _preview?.ShowPoster(channel.Name, channel.IconUrl, channel);
            else _preview?.PlayLive(channel, stream);
        }
        else
        {
            _preview?.ShowPoster(channel.Name, channel.IconUrl, channel);
        }
    }

    /// <summary>Stops the preview and detaches from the shell.</summary>
    public void Dispose()
    {
        // Safe to call more than once; only the first call stops the timer, detaches from the
        // shell and disposes the preview column.
        if (_disposed) return;
        _disposed = true;
        _parked = false;
        _previewDelay.Stop();
        _shell.PropertyChanged -= ShellOnPropertyChanged;
        _preview?.Dispose();
    }
}
