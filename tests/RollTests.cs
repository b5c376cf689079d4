/*
 * Tests the roll command through Cli and the dice types RollRequest, IconCount and DiceRoller
 * directly. Seeds make printed rolls repeatable, and interactive runs get their answers as
 * standard input. The probability and reroll tests call DiceRoller without the command line.
 */
using Jallalio.CarWars;
using Jallalio.CarWars.Services;

namespace Jallalio.Tests;

public class RollTests
{
    [Fact]
    public void StartPrintsBannerHelpAndAbout()
    {
        Assert.Contains("Specify '--help' for available commands and options.", Cli.Out());
        string help = Cli.Out("--help");
        Assert.Contains("roll", help);
        Assert.DoesNotContain(" test ", help);
        Assert.Contains("tech level", Cli.Out("--about"));
    }

    [Fact]
    public void RollShowsEachDieUnderItsColourAndTheTotal()
    {
        // Four dice, three B and one K, must appear with each die's letter in order and a result
        // line containing '*'.
        string output = Cli.Out("roll", "3dB", "+", "1dK", "--seed", "1");
        Assert.Contains("Rolling 4d: 3dB + 1dK", output);
        Assert.Matches(@"Result: .*\*", output);
        Assert.Matches(@"B\s+B\s+B\s+K", output);
    }

    [Fact]
    public void RollRefusesNoDiceAndTooManyDice()
    {
        Assert.Contains("No dice.", Cli.Out("roll"));
        Assert.Contains("Too many dice.", Cli.Out("roll", "17dK"));
    }

    [Fact]
    public void StatsShowMeanAndMax()
    {
        string output = Cli.Out("roll", "-s", "3dB");
        // 1.50 is three dice times 1/2, since the blue die has three * and three $ sides; no blue
        // face gives the third count, hence 0.00 and a maximum of 0.
        Assert.Matches(@"Avg.*1\.50.*1\.50.*0\.00", output);
        Assert.Matches(@"Max.*3.*3.*0", output);
    }

    [Fact]
    public void ProbabilityAgainstTargetShowsOnlyTargetIcons()
    {
        // All three blue dice show * with chance 1/2 × 1/2 × 1/2 = 12.50 %; with only * targeted
        // no [$] column appears, while an untargeted roll shows it.
        string output = Cli.Out("roll", "-p", "-t", "3*", "3dB");
        Assert.Contains("Targeting: 3*", output);
        Assert.Matches(@"12.50 %\s+3\s+12.50 %", output);
        Assert.DoesNotContain("[$]", output);
        Assert.Contains("[$]", Cli.Out("roll", "-p", "2R1W"));
    }

    [Fact]
    public void InteractiveTogglesRerollsAndQuits()
    {
        // The answers mix numbers and letter commands; the output must then include both the stats
        // (Avg) and probability (>=) tables.
        var (code, output, _) = Cli.Run("1\n9\nR\nT\nP\nS\nQ\n", "roll", "-i", "3dB", "--seed", "2");
        Assert.Equal(0, code);
        Assert.Contains("/|\\", output);
        Assert.Contains("Avg", output);
        Assert.Contains(">=", output);
    }

    [Fact]
    public async Task InteractiveEndsWhenInputEnds()
    {
        // Without an end, roll -i keeps asking and this times out.
        var (code, _, _) = await Task.Run(() => Cli.Run("R\n", "roll", "-i", "3dR")).WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(0, code);
    }

    [Fact]
    public void DamageDrawsCardOfThatGameSize()
    {
        Assert.Contains("small game", Cli.Out("roll", "-d", "small"));
        Assert.Contains("large game", Cli.Out("roll", "-d", "B"));
    }

    [Fact]
    public void BadArgumentsFailWithoutStackTrace()
    {
        var (code, _, error) = Cli.Run(null, "roll", "3dQ");
        Assert.Equal(1, code);
        Assert.Contains("Unknown die 'Q'", error);
        // A " at " would mark a printed stack trace; only the message may reach the error stream.
        Assert.DoesNotContain(" at ", error);
        Assert.NotEqual(0, Cli.Run(null, "roll", "--bogus").Code);
    }

    [Theory]
    [InlineData("2+3R+2W+2B", "2 + 3dR + 2dW + 2dB", 2)]
    [InlineData("yyygyrw", "4dY + 1dG + 1dR + 1dW", 0)]
    [InlineData("b2rk", "1dB + 2dR + 1dK", 0)]
    public void RollRequestParsesEachPattern(string text, string notation, int hits)
    {
        RollRequest request = RollRequest.Parse(text);
        Assert.Equal(notation, request.ToString());
        Assert.Equal(hits, request.AutomaticHits);
    }

    [Fact]
    public void IconCountParsesAndMatches()
    {
        // Counts may be a number before the icon or repeated icons, and lowercase x reads like X.
        Assert.Equal(new IconCount(3, 1, 0), IconCount.Parse("3* + 1$"));
        Assert.Equal(new IconCount(4, 0, 1), IconCount.Parse("****X"));
        Assert.Equal(new IconCount(1, 2, 1), IconCount.Parse("*2$x"));
        // ToMatched caps counts at the target's, so (3,1,0) against (2,0,0) gives (2,0,0), and
        // against None keeps them all; (3,0,0) fails IsMatchOrMore against (2,1,0) because its
        // second count is short.
        Assert.Equal(new IconCount(2, 0, 0), new IconCount(3, 1, 0).ToMatched(new IconCount(2, 0, 0)));
        Assert.Equal(new IconCount(3, 1, 0), new IconCount(3, 1, 0).ToMatched(IconCount.None));
        Assert.True(new IconCount(3, 1, 0).IsMatchOrMore(new IconCount(2, 1, 0)));
        Assert.False(new IconCount(3, 0, 0).IsMatchOrMore(new IconCount(2, 1, 0)));
    }

    [Fact]
    public void ProbabilitiesOfTwoBlueDiceMatchHandCount()
    {
        // Blue: three $ and three * sides, so two dice give 2* 1/4, 1* 1$ 1/2, 2$ 1/4.
        var p = new DiceRoller().CalculateProbabilities(RollRequest.Parse("2B"), DiceSet.Empty(2));
        Assert.Equal(0.25, p[new IconCount(Hit: 2)], 9);
        Assert.Equal(0.5, p[new IconCount(Hit: 1, SkidShield: 1)], 9);
        Assert.Equal(0.25, p[new IconCount(SkidShield: 2)], 9);
    }

    [Fact]
    public void RerollKeepsUnmarkedFaces()
    {
        var roller = new DiceRoller();
        RollRequest request = RollRequest.Parse("6K");
        RollResult first = roller.Roll(request);
        // Only die 2 is marked, so every other face must stay as first rolled, and the marks are
        // cleared by the reroll.
        RollResult second = roller.Reroll(request, first.DiceSet.ToggleReRoll(2));
        for (int i = 0; i < 6; i++)
            if (i != 2) Assert.Equal(first.DiceSet.Faces[i], second.DiceSet.Faces[i]);
        Assert.Empty(second.DiceSet.ReRollIndicies);
    }
}
