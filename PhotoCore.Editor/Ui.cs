/*
 * Builds the shared dark look of the programs in code: a palette of frozen brushes, a lazily built
 * cache of sealed styles, and small factories for buttons, headings, dimmed text, dialogs and form
 * rows that all draw their colours from that palette. The static constructor hooks every Window's
 * Loaded event once, so loaded windows get the light text colour while each window sets its own
 * background. ToBitmapSource stands apart and converts a Skia bitmap into a frozen WPF image.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace PhotoCore.Editor;

/// <summary>Tmava tema oboch programov v kode (bez XAML zdrojov): farby, styly, tlacidla, nadpisy.</summary>
public static class Ui
{
    /// <summary>
    /// Keys are looked up by string in Brush, and an unknown key throws from the dictionary
    /// indexer.
    /// </summary>
    static readonly Dictionary<string, SolidColorBrush> Palette = new()
    {
        ["Bg"] = Make("#15171C"), ["Surface"] = Make("#1F2229"), ["SurfaceHigh"] = Make("#2A2E37"),
        ["Border"] = Make("#3A3F4B"), ["Text"] = Make("#ECEEF3"), ["Dim"] = Make("#9AA3B2"), ["Accent"] = Make("#4C8DFF"),
    };
    /// <summary>
    /// Filled on first request by Style, so each key is built once and the same sealed instance is
    /// shared by every control that uses it.
    /// </summary>
    static readonly Dictionary<string, Style> Styles = new();

    // Kazde okno dostane svetly text, ktory dedia jeho TextBlocky (pozadie si okna nastavuju samy).
    static Ui() => EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
        new RoutedEventHandler((s, _) => ((Window)s).Foreground = Brush("Text")));

    /// <summary>
    /// Freezing makes the brush immutable, which lets one instance be shared by all controls and
    /// used from any thread.
    /// </summary>
    static SolidColorBrush Make(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    public static SolidColorBrush Brush(string key) => Palette[key];

    /// <summary>"Dim" = tlmeny text, "Button" = bezne tlacidlo, "Primary" = hlavne tlacidlo.</summary>
    public static Style Style(string key)
    {
        // Repeated calls return the cached instance.
        if (Styles.TryGetValue(key, out var st)) return st;
        if (key == "Dim")
            st = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.ForegroundProperty, Brush("Dim")) } };
        else
        {
            // Any key other than "Dim" lands here, so an unknown key gets the ordinary button
            // style and is cached under that key.
            bool primary = key == "Primary";
            var border = new FrameworkElementFactory(typeof(Border));
            // TemplateBindings let the style's Background and Padding setters, or a button's own
            // values, reach the border that replaces the default button chrome.
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            var tpl = new ControlTemplate(typeof(Button)) { VisualTree = border };
            // Hover and disabled feedback come only from these opacity triggers because the custom
            // template drops the default highlight; when both match, the later disabled trigger
            // wins.
            tpl.Triggers.Add(new Trigger { Property = UIElement.IsMouseOverProperty, Value = true, Setters = { new Setter(UIElement.OpacityProperty, 0.85) } });
            tpl.Triggers.Add(new Trigger { Property = UIElement.IsEnabledProperty, Value = false, Setters = { new Setter(UIElement.OpacityProperty, 0.4) } });
            st = new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter(Control.TemplateProperty, tpl),
                    new Setter(Control.BackgroundProperty, Brush(primary ? "Accent" : "SurfaceHigh")),
                    new Setter(Control.ForegroundProperty, primary ? Brushes.White : Brush("Text")),
                    new Setter(Control.PaddingProperty, new Thickness(12, 5, 12, 5)),
                    new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand),
                }
            };
        }
        // Sealing makes the style read-only before it goes into the shared cache.
        st.Seal();
        return Styles[key] = st;
    }

    /// <summary>
    /// The click handler ignores the sender and event arguments and only runs action.
    /// </summary>
    public static Button Btn(string text, Action action, bool primary = false, string? tip = null)
    {
        var b = new Button { Content = text, Style = Style(primary ? "Primary" : "Button"), ToolTip = tip };
        b.Click += (_, _) => action();
        return b;
    }

    public static TextBlock Header(string text) => new()
    {
        Text = text, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 6)
    };

    public static TextBlock Dim(string text) => new()
    {
        Text = text, Style = Style("Dim"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6)
    };

    /// <summary>Maly dialog nad vlastnikom (spolocny pre dialogy editora).</summary>
    internal static Window Dialog(Window owner, string title, double width) => new()
    {
        Title = title, Width = width, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        Owner = owner.IsLoaded ? owner : null, Background = Brush("Surface"), ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false
    };

    /// <summary>Riadok formulara: popis vlavo, vstup vpravo.</summary>
    internal static DockPanel Field(string label, UIElement input)
    {
        // The label is docked left at a fixed width of 130, and the input, as the last child,
        // fills the remaining width.
        var d = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        d.Children.Add(new TextBlock { Text = label, Style = Style("Dim"), Width = 130, VerticalAlignment = VerticalAlignment.Center });
        d.Children.Add(input);
        return d;
    }

    /// <summary>
    /// Trimmed text that does not parse, including empty text, yields 0, so a typed 0 and invalid
    /// input look the same to the caller.
    /// </summary>
    internal static int Int(TextBox box) => int.TryParse(box.Text.Trim(), out var v) ? v : 0;

    /// <summary>Kopia pixelov Skia bitmapy do zmrazenej WPF bitmapy (BGRA, premultiplikovana).</summary>
    public static BitmapSource ToBitmapSource(SKBitmap bmp)
    {
        // Pbgra32 at 96 DPI matches the premultiplied BGRA layout requested below, so one Skia
        // pixel becomes one device-independent pixel.
        var wb = new WriteableBitmap(bmp.Width, bmp.Height, 96, 96, PixelFormats.Pbgra32, null);
        wb.Lock();
        // ReadPixels converts from the bitmap's own colour type into BGRA premultiplied and writes
        // directly into the back buffer, which may only be written while it is locked.
        using (var pm = bmp.PeekPixels())
            pm.ReadPixels(new SKImageInfo(bmp.Width, bmp.Height, SKColorType.Bgra8888, SKAlphaType.Premul),
                wb.BackBuffer, wb.BackBufferStride, 0, 0);
        // The dirty rectangle has to be marked before Unlock, or WPF does not pick up the new
        // pixels.
        wb.AddDirtyRect(new Int32Rect(0, 0, bmp.Width, bmp.Height));
        wb.Unlock();
        // Freezing after Unlock makes the result usable from threads other than the one that
        // created it.
        wb.Freeze();
        return wb;
    }
}
