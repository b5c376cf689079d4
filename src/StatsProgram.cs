/*
 * Implements the "stats" console command, which prints either dice-roll or weapon-damage analysis
 * depending on the TYPE argument. RunAsync first calls RedactedUtility.IfRedacted(false, true);
 * when that yields true it prints a short notice and stops. For DICE, DiceOptions enumerates color
 * mixes with per-color counts, DiceBag trims them to what the bags hold, and OutResultTable prints
 * statistics for each request as a pipe-separated table. For WEAPONS, each weapon card from
 * CardBrowser is scored from its attack dice, sorted by damage and printed as a cell table.
 */
using C = Jallalio.CarWars.Cards;
using McMaster.Extensions.CommandLineUtils;
using Jallalio.CarWars.Services;

namespace Jallalio.CarWars.Commands;

public enum StatType
{
	/// <summary>
	/// Starting at 1 leaves zero unnamed; since Type is nullable, omitting the argument leaves it
	/// null, the switch in RunAsync matches no case and nothing is printed.
	/// </summary>
	Dice = 1,
	Weapons
}

[Command(
	"stats", 
	Description = "Analysis of outcome probabilities, but mostly internal stuff. Not really useful to you.\n", 
	ResponseFileHandling = ResponseFileHandling.ParseArgsAsSpaceSeparated)]
public class StatsProgram : ConsoleCommand
{
	DiceRoller DiceRoller
	{ get; }

	CardBrowser CardBrowser
	{ get; }

	[Argument(0, "TYPE", "Type of stats to display.")]
	[AllowedValues(StringComparison.OrdinalIgnoreCase, "DICE", "WEAPONS")]
	public StatType? Type
	{ get; set; }

	public StatsProgram(DiceRoller diceRoller, CardBrowser cardBrowser, IConsole console) : base(console)
	{
		DiceRoller = diceRoller;
		CardBrowser = cardBrowser;
	}

	/// <summary>
	/// Six colors in a fixed order; DiceOptions relies on both this order and the count of six.
	/// </summary>
	public IEnumerable<DiceColor> DiceColors()
	{
		yield return DiceColor.Black;
		yield return DiceColor.Green;
		yield return DiceColor.White;
		yield return DiceColor.Red;
		yield return DiceColor.Orange;
		yield return DiceColor.Yellow;
	}

	/// <summary>
	/// For each color count n from 1 to 6, every n-color sample of DiceColors is zipped with every
	/// n-length sequence of counts drawn from 1..maxColorCount, giving one RollRequest per
	/// color-and-count combination.
	/// </summary>
	public IEnumerable<RollRequest> DiceOptions(int maxColorCount)
	{
		var counts = Probability.CreateProbability(Enumerable.Range(1, maxColorCount), true);
		foreach (var nColor in Enumerable.Range(1, DiceColors().Count()))
			foreach (var colors in Probability.SampleSpace(DiceColors(), nColor))
				foreach (var i in counts.SampleSpace(nColor))
					yield return RollRequest.Create(colors.Zip(i, (color, count)=> new Counter<DiceColor>(color, count)));
	}

	/// <summary>
	/// Each color's count must fit within bags copies of one bag (6 black, 4 green, 3 white, 3 red,
	/// 2 orange, 2 yellow); with bags = 1, five green dice are rejected. Because DiceOptions(6)
	/// caps every color at 6, black never exceeds 6 even when bags = 2 would allow 12.
	/// </summary>
	public IEnumerable<RollRequest> DiceBag(int bags = 1)
	{
		return DiceOptions(6)
			.Where(o => o[DiceColor.Black] <= (6 * bags) &&
				o[DiceColor.Green] <= (4 * bags) &&
				o[DiceColor.White] <= (3 * bags) &&
				o[DiceColor.Red] <= (3 * bags) &&
				o[DiceColor.Orange] <= (2 * bags) &&
				o[DiceColor.Yellow] <= (2 * bags));
	}

	/// <summary>
	/// The bag is flattened into 20 single dice (6+4+3+3+2+2), so the default maxDice covers the
	/// whole bag; every sample of c dice becomes a request with one counter per die.
	/// </summary>
	public IEnumerable<RollRequest> DiceFromBag(int maxDice = 20)
	{
		var d = new IEnumerable<DiceColor>[] {
			Enumerable.Repeat(DiceColor.Black, 6),
			Enumerable.Repeat(DiceColor.Green, 4),
			Enumerable.Repeat(DiceColor.White, 3),
			Enumerable.Repeat(DiceColor.Red, 3),
			Enumerable.Repeat(DiceColor.Orange, 2),
			Enumerable.Repeat(DiceColor.Yellow, 2),
		}.SelectMany(o => o).ToArray();
		foreach (var c in Enumerable.Range(1, maxDice))
			foreach (var i in Probability.SampleSpace(d, c))
				yield return RollRequest.Create(i.Select(o => new Counter<DiceColor>(o, 1)));
	}


