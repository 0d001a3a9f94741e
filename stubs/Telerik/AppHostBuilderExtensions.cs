// Stands in for Telerik UI for .NET MAUI: the stand-in controls are plain MAUI views, so there are no
// handlers to register.
[assembly: XmlnsDefinition("http://schemas.telerik.com/2022/xaml/maui", "Telerik.Maui.Controls")]

namespace Telerik.Maui.Controls.Compatibility;

public static class AppHostBuilderExtensions
{
    public static MauiAppBuilder UseTelerik(this MauiAppBuilder builder) => builder;
}
