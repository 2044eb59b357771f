/*
 * Builds the home screen in code: a brand mark above a three-by-three grid of tiles, each showing
 * an icon and a translated title, that switches the shell to its tab when clicked. The layout
 * mirrors for Arabic, and the page scrolls when the window is too short.
 */
using GalriTo.Core;
using GalriTo.Core.Models;
using GalriTo.ViewModels;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace GalriTo.Views.Home;

/// <summary>The hub that the back buttons return to: one tile for each place the shell opens.</summary>
public sealed class HomePage : UserControl
{
    public HomePage(ShellViewModel shell)
    {
        FontFamily = LocalAssets.Family;
        Background = (Brush)Application.Current.Resources["BrushBackground"];
        // Right to left also flips the grid, so the first tile appears at the right edge.
        FlowDirection = shell.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        var root = new StackPanel { Spacing = 12, Padding = new Thickness(40, 24, 40, 40) };
        root.Children.Add(LocalAssets.BrandMark(120, showName: true));

        var grid = new Grid();
        for (int c = 0; c < 3; c++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Rows have a fixed height, so tiles keep their size while the columns share the width.
        for (int r = 0; r < 3; r++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(150) });

        // The order here is the grid order: entry i goes to column i % 3 and row i / 3, so the
        // fifth entry (i = 4) sits in the middle. A tenth entry would need another row definition.
        var tiles = new (L10nKey title, string glyph, AppTab tab)[]
        {
            (L10nKey.Live, "\uE7F4", AppTab.Live),
            (L10nKey.Movies, "\uE8B2", AppTab.Movies),
            (L10nKey.Series, "\uE8A9", AppTab.Series),
            (L10nKey.Btn_Search, "\uE721", AppTab.Search),
            (L10nKey.ContinueWatching, "\uE768", AppTab.Continue),
            (L10nKey.DownloadedContentHistory, "\uE896", AppTab.Downloads),
            (L10nKey.MultiScreen, "\uF0E2", AppTab.Multi),
            (L10nKey.Account, "\uE77B", AppTab.Account),
            (L10nKey.Settings, "\uE713", AppTab.Settings),
        };
        for (int i = 0; i < tiles.Length; i++)
        {
            var (title, glyph, tab) = tiles[i];
            var tile = new Button
            {
                Margin = new Thickness(10),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = (Brush)Application.Current.Resources["BrushCard"],
                BorderBrush = (Brush)Application.Current.Resources["BrushBorder"],
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(24),
            };
            var content = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(new FontIcon { Glyph = glyph, FontSize = 32, Foreground = (Brush)Application.Current.Resources["BrushGold"] });
            content.Children.Add(new TextBlock { Text = shell.T(title), FontFamily = LocalAssets.Family, FontWeight = FontWeights.Bold, FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center });
            tile.Content = content;
            // Each handler captures the tab declared inside this loop pass, so every tile opens
            // its own tab.
            tile.Click += (_, _) => shell.SelectTab(tab);
            Grid.SetColumn(tile, i % 3);
            Grid.SetRow(tile, i / 3);
            grid.Children.Add(tile);
        }
        root.Children.Add(grid);
        Content = new ScrollViewer { Content = root };
    }
}
