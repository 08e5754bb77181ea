// Stand-in for QuestPDF: the layout tree, page flow and PDF output (PDFsharp 6) behind the fluent API.
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

// A piece of laid-out content that is never split across pages; Draw gets a rect at least Height tall.
internal sealed record Slice(double Height, Action<XGraphics, XRect> Draw, bool Gap = false)
{
    public static readonly Slice Empty = new(0, (_, _) => { });

    // Joins slices into one unbreakable block; extra height given to the block goes to its last slice.
    public static Slice Block(List<Slice> parts)
    {
        var h = parts.Sum(p => p.Height);
        return new(h, (g, r) =>
        {
            var y = r.Y;
            for (var i = 0; i < parts.Count; i++)
            {
                var ph = parts[i].Height + (i == parts.Count - 1 ? r.Height - h : 0);
                parts[i].Draw(g, new XRect(r.X, y, r.Width, ph));
                y += ph;
            }
        });
    }
}

internal abstract class Node
{
    public abstract List<Slice> Layout(Ctx ctx, double width, TextStyle style);
}

internal sealed class Slot : IContainer
{
    public Node? Child;
    public Node? Owner;

    public T Set<T>(T node) where T : Node
    {
        if (Child != null)
        {
            throw new InvalidOperationException("This container already has content.");
        }
        Child = node;
        return node;
    }

    public List<Slice> Layout(Ctx ctx, double width, TextStyle style)
    {
        var slices = Child?.Layout(ctx, width, style);
        return slices is { Count: > 0 } ? slices : [Slice.Empty];
    }
}

internal abstract class Wrapper : Node
{
    public readonly Slot Inner = new();
    protected Wrapper() => Inner.Owner = this;
}

/// <summary>
/// Top padding goes only above the first slice and bottom padding only below the last, so content
/// split across pages gets no padding at the page break; QuestPDF pads each page's part of an
/// element on all sides.
/// </summary>
internal sealed class PaddingNode(float left, float top, float right, float bottom) : Wrapper
{
    public override List<Slice> Layout(Ctx ctx, double width, TextStyle style)
    {
        var inner = Inner.Layout(ctx, Math.Max(0, width - left - right), style);
        return inner.Select((s, i) =>
        {
            double t = i == 0 ? top : 0, b = i == inner.Count - 1 ? bottom : 0;
            return new Slice(s.Height + t + b, (g, r) =>
                s.Draw(g, new XRect(r.X + left, r.Y + t, Math.Max(0, r.Width - left - right), Math.Max(0, r.Height - t - b))), s.Gap);
        }).ToList();
    }
}

internal sealed class BackgroundNode(string color) : Wrapper
{
    public override List<Slice> Layout(Ctx ctx, double width, TextStyle style) =>
        Inner.Layout(ctx, width, style).Select(s => s with
        {
            Draw = (g, r) =>
            {
                g.DrawRectangle(new XSolidBrush(Ctx.ParseColor(color)), r);
                s.Draw(g, r);
            }
        }).ToList();
}

internal sealed class BorderNode(float width) : Wrapper
{
    public string Color = "#000000";

    public override List<Slice> Layout(Ctx ctx, double w, TextStyle style)
    {
        var inner = Inner.Layout(ctx, w, style);
        var last = inner[^1];
        inner[^1] = last with
        {
            Draw = (g, r) =>
            {
                last.Draw(g, r);
                if (width > 0)
                {
                    g.DrawLine(new XPen(Ctx.ParseColor(Color), width), r.Left, r.Bottom - width / 2, r.Right, r.Bottom - width / 2);
                }
            }
        };
        return inner;
    }
}

internal sealed class StyleNode(Func<TextStyle, TextStyle> change) : Wrapper
{
    public override List<Slice> Layout(Ctx ctx, double width, TextStyle style) => Inner.Layout(ctx, width, change(style));
}

internal sealed class ColumnNode : Node
{
    public float Spacing;
    public readonly List<Slot> Items = new();

    public override List<Slice> Layout(Ctx ctx, double width, TextStyle style)
    {
        var result = new List<Slice>();
        foreach (var item in Items)
        {
            if (result.Count > 0 && Spacing > 0)
            {
                result.Add(new Slice(Spacing, (_, _) => { }, Gap: true));
            }
            result.AddRange(item.Layout(ctx, width, style));
        }
        return result;
    }
}

internal sealed class TableNode : Node
{
    public readonly List<float> Columns = new();
    public readonly List<Slot> Cells = new();

