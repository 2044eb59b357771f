/*
 * Builds the settings screen as a scrollable column holding a header pill, a four-column grid of
 * tile buttons and an install note underneath. Each tile comes from a tuple with a title, an icon
 * glyph, an optional state caption and a sync or async click handler. Toggles write through
 * shell.Session.Settings.Update, while other tiles switch tabs, clear the image cache, refresh the
 * library or open a PIN dialog. State captions are read once here, so a tile's caption stays the
 * same after a click on this instance.
 */
using GalriTo.Core;
using GalriTo.Core.Models;
using GalriTo.Core.Persistence;
using GalriTo.Controls;
using GalriTo.ViewModels;
using GalriTo.Views.Continue;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace GalriTo.Views.Settings;

// الإعدادات — بلاطات
public sealed class SettingsPage : UserControl
{
    public SettingsPage(ShellViewModel shell)
    {
        FontFamily = LocalAssets.Family;
        Background = (Brush)Application.Current.Resources["BrushBackground"];
        // Direction is fixed at construction from shell.IsArabic, and the language tile's Update
        // call does not change this page's FlowDirection.
        FlowDirection = shell.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        var root = new StackPanel();
        root.Children.Add(ContinuePage.Pill(shell, shell.T(L10nKey.Settings)));

        var grid = new Grid { Margin = new Thickness(40, 8, 40, 40) };
        // The 4 × 3 grid gives twelve cells of fixed 170px height, and the ten items fill two full
        // rows plus two cells of the third, so going past twelve items needs another row
        // definition.
        for (int c = 0; c < 4; c++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (int r = 0; r < 3; r++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(170) });

        // A null state means the tile gets no caption line, and an action and an asyncAction can
        // both be null.
        var items = new List<(string title, string glyph, string state, Action? action, Func<Task>? asyncAction)>
        {
            (shell.T(L10nKey.RefreshAll), "\uE72C", null, null, async () => { if (shell.Session.Library is { } l) await l.RefreshAllAsync(); }),
            (shell.T(L10nKey.Language), "\uE774", shell.Language == AppLanguage.Arabic ? shell.T(L10nKey.Arabic) : shell.T(L10nKey.English),
                () => shell.Session.Settings.Update(s => s.Language = s.Language == AppLanguage.Arabic ? AppLanguage.English : AppLanguage.Arabic), null),
            (shell.T(L10nKey.AutoPlayNext), "\uE8AB", shell.Session.Settings.Current.AutoPlayNextEpisode ? shell.T(L10nKey.On) : shell.T(L10nKey.Off),
                () => shell.Session.Settings.Update(s => s.AutoPlayNextEpisode = !s.AutoPlayNextEpisode), null),
            (shell.T(L10nKey.AdultFilter), "\uE768", shell.T(L10nKey.Manage), () => shell.SelectTab(AppTab.HiddenCategories), null),
            (shell.T(L10nKey.LiveStreamFormat), "\uE704", "." + shell.Session.Settings.Current.LiveStreamFormat.FileExtension(),
                () => { shell.Session.Settings.Update(s => s.LiveStreamFormat = s.LiveStreamFormat == LiveStreamFormat.Ts ? LiveStreamFormat.M3U8 : LiveStreamFormat.Ts);
                        // The flipped format is read back from Settings.Current and pushed to the
                        // library, and when Library is null this push is skipped.
                        shell.Session.Library?.SetLiveFormat(shell.Session.Settings.Current.LiveStreamFormat); }, null),
            (shell.T(L10nKey.ClearCache), "\uE74D", null, () => ImageCache.Clear(), null),
            (shell.T(L10nKey.AutoHideControls), "\uE7E8", shell.Session.Settings.Current.AutoHideControls ? shell.T(L10nKey.On) : shell.T(L10nKey.Off),
                () => shell.Session.Settings.Update(s => s.AutoHideControls = !s.AutoHideControls), null),
            (shell.T(L10nKey.ChangePin), "\uE72E", null, null, () => ShowPin(shell)),
            (shell.T(L10nKey.ActivationGuide), "\uE8A9", "2 / 4", () => shell.SelectTab(AppTab.Guide), null),
            (shell.T(L10nKey.Remote), "\uE7ED", null, () => shell.SelectTab(AppTab.Remote), null)
        };
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            var tile = Tile(it.title, it.glyph, it.state, it.action, it.asyncAction);
            // The index maps row-major across the grid, so i = 5 lands at column 1, row 1, and i =
            // 9 at column 1, row 2.
            Grid.SetColumn(tile, i % 4); Grid.SetRow(tile, i / 4);
            grid.Children.Add(tile);
        }
        var note = new TextBlock { Text = shell.T(L10nKey.InstallNote),
            Margin = new Thickness(50, 0, 50, 24), Foreground = (Brush)Application.Current.Resources["BrushMuted"],
            TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        root.Children.Add(grid);
        root.Children.Add(note);
        // The ScrollViewer lets the column scroll when the window is shorter than the three 170px
        // rows plus the pill, margins and note.
        Content = new ScrollViewer { Content = root };
    }

