// Stands in for Telerik UI for .NET MAUI's RadButton.
namespace Telerik.Maui.Controls;

public class RadButton : Button
{
}