    public override List<Slice> Layout(Ctx ctx, double width, TextStyle style)
    {
        var cols = Columns.Count > 0 ? Columns : [1f];
        var total = cols.Sum();
        var widths = cols.Select(c => width * c / total).ToArray();
        var rows = new List<Slice>();
        for (var start = 0; start < Cells.Count; start += cols.Count)
        {
            // Each row is joined into one unbreakable slice, so a row never splits across pages;
            // QuestPDF can continue a tall row's cells on the next page.
            var cells = Cells.Skip(start).Take(cols.Count).Select((c, i) => Slice.Block(c.Layout(ctx, widths[i], style))).ToList();
            rows.Add(new Slice(cells.Max(c => c.Height), (g, r) =>
            {
                var x = r.X;
                for (var i = 0; i < cells.Count; i++)
                {
                    cells[i].Draw(g, new XRect(x, r.Y, widths[i], r.Height));
                    x += widths[i];
                }
            }));
        }
        return rows;
    }
}

internal sealed partial class TextNode(string text) : Node
{
    public Func<TextStyle, TextStyle> Style = s => s;

    // Break opportunities: after each CJK character, and after a word with its trailing spaces.
    [GeneratedRegex(@"[\u2E80-\u9FFF\uAC00-\uD7AF\uF900-\uFAFF\uFF00-\uFFEF]\s*|[^\s\u2E80-\u9FFF\uAC00-\uD7AF\uF900-\uFAFF\uFF00-\uFFEF]+\s*|\s+")]
    private static partial Regex Tokens();

    public override List<Slice> Layout(Ctx ctx, double width, TextStyle style)
    {
        style = Style(style);
        var font = ctx.Font(style, false);
        double lineHeight = font.GetHeight(), ascent = font.Size * font.Metrics.Ascent / font.Metrics.UnitsPerEm;
        return Wrap(ctx, style, width).Select(line => new Slice(lineHeight, (g, r) =>
        {
            var x = r.X;
            foreach (var (run, f) in ctx.Runs(line, style))
            {
                g.DrawString(run, f, XBrushes.Black, x, r.Y + ascent);
                x += g.MeasureString(run, f).Width;
            }
        })).ToList();
    }

    private List<string> Wrap(Ctx ctx, TextStyle style, double width)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
        {
            var cur = new StringBuilder();
            foreach (var token in Tokens().Matches(paragraph).Select(m => m.Value))
            {
                if (cur.Length > 0 && ctx.Width(cur + token.TrimEnd(), style) > width)
                {
                    lines.Add(cur.ToString().TrimEnd());
                    cur.Clear();
                }
                if (ctx.Width(token.TrimEnd(), style) > width)
                {
                    BreakWord(ctx, style, width, token, cur, lines);
                }
                else
                {
                    cur.Append(token);
                }
            }
            lines.Add(cur.ToString().TrimEnd());
        }
        return lines;
    }

    private static void BreakWord(Ctx ctx, TextStyle style, double width, string word, StringBuilder cur, List<string> lines)
    {
        foreach (var rune in word.EnumerateRunes())
        {
            if (cur.Length > 0 && !Rune.IsWhiteSpace(rune) && ctx.Width(cur + rune.ToString(), style) > width)
            {
                lines.Add(cur.ToString());
                cur.Clear();
            }
            cur.Append(rune.ToString());
        }
    }
}

// Per-document state: a measuring surface and the fonts in use.
internal sealed class Ctx
{
    private readonly XGraphics _measure = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
    private readonly Dictionary<(float, bool, bool), XFont> _fonts = new();