    /// <summary>
    /// Builds one rounded card button with an icon, a bold wrapped title and an optional muted
    /// caption, with its Click handler wired to the given handlers.
    /// </summary>
    private Button Tile(string title, string glyph, string? state, Action? action, Func<Task>? asyncAction)
    {
        var b = new Button
        {
            Margin = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        b.Background = (Brush)Application.Current.Resources["BrushCard"];
        b.BorderBrush = (Brush)Application.Current.Resources["BrushBorder"];
        b.BorderThickness = new Thickness(1.5);
        b.CornerRadius = new CornerRadius(24);

        var st = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center,
                                  VerticalAlignment = VerticalAlignment.Center };
        st.Children.Add(new FontIcon { Glyph = glyph, FontSize = 28,
            Foreground = (Brush)Application.Current.Resources["BrushGold"],
            HorizontalAlignment = HorizontalAlignment.Center });
        st.Children.Add(new TextBlock { Text = title, FontFamily = LocalAssets.Family,
            FontWeight = FontWeights.Bold, FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap });
        // A null or empty state adds no caption, which is the case for the Refresh, Clear cache,
        // Change PIN and Remote tiles.
        if (!string.IsNullOrEmpty(state))
            st.Children.Add(new TextBlock { Text = state, HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = (Brush)Application.Current.Resources["BrushMuted"] });
        b.Content = st;
        // The sync action runs first and the async one is awaited after it, so a tile given both
        // runs them in that order.
        b.Click += async (_, _) => { action?.Invoke(); if (asyncAction is not null) await asyncAction(); };
        return b;
    }

    /// <summary>
    /// Asks for the current PIN, the new PIN and its confirmation, and applies the change only when
    /// Save is pressed and every check passes.
    /// </summary>
    private async Task ShowPin(ShellViewModel shell)
    {
        var p1 = ThemedDialog.PinBox(shell.T(L10nKey.CurrentPin));
        var p2 = ThemedDialog.PinBox(shell.T(L10nKey.NewPin));
        var p3 = ThemedDialog.PinBox(shell.T(L10nKey.ConfirmNewPin));
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = shell.T(L10nKey.PinRequirementText), FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["BrushMuted"] });
        panel.Children.Add(p1); panel.Children.Add(p2); panel.Children.Add(p3);
        var d = ThemedDialog.Create(XamlRoot, shell.T(L10nKey.ChangePinTitle), panel);
        d.PrimaryButtonText = shell.T(L10nKey.Save); d.CloseButtonText = shell.T(L10nKey.Cancel);
        if (await d.ShowAsync() == ContentDialogResult.Primary)
        {
            // The && chain short-circuits, so TryChangePin is called only after the new PIN
            // matches its confirmation and is exactly four characters, e.g. "1234" against "1243"
            // fails without calling it. A null Parental yields null, which is not true, so the
            // change fails.
            bool ok = p2.Password == p3.Password && p2.Password.Length == 4
                      && shell.Session.Parental?.TryChangePin(p1.Password, p2.Password) == true;
            if (!ok)
            {
                // This dialog shows only after Save with a failed check, and Cancel closes with no
                // message.
                var r = ThemedDialog.Create(XamlRoot, shell.T(L10nKey.PinInvalid));
                r.CloseButtonText = "OK"; await r.ShowAsync();
            }
        }
    }
}
