/*
 * Markup extension that cuts one picture out of a welcome sprite sheet: Rect is the region, Asset
 * the sheet under Resources/Images (the main welcome sheet when none is named).
 */
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lynx.Launcher.Controls;

public sealed class WelcomeArt : MarkupExtension
{
    private static readonly Dictionary<string, BitmapImage> sheets = [];
    public Int32Rect Rect { get; set; }
    public string? Asset { get; set; }

    public override object ProvideValue(IServiceProvider? serviceProvider)
    {
        var name = Asset ?? "welcome-source.png";
        if (!sheets.TryGetValue(name, out var sheet))
        {
            sheet = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/" + name));
            sheet.Freeze();
            sheets[name] = sheet;
        }
        ImageSource part = new CroppedBitmap(sheet, Rect);
        part.Freeze();
        return part;
    }
}