    public XFont Font(TextStyle style, bool cjk)
    {
        var key = (style.Size, style.Bold, cjk);
        if (!_fonts.TryGetValue(key, out var font))
        {
            _fonts[key] = font = new XFont(cjk ? FontFiles.CjkFamily : FontFiles.MainFamily, style.Size,
                style.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
        }
        return font;
    }

    // Splits text into runs of one font: the main font where it has the glyph, else the CJK fallback.
    public List<(string Text, XFont Font)> Runs(string text, TextStyle style)
    {
        XFont main = Font(style, false), cjk = Font(style, true);
        var runs = new List<(string, XFont)>();
        var sb = new StringBuilder();
        XFont? current = null;
        foreach (var rune in text.EnumerateRunes())
        {
            var f = current != null && Rune.IsWhiteSpace(rune) ? current
                : GlyphHelper.GlyphIndexFromCodePoint(rune.Value, main) != 0 || FontFiles.Cjk == null
                  || GlyphHelper.GlyphIndexFromCodePoint(rune.Value, cjk) == 0 ? main : cjk;
            if (f != current && sb.Length > 0)
            {
                runs.Add((sb.ToString(), current!));
                sb.Clear();
            }
            current = f;
            sb.Append(rune.ToString());
        }
        if (sb.Length > 0)
        {
            runs.Add((sb.ToString(), current!));
        }
        return runs;
    }

    public double Width(string text, TextStyle style) => Runs(text, style).Sum(r => _measure.MeasureString(r.Text, r.Font).Width);

    public static XColor ParseColor(string hex)
    {
        // Only the low 24 bits are read as red, green and blue, so the alpha byte of an 8-digit
        // code is dropped and every fill is opaque, whereas QuestPDF honours alpha in #AARRGGBB
        // colors.
        var v = Convert.ToInt32(hex.TrimStart('#'), 16);
        return XColor.FromArgb((v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF);
    }
}

// Fonts from Debian packages: fonts-dejavu-core (regular, bold) and fonts-droid-fallback (CJK).
internal sealed class FontFiles : IFontResolver
{
    public const string MainFamily = "DejaVu Sans", CjkFamily = "Droid Sans Fallback";
    private const string Dir = "/usr/share/fonts/truetype/";
    private static readonly string Regular = Dir + "dejavu/DejaVuSans.ttf", Bold = Dir + "dejavu/DejaVuSans-Bold.ttf";
    public static readonly string? Cjk = new[] { Dir + "droid/DroidSansFallbackFull.ttf", "/usr/share/fonts-droid-fallback/truetype/DroidSansFallback.ttf" }
        .FirstOrDefault(File.Exists);

    private static readonly object Gate = new();
    private static bool _installed;

    public static void Install()
    {
        lock (Gate)
        {
            if (_installed)
            {
                return;
            }
            foreach (var file in new[] { Regular, Bold })
            {
                if (!File.Exists(file))
                {
                    throw new FileNotFoundException("PDF font missing; install the Debian package fonts-dejavu-core.", file);
                }
            }
            GlobalFontSettings.FontResolver = new FontFiles();
            _installed = true;
        }
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
        familyName == CjkFamily && Cjk != null ? new FontResolverInfo("cjk", bold, italic)
        : new FontResolverInfo(bold ? "bold" : "regular", false, italic);

    public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName switch { "cjk" => Cjk!, "bold" => Bold, _ => Regular });
}

internal static class Renderer
{
    public static void Render(Document document, Stream stream)
    {
        FontFiles.Install();
        var ctx = new Ctx();
        using var pdf = new PdfDocument();
        foreach (var page in document.Pages)
        {
            var style = page.Style(new TextStyle());
            var margin = (double)page.MarginSize;
            var probe = pdf.AddPage();
            probe.Size = PageSize.A4;
            double pageW = probe.Width.Point, pageH = probe.Height.Point, width = pageW - 2 * margin;
            var header = Slice.Block(page.HeaderSlot.Layout(ctx, width, style));
            double top = margin + header.Height, bottom = pageH - margin, y = top;
            XGraphics? g = null;

            void NewPage(PdfPage? reuse)
            {
                g?.Dispose();
                var p = reuse ?? pdf.AddPage();
                p.Size = PageSize.A4;
                g = XGraphics.FromPdfPage(p);
                header.Draw(g, new XRect(margin, margin, width, header.Height));
                y = top;
            }

            NewPage(probe);
            foreach (var slice in page.ContentSlot.Layout(ctx, width, style))
            {
                if (slice.Gap && y <= top)
                {
                    continue;
                }
                // A slice taller than the space under the header on a fresh page is still drawn
                // there and runs past the bottom margin; QuestPDF reports content that can never
                // fit by throwing a layout exception.
                if (y + slice.Height > bottom + 0.01 && y > top)
                {
                    NewPage(null);
                    if (slice.Gap)
                    {
                        continue;
                    }
                }
                slice.Draw(g!, new XRect(margin, y, width, slice.Height));
                y += slice.Height;
            }
            g?.Dispose();
        }
        if (pdf.PageCount == 0)
        {
            pdf.AddPage().Size = PageSize.A4;
        }
        pdf.Save(stream, false);
    }
}
