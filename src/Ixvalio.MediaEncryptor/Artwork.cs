using SkiaSharp;
using System.Buffers.Binary;

namespace Ixvalio.MediaEncryptor;

/// <summary>Открывает картинку по внешней ориентации и разбирает встроенную обложку контейнера.</summary>
public static class Artwork
{
    /// <summary>Верхний предел размера обложки — 16 МБ.</summary>
    const int MaxCover = 16 * 1024 * 1024;

    /// <summary>SkiaSharp не применяет ориентацию снимка сам: без поворота фотография показывалась бы
    /// боком или вверх ногами. Возвращает новый растр, исходный не меняется.</summary>
    public static SKBitmap Upright(SKBitmap bitmap, SKEncodedOrigin origin)
    {
        var w = bitmap.Width;
        var h = bitmap.Height;
        // Each matrix maps a source pixel onto the turned canvas. For RightTop, (x, y) goes to (h
        // − y, x), so with w = 4 and h = 3 the source top-left corner lands on the right edge of a
        // 3-wide result.
        var matrix = origin switch
        {
            SKEncodedOrigin.TopRight    /*2*/ => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
            SKEncodedOrigin.BottomRight /*3*/ => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.BottomLeft  /*4*/ => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.LeftTop     /*5*/ => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightTop    /*6*/ => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightBottom /*7*/ => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
            SKEncodedOrigin.LeftBottom  /*8*/ => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1),
            _ => SKMatrix.Identity,
        };
        var turned = IsTurned(origin);
        // For a turned origin the result is h wide and w high, matching the matrices above.
        var result = new SKBitmap(new SKImageInfo(turned ? h : w, turned ? w : h, bitmap.ColorType, bitmap.AlphaType));
        using var canvas = new SKCanvas(result);
        canvas.SetMatrix(matrix);
        canvas.DrawBitmap(bitmap, 0, 0);
        return result;
    }

    /// <summary>Растр меняет местами ширину и высоту по этим значениям ориентации.</summary>
    public static bool IsTurned(SKEncodedOrigin origin) => origin is
        SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop or
        SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;

    /// <summary>Обложка в теге записана hex-строкой, за которой может идти <c>':'</c> и остальное;
    /// декодируется только часть до двоеточия. Пустая, слишком длинная или неверная строка — null.</summary>
    public static byte[]? FromTag(string value)
    {
        var at = value.IndexOf(':');
        var head = at < 0 ? value : value[..at];
        try
        {
            var length = head.Length;
            // Two hex characters make one byte, so up to 33,554,432 characters are allowed. An odd
            // length or a non-hex character throws FormatException, which yields null.
            return length > 0 && length <= MaxCover * 2 ? Convert.FromHexString(head) : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>M4A хранит обложку в боксе <c>covr/data</c> внутри <c>moov/udta/meta/ilst</c>; путь
    /// фиксированный, поэтому разбирается вручную. Файл без <c>ftyp</c>, без обложки или с обложкой
    /// больше лимита — null.</summary>
    public static byte[]? FromMp4(Stream stream)
    {
        Span<byte> head = stackalloc byte[8];
        if (stream.ReadAtLeast(head, head.Length, false) < 8 || !head.Slice(4).SequenceEqual("ftyp"u8))
            return null;
        // Rewind so the scan steps over the ftyp box itself.
        stream.Position = 0;
        var end = stream.Length;
        foreach (var name in new[] { "moov", "udta", "meta", "ilst", "covr", "data" })
        {
            // Narrowing end to the found box keeps each next search inside its parent.
            if (!FindBox(stream, name, end, out end))
                return null;
            // meta carries 4 bytes of version and flags, and data carries 4 bytes of type and 4 of
            // locale, all before the payload.
            stream.Position += name == "meta" ? 4 : name == "data" ? 8 : 0;
        }
        var size = end - stream.Position;
        if (size <= 0 || size > MaxCover)
            return null;
        var cover = new byte[size];
        stream.ReadExactly(cover);
        return cover;
    }

    /// <summary>Первый бокс нужного типа от текущей позиции до <paramref name="end"/>. При успехе поток
    /// стоит на содержимом бокса, а <paramref name="boxEnd"/> — его конец.</summary>
    static bool FindBox(Stream stream, string name, long end, out long boxEnd)
    {
        var tag = System.Text.Encoding.ASCII.GetBytes(name);
        Span<byte> head = stackalloc byte[16];
        while (stream.Position + 8 <= end)
        {
            var at = stream.Position;
            stream.ReadExactly(head[..8]);
            long size = BinaryPrimitives.ReadUInt32BigEndian(head);
            var header = 8;
            if (size == 1)
            {
                stream.ReadExactly(head[8..]);
                // A 64-bit size above long.MaxValue turns negative here and fails the check below.
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(head[8..]);
                header = 16;
            }
            else if (size == 0)
                size = end - at;
            if (size < header || size > end - at) break; // сбитый поток не уходит за пределы уже найденных боксов
            if (head.Slice(4, 4).SequenceEqual(tag))
            {
                boxEnd = at + size;
                return true;
            }
            stream.Position = at + size;
        }
        boxEnd = 0;
        return false;
    }
}
