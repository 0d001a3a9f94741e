// Stands in for Telerik UI for .NET MAUI's RadSignaturePad: collects strokes from touch through a
// GraphicsView's interactions and saves them as a PNG image drawn and encoded with SkiaSharp.
using System.Windows.Input;
using SkiaSharp;
using Telerik.Maui.Controls.SignaturePad;

namespace Telerik.Maui.Controls;

public class RadSignaturePad : ContentView
{
    private const float StrokeThickness = 3;
    private const int ImageMargin = 4;
    private readonly List<List<PointF>> _strokes = new();
    private readonly GraphicsView _surface = new();

    public RadSignaturePad()
    {
        _surface.StartInteraction += (_, e) => _strokes.Add(e.Touches.ToList());
        _surface.DragInteraction += (_, e) => _strokes[^1].AddRange(e.Touches);
        _surface.EndInteraction += (_, _) => StrokeCompleted?.Invoke(this, EventArgs.Empty);
        ClearCommand = new Command(() => _strokes.Clear());
        Content = _surface;
    }

    public event EventHandler? StrokeCompleted;

    public ICommand ClearCommand { get; }

    public Task SaveImageAsync(Stream outputStream, SaveImageSettings settings)
    {
        var points = _strokes.SelectMany(stroke => stroke).ToList();
        var width = (int)Math.Ceiling(Math.Max(Width, points.Count > 0 ? points.Max(p => p.X) : 0)) + ImageMargin;
        var height = (int)Math.Ceiling(Math.Max(Height, points.Count > 0 ? points.Max(p => p.Y) : 0)) + ImageMargin;
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        using (var ink = new SKPaint { Color = SKColors.Black, StrokeWidth = StrokeThickness, StrokeCap = SKStrokeCap.Round })
        {
            canvas.Clear(SKColors.White);
            // A stroke of one point is drawn as a dot: a line from the point to itself.
            foreach (var stroke in _strokes)
                for (var i = 0; i < stroke.Count; i++)
                {
                    var from = stroke[Math.Max(i - 1, 0)];
                    canvas.DrawLine(from.X, from.Y, stroke[i].X, stroke[i].Y, ink);
                }
        }

        bitmap.Encode(outputStream, SKEncodedImageFormat.Png, 100);
        return Task.CompletedTask;
    }
}
