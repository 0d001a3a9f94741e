// Stands in for Telerik UI for .NET MAUI's signature save settings; the stand-in writes PNG only.
namespace Telerik.Maui.Controls.SignaturePad;

public enum ImageFormat
{
    Png
}

public class SaveImageSettings
{
    public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
}
