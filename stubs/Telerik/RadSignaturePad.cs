// Stands in for Telerik UI for .NET MAUI's RadSignaturePad: collects strokes from touch through a
// GraphicsView's interactions and saves them as a PNG image.
using System.IO.Compression;
using System.Windows.Input;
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
        _surface.Drawable = new StrokesDrawable(_strokes);
        _surface.StartInteraction += (_, e) => { _strokes.Add(e.Touches.ToList()); _surface.Invalidate(); };
        _surface.DragInteraction += (_, e) => { _strokes[^1].AddRange(e.Touches); _surface.Invalidate(); };
        _surface.EndInteraction += (_, _) => StrokeCompleted?.Invoke(this, EventArgs.Empty);
        ClearCommand = new Command(() =>
        {
            _strokes.Clear();
            _surface.Invalidate();
        });
        Content = _surface;
    }

    public event EventHandler? StrokeCompleted;

    public ICommand ClearCommand { get; }

    public Task SaveImageAsync(Stream outputStream, SaveImageSettings settings)
    {
        var points = _strokes.SelectMany(stroke => stroke).ToList();
        var width = (int)Math.Ceiling(Math.Max(Width, points.Count > 0 ? points.Max(p => p.X) : 0)) + ImageMargin;
        var height = (int)Math.Ceiling(Math.Max(Height, points.Count > 0 ? points.Max(p => p.Y) : 0)) + ImageMargin;
        var pixels = new byte[width * height];
        Array.Fill(pixels, (byte)255);

        foreach (var stroke in _strokes)
            for (var i = 0; i < stroke.Count; i++)
                DrawSegment(pixels, width, height, stroke[Math.Max(i - 1, 0)], stroke[i]);

        WritePng(outputStream, pixels, width, height);
        return Task.CompletedTask;
    }

    private static void DrawSegment(byte[] pixels, int width, int height, PointF from, PointF to)
    {
        var steps = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(to.X - from.X), Math.Abs(to.Y - from.Y))));
        var radius = StrokeThickness / 2;
        for (var s = 0; s <= steps; s++)
        {
            var cx = from.X + (to.X - from.X) * s / steps;
            var cy = from.Y + (to.Y - from.Y) * s / steps;
            for (var y = (int)(cy - radius); y <= (int)(cy + radius); y++)
                for (var x = (int)(cx - radius); x <= (int)(cx + radius); x++)
                    if (x >= 0 && y >= 0 && x < width && y < height)
                        pixels[y * width + x] = 0;
        }
    }

    // An 8-bit grayscale PNG: signature, IHDR, one zlib-compressed IDAT with filter 0 rows, IEND.
    private static void WritePng(Stream output, byte[] pixels, int width, int height)
    {
        output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });

        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        WriteChunk(output, "IHDR", header);

        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            for (var y = 0; y < height; y++)
            {
                zlib.WriteByte(0);
                zlib.Write(pixels, y * width, width);
            }
        }

        WriteChunk(output, "IDAT", compressed.ToArray());
        WriteChunk(output, "IEND", Array.Empty<byte>());
    }

    private static void WriteChunk(Stream output, string type, byte[] data)
    {
        var typeAndData = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var buffer = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
        output.Write(buffer);
        output.Write(typeAndData);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(buffer, Crc32(typeAndData));
        output.Write(buffer);
    }

    private static uint Crc32(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }

        return ~crc;
    }

    private sealed class StrokesDrawable : IDrawable
    {
        private readonly List<List<PointF>> _strokes;

        public StrokesDrawable(List<List<PointF>> strokes) => _strokes = strokes;

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            canvas.StrokeColor = Colors.Black;
            canvas.StrokeSize = StrokeThickness;
            foreach (var stroke in _strokes)
                for (var i = 1; i < stroke.Count; i++)
                    canvas.DrawLine(stroke[i - 1], stroke[i]);
        }
    }
}
