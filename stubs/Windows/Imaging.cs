// Stands in for Windows (the WinRT API) on non-Windows builds: Windows.Graphics.Imaging decoding
// and encoding pictures, done with SkiaSharp.

using SkiaSharp;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 }
    public enum BitmapAlphaMode { Premultiplied, Ignore }
    public enum ExifOrientationMode { IgnoreExifOrientation }
    public enum ColorManagementMode { DoNotColorManage }

    /// <summary>Scaling, cropping or turning while decoding; a new one changes nothing.</summary>
    public sealed class BitmapTransform { }

    /// <summary>Decoded pixels, kept as a Skia bitmap.</summary>
    public sealed class SoftwareBitmap : IDisposable
    {
        internal SoftwareBitmap(SKBitmap pixels) => Pixels = pixels;
        internal SKBitmap Pixels { get; }
        public void Dispose() => Pixels.Dispose();
    }

    /// <summary>Pixel rows handed out once, as bytes.</summary>
    public sealed class PixelDataProvider
    {
        private byte[]? _data;
        internal PixelDataProvider(byte[] data) => _data = data;

        /// <summary>Packed rows (width × 4 bytes each, top row first) in the asked format.</summary>
        public byte[] DetachPixelData()
        {
            var d = _data ?? throw new InvalidOperationException("The pixel data was already detached.");
            _data = null;
            return d;
        }
    }

    /// <summary>Reads a picture (PNG, JPEG, GIF, BMP, WebP, … whatever Skia knows) from a stream.</summary>
    public sealed class BitmapDecoder
    {
        private readonly byte[] _encoded;

        private BitmapDecoder(byte[] encoded, SKImageInfo info)
        {
            _encoded = encoded;
            PixelWidth = (uint)info.Width;
            PixelHeight = (uint)info.Height;
        }

        public uint PixelWidth { get; }
        public uint PixelHeight { get; }

        /// <summary>Reads the picture's header; throws when Skia does not know the format.</summary>
        public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream) => Task.Run(() =>
        {
            var encoded = StreamBytes.All(stream);
            using var codec = SKCodec.Create(new SKMemoryStream(encoded))
                ?? throw new NotSupportedException("The picture's format is not known (no decoder for it).");
            return new BitmapDecoder(encoded, codec.Info);
        });

        public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha)
            => Task.Run(() => new SoftwareBitmap(Decode(format, alpha)));

        public Task<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat format, BitmapAlphaMode alpha,
            BitmapTransform transform, ExifOrientationMode orientation, ColorManagementMode colors) => Task.Run(() =>
        {
            using var bitmap = Decode(format, alpha);
            // A Bgra8888 bitmap of this width has rows of exactly width × 4 bytes, so its bytes are packed.
            return new PixelDataProvider(bitmap.Bytes);
        });

        private SKBitmap Decode(BitmapPixelFormat format, BitmapAlphaMode alpha)
        {
            if (format != BitmapPixelFormat.Bgra8) throw new NotSupportedException($"Pixel format {format}.");
            var info = new SKImageInfo((int)PixelWidth, (int)PixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul);
            var bitmap = SKBitmap.Decode(_encoded, info)
                ?? throw new InvalidDataException("The picture could not be decoded.");
            if (alpha != BitmapAlphaMode.Ignore) return bitmap;
            // Alpha ignored: every pixel opaque, what showed through now black.
            using (bitmap)
            {
                var opaque = new SKBitmap(info.WithAlphaType(SKAlphaType.Opaque));
                using var canvas = new SKCanvas(opaque);
                canvas.Clear(SKColors.Black);
                canvas.DrawBitmap(bitmap, 0, 0, new SKSamplingOptions());
                return opaque;
            }
        }
    }

    /// <summary>A value in an encoder's options, such as "ImageQuality".</summary>
    public sealed class BitmapTypedValue
    {
        public BitmapTypedValue(object value, Windows.Foundation.PropertyType type) => Value = value;
        public object Value { get; }
    }

    public sealed class BitmapPropertySet : Dictionary<string, BitmapTypedValue> { }

    /// <summary>Writes one picture as PNG or JPEG into a stream, at its position, on FlushAsync.</summary>
    public sealed class BitmapEncoder
    {
        public static Guid JpegEncoderId { get; } = new("1a34f5c1-4a5a-46dc-b644-1f4567e7a676");
        public static Guid PngEncoderId { get; } = new("27949969-876a-41d7-9447-568f6a35a4dc");

        private readonly SKEncodedImageFormat _format;
        private readonly IRandomAccessStream _stream;
        private readonly int _quality;
        private SKBitmap? _pixels;

        private BitmapEncoder(SKEncodedImageFormat format, IRandomAccessStream stream, int quality)
        {
            _format = format; _stream = stream; _quality = quality;
        }

        public static Task<BitmapEncoder> CreateAsync(Guid encoderId, IRandomAccessStream stream)
            => CreateAsync(encoderId, stream, []);

        public static Task<BitmapEncoder> CreateAsync(Guid encoderId, IRandomAccessStream stream,
            IEnumerable<KeyValuePair<string, BitmapTypedValue>> encodingOptions)
        {
            var format = encoderId == JpegEncoderId ? SKEncodedImageFormat.Jpeg
                : encoderId == PngEncoderId ? SKEncodedImageFormat.Png
                : throw new ArgumentException($"No encoder {encoderId}.", nameof(encoderId));
            // ImageQuality runs 0..1; without it JPEG is written at 0.9.
            double quality = 0.9;
            foreach (var (name, value) in encodingOptions)
                if (name == "ImageQuality") quality = Math.Clamp(Convert.ToDouble(value.Value), 0, 1);
                else throw new ArgumentException($"Encoding option {name} is not known.", nameof(encodingOptions));
            return Task.FromResult(new BitmapEncoder(format, stream, (int)Math.Round(quality * 100)));
        }

        public void SetSoftwareBitmap(SoftwareBitmap bitmap)
        {
            _pixels?.Dispose();
            _pixels = bitmap.Pixels.Copy();
        }

        /// <summary>Takes packed rows of width × 4 bytes.</summary>
        public void SetPixelData(BitmapPixelFormat format, BitmapAlphaMode alpha, uint width, uint height,
            double dpiX, double dpiY, byte[] pixels)
        {
            if (format != BitmapPixelFormat.Bgra8) throw new NotSupportedException($"Pixel format {format}.");
            if (pixels.Length < (long)width * height * 4) throw new ArgumentException("Fewer pixels than width × height.", nameof(pixels));
            var info = new SKImageInfo((int)width, (int)height, SKColorType.Bgra8888,
                alpha == BitmapAlphaMode.Ignore ? SKAlphaType.Opaque : SKAlphaType.Premul);
            var bitmap = new SKBitmap(info);
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmap.GetPixels(), info.BytesSize);
            _pixels?.Dispose();
            _pixels = bitmap;
        }

        public Task FlushAsync() => Task.Run(async () =>
        {
            var pixels = _pixels ?? throw new InvalidOperationException("No pixels were set.");
            using var data = pixels.Encode(_format, _quality)
                ?? throw new InvalidOperationException($"Skia could not encode {_format}.");
            await _stream.Data.WriteAsync(data.ToArray());
        });
    }
}
