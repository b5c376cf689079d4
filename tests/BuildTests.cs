/*
 * Tests the build command and the builder services behind it, mostly by running the program
 * through Cli with fixed seeds and reading its printed text, and partly by calling CarBuilder,
 * AutoBuild and CarConstruction directly. All direct tests share one CardBrowser and a CarBuilder
 * built on it, and C looks cards up through that browser. Several tests print the example build's
 * token with --sbb16 -oo and feed it back inline with -l, as a file path or as an @file argument,
 * so a token must load and print back as the same text.
 */
using System.Text.RegularExpressions;
using Jallalio.CarWars.Cards;
using Jallalio.CarWars.Services;

namespace Jallalio.Tests;

public class BuildTests
{
    private static readonly CardBrowser Browser = new();
    private static readonly CarBuilder Builder = new(Browser);

    private static Card C(string id) => Browser[new Id<Card>(id)];

    /// <summary>
    /// Reads the first "N AP, N BP, N CP" total in the output and returns only its BP and CP
    /// numbers; if nothing matches, the groups are empty and int.Parse throws, which fails the
    /// test.
    /// </summary>
    private static (int Build, int Crew) CostOf(string output)
    {
        var m = Regex.Match(output, @"(\d+) AP, (\d+) BP, (\d+) CP");
        return (int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
    }

    /// <summary>
    /// Each call makes a new directory named by a hyphenless GUID under the temp path, so tests
    /// that write .tcwb, .md or .csv files never read another run's output; SimTests uses it too.
    /// </summary>
    public static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cwsim-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// The token is the last non-empty output line; Trim also drops a carriage return left over
    /// from splitting on '\n' alone.
    /// </summary>
    private static string Token(string output) => output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Last().Trim();

    [Fact]
    public void GenerateStaysWithinPointsAndShowsWeights()
    {
        string output = Cli.Out("build", "-g", "-d", "8", "-v", "-w", "TL5:10;TL9:0", "-w", "Core.*:3", "--seed", "1");
        Assert.Contains("Weight      6.5: Core.Laser", output);
        Assert.Contains("Target: 8 AP, 36 BP, 8 CP", output);
        // With explicit AP, BP and CP limits, the total listed by -a must keep within 20 BP and 5
        // CP.
        var (build, crew) = CostOf(Cli.Out("build", "-g", "-ap", "4", "-bp", "20", "-cp", "5", "-a", "--seed", "2"));
        Assert.True(build <= 20 && crew <= 5);
        Assert.Contains("8 AP", Cli.Out("build", "-g", "-d", "8", "-b", "--seed", "3"));
    }

    [Fact]
    public void LoadFromTokenFileAndExample()
    {
        string token = Token(Cli.Out("build", "--sbb16", "-oo"));
        Assert.EndsWith("zBinderBuildExample", token);
        string dir = TempDir();
        string file = Path.Combine(dir, "ex.tcwb");
        // The first line starts with '#' yet contains "tcwb", so loading by path and by '@' file
        // must skip it and return the same token as loading it inline.
        File.WriteAllLines(file, ["# a comment tcwbnot", token]);
        Assert.Equal(token, Token(Cli.Out("build", "-l", token, "-oo")));
        Assert.Equal(token, Token(Cli.Out("build", file, "-oo")));
        Assert.Equal(token, Token(Cli.Out("build", "-l", "@" + file, "-oo")));
        Assert.Contains("Total", Cli.Out("build", "-l", token, "-a"));
        Assert.Contains("F: Machine Gun", Cli.Out("build", "-l", token, "-a", "-as", "-ab"));
        Assert.Contains("TL1", Cli.Out("build", "-l", token, "-t", "-td", "basic"));
        Assert.Contains("\"My Car\"", Cli.Out("build", "-l", token, "-n", "My Car"));
        // A name given with -n goes into the printed token: "Road Hog" comes back as "Road-Hog"
        // when that token is loaded.
        string named = Token(Cli.Out("build", "-l", token, "-n", "Road Hog", "-oo"));
        Assert.Contains("\"Road-Hog\"", Cli.Out("build", "-l", named));
    }

    [Fact]
    public void SaveFileLoadsAgainAndAsksWhenInteractive()
    {
        string dir = TempDir();
        // -sf writes <name>.tcwb into the -o directory, and its last line must equal the first
        // tcwb token in the printed output.
        string saved = Cli.Out("build", "-g", "-sf", "-n", "my-car", "-o", dir, "--seed", "4");
        string file = Path.Combine(dir, "my-car.tcwb");
        Assert.Equal(Regex.Match(saved, @"tcwb\S+").Value, File.ReadLines(file).Last());
        Assert.Contains("\"my-car\"", Cli.Out("build", file));
        // The file now exists, so the interactive run must ask before overwriting; the fed lines
        // answer its prompts.
        var (_, output, _) = Cli.Run("\ny\n", "build", "-g", "-sf", "-i", "-n", "my-car", "-o", dir, "--seed", "5");
        Assert.Contains("Overwrite:", output);
    }

    [Fact]
    public void InteractiveAddDeleteShowSaveGenerateQuit()
    {
        string dir = TempDir();
        // Each line answers one prompt, stepping through add, delete, show, save, generate and
        // quit; the asserted messages mark a search with no match, a machine gun placed on two
        // sides, a ram plate, a removal and the saved file.
        string answers = "A\nzzzz\nmachine gun\n-1\n2\ny\n12\nA\nram plate\n1\ny\nA\nram plate\n/\nD\n1\nC\nT\nR\nS\nint-car\ny\nG\ny\nQ\n";
        var (code, output, _) = Cli.Run(answers, "build", "-i", "-o", dir, "--seed", "6");
        Assert.Equal(0, code);
        Assert.Contains("No valid matches.", output);
        Assert.Contains("Added Right: MACHINE GUN.", output);
        Assert.Contains("Added Front: MACHINE GUN.", output);
        Assert.Contains("Added Front: RAM PLATE.", output);
        Assert.Contains("Removing Front", output);
        Assert.True(File.Exists(Path.Combine(dir, "int-car.tcwb")));
    }

    [Fact]
    public void RulesOfBuildAndClearErrors()
    {
        string token = Token(Cli.Out("build", "--sbb16", "-oo"));
        Assert.Contains("2x FLAMETHROWER", Cli.Out("rules", "-l", token));
        // Altering one group of characters in a valid token makes it fail its check, so rules
        // exits with 1 and reports on the error stream.
        var (code, _, error) = Cli.Run(null, "rules", "-l", token.Replace("e29e", "e29f"));
        Assert.Equal(1, code);
        Assert.Contains("fails its check", error);
    }

    [Fact]
    public void HelpExampleTokenIsTheEmptyBuild()
    {
        Assert.Equal("tcwbxxxxrbez", Token(Cli.Out("build", "-l", "tcwbxxxxrbez", "-oo")));
    }

    [Fact]
    public void UnknownCodeAndMalformedTokenAreRejected()
    {
        // The check value comes from CarConstruction.Check over the same body, so parsing fails
        // only on the unknown card code "0000".
        string unknown = "tcwb0000xxxxr" + CarConstruction.Check("0000xxxx") + "z";
        Assert.Contains("unknown card code \"0000\"", Assert.Throws<FormatException>(() => Builder.ParseToken(unknown)).Message);
        Assert.Contains("Malformed", Assert.Throws<FormatException>(() => Builder.ParseToken("tcwbxxr00z")).Message);
    }

    [Fact]
    public async Task AddCardKeepsCopiesPerColor()
    {
        var cc = new CarConstruction();
        Card ram = C("Core.RamPlate");
        // The ram plate offers one side, so the side chooser must not be called; if it were, its
        // exception would fail the test.
        var added = await Builder.AddCard(cc, ram, (_, _) => throw new InvalidOperationException("one side only"));
        Assert.Equal(["Added Front: RAM PLATE."], added);
        Assert.Contains("limit of 1 per color", (await Builder.AddCard(cc, ram, (_, _) => Task.FromResult<Sides[]?>(null)))!.Single());
        // Choosing three sides for a laser gives three messages, two placements and a refusal at
        // the limit of 2, leaving 3 cards: the ram plate and two lasers.
        var two = await Builder.AddCard(cc, C("Core.Laser"), (options, _) => Task.FromResult<Sides[]?>([options[0], options[1], options[2]]));
        Assert.Equal(3, two!.Count());
        Assert.Contains("limit of 2", two!.Last());
        Assert.Equal(3, cc.Cards.Count());
    }

    [Fact]
    public void IgnoringTheColorLimitLiftsItForWeaponsOnly()
    {
        string output = Cli.Out("build", "-g", "-d", "8", "-xc", "-f", "Core.MachineGun;Core.Driver", "-a", "--seed", "1");
        Assert.Single(Regex.Matches(output, "Driver "));
        Assert.True(Regex.Matches(output, "Machine Gun").Count > 3);
    }

    [Fact]
    public void AutoBuildHonoursPointsWeightsFiltersAndBinder()
    {
        // With only Drop cards and the driver weighted and Drop.Spikes ignored, the build may hold
        // only those cards; it must stay within division 8's 36 BP, keep at most two rear entries
        // and still convert to a binder build.
        var auto = new AutoBuild(Browser, Builder) { Weight = ["*:0", "Drop.*:1", "Core.Driver:1"], IsBinderBuild = true };
        auto.FilterOptions.Value = new FilterOptions { Search = ["*"], Ignore = ["Drop.Spikes"] };
        CarConstruction cc = auto.AutoCreateCarConstruction(GameSize.Division[8]);
        Assert.All(cc.Cards, o => Assert.True(o.Set == CardSet.Drop || o.Id.Value == "Core.Driver"));
        Assert.DoesNotContain(cc.Cards, o => o.Id.Value == "Drop.Spikes");
        Assert.InRange(cc.GetCost().Build, 1, 36);
        Assert.True(cc.Entries.Count(o => o.Key == Sides.Rear) <= 2);
        Assert.NotNull(cc.ToBinderBuild());
    }

    [Fact]
    public void BinderFitsTwoPerSideAndEightWithoutSide()
    {
        // The example's 16 cards convert back to a binder build; one more laser on the front no
        // longer fits, so ToBinderBuild returns null.
        var cc = Builder.ToCarConstruction(BinderBuild.Example);
        Assert.Equal(16, cc.Cards.Count());
        Assert.NotNull(cc.ToBinderBuild());
        cc.Add(Sides.Front, C("Core.Laser"));
        Assert.Null(cc.ToBinderBuild());
    }
}
