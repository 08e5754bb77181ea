// Stand-in for QuestPDF: the fluent document API the PDF exports call (layout and PDFsharp output in Layout.cs).
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    /// <summary>
    /// Only Community is defined here, while QuestPDF's LicenseType also has Professional and
    /// Enterprise.
    /// </summary>
    public enum LicenseType { Community }

    public interface IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<PageDescriptor> handler);
    }

    public sealed record TextStyle
    {
        internal float Size { get; init; } = 12;
        internal bool Bold { get; init; }
        public TextStyle FontSize(float size) => this with { Size = size };
        public TextStyle SemiBold() => this with { Bold = true };
    }
}

namespace QuestPDF.Helpers
{
    public static class Colors
    {
        public static class Grey
        {
            public const string Lighten3 = "#EEEEEE";
            public const string Lighten2 = "#E0E0E0";
        }
    }
}

namespace QuestPDF.Fluent
{
    public sealed class Document : IDocumentContainer
    {
        internal readonly List<PageDescriptor> Pages = new();
        private Document() { }

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document);
            return document;
        }

        void IDocumentContainer.Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            Pages.Add(page);
        }

        public byte[] GeneratePdf()
        {
            using var ms = new MemoryStream();
            GeneratePdf(ms);
            return ms.ToArray();
        }

        public void GeneratePdf(Stream stream) => Renderer.Render(this, stream);
    }

    public sealed class PageDescriptor
    {
        internal float MarginSize;
        internal Func<TextStyle, TextStyle> Style = s => s;
        internal readonly Slot HeaderSlot = new(), ContentSlot = new();

        public void Margin(float value) => MarginSize = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style;
        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
    }

    public sealed class ColumnDescriptor
    {
        internal readonly ColumnNode Node = new();
        public void Spacing(float value) => Node.Spacing = value;

        public IContainer Item()
        {
            var item = new Slot();
            Node.Items.Add(item);
            return item;
        }
    }

    public sealed class TableDescriptor
    {
        internal readonly TableNode Node = new();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new(Node));

        public IContainer Cell()
        {
            var cell = new Slot();
            Node.Cells.Add(cell);
            return cell;
        }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        private readonly TableNode _node;
        internal TableColumnsDefinitionDescriptor(TableNode node) => _node = node;
        public void RelativeColumn(float size = 1) => _node.Columns.Add(size);
    }

    public sealed class TextDescriptor
    {
        private readonly TextNode _node;
        internal TextDescriptor(TextNode node) => _node = node;

        public TextDescriptor SemiBold() => Apply(s => s.SemiBold());
        public TextDescriptor FontSize(float size) => Apply(s => s.FontSize(size));

        private TextDescriptor Apply(Func<TextStyle, TextStyle> f)
        {
            var before = _node.Style;
            _node.Style = s => f(before(s));
            return this;
        }
    }

    public static class ContainerExtensions
    {
        private static Slot AsSlot(IContainer c) => (Slot)c;
        private static IContainer Wrap(IContainer c, Wrapper node) => AsSlot(c).Set(node).Inner;

        public static TextDescriptor Text(this IContainer c, string? text) => new(AsSlot(c).Set(new TextNode(text ?? "")));
        public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c);
        public static IContainer Padding(this IContainer c, float v) => Wrap(c, new PaddingNode(v, v, v, v));
        public static IContainer PaddingTop(this IContainer c, float v) => Wrap(c, new PaddingNode(0, v, 0, 0));
        public static IContainer Background(this IContainer c, string color) => Wrap(c, new BackgroundNode(color));
        public static IContainer BorderBottom(this IContainer c, float width) => Wrap(c, new BorderNode(width));
        public static IContainer DefaultTextStyle(this IContainer c, Func<TextStyle, TextStyle> style) => Wrap(c, new StyleNode(style));

        public static IContainer BorderColor(this IContainer c, string color)
        {
            if (AsSlot(c).Owner is BorderNode border)
            {
                border.Color = color;
            }
            return c;
        }

        public static void Table(this IContainer c, Action<TableDescriptor> handler)
        {
            var table = new TableDescriptor();
            handler(table);
            AsSlot(c).Set(table.Node);
        }

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
        {
            var column = new ColumnDescriptor();
            handler(column);
            AsSlot(c).Set(column.Node);
        }
    }
}
