using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace FoodLabeling.Tests;

/// <summary>Reads back the text of the PDFs the exports write, without poppler on the machine.</summary>
public static class PdfText
{
    /// <summary>PDFsharp's text runs ("&lt;glyph ids&gt; Tj") in drawing order, mapped through the fonts' ToUnicode maps.</summary>
    public static string[] Runs(byte[] pdf)
    {
        var raw = Encoding.Latin1.GetString(pdf);
        var streams = Regex.Matches(raw, @"(?<!end)stream\r?\n").Select(m =>
        {
            try
            {
                using var z = new ZLibStream(new MemoryStream(pdf, m.Index + m.Length, raw.IndexOf("endstream", m.Index, StringComparison.Ordinal) - m.Index - m.Length), CompressionMode.Decompress);
                return new StreamReader(z, Encoding.Latin1).ReadToEnd();
            }
            catch (InvalidDataException)
            {
                return "";
            }
        }).ToList();
        var map = new Dictionary<int, char>();
        foreach (Match m in Regex.Matches(string.Concat(streams.Where(s => s.Contains("begincmap"))), "<([0-9A-F]{4})><([0-9A-F]{4})><([0-9A-F]{4})>"))
        {
            for (int g = Convert.ToInt32(m.Groups[1].Value, 16), c = Convert.ToInt32(m.Groups[3].Value, 16); g <= Convert.ToInt32(m.Groups[2].Value, 16); g++, c++)
            {
                map.TryAdd(g, (char)c);
            }
        }

        return streams.SelectMany(s => Regex.Matches(s, @"<([0-9A-F\s]*)> Tj")).Select(m =>
            string.Concat(Regex.Replace(m.Groups[1].Value, @"\s", "").Chunk(4).Select(g => map[Convert.ToInt32(new string(g), 16)]))).ToArray();
    }

    /// <summary>The runs joined by spaces.</summary>
    public static string Text(byte[] pdf) => string.Join(" ", Runs(pdf));
}
