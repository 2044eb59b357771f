/*
 * Builds poster cards and the scrolling wrap grid that lays them out. Each PosterTile stacks a
 * fixed-size button above an optional footer. The button's content overlays a RemoteImage with a
 * translucent title band and a SimpleProgressBar. UrlFor chooses a channel's image URL, and
 * PosterWrap.Create returns a ScrollViewer whose VariableSizedWrapGrid PanelOf hands back for
 * adding tiles.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalriTo.Core.Models;
using GalriTo.Core.Services;
using System;
using System.Linq;

namespace GalriTo.Controls;

/// <summary>
/// بطاقة فيلم/مسلسل بصورة غلاف حقيقية (لو متوفرة) مع شريط تقدّم للمشاهدة.
/// </summary>
internal sealed class PosterTile : StackPanel
{
    public const double PosterWidth = 152;
    public const double PosterHeight = 228;

    /// <summary>
    /// Each cell is the poster plus 16 px of width and 20 px of height, which leaves room around
    /// the button. The tile sets its own Width to CellWidth.
    /// </summary>
    public const double CellWidth = 168;
    public const double CellHeight = 248;

    /// <summary>ارتفاع أعلى لو فيه عنصر إضافي تحت الصورة (مثلاً لوحة التحميل).</summary>
    public const double DownloadCellHeight = 300;

    /// <summary>
    /// Public so a caller can change the watch progress after construction. Values are clamped to
    /// 0–1 by the bar.
    /// </summary>
    public SimpleProgressBar Bar { get; }

    /// <summary><paramref name="footer"/> اختياري — يُلصق تحت الصورة (مثلاً لوحة التحميل).</summary>
    public PosterTile(string title, string? imageUrl, double progress, Action onClick, UIElement? footer = null)
    {
        Width = CellWidth;
        Spacing = 6;
        HorizontalAlignment = HorizontalAlignment.Center;

        var button = new Button
        {
            Width = PosterWidth,
            Height = PosterHeight,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(14),
            HorizontalAlignment = HorizontalAlignment.Center,
            BorderBrush = (Brush)Application.Current.Resources["BrushBorder"],
            BorderThickness = new Thickness(1.5),
            Background = (Brush)Application.Current.Resources["BrushCard"],
        };

        var overlay = new Grid();
        overlay.Children.Add(new RemoteImage { Url = imageUrl, Stretch = Stretch.UniformToFill, Placeholder = title });

        Bar = new SimpleProgressBar { Height = 5, Value = progress };
        // This bottom-aligned stack shares the Grid cell with the image, so the title band and the
        // bar are drawn over the poster's lower edge, with the bar as the last strip.
        var bottom = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        bottom.Children.Add(new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0xA0, 0, 0, 0)),
            Padding = new Thickness(8, 8, 8, 6),
            Child = new TextBlock
            {
                Text = title,
                FontFamily = LocalAssets.Family,
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextAlignment = TextAlignment.Center,
            },
        });
        bottom.Children.Add(Bar);
        overlay.Children.Add(bottom);

        button.Content = overlay;
        button.Click += (_, _) => onClick();
        Children.Add(button);
        if (footer is not null) Children.Add(footer);
    }

    /// <summary>
    /// A non-blank IconUrl wins. When IconUrl is blank, a null library or a null SeriesId gives
    /// null. Otherwise the first SeriesList entry with the same SeriesId supplies CoverUrl. A
    /// missing entry also gives null.
    /// </summary>
    public static string? UrlFor(Channel channel, LibraryService? library) =>
        !string.IsNullOrWhiteSpace(channel.IconUrl)
            ? channel.IconUrl
            : library is null || channel.SeriesId is not { } id
                ? null
                : library.SeriesList.FirstOrDefault(s => s.SeriesId == id)?.CoverUrl;
}

/// <summary>
/// شبكة Wrap قابلة للتمرير تعرض الملصقات.
/// </summary>
internal static class PosterWrap
{
    public static ScrollViewer Create(double itemWidth, double itemHeight)
    {
        var wrap = new VariableSizedWrapGrid
        {
            Orientation = Orientation.Horizontal,
            ItemWidth = itemWidth,
            ItemHeight = itemHeight,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(32, 0, 32, 24),
        };

        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = wrap,
        };
        // For example, a width of 700 with itemWidth 168 gives 4 columns, because 4.16 is
        // truncated. Widths narrower than one item still give 1 column.
        scroller.SizeChanged += (_, e) =>
            wrap.MaximumRowsOrColumns = Math.Max(1, (int)(e.NewSize.Width / itemWidth));
        return scroller;
    }

    /// <summary>
    /// Expects a scroller made by Create; any other non-null content makes the cast throw.
    /// </summary>
    public static VariableSizedWrapGrid PanelOf(ScrollViewer scroller) =>
        (VariableSizedWrapGrid)scroller.Content!;
}
