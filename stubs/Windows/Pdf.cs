// Stands in for Windows (the WinRT API) on non-Windows builds: Windows.Data.Pdf, opening and
// drawing PDF pages with PDFium through PDFtoImage.

using PDFtoImage;
using PDFtoImage.Exceptions;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf
{
    /// <summary>An opened PDF: its bytes, the password that opened it and its page sizes.</summary>
    public sealed class PdfDocument
    {
        /// <summary>What Windows answers for a missing or wrong password (ERROR_WRONG_PASSWORD).</summary>
        private const int WrongPassword = unchecked((int)0x8007052B);

        private readonly byte[] _bytes;
        private readonly string? _password;
        private readonly IReadOnlyList<Windows.Foundation.Size> _sizes;

        private PdfDocument(byte[] bytes, string? password, IReadOnlyList<Windows.Foundation.Size> sizes, bool locked)
        {
            _bytes = bytes; _password = password; _sizes = sizes; IsPasswordProtected = locked;
        }

        public uint PageCount => (uint)_sizes.Count;

        /// <summary>Whether opening it took a password.</summary>
        public bool IsPasswordProtected { get; }

        public static Task<PdfDocument> LoadFromStreamAsync(IRandomAccessStream inputStream)
            => LoadFromStreamAsync(inputStream, "");

        public static Task<PdfDocument> LoadFromStreamAsync(IRandomAccessStream inputStream, string password)
        {
            var bytes = StreamBytes.All(inputStream);
            return Task.Run(() =>
            {
                string? pw = string.IsNullOrEmpty(password) ? null : password;
                var sizes = Open(bytes, pw);
                // A password that was given but not needed leaves the document unlocked.
                bool locked = pw != null && !Opens(bytes);
                // PDFium measures pages in points (1/72 inch); Windows hands out 1/96-inch units.
                return new PdfDocument(bytes, pw, sizes.Select(s => new Windows.Foundation.Size(s.Width * 96.0 / 72, s.Height * 96.0 / 72)).ToList(), locked);
            });
        }

        public PdfPage GetPage(uint pageIndex)
        {
            if (pageIndex >= PageCount) throw new ArgumentOutOfRangeException(nameof(pageIndex), $"The document has {PageCount} pages.");
            return new PdfPage(this, pageIndex, _sizes[(int)pageIndex]);
        }

        /// <summary>Draws a page as PNG, DestinationWidth pixels across.</summary>
        internal void Render(uint index, Stream into, PdfPageRenderOptions options) =>
            Conversion.SavePng(into, _bytes, (int)index, _password,
                new RenderOptions(Width: (int)options.DestinationWidth, WithAspectRatio: true, WithAnnotations: true));

        private static IList<System.Drawing.SizeF> Open(byte[] bytes, string? password)
        {
            try { return Conversion.GetPageSizes(bytes, password); }
            catch (PdfPasswordProtectedException e)
            {
                throw new UnauthorizedAccessException("The specified network password is not correct.", e) { HResult = WrongPassword };
            }
        }

        private static bool Opens(byte[] bytes)
        {
            try { Conversion.GetPageCount(bytes, null); return true; }
            catch (PdfPasswordProtectedException) { return false; }
        }
    }

    public sealed class PdfPageRenderOptions
    {
        /// <summary>Pixels across; the height follows the page's shape.</summary>
        public uint DestinationWidth { get; set; }
        /// <summary>Pages are drawn as PNG, the one encoder the code asks for.</summary>
        public Guid BitmapEncoderId { get; set; }
    }

    public sealed class PdfPage : IDisposable
    {
        private readonly PdfDocument _document;
        private readonly uint _index;

        internal PdfPage(PdfDocument document, uint index, Windows.Foundation.Size size)
        {
            _document = document; _index = index; Size = size;
        }

        /// <summary>The page's size in 1/96-inch units (a 612 × 792 pt page is 816 × 1056).</summary>
        public Windows.Foundation.Size Size { get; }

        /// <summary>Draws the page into the stream at its position, DestinationWidth pixels across.</summary>
        public Task RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options)
            => Task.Run(() => _document.Render(_index, outputStream.Data, options));

        public void Dispose() { }
    }
}
