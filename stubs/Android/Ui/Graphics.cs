// Stand-in for Android.Graphics and Android.Graphics.Drawables (Mono.Android): colours, bitmaps, canvas, paint
// and the drawables the app's resources give. Everything is handed on to SkiaSharp, so images are really decoded,
// drawn and encoded.
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;

namespace Android.Graphics
{
    public struct Color
    {
        readonly uint argb;

        public Color(int argb) { this.argb = (uint)argb; }
        public Color(int r, int g, int b) : this(r, g, b, 255) { }
        public Color(int r, int g, int b, int a) { argb = (uint)((a & 255) << 24 | (r & 255) << 16 | (g & 255) << 8 | (b & 255)); }

        public static Color Black => new Color(0, 0, 0);
        public static Color White => new Color(255, 255, 255);
        public static Color Gray => new Color(0x88, 0x88, 0x88);
        public static Color Red => new Color(255, 0, 0);

        internal SKColor ToSK() => new SKColor(argb);
    }

    public class Rect
    {
        public Rect() { }
        public Rect(int left, int top, int right, int bottom) { Sk = new SKRect(left, top, right, bottom); }
        internal SKRect Sk;
    }

    public class Shader
    {
        public enum TileMode { Clamp, Repeat }

        internal static SKShaderTileMode ToSK(TileMode m) =>
            m == TileMode.Repeat ? SKShaderTileMode.Repeat : SKShaderTileMode.Clamp;
    }

    public class ColorFilter { }

    public class Paint : IDisposable
    {
        public enum Align { Left, Center, Right }

        public Color Color { get; set; } = Color.Black;
        public float TextSize { get; set; } = 12;
        public Align TextAlign { get; set; }
        public bool AntiAlias { get; set; }

        internal SKPaint ToSK() => new SKPaint { Color = Color.ToSK(), IsAntialias = AntiAlias };
        internal SKFont ToSKFont() => new SKFont(SKTypeface.Default, TextSize);

        public void Dispose() { }
    }

    public sealed class Bitmap : IDisposable
    {
        public enum Config { Argb8888 }
        public enum CompressFormat { Jpeg, Png }

        internal SKBitmap Sk;

        internal Bitmap(SKBitmap sk) { Sk = sk; }

        public int Width => Sk?.Width ?? 0;
        public int Height => Sk?.Height ?? 0;

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            var sk = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
            sk.Erase(SKColors.Transparent);
            return new Bitmap(sk);
        }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            var sampling = filter ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None) : new SKSamplingOptions(SKFilterMode.Nearest);
            return new Bitmap(src.Sk.Resize(new SKImageInfo(dstWidth, dstHeight, src.Sk.ColorType, src.Sk.AlphaType), sampling));
        }

        /// <summary>Encodes the bitmap into the stream; false when it cannot be encoded.</summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            if (Sk == null) return false;
            return Sk.Encode(stream, format == CompressFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, quality);
        }

        public void Recycle() { Sk?.Dispose(); Sk = null; }
        public void Dispose() => Recycle();
    }

    public static class BitmapFactory
    {
        /// <summary>Decodes the image file; null when it is missing or not an image.</summary>
        public static Bitmap DecodeFile(string pathName)
        {
            try
            {
                using (var stream = File.OpenRead(pathName))
                {
                    var sk = SKBitmap.Decode(stream);
                    return sk == null ? null : new Bitmap(sk);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return null;
        }

        public static Task<Bitmap> DecodeFileAsync(string pathName) => Task.Run(() => DecodeFile(pathName));
    }

    public class Canvas : IDisposable
    {
        internal readonly SKCanvas Sk;

        public Canvas(Bitmap bitmap) { Sk = new SKCanvas(bitmap.Sk); }

        /// <summary>
        /// Only stored, never used here, whereas Android scales a bitmap drawn onto the canvas when
        /// its density differs from the canvas's.
        /// </summary>
        public int Density { get; set; }

        public void DrawColor(Color color) => Sk.DrawColor(color.ToSK(), SKBlendMode.SrcOver);

        public void Translate(float dx, float dy) => Sk.Translate(dx, dy);

        public void Dispose() { Sk.Flush(); Sk.Dispose(); }
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : IDisposable
    {
        internal Bitmap Image;

        internal Rect Bounds = new Rect();

        public void SetBounds(int left, int top, int right, int bottom) => Bounds = new Rect(left, top, right, bottom);

        /// <summary>Draws the image stretched over the bounds.</summary>
        public virtual void Draw(Canvas canvas)
        {
            using (var image = SKImage.FromBitmap(Image.Sk))
            using (var paint = new SKPaint { IsAntialias = true })
                canvas.Sk.DrawImage(image, Bounds.Sk, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None), paint);
        }

        /// <summary>Makes the drawable of an image file: a "*.9.png" gives a NinePatchDrawable, any other image a
        /// BitmapDrawable; null when the file cannot be decoded.</summary>
        public static Drawable CreateFromPath(string pathName)
        {
            Bitmap bitmap = BitmapFactory.DecodeFile(pathName);
            if (bitmap == null) return null;
            if (pathName.EndsWith(".9.png", StringComparison.OrdinalIgnoreCase)) return new NinePatchDrawable(bitmap);
            return new BitmapDrawable(bitmap);
        }

        public void Dispose() => Image?.Dispose();
    }

    public class BitmapDrawable : Drawable
    {
        Shader.TileMode? tileX, tileY;

        public BitmapDrawable(Bitmap bitmap) { Image = bitmap; }

        public void SetTileModeXY(Shader.TileMode xmode, Shader.TileMode ymode) { tileX = xmode; tileY = ymode; }

        /// <summary>Fills the bounds with the bitmap repeated when a tile mode is set, else stretches it.</summary>
        public override void Draw(Canvas canvas)
        {
            if (tileX == null) { base.Draw(canvas); return; }
            using (var shader = SKShader.CreateBitmap(Image.Sk, Shader.ToSK(tileX.Value), Shader.ToSK(tileY.Value)))
            using (var paint = new SKPaint { IsAntialias = true, Shader = shader })
                canvas.Sk.DrawRect(Bounds.Sk, paint);
        }
    }

    /// <summary>A nine-patch image; the placeholder PNG here has no patch marks, so it is stretched to the bounds.</summary>
    public class NinePatchDrawable : Drawable
    {
        public NinePatchDrawable(Bitmap bitmap) { Image = bitmap; }
    }
}
