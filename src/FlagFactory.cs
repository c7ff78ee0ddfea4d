/*
 * Supplies the fixed list of selectable interface languages and builds a small framed flag picture
 * for each one from an embedded PNG named by the language code. CreateFlag loads the image into a
 * frozen bitmap and wraps it in a dark-edged Border that ignores hit testing, so clicks pass
 * through to whatever control contains it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Launcher;

public record LanguageInfo( string Code, string Name );

public static class FlagFactory
{
    /// <summary>
    /// Array order is the order callers see, and each Code is also the file name CreateFlag uses to
    /// find the flag image.
    /// </summary>
    public static readonly LanguageInfo[] Languages =
    [
        new( "de", "Deutsch" ),
        new( "en", "English" ),
        new( "fr", "Français" ),
        new( "it", "Italiano" ),
        new( "es", "Español" ),
        new( "ru", "Русский" ),
        new( "tr", "Türkçe" )
    ];

    /// <summary>
    /// Erstellt ein Flag-Element mit dickem Rand für bessere Sichtbarkeit.
    /// Rand: 1.5px (#303840), gibt dem Flaggen-Rand ein sauberes Aussehen.
    /// </summary>
    public static UIElement CreateFlag(LanguageInfo language)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri($"pack://application:,,,/Assets/Flags/{language.Code}.png", UriKind.Absolute);
        image.EndInit();
        image.Freeze();

        // A border of 1.5 on each side of a 36x23 box leaves exactly 36-3=33 by 23-3=20 inside,
        // which matches the image size, so Stretch.Fill shows the whole flag with no gap or
        // clipping.
        return new Border
        {
            Width = 36, Height = 23,
            Child = new Image
            {
                Source = image, Width = 33, Height = 20,
                Stretch = Stretch.Fill,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
            },
            BorderBrush = new SolidColorBrush(Color.FromRgb(48, 56, 64)), // #303840
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(2),
            Background = Brushes.Black,
            IsHitTestVisible = false,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true,
        };
    }
}
