using System;
using System.Collections.Generic;
using SkiaSharp;
using ZXing;
using ZXing.Common;
using MelleVo.Core.Services;

namespace MelleVo.UI.Controls
{
    /// <summary>
    /// Decodes a QR code out of an SKBitmap, for the Add-wallet "Scan code"
    /// path, which decodes a selected image file.
    ///
    /// Two polarities are tried: the normal image first, then the inverted
    /// one for white-on-dark QR photos. Within each polarity the
    /// HybridBinarizer runs first and the global histogram binarizer is the
    /// fallback.
    /// </summary>
    public static class QrDecode
    {
        public static string? TryDecode(SKBitmap bitmap)
        {
            if (bitmap == null) return null;
            try
            {
                // Copying to RGBA8888 makes the byte layout match the RGBA32 format given to the
                // luminance source below.
                using var bmp = bitmap.ColorType == SKColorType.Rgba8888
                    ? bitmap.Copy()
                    : bitmap.Copy(SKColorType.Rgba8888);
                // Copy can return null when conversion to RGBA fails, which is treated as no code
                // found.
                if (bmp == null) return null;

                // Pixels are RGBA after the copy above.
                var source = new RGBLuminanceSource(bmp.Bytes, bmp.Width, bmp.Height,
                                                    RGBLuminanceSource.BitmapFormat.RGBA32);
                var hints = new Dictionary<DecodeHintType, object>
                {
                    [DecodeHintType.TRY_HARDER] = true,
                    [DecodeHintType.ALSO_INVERTED] = true,
                    [DecodeHintType.POSSIBLE_FORMATS] = new List<BarcodeFormat> { BarcodeFormat.QR_CODE },
                };
                var reader = new MultiFormatReader();

                // Iteration 1 = normal QR; iteration 2 = inverted photo.
                foreach (bool inverted in new[] { false, true })
                {
                    // The inverted pass is tried in addition to the ALSO_INVERTED hint, so
                    // white-on-dark codes get both binarizers.
                    LuminanceSource src = inverted ? source.invert() : source;
                    foreach (bool hybrid in new[] { true, false })
                    {
                        try
                        {
                            // HybridBinarizer handles uneven lighting in photos; the global
                            // histogram binarizer is the fallback.
                            Binarizer binarizer = hybrid
                                ? (Binarizer)new HybridBinarizer(src)
                                : new GlobalHistogramBinarizer(src);
                            var result = reader.decode(new BinaryBitmap(binarizer), hints);
                            // An empty decoded text is treated the same as a failure, and the next
                            // strategy is tried.
                            if (!string.IsNullOrEmpty(result?.Text)) return result.Text;
                        }
                        catch { /* try the next strategy */ }
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.Instance.LogError("QR-DECODE", "Decode pass failed", ex);
            }
            return null;
        }
    }
}
