/*
 * Builds the account screen in code. It shows a pill header with the username, then a two-column
 * grid of six info cards when the session has both user info and a current profile, then buttons
 * to switch profile or log out. The constructor reads the session once, so the cards show a
 * snapshot taken at construction. AddCard places each card in a grid cell, and ShowSwitcher opens
 * a dialog that lists the saved profiles. Both dialogs use XamlRoot, so they depend on the page
 * being in the visual tree when a button is clicked.
 */
using System;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalriTo.Core;
using GalriTo.ViewModels;
using GalriTo.Views.Continue;

namespace GalriTo.Views.Account;

public sealed class AccountPage : UserControl
{
    public AccountPage(ShellViewModel shell)
    {
        FontFamily = LocalAssets.Family;
        Background = (Brush)Application.Current.Resources["BrushBackground"];
        // Mirrors the whole page layout when the shell is in Arabic mode.
        FlowDirection = shell.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        var panel = new StackPanel { Spacing = 16 };
        // Without user info, the header falls back to the localized guest label.
        panel.Children.Add(ContinuePage.Pill(shell, shell.Session.UserInfo?.Username ?? shell.T(L10nKey.Guest), null));

        var info = shell.Session.UserInfo;
        var profile = shell.Session.CurrentProfile;
        // The cards need both values. If either is null, only the header and the two buttons are
        // shown.
        if (info is not null && profile is not null)
        {
            var grid = new Grid
            {
                Margin = new Thickness(40, 0, 40, 0)
            };
            // Two equal columns and three auto-height rows give exactly six cells, one for each
            // AddCard call below.
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            AddCard(grid, 0, 0, shell.T(L10nKey.Username), info.Username);
            // The password card always shows a fixed mask and never reads the real value.
            AddCard(grid, 1, 0, shell.T(L10nKey.Password), "••••••••");
            // Any status whose text contains "Active", ignoring case, is replaced by the localized
            // label. Other statuses are shown unchanged.
            AddCard(grid, 0, 1, shell.T(L10nKey.Status), info.Status.Contains("Active", StringComparison.OrdinalIgnoreCase) ? shell.T(L10nKey.Active) : info.Status);
            AddCard(grid, 1, 1, shell.T(L10nKey.Connections), $"{info.ActiveConnections} / {info.MaxConnections}");
            // A missing expiration date shows a dash instead of a formatted date.
            AddCard(grid, 0, 2, shell.T(L10nKey.Expiry), info.ExpirationDate?.ToString("yyyy-MM-dd") ?? "—");
            AddCard(grid, 1, 2, shell.T(L10nKey.TrialAccount), info.IsTrial ? shell.T(L10nKey.Yes) : shell.T(L10nKey.No));
            panel.Children.Add(grid);
        }

        var switchBtn = new Button
        {
            Content = shell.T(L10nKey.SwitchProfile),
            Style = (Style)Application.Current.Resources["GhostButtonStyle"],
            Margin = new Thickness(40, 12, 40, 0),
            MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        switchBtn.Click += (_, _) => ShowSwitcher(shell);

        var logout = new Button
        {
            Content = shell.T(L10nKey.Logout),
            Style = (Style)Application.Current.Resources["GoldButtonStyle"],
            Margin = new Thickness(40, 0, 40, 24),
            MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        logout.Click += async (_, _) =>
        {
            var dlg = Controls.ThemedDialog.Create(XamlRoot!, shell.T(L10nKey.LogoutConfirm), null);
            dlg.PrimaryButtonText = shell.T(L10nKey.Logout);
            dlg.CloseButtonText = shell.T(L10nKey.Cancel);
            var res = await dlg.ShowAsync();
            // Only the primary button logs out. Cancel or dismissing the dialog leaves the session
            // as it is.
            if (res == ContentDialogResult.Primary) shell.Session.Logout();
        };

        panel.Children.Add(switchBtn);
        panel.Children.Add(logout);
        Content = new ScrollViewer { Content = panel };
    }

    /// <summary>
    /// Adds a bordered card with a small gold label above a large bold value at the given column
    /// and row.
    /// </summary>
    private static void AddCard(Grid grid, int col, int row, string label, string value)
    {
        var card = new Border
        {
            Background = (Brush)Application.Current.Resources["BrushCard"],
            BorderBrush = (Brush)Application.Current.Resources["BrushBorder"],
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(16),
            Margin = new Thickness(8),
            Padding = new Thickness(18)
        };
        var sp = new StackPanel { Spacing = 6 };
        sp.Children.Add(new TextBlock { Text = label, Foreground = (Brush)Application.Current.Resources["BrushGold"], FontSize = 13 });
        sp.Children.Add(new TextBlock { Text = value, FontSize = 18, FontFamily = LocalAssets.Family, FontWeight = FontWeights.Bold });
        card.Child = sp;
        Grid.SetColumn(card, col);
        Grid.SetRow(card, row);
        grid.Children.Add(card);
    }

    private async void ShowSwitcher(ShellViewModel shell)
    {
        // Items are usernames in the same order as Profiles, so SelectedIndex maps straight back
        // to a profile further down.
        var list = new ListView { ItemsSource = shell.Session.Profiles.Profiles.Select(p => p.Username).ToList() };
        var dlg = Controls.ThemedDialog.Create(XamlRoot!, shell.T(L10nKey.SwitchProfile), list);
        dlg.PrimaryButtonText = shell.T(L10nKey.AddPlaylist);
        dlg.CloseButtonText = shell.T(L10nKey.Cancel);
        var res = await dlg.ShowAsync();
        // The primary button, labelled with the add-playlist text, logs out. Any other result
        // switches profile if a row is selected. For example, selecting the second row and then
        // pressing Cancel gives SelectedIndex 1 and switches to Profiles[1].
        if (res == ContentDialogResult.Primary) shell.Session.Logout();
        else if (list.SelectedIndex >= 0)
        {
            var profile = shell.Session.Profiles.Profiles[list.SelectedIndex];
            await shell.Session.SwitchProfileAsync(profile);
        }
    }
}
