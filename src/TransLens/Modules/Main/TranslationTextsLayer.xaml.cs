/*
 * The translation windows' drawing surface: the texts placed in captured-image pixels, in their
 * colours, size and angle, over an optional picture of the captured frame, scaled as a whole to
 * the window. A text whose colour is not set (empty) is drawn readable: white on a dark background
 * that hides the source text. The capture window
 * shows the picture; the overlay stretches the texts over the target and leaves it out.
 */
using System.Globalization;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TransLens.Modules.Main;

/// <summary>Draws a translation window's texts, and for the capture window its frame.</summary>
public partial class TranslationTextsLayer : UserControl
{
    private WriteableBitmap? picture;

    /// <summary>Builds the layer and follows the view model's frames.</summary>
    public TranslationTextsLayer()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is INotifyPropertyChanged old)
                old.PropertyChanged -= OnViewModelChanged;
            if (e.NewValue is INotifyPropertyChanged model)
                model.PropertyChanged += OnViewModelChanged;
        };
    }

    /// <summary>Whether the captured frame is drawn under the texts.</summary>
    public bool ShowsPicture { get; set; } = true;

    /// <summary>How the image-pixel surface is fitted to the window.</summary>
    public Stretch Stretch
    {
        get => Scaler.Stretch;
        set => Scaler.Stretch = value;
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(TranslationWindowViewModel.Frame) || (sender as TranslationWindowViewModel)?.Frame is not { } frame)
            return;
        (Surface.Width, Surface.Height) = (frame.Width, frame.Height);
        if (!ShowsPicture)
            return;
        if (picture is null || picture.PixelWidth != frame.Width || picture.PixelHeight != frame.Height)
            Picture.Source = picture = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null);
        picture.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height), frame.Pixels, frame.Stride, 0);
    }
}

/// <summary>A text's System.Drawing colour as a brush, drawn as <see cref="TextDrawingColors"/> says (parameter "Background" for the background).</summary>
public sealed class DrawingColorBrushConverter : IValueConverter
{
    /// <inheritdoc/>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is System.Drawing.Color color
            && TextDrawingColors.Drawn(color, Equals(parameter, "Background")) is var drawn
            ? new SolidColorBrush(System.Windows.Media.Color.FromArgb(drawn.A, drawn.R, drawn.G, drawn.B))
            : Brushes.Transparent;

    /// <inheritdoc/>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>The colours a text is drawn in: an empty colour is not set, and draws white on a dark background that hides the source.</summary>
internal static class TextDrawingColors
{
    /// <summary>The colour drawn for <paramref name="color"/>, as the background or the foreground; a set colour (Transparent too) stays.</summary>
    public static System.Drawing.Color Drawn(System.Drawing.Color color, bool background) =>
        !color.IsEmpty ? color
        : background ? System.Drawing.Color.FromArgb(0xE6, 0x20, 0x20, 0x20)
        : System.Drawing.Color.White;
}
