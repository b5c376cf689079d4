/*
 * Tests the sim command and the game service behind it. The command tests run two fixed builds,
 * the example token and a division-4 build generated with seed "o", and read the Markdown log, CSV
 * or GIF written to a fresh directory. Table sets up three bot cars on separate teams with the
 * example build and armor 4 on every side, so the last two tests can call Damage and PlayRound
 * directly.
 */
using Jallalio.CarWars.Cards;
using Jallalio.CarWars.Services;
using Jallalio.CarWars.Simulation;
using SixLabors.ImageSharp;

namespace Jallalio.Tests;

public class SimTests
{
    private static readonly string Example = Cli.Out("build", "--sbb16", "-oo").Trim();
    private static readonly string Other = Cli.Out("build", "-g", "-d", "4", "-oo", "--seed", "o").Trim();

    private static string Game(string dir, string name = "game.md") => File.ReadAllText(Path.Combine(dir, name));

    [Fact]
    public void OneGameLogsSeedPlayersRoundsAndResultAndReplays()
    {
        string dir = BuildTests.TempDir();
        Cli.Out("sim", Example, Other, "-o", dir, "--seed", "s1");
        string log = Game(dir);
        Assert.Contains("- Seed: `s1`", log);
        Assert.Contains("| 1 Red | Red |", log);
        Assert.Contains(Example, log);
        Assert.Contains("## Round 1", log);
        Assert.Contains(" fires ", log);
        Assert.Contains("## Result", log);
        Cli.Out("sim", Example, Other, "-o", Path.Combine(dir, "again"), "--seed", "s1");
        // The same seed in another directory must produce an identical log.
        Assert.Equal(log, Game(Path.Combine(dir, "again")));
        // -g names the log, and -n 2 games give duel.md and duel-1.md.
        Cli.Out("sim", Example, Other, "-o", dir, "-g", "duel", "-n", "2");
        Assert.True(File.Exists(Path.Combine(dir, "duel.md")) && File.Exists(Path.Combine(dir, "duel-1.md")));
    }

    [Fact]
    public void MonteCarloAppendsOneRowPerGameWithOneHeader()
    {
        string dir = BuildTests.TempDir();
        Cli.Out("sim", "-m", "-n", "3", Example, Other, "-o", dir);
        Cli.Out("sim", "-m", "-n", "2", Example, Other, "-o", dir);
        string[] rows = File.ReadAllLines(Path.Combine(dir, "game.csv"));
        // Runs of 3 and then 2 games append to one game.csv: one header plus 5 rows, and no
        // Markdown log.
        Assert.Equal(6, rows.Length);
        Assert.StartsWith("Seed,Rounds,Winner,Player1,Team1,Out1", rows[0]);
        Assert.False(File.Exists(Path.Combine(dir, "game.md")));
    }

    [Fact]
    public void PlayersTeamsOverridesLimitsTablesAndRules()
    {
        string dir = BuildTests.TempDir();
        string file = Path.Combine(dir, "example.tcwb");
        File.WriteAllLines(file, ["# example", Example]);
        // With 4 players and teams A and B, player 3 must land in A and player 4 in B.
        Cli.Out("sim", file, Other, "-p", "4", "-t", "A", "-t", "B", "-o", dir, "--seed", "t");
        string log = Game(dir);
        Assert.Contains("| 3 Blue | A |", log);
        Assert.Contains("| 4 Green | B |", log);
        Cli.Out("sim", Other, Other, "-oa", "6", "-os", "3", "-r", "5", "-a", "Playmat", "-b", "Aggressive", "-B1", "GoodDog", "-o", dir, "--seed", "r");
        log = Game(dir);
        Assert.Contains("`tcwda8888a30r", log); // its Composite Armor adds 2 to the 6
        Assert.Contains("- Table: 20 x 20", log);
        Assert.Contains("| 1 Red | Red | Aggressive |", log);
        Assert.DoesNotContain("## Round 6", log);
        // The example build's Heavy Armor adds one to the lead armor of 6.
        Cli.Out("sim", Example, Other, "-oa", "6", "-r", "1", "-o", dir);
        Assert.Contains("`tcwda7777a", Game(dir));
    }

    [Fact]
    public void VideoWritesAnimatedGifAndNoBuildsSaysSo()
    {
        string dir = BuildTests.TempDir();
        Cli.Out("sim", "--video", Example, Other, "-r", "3", "-o", dir, "--seed", "v");
        using var gif = Image.Load(Path.Combine(dir, "game.gif"));
        // Splitting on the round heading gives one piece more than there are rounds, so the GIF
        // has one frame per round plus one.
        Assert.Equal(Game(dir).Split("## Round").Length, gif.Frames.Count);
        Assert.Contains("No builds.", Cli.Out("sim"));
    }

    private static (GameService Service, Car[] Cars) Table()
    {
        var browser = new CardBrowser();
        var build = new CarBuilder(browser).ToCarConstruction(BinderBuild.Example);
        var cars = new[] { "A", "B", "C" }.Select((t, i) => new Car(new BotPlayer { Number = i + 1, Name = t, Team = new Team { Name = t } }, Car.Red, build)).ToArray();
        // Armor 4 on each side lets the first three hits stop in the left armor.
        foreach (var car in cars) car.Dashboard.FrontArmor = car.Dashboard.BackArmor = car.Dashboard.LeftArmor = car.Dashboard.RightArmor = (ArmorLevel)4;
        var service = new GameService(new DiceRoller(), new MarkdownLogger());
        service.Setup("t", Path.Combine(BuildTests.TempDir(), "g.invalid"), GameTableSize.None, cars);
        return (service, cars);
    }

    [Fact]
    public void HitsTakeSideArmorBeforeInternalDamage()
    {
        var (service, cars) = Table();
        var car = cars[0];
        service.Damage(car, Sides.Left, 3);
        // 4 armor minus 3 hits leaves 1, and no other side or the power plant changes.
        Assert.Equal((ArmorLevel)1, car.Dashboard.LeftArmor);
        Assert.Equal((ArmorLevel)4, car.Dashboard.FrontArmor);
        Assert.Equal((PowerPlantLevel)10, car.Dashboard.PowerPlant);
        // Two through: a structure card takes one, the power plant the other and the losses of
        // the card that this seed draws (Blowout: 2 tires, 1 speed).
        car.Dashboard.Speed = (SpeedLevel)3;
        // Seeding the shared Random fixes which card the internal damage draws.
        Static<Random>.Init(() => new Random(3));
        service.Damage(car, Sides.Left, 3);
        Assert.Equal((ArmorLevel)0, car.Dashboard.LeftArmor);
        // Speed was set to 3 so the card's one speed loss shows as 2.
        Assert.Equal(((PowerPlantLevel)9, (TiresLevel)8, (SpeedLevel)2), (car.Dashboard.PowerPlant, car.Dashboard.Tires, car.Dashboard.Speed));
    }

    [Fact]
    public void OutCarsTakeNoTurnsAndOneTeamLeftEndsTheGame()
    {
        var (service, cars) = Table();
        // Power plant 0 puts car C out: round 1 must leave its position unchanged and not end the
        // game, as two teams remain.
        cars[2].Dashboard.PowerPlant = 0;
        double x = cars[2].X, y = cars[2].Y;
        Assert.False(service.PlayRound(1));
        Assert.Equal((x, y), (cars[2].X, cars[2].Y));
        cars[1].Dashboard.PowerPlant = 0;
        // With B also out only team A remains, so round 2 ends the game.
        Assert.True(service.PlayRound(2));
    }
}
