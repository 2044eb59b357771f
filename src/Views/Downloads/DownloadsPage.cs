/*
 * Shows the session's download items as a grid of poster tiles with per-status action icons, and
 * keeps that grid current as the download manager reports changes. The constructor builds a header
 * row plus a second row shared by an empty-state message and a scrolling wrap panel, runs an
 * initial Rebuild, then listens to the manager's Changed event until the page unloads. Each
 * Changed notification is moved onto the UI thread and handled by Sync. Sync either rebuilds every
 * tile when the set of item ids differs, or updates progress and icons in place.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalriTo.Controls;
using GalriTo.Core;
using GalriTo.Core.Services;
using GalriTo.ViewModels;
using GalriTo.Views.Continue;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalriTo.Views.Downloads
{
    /// <summary>The Downloads library, Continue-style: pill header and an adaptive
    /// grid of live-progress tiles. A play arrow gates on DownloadStatus.Completed;
    /// a per-tile overlay drives pause / resume / cancel / remove.</summary>
    public sealed class DownloadsPage : UserControl
    {
        private readonly ShellViewModel _shell;
        private readonly ScrollViewer _scroller;
        private readonly VariableSizedWrapGrid _grid;
        private readonly TextBlock _empty;
        /// <summary>
        /// Cleared and refilled together with _grid.Children in Rebuild, so each key matches
        /// exactly one tile in the grid; Sync compares these keys with the current item ids.
        /// </summary>
        private readonly Dictionary<string, TileUi> _tiles = new Dictionary<string, TileUi>();

        public DownloadsPage(ShellViewModel shell)
        {
            _shell = shell;
            FontFamily = LocalAssets.Family;
            Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["BrushBackground"];
            FlowDirection = shell.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.Children.Add(ContinuePage.Pill(shell, shell.T(L10nKey.DownloadedContentHistory), null));

            _empty = new TextBlock
            {
                Text = shell.T(L10nKey.DownloadNotStarted),
                FontSize = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed,
            };
            // The message and the scroller share row 1; Rebuild makes exactly one of them visible,
            // depending on whether there are any items.
            Grid.SetRow(_empty, 1);
            root.Children.Add(_empty);

            _scroller = PosterWrap.Create(PosterTile.CellWidth, PosterTile.DownloadCellHeight);
            _grid = PosterWrap.PanelOf(_scroller);
            Grid.SetRow(_scroller, 1);
            root.Children.Add(_scroller);
            Content = root;

            // Runs before subscribing, so the page is filled even when Downloads is null and no
            // Changed events can arrive; in that case the empty message is shown.
            Rebuild();

            if (shell.Session.Downloads is { } dm)
                dm.Changed += OnChanged;
            // Detaches the handler on unload so the manager's event no longer holds a reference to
            // this page or calls into it.
            Unloaded += (_, _) => {
                if (_shell.Session.Downloads is { } d)
                    d.Changed -= OnChanged;
            };
        }

        private void OnChanged()
        {
            // The handler does not assume it runs on the UI thread, and UI elements may only be
            // touched on their dispatcher thread. Sync therefore runs directly only with thread
            // access and is queued otherwise.
            if (DispatcherQueue.HasThreadAccess)
                Sync();
            else
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, Sync);
        }

        /// <summary>Update live values in place; rebuild only when the item set
        /// changed (add / remove / status flip), so a 30 % tick on one tile doesn't
        /// tear the whole grid down.</summary>
        private void Sync()
        {
            var items = _shell.Session.Downloads?.Items ?? new List<DownloadItem>();
            var ids = items.Select(i => i.Id).ToHashSet();
            // Example: tiles {a, b} and items {a, c} have equal counts, but b is not in ids, so
            // the grid is rebuilt. A status change alone leaves the set equal and is handled by
            // BindIcons below. Items sharing an id collapse to one tile, so the counts never match
            // and every Sync rebuilds.
            bool setChanged = items.Count != _tiles.Count
                              || _tiles.Keys.Any(id => !ids.Contains(id))
                              || items.Any(i => !_tiles.ContainsKey(i.Id));
            if (setChanged)
            {
                Rebuild();
                return;
            }
            foreach (var item in items)
                if (_tiles.TryGetValue(item.Id, out var tile))
                {
                    // Only the bar value and, when the status differs, the icon strip are touched,
                    // so existing tiles keep their elements.
                    tile.Poster.Bar.Value = item.Progress;
                    BindIcons(tile, item);
                }
        }

        private void Rebuild()
        {
            _grid.Children.Clear();
            _tiles.Clear();
            var items = _shell.Session.Downloads?.Items ?? new List<DownloadItem>();
            if (items.Count == 0)
            {
                _empty.Visibility = Visibility.Visible;
                _scroller.Visibility = Visibility.Collapsed;
                return;
            }
            _empty.Visibility = Visibility.Collapsed;
            _scroller.Visibility = Visibility.Visible;

            foreach (var item in items.ToList())
            {
                // Icon strip: play (only once complete), pause, resume, remove.
                // BindIcons rewrites it per status.
                var icons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
                var tile = new PosterTile(
                    item.Channel.Name,
                    PosterTile.UrlFor(item.Channel, _shell.Session.Library),
                    item.Progress,
                    () =>
                    {
                        if (item.Status == DownloadStatus.Completed)
                            _shell.RequestPlay(item.Channel);
                    },
                    icons);
                _grid.Children.Add(tile);
                var ui = new TileUi(tile, icons);
                _tiles[item.Id] = ui;
                BindIcons(ui, item);
            }
        }

        /// <summary>(Re)build the icon strip for the item's current status, using
        /// <see cref="DownloadActionPanel"/> icons.</summary>
        private void BindIcons(TileUi tile, DownloadItem item)
        {
            // Skips work when the strip was already built for this status. The Count check forces
            // a rebuild when an earlier call left the strip empty because Downloads was null.
            if (tile.LastStatus == item.Status && tile.Icons.Children.Count > 0)
                return;
            tile.LastStatus = item.Status;
            tile.Icons.Children.Clear();
            var downloads = _shell.Session.Downloads;
            if (downloads == null)
                return;

            // Resulting strips: Completed gets play and delete; Queued or Downloading gets pause,
            // cancel and delete; Paused, Failed or NoSpace gets resume, cancel and delete.
            if (item.Status == DownloadStatus.Completed)
                tile.Icons.Children.Add(DownloadActionPanel.Icon("\uE768", _shell.T(L10nKey.DownloadPlay),
                    () => _shell.RequestPlay(item.Channel), 40));
            if (item.Status is DownloadStatus.Queued or DownloadStatus.Downloading)
                tile.Icons.Children.Add(DownloadActionPanel.Icon("\uE769", _shell.T(L10nKey.DownloadPause),
                    () => downloads.Pause(item.Id), 40));
            if (item.Status == DownloadStatus.Paused || item.Status is DownloadStatus.Failed or DownloadStatus.NoSpace)
                tile.Icons.Children.Add(DownloadActionPanel.Icon("\uE768", _shell.T(L10nKey.ResumeDownload),
                    () => downloads.Resume(item.Id), 40));
            if (item.Status != DownloadStatus.Completed)
                tile.Icons.Children.Add(DownloadActionPanel.Icon("\uE711", _shell.T(L10nKey.CancelDownload),
                    () => downloads.Cancel(item.Id), 40));
            // Added for every status, so once Downloads is available the strip is never empty and
            // the early return above can take effect.
            tile.Icons.Children.Add(DownloadActionPanel.Icon("\uE74D", _shell.T(L10nKey.DeleteDownload),
                () => downloads.Delete(item.Id), 40));
        }

        /// <summary>
        /// Pairs a tile with its icon strip and records the status the strip was last built for.
        /// </summary>
        private sealed class TileUi
        {
            public TileUi(PosterTile poster, StackPanel icons) { Poster = poster; Icons = icons; }
            public PosterTile Poster { get; }
            public StackPanel Icons { get; }
            /// <summary>
            /// Starts at -1 cast to the enum. On the first BindIcons call the strip is still empty,
            /// so it is built regardless of this value.
            /// </summary>
            public DownloadStatus LastStatus { get; set; } = (DownloadStatus)(-1);
        }
    }
}
