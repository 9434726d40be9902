// Stand-in for the Android host (see README): Android graphics, handed on to SkiaSharp, so images
// are really decoded, transformed and encoded; and MAUI-Android's image loading for platform code.
using System.Globalization;
using Microsoft.Maui;
using SkiaSharp;

namespace Android.Graphics
{
    public readonly struct Color
    {
        readonly int _argb;
        public Color(int argb) => _argb = argb;
        public int ToArgb() => _argb;

        /// <summary>Parses #RRGGBB or #AARRGGBB.</summary>
        public static Color ParseColor(string color)
        {
            var argb = uint.Parse(color.TrimStart('#'), NumberStyles.HexNumber);
            return new((int)(color.Length == 7 ? argb | 0xFF000000 : argb));
        }
    }

    public class Matrix
    {
        internal SKMatrix Value { get; private set; } = SKMatrix.Identity;
        public bool PreRotate(float degrees) { Value = Value.PreConcat(SKMatrix.CreateRotationDegrees(degrees)); return true; }
        public bool PostScale(float sx, float sy) { Value = Value.PostConcat(SKMatrix.CreateScale(sx, sy)); return true; }
    }

    public class Bitmap
    {
        internal SKBitmap Sk { get; private set; }
        internal Bitmap(SKBitmap bitmap) => Sk = bitmap;

        public int Width => Sk.Width;
        public int Height => Sk.Height;

        public enum CompressFormat { Jpeg, Png }

        /// <summary>
        /// Draws the source area through the matrix into a new bitmap just big enough for the
        /// transformed area, as Android does.
        /// </summary>
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            var matrix = m.Value;
            var bounds = matrix.MapRect(new SKRect(0, 0, width, height));
            var result = new SKBitmap((int)Math.Round(bounds.Width), (int)Math.Round(bounds.Height));
            using var canvas = new SKCanvas(result);
            canvas.Translate(-bounds.Left, -bounds.Top);
            canvas.Concat(in matrix);
            using var image = SKImage.FromBitmap(source.Sk);
            canvas.DrawImage(image, SKRect.Create(x, y, width, height), SKRect.Create(0, 0, width, height),
                filter ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None) : SKSamplingOptions.Default);
            return new(result);
        }

        public static Bitmap CreateScaledBitmap(Bitmap source, int width, int height, bool filter)
        {
            var m = new Matrix();
            m.PostScale((float)width / source.Width, (float)height / source.Height);
            return CreateBitmap(source, 0, 0, source.Width, source.Height, m, filter);
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            using var image = SKImage.FromBitmap(Sk);
            using var data = image.Encode(format == CompressFormat.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, quality);
            data.SaveTo(stream);
            return true;
        }

        public void Recycle() => Sk.Dispose();
    }

    public static class BitmapFactory
    {
        /// <summary>Reads the stream to its end and decodes it; null when it is not an image.</summary>
        public static Bitmap DecodeStream(Stream stream)
        {
            var data = new MemoryStream();
            stream.CopyTo(data);
            return SKBitmap.Decode(data.ToArray()) is { } bitmap ? new(bitmap) : null;
        }

        public static Bitmap DecodeFile(string path)
        {
            if (!File.Exists(path)) return null;
            using var stream = File.OpenRead(path);
            return DecodeStream(stream);
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable { }

    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Bitmap bitmap) => Bitmap = bitmap;
        public Bitmap Bitmap { get; }
        public int IntrinsicWidth => Bitmap.Width;
        public int IntrinsicHeight => Bitmap.Height;
    }
}

namespace AndroidX.ExifInterface.Media
{
    /// <summary>Reads a JPEG's EXIF tags (only the orientation is asked for).</summary>
    public class ExifInterface : IDisposable
    {
        public const string TagOrientation = "Orientation";

        readonly SKEncodedOrigin? _origin;

        public ExifInterface(Stream stream)
        {
            var data = new MemoryStream();
            stream.CopyTo(data);
            using var codec = SKCodec.Create(SKData.CreateCopy(data.ToArray()));
            _origin = codec?.EncodedOrigin;
        }

        public string GetAttribute(string tag) => tag == TagOrientation ? ((int?)_origin)?.ToString() : null;

        public void Dispose() { }
    }
}

namespace Microsoft.Maui.Platform
{
    using Android.Graphics;
    using Android.Graphics.Drawables;

    public static class AndroidImageSourceExtensions
    {
        /// <summary>
        /// Loads a file image source from the app's files (images ship beside the app) and hands
        /// the drawable, or null when it can't be loaded, to finished.
        /// </summary>
        public static void LoadImage(this Microsoft.Maui.Controls.ImageSource source, IMauiContext mauiContext, Action<IImageSourceServiceResult<Drawable>> finished)
        {
            var bitmap = source is IFileImageSource file ? BitmapFactory.DecodeFile(System.IO.Path.Combine(AppContext.BaseDirectory, file.File)) : null;
            finished(bitmap == null ? null : new Result(new BitmapDrawable(bitmap)));
        }

        sealed class Result : IImageSourceServiceResult<Drawable>
        {
            public Result(Drawable value) => Value = value;
            public Drawable Value { get; }
            public bool IsResolutionDependent => false;
            public bool IsDisposed { get; private set; }
            public void Dispose() => IsDisposed = true;
        }
    }
}
