/*
 * Recognises the text in PNG bytes with Windows OCR and returns the joined text plus a box for
 * each line. RecognizePngAsync gets an engine from CreateEngine, decodes the PNG from an in-memory
 * stream and shrinks it under the engine's size limit. After recognition it maps each line's word
 * boxes back to the original pixel size. JoinWords rebuilds each line's text, dropping the spaces
 * the engine puts between neighbouring characters that IsCjk accepts.
 */
using System.Text;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace PelreLin.Desktop.Capture;

/// <summary>Text recognition of a capture through Windows OCR.</summary>
public static class CaptureOcrService
{
    public static async Task<OcrCaptureResult> RecognizePngAsync(byte[] png)
    {
        // A null engine means that neither Simplified Chinese nor any user profile language has
        // OCR available, so recognition stops here with an exception that callers must handle.
        var engine = CreateEngine() ?? throw new InvalidOperationException("未安装 OCR 语言");

        using var stream = new InMemoryRandomAccessStream();
        // The writer is disposed in its own block, so the bytes are stored and flushed into the
        // stream before the decoder reads it.
        using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(png);
            await writer.StoreAsync();
            await writer.FlushAsync();
        }
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var width = decoder.PixelWidth;
        var height = decoder.PixelHeight;

        // Windows OCR refuses images past MaxImageDimension, so larger ones are scaled down and
        // the line boxes scaled back up.
        var max = OcrEngine.MaxImageDimension;
        // The scale is never above 1, so small images are not enlarged. With a limit of, say,
        // 2000, a 4000×1000 image gets scale 0.5 and is recognised at 2000×500.
        var scale = Math.Min(1.0, Math.Min((double)max / width, (double)max / height));
        // Each scaled side is floored and kept at least 1 pixel.
        var transform = new BitmapTransform
        {
            ScaledWidth = (uint)Math.Max(1, Math.Floor(width * scale)),
            ScaledHeight = (uint)Math.Max(1, Math.Floor(height * scale)),
            InterpolationMode = BitmapInterpolationMode.Fant,
        };
        using var bitmap = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
            ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
        var result = await engine.RecognizeAsync(bitmap);

        var lines = new List<OcrLine>();
        foreach (var line in result.Lines)
        {
            // Lines without words are skipped, because Min and Max would throw on an empty
            // sequence.
            if (line.Words.Count == 0)
                continue;
            // The line box is the union of its word boxes. Dividing by the scale returns it to
            // original pixels, so at scale 0.5 a word at X 100 becomes X 200.
            var left = line.Words.Min(w => w.BoundingRect.X);
            var top = line.Words.Min(w => w.BoundingRect.Y);
            var right = line.Words.Max(w => w.BoundingRect.X + w.BoundingRect.Width);
            var bottom = line.Words.Max(w => w.BoundingRect.Y + w.BoundingRect.Height);
            lines.Add(new OcrLine(JoinWords(line.Words.Select(w => w.Text)),
                left / scale, top / scale, (right - left) / scale, (bottom - top) / scale));
        }
        // Width and height are the decoded size before scaling, which matches the line
        // coordinates.
        return new OcrCaptureResult(string.Join(Environment.NewLine, lines.Select(l => l.Text)), lines, width, height);
    }

    private static OcrEngine? CreateEngine()
    {
        // Simplified Chinese is preferred when the system supports it. Otherwise the engine
        // follows the user's profile languages, which may also yield null.
        var chinese = new Language("zh-Hans");
        if (OcrEngine.IsLanguageSupported(chinese))
            return OcrEngine.TryCreateFromLanguage(chinese);
        return OcrEngine.TryCreateFromUserProfileLanguages();
    }

    /// <summary>Windows OCR separates every word by a space, also between CJK characters; those spaces go.</summary>
    private static string JoinWords(IEnumerable<string> words)
    {
        var text = new StringBuilder();
        foreach (var word in words)
        {
            // A space goes before every word except the first, unless both the last character
            // written and the word's first character pass IsCjk. So "ab" and "cd" give "ab cd",
            // while two CJK words are joined directly. An empty word still gets a space.
            if (text.Length > 0 && !(IsCjk(text[^1]) && word.Length > 0 && IsCjk(word[0])))
                text.Append(' ');
            text.Append(word);
        }
        return text.ToString();
    }

    /// <summary>
    /// True for a char in any of four inclusive UTF-16 ranges. Characters outside the basic plane
    /// arrive as surrogate pairs and never match.
    /// </summary>
    private static bool IsCjk(char c) =>
        c is >= '\u3000' and <= '\u30FF' or >= '\u3400' and <= '\u9FFF' or >= '\uF900' and <= '\uFAFF' or >= '\uFF00' and <= '\uFFEF';
}
