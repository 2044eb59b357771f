/*
 * Starts the WinUI application: the constructor prepares app folders and logs unhandled UI
 * exceptions, and OnLaunched registers the bundled fonts, builds the theme and opens the main
 * window. The theme is built in code as one ResourceDictionary of colors, brushes, font families
 * and named styles. That dictionary is merged into the application resources so XAML can reference
 * its keys. The style builders read brushes back out of the same dictionary, so the order of steps
 * inside ApplyThemeResources matters. Session and MainAppWindow are static so other code can reach
 * the shared session and the window.
 */
using Microsoft.UI.Xaml;

namespace GalriTo;

/// <summary>Falcon TV Pro native WinUI shell.</summary>
public partial class App : Application
{
    /// <summary>Process-wide session.</summary>
    public static global::GalriTo.Core.Services.AppSession Session { get; } = new();

    /// <summary>
    /// Assigned in OnLaunched; the null! initializer only silences the nullable warning, so reading
    /// this before launch finishes yields null.
    /// </summary>
    public static Microsoft.UI.Xaml.Window MainAppWindow { get; private set; } = null!;

    public App()
    {
        global::GalriTo.Core.Persistence.AppPaths.EnsureCreated();
        CrashLog.Write("App constructed");
        // Marking the exception handled keeps it from ending the process. The log write has its
        // own try so a logging failure inside the handler cannot raise a second exception.
        UnhandledException += (_, e) =>
        {
            try { CrashLog.Write("UI UnhandledException", e.Exception); } catch { }
            e.Handled = true;
        };
    }

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        try
        {
            // Each stage is logged before it runs, so the last entry in the crash log shows which
            // stage failed.
            CrashLog.Write("OnLaunched: applying theme");
            CairoFonts.Register();
            ApplyThemeResources();
            CrashLog.Write("OnLaunched: creating window");
            var window = new MainWindow();
            MainAppWindow = window;
            window.Activate();
            CrashLog.Write("OnLaunched: window activated");
        }
        catch (Exception ex)
        {
            // Logged, then rethrown unchanged so the caller still sees the original failure.
            CrashLog.Write("OnLaunched failed", ex);
            throw;
        }
    }

    /// <summary>
    /// Must run before MainWindow is constructed so the window's lookups of these keys find them in
    /// the merged dictionary.
    /// </summary>
    private void ApplyThemeResources()
    {
        var theme = new Microsoft.UI.Xaml.ResourceDictionary();
        // Registers each color twice: the raw Color under the key with "Brush" swapped for
        // "Color", and a SolidColorBrush under the key itself. For example, "BrushGoldDark" yields
        // "ColorGoldDark" plus a brush under "BrushGoldDark".
        void Brush(string key, byte a, byte r, byte g, byte b)
        {
            var color = Windows.UI.Color.FromArgb(a, r, g, b);
            theme[key.Replace("Brush", "Color")] = color;
            theme[key] = new Microsoft.UI.Xaml.Media.SolidColorBrush(color);
        }

        Brush("BrushBackground", 255, 11, 11, 12);
        Brush("BrushCard", 255, 20, 20, 20);
        Brush("BrushBorder", 255, 58, 46, 18);
        Brush("BrushGold", 255, 212, 166, 74);
        Brush("BrushGoldDark", 255, 138, 106, 34);
        Brush("BrushGoldLight", 255, 232, 197, 106);
        Brush("BrushField", 255, 28, 28, 30);
        // These two are stored as brushes only, so there is no ColorWhite or ColorMuted key. The
        // muted brush is white at alpha 153 of 255, about 60 percent opacity.
        theme["BrushWhite"] = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White);
        theme["BrushMuted"] = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(153, 255, 255, 255));
        theme["CairoRegular"] = LocalAssets.Regular;
        theme["CairoSemiBold"] = LocalAssets.SemiBold;
        theme["CairoBold"] = LocalAssets.Bold;
        // ContentControlThemeFontFamily and XamlAutoFontFamily are WinUI's built-in theme font
        // keys, so overriding them changes controls that do not name a font.
        theme["ContentControlThemeFontFamily"] = LocalAssets.Family;
        theme["XamlAutoFontFamily"] = LocalAssets.Family;

        // Sitewide Cairo default for text controls that do not set FontFamily explicitly.
        var textStyle = new Microsoft.UI.Xaml.Style(typeof(Microsoft.UI.Xaml.Controls.TextBlock));
        textStyle.Setters.Add(new Microsoft.UI.Xaml.Setter(
            Microsoft.UI.Xaml.Controls.TextBlock.FontFamilyProperty, LocalAssets.Family));
        textStyle.Setters.Add(new Microsoft.UI.Xaml.Setter(
            Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, theme["BrushWhite"]));
        // Keying the style by the TextBlock type makes it implicit, so it applies to every
        // TextBlock in scope without an explicit Style. The foreground reuses the BrushWhite
        // instance stored above.
        theme[typeof(Microsoft.UI.Xaml.Controls.TextBlock)] = textStyle;

        // The casts rely on Brush() having stored SolidColorBrush objects under these keys, so
        // these calls must stay after the Brush() calls. The gold style passes no border, which
        // gives it zero border thickness. The ghost style is transparent, with gold text and a
        // gold border.
        theme["GoldButtonStyle"] = MakeButtonStyle(
            (Microsoft.UI.Xaml.Media.Brush)theme["BrushGoldLight"], (Microsoft.UI.Xaml.Media.Brush)theme["BrushBackground"], null, true);
        theme["GhostButtonStyle"] = MakeButtonStyle(
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            (Microsoft.UI.Xaml.Media.Brush)theme["BrushGold"], (Microsoft.UI.Xaml.Media.Brush)theme["BrushGold"], true);
        theme["FieldTextBoxStyle"] = MakeTextBoxStyle((Microsoft.UI.Xaml.Media.Brush)theme["BrushField"]);
        theme["FieldPasswordStyle"] = MakePasswordStyle((Microsoft.UI.Xaml.Media.Brush)theme["BrushField"]);
        theme["CircleIconButtonStyle"] = MakeCircleStyle(
            (Microsoft.UI.Xaml.Media.Brush)theme["BrushCard"], (Microsoft.UI.Xaml.Media.Brush)theme["BrushBorder"],
            (Microsoft.UI.Xaml.Media.Brush)theme["BrushGold"]);

        Resources.MergedDictionaries.Add(theme);
    }

    /// <summary>
    /// Builds a horizontally stretched Button style with size 16 text and a corner radius of 10. A
    /// null border gives thickness 0 and no BorderBrush setter, leaving the template's own brush.
    /// Any other border gives thickness 1.2 with that brush. The bold flag picks Bold or Normal
    /// weight.
    /// </summary>
    private static Microsoft.UI.Xaml.Style MakeButtonStyle(Microsoft.UI.Xaml.Media.Brush background,
        Microsoft.UI.Xaml.Media.Brush foreground, Microsoft.UI.Xaml.Media.Brush? border, bool bold)
    {
        var s = new Microsoft.UI.Xaml.Style(typeof(Microsoft.UI.Xaml.Controls.Button));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.BackgroundProperty, background));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.ForegroundProperty, foreground));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.FontFamilyProperty, LocalAssets.Family));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.FontWeightProperty,
            bold ? Microsoft.UI.Text.FontWeights.Bold : Microsoft.UI.Text.FontWeights.Normal));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.FontSizeProperty, 16.0));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.PaddingProperty,
            new Microsoft.UI.Xaml.Thickness(16, 10, 16, 10)));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.CornerRadiusProperty,
            new Microsoft.UI.Xaml.CornerRadius(10)));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.FrameworkElement.HorizontalAlignmentProperty,
            Microsoft.UI.Xaml.HorizontalAlignment.Stretch));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.BorderThicknessProperty,
            border == null ? new Microsoft.UI.Xaml.Thickness(0) : new Microsoft.UI.Xaml.Thickness(1.2)));
        if (border != null)
        {
            s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.BorderBrushProperty, border));
        }
        return s;
    }

    /// <summary>
    /// TextBox and PasswordBox need separate builders even though their setters are identical,
    /// because a Style applies only to its own TargetType. The border is removed and the text is
    /// always white, whatever background is passed in.
    /// </summary>
    private static Microsoft.UI.Xaml.Style MakeTextBoxStyle(Microsoft.UI.Xaml.Media.Brush background)
    {
        var s = new Microsoft.UI.Xaml.Style(typeof(Microsoft.UI.Xaml.Controls.TextBox));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.BackgroundProperty, background));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.ForegroundProperty,
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White)));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.BorderThicknessProperty,
            new Microsoft.UI.Xaml.Thickness(0)));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.FontFamilyProperty, LocalAssets.Family));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.FontWeightProperty, Microsoft.UI.Text.FontWeights.Normal));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.FontSizeProperty, 14.0));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.PaddingProperty,
            new Microsoft.UI.Xaml.Thickness(12, 10, 12, 10)));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.CornerRadiusProperty,
            new Microsoft.UI.Xaml.CornerRadius(8)));
        return s;
    }

    /// <summary>
    /// Mirrors MakeTextBoxStyle setter for setter, so any change to the look of fields has to be
    /// made in both.
    /// </summary>
    private static Microsoft.UI.Xaml.Style MakePasswordStyle(Microsoft.UI.Xaml.Media.Brush background)
    {
        var s = new Microsoft.UI.Xaml.Style(typeof(Microsoft.UI.Xaml.Controls.PasswordBox));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.BackgroundProperty, background));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.ForegroundProperty,
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White)));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.BorderThicknessProperty,
            new Microsoft.UI.Xaml.Thickness(0)));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.FontFamilyProperty, LocalAssets.Family));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.FontWeightProperty, Microsoft.UI.Text.FontWeights.Normal));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.FontSizeProperty, 14.0));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.PaddingProperty,
            new Microsoft.UI.Xaml.Thickness(12, 10, 12, 10)));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.CornerRadiusProperty,
            new Microsoft.UI.Xaml.CornerRadius(8)));
        return s;
    }

    /// <summary>
    /// Produces a 56 by 56 button whose corner radius of 28 is half its side, so the corners meet
    /// and the button renders as a circle. Changing the size means changing the radius to match.
    /// </summary>
    private static Microsoft.UI.Xaml.Style MakeCircleStyle(Microsoft.UI.Xaml.Media.Brush background,
        Microsoft.UI.Xaml.Media.Brush border, Microsoft.UI.Xaml.Media.Brush foreground)
    {
        var s = new Microsoft.UI.Xaml.Style(typeof(Microsoft.UI.Xaml.Controls.Button));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.FrameworkElement.WidthProperty, 56.0));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.FrameworkElement.HeightProperty, 56.0));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.PaddingProperty,
            new Microsoft.UI.Xaml.Thickness(0)));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.CornerRadiusProperty,
            new Microsoft.UI.Xaml.CornerRadius(28)));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.BackgroundProperty, background));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.BorderBrushProperty, border));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.BorderThicknessProperty,
            new Microsoft.UI.Xaml.Thickness(1.5)));
        s.Setters.Add(new Microsoft.UI.Xaml.Setter(Microsoft.UI.Xaml.Controls.Control.ForegroundProperty, foreground));
        return s;
    }
}
