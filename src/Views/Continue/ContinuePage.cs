/*
 * Builds the Continue Watching screen in code: a rounded header pill above a scrollable wrap of
 * poster tiles, or a centred message when there is nothing to resume. The constructor reads the
 * session's progress once, so the page shows a snapshot taken when it is created. Each tile shows
 * its channel's completion fraction and asks the shell to play that channel when clicked. The
 * static Pill helper builds the header, and its back button goes to the Home tab unless a caller
 * supplies another action.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalriTo.Controls;
using GalriTo.Core.Models;
using GalriTo.ViewModels;
using System.Linq;

namespace GalriTo.Views.Continue;

/// <summary>Continue Watching — progress-bar posters.</summary>
public sealed class ContinuePage : UserControl
{
    public ContinuePage(ShellViewModel shell)
    {
        FontFamily = LocalAssets.Family;
        Background = (Brush)Application.Current.Resources["BrushBackground"];
        // Set only here, so a later language change does not flip this page's layout.
        FlowDirection = shell.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Row 0 sizes to the header, and row 1 takes all the remaining height for the message or
        // the poster scroller.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(Pill(shell, shell.T(Core.L10nKey.ContinueWatching)));

        // A null Progress makes the ?. chain null, and ?? turns that into an empty list, which
        // leads to the empty-state message instead of an exception.
        var entries = shell.Session.Progress?.ContinueWatching.ToList() ?? new();
        if (entries.Count == 0)
        {
            var empty = new TextBlock { Text = shell.T(Core.L10nKey.EmptyContinueWatching),
                                        HorizontalAlignment = HorizontalAlignment.Center,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        TextWrapping = TextWrapping.Wrap, FontSize = 18 };
            Grid.SetRow(empty, 1); root.Children.Add(empty);
        }
        else
        {
            var scroll = PosterWrap.Create(PosterTile.CellWidth, PosterTile.CellHeight);
            var wrap = PosterWrap.PanelOf(scroll);
            foreach (var entry in entries)
            {
                // Each iteration's lambda captures its own entry, so each tile plays the channel
                // it shows.
                wrap.Children.Add(new PosterTile(entry.Channel.Name,
                    PosterTile.UrlFor(entry.Channel, shell.Session.Library),
                    entry.FractionComplete,
                    onClick: () => shell.RequestPlay(entry.Channel)));
            }
            Grid.SetRow(scroll, 1); root.Children.Add(scroll);
        }
        Content = root;
    }

    internal static Microsoft.UI.Xaml.Controls.Border Pill(ShellViewModel shell, string title,
                                                           System.Action? onBack = null)
    {
        var frame = new Border
        {
            Margin = new Thickness(40, 16, 40, 12),
            Padding = new Thickness(16, 10, 16, 10),
            Background = (Brush)Application.Current.Resources["BrushCard"],
            BorderBrush = (Brush)Application.Current.Resources["BrushBorder"],
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(40),
        };
        // The grid has no columns, so the back button and the brand row share one cell, and the
        // centred brand row stays in the middle whatever the button's width.
        var grid = new Grid();
        var back = new Button { Style = (Style)Application.Current.Resources["CircleIconButtonStyle"],
            Content = new FontIcon { Glyph = "\uE76B", FontSize = 16, Foreground = (Brush)Application.Current.Resources["BrushGold"] } };
        // A caller's onBack replaces the default Home-tab navigation.
        back.Click += (_, _) =>
        {
            if (onBack is not null) onBack();
            else shell.SelectTab(AppTab.Home);
        };
        var brandRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
                                         HorizontalAlignment = HorizontalAlignment.Center,
                                         VerticalAlignment = VerticalAlignment.Center };
        brandRow.Children.Add(LocalAssets.BrandMark(36));
        brandRow.Children.Add(new TextBlock { Text = title, FontFamily = LocalAssets.Family,
                                              FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 28,
                                              Foreground = (Brush)Application.Current.Resources["BrushGold"],
                                              VerticalAlignment = VerticalAlignment.Center });
        grid.Children.Add(back); grid.Children.Add(brandRow);
        frame.Child = grid;
        return frame;
    }
}
