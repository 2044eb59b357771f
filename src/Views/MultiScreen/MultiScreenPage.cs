/*
 * Shows a two-by-two grid of live previews, each with a channel picker above it. The pickers are
 * filled once the live list has loaded. Picking a channel plays it in that cell's column, or shows
 * its poster when no stream address is available, and a column's request to open full hands the
 * channel and the live list to the shell. Dispose stops every column, and the disposed flag keeps
 * late callbacks from touching them.
 */
using GalriTo.Core;
using GalriTo.Core.Models;
using GalriTo.ViewModels;
using GalriTo.Views.Browse;
using GalriTo.Views.Continue;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace GalriTo.Views.MultiScreen;

/// <summary>Four live channels at once, each in its own preview column, picked from the live list.</summary>
public sealed class MultiScreenPage : UserControl, IDisposable
{
    private readonly ShellViewModel _shell;
    private readonly List<(ComboBox Picker, BrowsePreviewColumn Column)> _slots = new();
    private bool _disposed;

    public MultiScreenPage(ShellViewModel shell)
    {
        _shell = shell;
        FontFamily = LocalAssets.Family;
        Background = (Brush)Application.Current.Resources["BrushBackground"];
        FlowDirection = FlowDirection.LeftToRight;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(ContinuePage.Pill(shell, shell.T(L10nKey.MultiScreen)));

        var grid = new Grid { Margin = new Thickness(32, 0, 32, 24), ColumnSpacing = 12, RowSpacing = 12 };
        Grid.SetRow(grid, 1);
        for (int i = 0; i < 2; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
        }
        for (int i = 0; i < 4; i++)
        {
            var picker = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = shell.T(L10nKey.Cat_Channels) };
            var column = new BrowsePreviewColumn(shell) { Margin = new Thickness(0) };
            var cell = new Grid { RowSpacing = 6 };
            cell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(column, 1);
            cell.Children.Add(picker);
            cell.Children.Add(column);
            Grid.SetColumn(cell, i % 2);
            Grid.SetRow(cell, i / 2);
            grid.Children.Add(cell);

            // Each handler captures the picker and column made in this loop pass, so a slot only
            // acts on its own cell.
            picker.SelectionChanged += (_, _) => Show(picker, column);
            column.OpenFullRequested += () =>
            {
                // Nothing happens while the slot has no channel chosen.
                if (picker.SelectedItem is ChannelItem item)
                    _shell.RequestPlay(item.Channel, true, _shell.Session.Library?.LiveChannels);
            };
            _slots.Add((picker, column));
        }
        root.Children.Add(grid);
        Content = root;
        _ = LoadAsync();
    }

    private sealed record ChannelItem(Channel Channel)
    {
        /// <summary>
        /// The combo box shows items through ToString, so this gives the channel name.
        /// </summary>
        public override string ToString() => Channel.Name;
    }

    private async Task LoadAsync()
    {
        if (_shell.Session.Library is not { } library) return;
        // A failed load is logged, and the pickers are still filled with whatever the library
        // holds.
        try { await library.LoadLiveIfNeededAsync(); }
        catch (Exception ex) { CrashLog.Write("Multi-screen load failed", ex); }
        // The pickers are filled through the UI dispatcher, and not at all if the page was
        // disposed while loading.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_disposed) return;
            // All four pickers share one item list.
            var items = library.LiveChannels.Select(c => new ChannelItem(c)).ToList();
            foreach (var (picker, _) in _slots)
                picker.ItemsSource = items;
        });
    }

    private void Show(ComboBox picker, BrowsePreviewColumn column)
    {
        if (_disposed || picker.SelectedItem is not ChannelItem { Channel: var channel }) return;
        var stream = _shell.Session.Library?.StreamUrl(channel);
        if (stream is null) column.ShowPoster(channel.Name, channel.IconUrl, channel);
        else column.PlayLive(channel, stream);
    }

    public void Dispose()
    {
        // Repeated calls are ignored, so each column is disposed only once.
        if (_disposed) return;
        _disposed = true;
        foreach (var (_, column) in _slots)
            column.Dispose();
    }
}
