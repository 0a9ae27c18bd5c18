/*
 * Shared colour brushes and a lazily loaded logo image for the WPF interface; the logo is read
 * from disk only when first requested.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorbeFen.WpfUI;

/// <summary>
/// Palette et ressources partagées pour l'interface (couleurs orange, succès, erreur et logo).
/// </summary>
public static class ThemeWpf
{
    public static readonly SolidColorBrush SuccessBrush = new(Color.FromRgb(49, 140, 47));       // #318C2F vert succès
    public static readonly SolidColorBrush OrangeDarkBrush = new(Color.FromRgb(204, 121, 0));     // #CC7900 orange
    public static readonly SolidColorBrush ErrorBrush = new(Color.FromRgb(178, 34, 34));          // #B22222 rouge
    public static readonly SolidColorBrush TextDarkBrush = new(Color.FromRgb(43, 43, 43));        // #2B2B2B
    public static readonly SolidColorBrush TextGrayBrush = new(Color.FromRgb(110, 110, 110));     // #6E6E6E

    private static BitmapImage? _logoFull;
    /// <summary>
    /// Missing files leave the field null, so each later access checks the disk again until the
    /// image exists.
    /// </summary>
    public static BitmapImage? LogoFull => _logoFull ??= ChargerLogo();

    private static BitmapImage? ChargerLogo()
    {
        // Resolved from the application's base directory, so the result does not depend on the
        // current working directory.
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "logo_cymedor.png");
        if (!File.Exists(path)) return null;
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad decodes the whole image at EndInit, so the file is not kept open afterwards.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.UriSource = new Uri(path, UriKind.Absolute);
        bmp.EndInit();
        return bmp;
    }
}
