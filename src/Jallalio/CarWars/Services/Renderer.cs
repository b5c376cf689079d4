using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using Jallalio.CarWars.Cards;
using Jallalio.CarWars.Models;

namespace Jallalio.CarWars.Services;

/// <summary>
/// Draws the text displays into PNG images (JPEG when the path ends in .jpg), with a small pixel
/// font kept here and box-drawing characters drawn as lines. The build's token and name (a card's
/// Id for both) go into the EXIF metadata.
/// </summary>
public class Renderer
{
    // 3x5 glyphs of the characters ' ' to '`' and '{' to '~', five rows each as an octal digit (4
    // is the left pixel); lower case is drawn as upper case, anything else as '?'.
    private const string Font =
        "00000222025500057575367365124525253220001222142224052500272000024007000000211244" +
        "75557262277174771317557117471774757711227575775717020200202412421070704212471302" +
        "25743257556565634443655567464774644345535575572227111525565544447577556555525552" +
        "65644255636565534216722225555755552557755525555222712476444644211311132500000007" +
        "4200032623222226232600360";

    private const int Scale = 2, CellWidth = 4 * Scale, CellHeight = 7 * Scale, Margin = 8;

    private CarBuilder Builder { get; }

    public Renderer(CarBuilder builder)
    {
        Builder = builder;
    }

    public void Render(CarConstruction cc, bool detail, TechDisplay techDisplay, bool code, bool label, Color? background, string path) =>
        Save(Header(cc, label).Append(Builder.ToTextDisplay(cc, detail, techDisplay, code)).Append("").Append(cc.ToTokenWithFallbackName()), Color.Black, background, path, Exif(cc));

    /// <summary>
    /// The binder layout; a build that does not fit a binder is drawn as cards.
    /// </summary>
    public void RenderBinderBuild(CarConstruction cc, bool detail, TechDisplay techDisplay, bool label, Color? background, string path)
    {
        BinderBuild? build = cc.ToBinderBuild();
        if (build == null)
        {
            Render(cc, detail, techDisplay, false, label, background, path);
            return;
        }
        var rows = build.Slots().Chunk(4).Select(o => o.Select(s => Builder.ToCardDisplay(build[s.Position], s.Kind.Side, detail, techDisplay, false)));
        Save(Header(cc, label).Concat(rows.ToTable().ToCellLines(true)).Append("").Append(cc.ToTokenWithFallbackName()), Color.Black, background, path, Exif(cc));
    }

    public void Render(Card card, bool detail, TechDisplay techDisplay, bool code, string path, Color? background) =>
        Save([card.ToTextCard(detail, techDisplay, code).WrapBorder()], Color.Black, background, path, (card.Id.Value, card.Id.Value));

    public void Render(Dashboard dashboard, string color6, string path) =>
        Save([dashboard.ToDisplayString()], Color.ParseHex(color6), null, path, null);

    private static (string Token, string Name) Exif(CarConstruction cc) => (cc.ToTokenWithFallbackName(), cc.GetLabelWithFallbackName());

    private static IEnumerable<string> Header(CarConstruction cc, bool label) =>
        label ? [$"\"{cc.GetLabelWithFallbackName()}\" {cc.GetCost()}", ""] : [];

    private static void Save(IEnumerable<string> text, Color ink, Color? background, string path, (string Token, string Name)? exif)
    {
        string[] lines = text.SelectMany(o => o.Replace("\r", "").Split('\n')).ToArray();
        bool jpeg = path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase);
        Rgba32 back = (background ?? (jpeg ? Color.White : Color.Transparent)).ToPixel<Rgba32>();
        // Light ink on a dark background.
        Rgba32 pen = (back.A > 127 && back.R + back.G + back.B < 3 * 96 ? Color.White : ink).ToPixel<Rgba32>();

        using var image = new Image<Rgba32>(Margin * 2 + CellWidth * Math.Max(1, lines.Max(o => o.Length)), Margin * 2 + CellHeight * lines.Length, back);
        void Fill(int x, int y, int w, int h)
        {
            for (int i = x; i < x + w; i++)
                for (int j = y; j < y + h; j++) image[i, j] = pen;
        }
        for (int row = 0; row < lines.Length; row++)
            for (int col = 0; col < lines[row].Length; col++)
                Draw(lines[row][col], Margin + col * CellWidth, Margin + row * CellHeight, Fill);

        if (exif is (string token, string name))
        {
            image.Metadata.ExifProfile = new ExifProfile();
            image.Metadata.ExifProfile.SetValue(ExifTag.ImageDescription, token);
            image.Metadata.ExifProfile.SetValue(ExifTag.DocumentName, name);
            image.Metadata.ExifProfile.SetValue(ExifTag.Software, "cwsim");
        }
        if (Path.GetDirectoryName(Path.GetFullPath(path)) is string dir) Directory.CreateDirectory(dir);
        if (jpeg) image.SaveAsJpeg(path);
        else image.SaveAsPng(path);
    }

    /// <summary>
    /// One character in its cell: a glyph of the font, or the lines of a box-drawing character.
    /// </summary>
    internal static void Draw(char c, int x, int y, Action<int, int, int, int> fill)
    {
        int box = "─│┌┐└┘├┤┬┴┼".IndexOf(c);
        if (box >= 0)
        {
            // Left, right, up and down arms of each box character.
            int arms = new[] { 0b1100, 0b0011, 0b0101, 0b1001, 0b0110, 0b1010, 0b0111, 0b1011, 0b1101, 0b1110, 0b1111 }[box];
            int cx = x + CellWidth / 2 - Scale / 2, cy = y + CellHeight / 2 - Scale / 2;
            if ((arms & 8) != 0) fill(x, cy, cx - x + Scale, Scale);
            if ((arms & 4) != 0) fill(cx, cy, x + CellWidth - cx, Scale);
            if ((arms & 2) != 0) fill(cx, y, Scale, cy - y + Scale);
            if ((arms & 1) != 0) fill(cx, cy, Scale, y + CellHeight - cy);
            return;
        }
        char u = char.ToUpperInvariant(c);
        int at = 5 * (u is >= ' ' and <= '`' ? u - ' ' : u is >= '{' and <= '~' ? u - '{' + 65 : '?' - ' ');
        for (int row = 0; row < 5; row++)
        {
            int bits = Font[at + row] - '0';
            for (int col = 0; col < 3; col++)
                if ((bits & (4 >> col)) != 0) fill(x + col * Scale, y + Scale + row * Scale, Scale, Scale);
        }
    }
}
