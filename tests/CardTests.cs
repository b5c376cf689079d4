using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Jallalio.CarWars;
using Jallalio.CarWars.Cards;
using Jallalio.CarWars.Services;

namespace Jallalio.Tests;

/// <summary>
/// Covers the cards, list and stats commands and the card filter and code rules.
/// </summary>
public class CardTests
{
    private static readonly CardBrowser Browser = new();

    [Fact]
    public void CardsSearchAndFilterByAttributes()
    {
        string heavy = Cli.Out("cards", "heavy");
        Assert.Contains("HEAVY MACHINE GUN", heavy);
        Assert.DoesNotContain("PISTOL", heavy);
        string weapons = Cli.Out("cards", "-y", "Weapon", "-bp", "3");
        Assert.Contains("ROCKET LAUNCHER", weapons);
        Assert.DoesNotContain("HEAVY ROCKET", weapons);
        Assert.Contains("LASER", Cli.Out("cards", "-tl", "TL5", "-tc", "Energy"));
        // A search with no match prints nothing and still exits with 0, because Cli.Out asserts
        // the code.
        Assert.Equal("", Cli.Out("cards", "no-such-card"));
    }

    [Fact]
    public void CardsShowTableAndFullCards()
    {
        Assert.Contains("Crew.FragGrenades", Cli.Out("cards", "-e", "Crew", "-a"));
        string full = Cli.Out("cards", "-t", "-td", "detail", "-c", "grenade");
        Assert.Contains("TL2 [C]", full);
        Assert.Contains($"[{Browser[new Id<Card>("Crew.FragGrenades")].Code}]", full);
        Assert.Contains("Attack: 1dW", full);
        Assert.Contains("┌", Cli.Out("cards", "-r"));
    }

    [Fact]
    public void ListIdsWithFiltersIncompleteAndPoints()
    {
        string ids = Cli.Out("list", "-f", "Core.*;Drop.*", "-x", "Core.ArmoredBeerRefrigerator");
        Assert.Contains("Drop.Mines", ids);
        Assert.DoesNotContain("Core.ArmoredBeerRefrigerator", ids);
        Assert.DoesNotContain("Crew.", ids);
        // Every printed line must be exactly one card id with an incomplete sim rule. Single
        // throws on anything else.
        Assert.All(Cli.Out("list", "--incomplete").Split('\n', StringSplitOptions.RemoveEmptyEntries),
                   o => Assert.True(Browser.Cards.Single(c => c.Id.Value == o).HasIncompleteSimRule));
        // Drop: Mines 3x2, Oil Slick 2x2, Spikes 1x2, Flaming Oil 3x1.
        Assert.Contains("Total Cost: 15 BP, 0 CP", Cli.Out("list", "-p", "-f", "Drop.*"));
        Assert.Matches(@"\[[0-9a-f]{4}\] Core\.AceDriver\s+Crew \(Driver\)\s+2 CP\s+1", Cli.Out("list", "-a", "-c"));
    }

    [Fact]
    public void PointsOfIncompleteListTotalOnlyTheListedCards()
    {
        // Devastator 8, Smoke Screen 2x2, Targeting Computer 3, Turbocharger 3; Flash Grenades 1, Mechanic 2.
        Assert.Contains("Total Cost: 18 BP, 3 CP", Cli.Out("list", "--incomplete", "-p"));
    }

    [Fact]
    public void ListTypesShowTheirTables()
    {
        Assert.Contains("Dropped Weapons Pack", Cli.Out("list", "set"));
        Assert.Contains("Skid/Shield", Cli.Out("list", "symbol"));
        Assert.Contains("[W] White  [ $ ] [$ $] [ X ] [X X] [ * ] [* *]", Cli.Out("list", "dice"));
        Assert.Contains("Large Game", Cli.Out("list", "damage"));
        string divisions = Cli.Out("list", "division");
        Assert.Contains("Division 4  4 AP  16 BP 4 CP  small game", divisions);
        // The division table has no row costing 13 CP.
        Assert.DoesNotContain("13 CP", divisions);
        Assert.Contains("Materials", Cli.Out("list", "tech"));
        Assert.Matches(@"Weapon\s+Dropped\s+4", Cli.Out("list", "cardtype"));
    }

