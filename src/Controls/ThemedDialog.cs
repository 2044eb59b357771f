/*
 * Builds the app's dialogs and PIN fields from shared resource brushes, so callers only supply the
 * window root, title and content and every dialog looks the same.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace GalriTo.Controls;

/// <summary>Content dialogs and PIN fields in the app's brushes.</summary>
internal static class ThemedDialog
{
    /// <summary>
    /// The dialog opens over the window that owns xamlRoot, uses the dark theme, lets Enter trigger
    /// the primary button, and reads right to left only when the saved language is Arabic.
    /// </summary>
    public static ContentDialog Create(XamlRoot xamlRoot, string title, object? content = null) => new()
    {
        XamlRoot = xamlRoot,
        Title = title,
        Content = content,
        RequestedTheme = ElementTheme.Dark,
        FontFamily = LocalAssets.Family,
        Background = (Brush)Application.Current.Resources["BrushCard"],
        BorderBrush = (Brush)Application.Current.Resources["BrushBorder"],
        Foreground = (Brush)Application.Current.Resources["BrushWhite"],
        DefaultButton = ContentDialogButton.Primary,
        FlowDirection = App.Session.Settings.Current.Language == Core.Models.AppLanguage.Arabic
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight,
    };

    /// <summary>
    /// MaxLength stops input at four characters but does not restrict them to digits.
    /// </summary>
    public static PasswordBox PinBox(string? header = null) => new()
    {
        Header = header,
        MaxLength = 4,
        PlaceholderText = "••••",
        Style = (Style)Application.Current.Resources["FieldPasswordStyle"],
    };
}
