using Jallalio.CarWars.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;

namespace Jallalio.Tests;

public class ImageTests
{
    /// <summary>
    /// The name inside the example token gives the rendered files their names.
    /// </summary>
    private static readonly string Token = Cli.Out("build", "--sbb16", "-oo").Trim();

    [Fact]
    public void RenderBuildPngJpegWithExifBinderAndBackground()
    {
        string dir = BuildTests.TempDir();
        Cli.Out("render", "-l", Token, "-o", dir);
        using (var png = Image.Load<Rgba32>(Path.Combine(dir, "BinderBuildExample.png")))
            Assert.Equal(0, png[0, 0].A);
        // The JPEG is lossy, so the red corner is checked with slack rather than for exact values.
        Cli.Out("render", "-l", Token, "-o", dir, "-j", "-b", "-bg", "red");
        using var jpeg = Image.Load<Rgba32>(Path.Combine(dir, "BinderBuildExample.jpg"));
        // The JPEG's Exif ImageDescription holds the full build token.
        Assert.Equal(Token, jpeg.Metadata.ExifProfile!.GetValue(ExifTag.ImageDescription)!.Value);
        Assert.True(jpeg[0, 0].R > 200 && jpeg[0, 0].G < 60);
        // The binder layout: a header of two lines, 4 rows of cards 6 lines tall, a blank line and
        // the token, in cells of 8x14 pixels inside a margin of 8.
        Assert.Equal(16 + 14 * (2 + 4 * 6 + 2), jpeg.Height);
    }

    [Fact]
    public void RenderCardsIntoTokenFoldersAndUnknownCard()
    {
        string dir = BuildTests.TempDir();
        // {tl} and {type} are filled in per card, so each card goes into its own folder.
        Cli.Out("render", "-f", "Core.Laser;Drop.Mines", "-o", Path.Combine(dir, "TL{tl}", "{type}"), "-c");
        string laser = Directory.GetFiles(Path.Combine(dir, "TL5", "Weapon (Laser)")).Single();
        Assert.Matches(@"Core\.Laser\.[0-9a-f]{4}\.png$", laser);
        using (var card = Image.Load(laser))
        {
            // 30 columns by 6 lines of 8x14 cells, with a margin of 8 on each side: 16 + 240 = 256
            // wide and 16 + 84 = 100 high.
            Assert.Equal((16 + 8 * 30, 16 + 14 * 6), (card.Width, card.Height));
            // For a single card, the Exif description holds the card id rather than a token.
            Assert.Equal("Core.Laser", card.Metadata.ExifProfile!.GetValue(ExifTag.ImageDescription)!.Value);
        }
        Assert.Single(Directory.GetFiles(Path.Combine(dir, "TL2", "Weapon (Dropped)")));
        Cli.Out("render", "-o", dir);
        Assert.True(File.Exists(Path.Combine(dir, "!Jallalio.CarWars.png")));
    }

    [Fact]
    public void BuildSavesTokenFileAndImage()
    {
        string dir = BuildTests.TempDir();
        Cli.Out("build", "-g", "-s", "-n", "my-car", "-o", dir, "--seed", "1");
        Assert.True(File.Exists(Path.Combine(dir, "my-car.tcwb")));
        // The image is named after the token file with ".png" added, and its Exif DocumentName
        // holds the build name.
        using var image = Image.Load(Path.Combine(dir, "my-car.tcwb.png"));
        Assert.Equal("my-car", image.Metadata.ExifProfile!.GetValue(ExifTag.DocumentName)!.Value);
        // The answers ask for an image, give it a name, confirm and quit.
        var (code, _, _) = Cli.Run("I\nimg-car\ny\nQ\n", "build", "-i", "-o", dir, "--seed", "2");
        Assert.Equal(0, code);
        Assert.True(File.Exists(Path.Combine(dir, "img-car.tcwb.png")));
    }

    [Fact]
    public async Task DashboardShowsSetsAndSavesValues()
    {
        string dir = BuildTests.TempDir();
        string file = Path.Combine(dir, "dash.png");
        string output = Cli.Out("dashboard", "-P", "5", "-A", "8", "-F", "12", "-T", "7", "-S", "R", "-o", file);
        Assert.Contains("tcwd5c8887f0r72z", output);
        Assert.Contains("[R]", output);
        // Loading only proves the file is a readable image.
        using (Image.Load(file)) { }
        Assert.Contains("[3]", Cli.Out("dashboard", "-l", "tcwd00000000r00z", "-S", "3"));
        var (_, interactive, _) = Cli.Run("S\n4\nT\n20\nP\n3\nA\n9\nF\n2\nI\nQ\n", "dashboard", "-i", "-o", file);
        // The token reflects the levels entered interactively.
        Assert.Contains("tcwd32999a40r", interactive);
        // End of input at a number prompt keeps the level; without that the prompt asks forever.
        var (code, _, _) = await Task.Run(() => Cli.Run("S\n", "dashboard", "-i")).WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(0, code);
    }

    [Fact]
    public void DashboardTokenRoundTripsAndRejectsWrongCheck()
    {
        var dashboard = new Dashboard { FrontArmor = (CarWars.Simulation.ArmorLevel)12, Speed = CarWars.Simulation.SpeedLevel.R };
        var loaded = new Dashboard();
        loaded.Load(dashboard.ToToken());
        Assert.Equal(dashboard.ToToken(), loaded.ToToken());
        Assert.Equal(CarWars.Simulation.SpeedLevel.R, loaded.Speed);
        // A token whose check does not match is refused.
        Assert.Throws<FormatException>(() => loaded.Load("tcwd00000000r01z"));
    }
}