    [Fact]
    public void StatsDiceTableCoversOneBag()
    {
        string output = Cli.Out("stats", "dice");
        Assert.Contains("| 2dK + 2dG + 1dW + 1dR + 1dO + 1dY |", output);
        Assert.Contains("0.17 ±0.37 [0..1] ~0", output);
    }

    [Fact]
    public void StatsWeaponsBestFirst()
    {
        string[] lines = Cli.Out("stats", "weapons").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Weapons are listed best first: the top line starts at 4.50 and the Pistol comes last.
        Assert.StartsWith("4.50", lines[0]);
        Assert.Contains("Pistol (Core)", lines[^1]);
    }

    [Fact]
    public void TestPrintsMetricsAndSampleWithoutWindow()
    {
        // Run apart, with no terminal and no TERM, so the console reports a window width of 0.
        var start = new ProcessStartInfo("dotnet", [typeof(Program).Assembly.Location, "test", "--seed", "3"])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.Environment.Remove("TERM");
        using Process process = Process.Start(start)!;
        // Standard output is read to the end before waiting. Otherwise a full pipe can block the
        // child and WaitForExit never returns.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Standard error becomes the failure message.
        Assert.True(process.ExitCode == 0, process.StandardError.ReadToEnd());
        // This line is fixed by seed 3.
        Assert.Contains("4x26: Core.AceDriver", output);
        Assert.Contains(" BP", output);
    }

    [Fact]
    public void FilterPatternsExcludeWinsAndSpecialCardsOnRequest()
    {
        // '*' and '?' act as wildcards, and excludes win over includes. The ids are ordered
        // because the filter's order is not asserted.
        CardFilter filter = Browser.GetCardFilter(["Drop.*;Core.Ram?late"], ["Drop.Spikes"], false, false);
        Assert.Equal(["Core.RamPlate", "Drop.FlamingOil", "Drop.Mines", "Drop.OilSlick"], filter.Included!.Select(o => o.Value).Order());

        // Without patterns there is no include list at all, rather than an empty one.
        Assert.Null(Browser.GetCardFilter(null, null, false, false).Included);
        // Custom cards appear only when named explicitly or when the fourth argument is true. A
        // true third argument drops cards with incomplete sim rules.
        Assert.DoesNotContain(Browser.FilteredCards(["*"], null), o => o.IsCustom);
        Assert.Contains(Browser.FilteredCards(["Extra.*"], null), o => o.IsCustom);
        Assert.Contains(Browser.Filtered(Browser.GetCardFilter(["*"], null, false, true)), o => o.IsCustom);
        Assert.DoesNotContain(Browser.Filtered(Browser.GetCardFilter(["*"], null, true, true)), o => o.HasIncompleteSimRule);
    }

    [Fact]
    public void CardCodeIsFirstTwoBytesOfMd5OfId()
    {
        // The code is the first two bytes of the MD5 of the UTF-8 id, written as four lowercase
        // hex digits.
        byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes("Core.Devastator"));
        Card card = Browser[new Id<Card>("Core.Devastator")];
        Assert.Equal($"{hash[0]:x2}{hash[1]:x2}", card.Code);
    }

    [Fact]
    public void WeaponDamageStatisticsMatchHandCount()
    {
        // Tire Shredder 1dK + 1dG, wrenches deal tire damage: K gives 1 on five sides, G gives
        // 0, 1, 1, 1, 2, 2. Mean 5/6 + 7/6 = 2; P(0) = 1/36, P(<=1) = 9/36, so the median is 2.
        var weapon = (WeaponCard)Browser[new Id<Card>("Core.TireShredder")];
        var stats = weapon.GetDamageStatistics(weapon.AttackDice.GetQuickStatistics(), AttackResult.None);
        Assert.Equal((0, 3, 2), (stats.Min, stats.Max, stats.Median));
        Assert.Equal(2.0, stats.Mean, 4);
    }
}
