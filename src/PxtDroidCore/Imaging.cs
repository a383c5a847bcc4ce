/*
 * Bitmap helpers that report failure with null or false instead of throwing. CompressImageEx
 * decodes a file through DecodeBitmap and scales it so its longer side is at most MaxImageSide. It
 * then writes the result through CompressBitmapToFileEx to a .tmp file beside the original and
 * moves that file over the original, so the original is replaced only after a successful write.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.Graphics;

namespace PxtDroidCore
{
    public static class Imaging
    {
        /// <summary>Longest side CompressImageEx leaves an image with.</summary>
        const int MaxImageSide = 1600;

        public static Bitmap DecodeBitmap(string filePath)
        {
            try
            {
                // A missing file or a decoding error gives null.
                return File.Exists(filePath) ? BitmapFactory.DecodeFile(filePath) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static Task<Bitmap> DecodeBitmapAsync(string filePath)
        {
            // Decoding runs on a thread-pool thread; the task does not fault, since DecodeBitmap
            // catches every exception.
            return Task.Run(() => DecodeBitmap(filePath));
        }

        public static bool CompressBitmapToFileEx(Bitmap bitmap, string filePath, Bitmap.CompressFormat format, int quality)
        {
            if (bitmap == null || string.IsNullOrEmpty(filePath))
                return false;
            try
            {
                var dir = System.IO.Path.GetDirectoryName(filePath);
                // Creates the parent folder if needed; FileMode.Create truncates any existing
                // file.
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                using (var stream = new FileStream(filePath, FileMode.Create))
                    return bitmap.Compress(format, quality, stream);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Scales an image larger than MaxImageSide down and recompresses it in place (JPEG 80, PNG kept PNG).</summary>
        public static bool CompressImageEx(string filePath)
        {
            var bitmap = DecodeBitmap(filePath);
            if (bitmap == null)
                return false;
            var result = false;
            var scaled = bitmap;
            try
            {
                var longest = Math.Max(bitmap.Width, bitmap.Height);
                if (longest > MaxImageSide)
                    scaled = Bitmap.CreateScaledBitmap(bitmap, bitmap.Width * MaxImageSide / longest, bitmap.Height * MaxImageSide / longest, true);
                // Any extension other than .png, in any letter case, is written as JPEG at quality
                // 80.
                var png = System.IO.Path.GetExtension(filePath).Equals(".png", StringComparison.OrdinalIgnoreCase);
                var tmpPath = filePath + ".tmp";
                if (CompressBitmapToFileEx(scaled, tmpPath, png ? Bitmap.CompressFormat.Png : Bitmap.CompressFormat.Jpeg, 80))
                {
                    File.Move(tmpPath, filePath, true);
                    result = true;
                }
            }
            catch (Exception)
            {
            }
            // scaled is disposed separately only when CreateScaledBitmap made a new bitmap, so the
            // source is not disposed twice; both are freed on the failure path too.
            if (scaled != bitmap)
                scaled.Dispose();
            bitmap.Dispose();
            return result;
        }
    }
}