	protected override Task RunAsync()
	{
		if (RedactedUtility.IfRedacted(false, true))
		{
			Out("It is geeky, but not pretty enough yet.");
			return Task.CompletedTask;
		}

		switch (Type)
		{
			case StatType.Dice:
				OutDice();
				break;
			case StatType.Weapons:
				OutWeapons();
				break;
		}
		return Task.CompletedTask;
	}

	void OutWeapons()
	{
		const bool vertToRight = false;
		// Cost falls back from build points to crew points and then to -1. SpecialMean is the mean
		// damage not covered by hit dice plus the flat bonus, e.g. 4.5 − (3.0 + 1) = 0.5; a zero
		// result, or a card whose WrenchSpecial() is null, leaves the second column empty.
		// OrderBy(_ => 0) is a constant key, so the ThenBy calls fully decide the order, and Id
		// breaks the final ties.
		var table = CardBrowser.Cards
			.OfType<C::WeaponCard>()
			.Select(o => (
				Id: o.Id,
				Name: o.NameString,
				Set: o.SetString ?? "",
				Type: o.Subtype?.ToDisplayValue() ?? o.Type.ToDisplayValue() ?? "",
				Roll: o.GetAttackText().Replace(" ", ""),
				Cost: o.BuildPointCost ?? o.CrewPointCost ?? -1,
				TotalDice: o.AttackDice.TotalDice,
				Stats: o.AttackDice.GetQuickStatistics(),
				Plus: o.AttackPlus,
				Card: o
			))
			.Select(o => (o.Card, o.Id, o.Name, o.Set, o.Type, o.Roll, o.Cost, CostString: o.Card.CostString, Durability: o.Card.Durability, o.TotalDice, o.Stats, o.Plus, Damage: o.Card.GetDamageStatistics(o.Stats, AttackResult.None).X(oo => new
			{
				oo.Min,
				oo.Max,
				oo.Mean,
				oo.Median,
				MinCostDmg = (float)oo.Min / o.Cost,
				MaxCostDmg = (float)oo.Max / o.Cost,
				MeanCostDmg = oo.Mean / o.Cost,
				SpecialMean = (oo.Mean - (o.Stats.Hit.Mean + o.Plus.BasicCount)).NullIfDefault()?.NullIfValue(_ => o.Card.WrenchSpecial() == null)
			}),
				Restrictions: o.Card.Restrictions switch
				{
					Cards.Restriction[] tt => string.Join(", ", tt.Select(oo => oo.ToDisplayValue().ToUpperInvariant())),
					_ => ""
				}
			))
			.ToArray()
			.OrderBy(_ => 0)
			.ThenByDescending(o => o.Damage.Mean)
			.ThenByDescending(o => o.Damage.Median)
			.ThenByDescending(o => o.Damage.Max)
			.ThenByDescending(o => o.Damage.Min)
			.ThenBy(o => o.Id)
			.Select(o => new []
			{
				$"{o.Damage.Mean:0.00}",
				(o.Damage.SpecialMean is float c ? c.ToString("0.00").Append(o.Card.WrenchSpecial()) : null) ?? "",
				$"[{o.Damage.Min}..{o.Damage.Max}]",
				$"{o.CostString,4}",
				o.Durability switch { int x => $"<{x}>", _ => "" },
				o.Type ?? "",
				(o.Restrictions ?? "").RemoveAny(new[] { ' ' }),
				$"{o.Name} ({o.Set})"
			});
		// vertToRight is false, so columns keep their left-to-right order; NoVertical omits
		// vertical borders.
		var text = table.ToTable().ToCellLines(
			reverseOrderHorizontal: vertToRight,
				border: Border.NoVertical);
		Out(text);
	}

	void OutDice()
	{
		// Only a single bag is used, and requests totalling more than 8 dice are dropped; the
		// count is printed before the table.
		var requests = DiceBag(1).Where(o => o.TotalDice <= 8).ToArray();
		Out($"{requests.Length}");

		OutResultTable(requests, o => o.GetStatistics());
	}

	/// <summary>
	/// The stats delegate lets the caller choose which statistics go with each request; the Roll
	/// column is right-aligned to 33 characters and each symbol column is padded to 23.
	/// </summary>
	void OutResultTable(RollRequest[] requests, Func<RollRequest, Icon<Statistics>> stats)
	{
		Out("| " + string.Join(" | ", new[]{"Roll".PadLeft(33), "Hit [*]".Pad(23), "Skid/Shield [$]".Pad(23), "Wrench [X]".Pad(23)}) + " |");
		Out("| " + string.Join(" | ", new[]{new string('-',33), new string('-',23), new string('-', 23), new string('-', 23)}) + " |");
		foreach (var o in requests)
		{
			var s = stats(o);
			Out("| " + string.Join(" | ", new[]{$"{o}".PadLeft(33), $"{s.Hit}".Pad(23), $"{s.SkidShield}".Pad(23), $"{s.Wrench}".Pad(23)}) + " |");
		}
		Out();
	}
}
