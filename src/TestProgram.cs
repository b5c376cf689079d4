/*
 * Implements the hidden "test" command. It first lists each card's text-cell height and width,
 * sorted tallest first, then widest, then by id. It then renders Number randomly shuffled cards as
 * text cards and prints them in rows sized to the console width. Detail, TechDisplay and Code
 * shape both the metrics and the rendered cards.
 */
using McMaster.Extensions.CommandLineUtils;
using Jallalio.CarWars.Services;

namespace Jallalio.CarWars.Commands;

[Command("test", ResponseFileHandling = ResponseFileHandling.ParseArgsAsSpaceSeparated, ShowInHelpText = false)]
public class TestProgram : ConsoleCommand
{
	CardBrowser Browser
	{ get; }

	[Option(Description = "Number of cards.")]
	public int Number { get; } = 16;

	public TestProgram(CardBrowser browser, IConsole console) : base(console)
	{
		Browser = browser;
	}

	[Option("-t|--text",
		Description = "Show full-size cards with some obfuscated rules. (Occasionally useful.)\n")]
	public bool Detail { get; set; }

	[Option("-td|--tech-display <OPTION>",
		Description = "Show equipment tech level (basic) and capability requirements (detail) indicators on full-size cards. (GearGrinder's amazingly imaginative masterpiece. More info in ABOUT text.)\n")]
	public Cards.TechDisplay TechDisplay { get; set; }

	[Option("-c|--code",
		Description = "Show build identifier codes for cards. Simple internal code used to uniquely identify cards. Not sure if SJG has one already, but I needed something! It's simply the first two bytes of the MD5 hash of the ID (Set.Name).\n")]
	public bool Code { get; set; }

	protected override Task RunAsync()
	{
		foreach (var metrics in Browser.TextCardCellMetrics(Detail, TechDisplay, Code)
			.OrderByDescending(o => o.height)
			.ThenByDescending(o => o.maxWidth)
			.ThenBy(o => o.id))
		{
			Out($"{metrics.height}x{metrics.maxWidth}: {metrics.id}");
		}

		// Assumed width of one rendered card in columns, used to divide the console width.
		const int CARD_WIDTH = 30;

		// Cards per row from console width (72 columns when there is no window), at least one.
		var size = Math.Max(1, (Safe.Invoke(() => Console.WindowWidth).NullIfDefault() ?? 72) / CARD_WIDTH);
		// Chunk(size) groups the cards so that each table printed holds one row of cards.
		foreach (var cards in Browser.Cards.Shuffle().Take(Number).Select(o => o.ToTextCard(Detail, TechDisplay, Code)).Chunk(size))
		{
			Out(cards.ToTable());
		}
		return Task.CompletedTask;
	}
}
