/*
 * Renders either one car build or a filtered set of cards to image files. RunAsync takes the build
 * path when a build is loaded and returns early, so the filter options are not used in that mode.
 * Otherwise it asks the card browser for a filter built from the include and exclude options. It
 * renders the card with the None id when nothing is included, then renders every included card in
 * parallel. Each output path comes from the output directory, a .jpg extension under --jpeg, and
 * an optional background color parsed from the override string.
 */
namespace Jallalio.CarWars.Commands;

using System.ComponentModel.DataAnnotations;
using Jallalio.CarWars.Cards;
using Jallalio.CarWars.Services;

/// <summary>
/// Command line command to print cards.
/// </summary>
[Command("render",
	Description = "Renders things to image files. It can render cards, but why? " +
		"Images of car builds (--load <TCWB>) is the best part.\n",
	ResponseFileHandling = ResponseFileHandling.ParseArgsAsLineSeparated
)]
public class RenderProgram : ConsoleCommand
{
	/// <summary>
	/// Card renderer service.
	/// </summary>
	private Renderer Renderer { get; }

	/// <summary>
	/// Card browser service.
	/// </summary>
	private CardBrowser Browser { get; }

	/// <summary>
	/// Card car-building service.
	/// </summary>
	private CarBuilder Builder { get; }

	/// <summary>
	/// Dependency-injected constructor.
	/// </summary>
	/// <param name="renderer">Card renderer service.</param>
	/// <param name="browser">Card browser service.</param>
	/// <param name="builder">Card car-building service.</param>
	/// <param name="console">Console.</param>
	public RenderProgram(Renderer renderer, CardBrowser browser, CarBuilder builder, IConsole console) : base(console)
	{
		this.Renderer = renderer;
		this.Browser = browser;
		this.Builder = builder;
	}

	/// <summary>
	/// Output directory.
	/// </summary>
	[Option("-o|--outdir <DIR>",
		Description = "Output directory. Replacement tokens customize the path (e.g., " +
			@"'-o ""cards/TL{tl}/{type}"" -f ""*""') when rendering cards:" + "\n" +
			"\t{type} - Card type and subtype name" + "\n" +
			"\t{set} - Card set name" + "\n" +
			"\t{tl} - Tech Level number" + "\n" +
			"\t{bp} - Build point cost number" + "\n" +
			"\t{cp} - Crew point cost number" + "\n" +
			"\t{durability} - Durability number" + "\n"
	)]
	public string? OutDir { get; set; }

	/// <summary>
	/// Load TCWB.
	/// </summary>
	[Option("-l|--load <TCWB>",
		Description = "Load a TCWB car configuration build (e.g., tcwbxxxxrbez). You can also load a build from a" +
			" *.tcwb text file containing the build by using an \"@<FILE>\" argument (e.g., \"@mybuild.tcwb\")" +
			" that references the file.\n"
	)]
	public string? LoadBuild { get; set; }

	/// <summary>
	/// Prefers binder builds.
	/// </summary>
	[Option("-b|--binder-build",
		Description = "Prefer 16-card binder builds. When possible, builds will render in binder format.\n"
	)]
	public bool IsBinderBuild { get; set; } = false;

	/// <summary>
	/// Detail Toggle.
	/// </summary>
	[Option("-t|--text",
		Description = "Show full-size cards with some obfuscated rules. (Occasionally useful.)\n"
	)]
	public bool Detail { get; set; }

	/// <summary>
	/// Inclusive filters.
	/// </summary>
	[Option("-f|--filter <ID[;ID[;...]]>",
		"Filter by card ID. When specified, ONLY these cards are considered for inclusion" +
			" (e.g., -f \"Core.*\"). Wildcards (*, ?) are supported. Use `-f \"*\"` for all cards. Multiple allowed.\n",
		CommandOptionType.MultipleValue)]
	public string[]? Filter { get; set; }

	/// <summary>
	/// Exclusive filters.
	/// </summary>
	[Option("-x|--exclude <ID[;ID[;...]]>",
		"Exclude by card ID. When specified, these cards are ALWAYS excluded" +
			" (e.g., -x \"Core.ArmoredBeerRefrigerator\" -x \"Drop.*\"). Wildcards (*, ?) are supported." +
			"  Multiple allowed.\n",
		CommandOptionType.MultipleValue)]
	public string[]? Ignore { get; set; }

	/// <summary>
	/// Excludes cards with incomplete implementation.
	/// </summary>
	[Option("-xi|--exclude-incomplete",
		Description = "Exclude cards with incomplete simulation rules.\n"
	)]
	public bool ExcludeIncomplete { get; set; }

	/// <summary>
	/// Includes cards with extra rules.
	/// </summary>
	[Option("-ix|--include-extra",
		Description = "Include non-standard cards with custom rules.\n"
	)]
	public bool IncludeCustom { get; set; }

	/// <summary>
	/// Shows tech display.
	/// </summary>
	[Option("-td|--tech-display <OPTION>",
		Description = "Show equipment tech level (basic) and capability requirements (detail) indicators on " +
			"full-size cards. (NightOwl's amazingly imaginative masterpiece. More info in ABOUT text.)\n"
	)]
	public TechDisplay TechDisplay { get; set; }

	/// <summary>
	/// Shows card codes.
	/// </summary>
	[Option("-c|--code",
		Description = "Show build identifier codes for cards. Simple internal code used to uniquely identify " +
			"cards. Not sure if SJG has one already, but I needed something! It's simply the first two bytes " +
			"of the MD5 hash of the ID (Set.Name).\n"
	)]
	public bool Code { get; set; }

	/// <summary>
	/// Outputs JPEG.
	/// </summary>
	[Option("-j|--jpeg",
		Description = "Output JPEG (with EXIF metadata) instead of PNG. No fancy transparency, but smaller file size.\n"
	)]
	public bool OutJpeg { get; set; }

	/// <summary>
	/// Overrides background color.
	/// </summary>
	[Option("-bg|--background-color <COLOR>",
		Description = "Overrides the background color of rendered image. COLOR is name of the color or the " +
			"hexadecimal representation in RGB, RGBA, RRGGBB, or RRGGBBAA format.\n"
	)]
	public string? BackgroundColorOverride { get; set; }

	/// <summary>
	/// Run the command with the specified context asynchronously.
	/// </summary>
	/// <returns>Task for completion status.</returns>
	protected override Task RunAsync()
	{
		if (this.LoadBuild != null)
		{
			// When TokensFromFile yields no token, the argument itself is parsed as the build
			// token, so both an "@file" reference and an inline token reach ParseToken.
			CarConstruction car = this.Builder.ParseToken(CarConstruction.TokensFromFile(this.LoadBuild).FirstOrDefault() ?? this.LoadBuild);

			this.Out("Rendering ...");
			// A null OutDir becomes an empty string, and Path.Combine then returns just the file
			// name, relative to the working directory; no {type}-style tokens are replaced in this
			// mode.
			string path = Path.Combine(this.OutDir ?? "", car.ToTokenFileNameSansExtension() + ".png");
			// Path.ChangeExtension swaps the .png suffix, e.g. "out/x.png" becomes "out/x.jpg".
			if (this.OutJpeg)
				path = Path.ChangeExtension(path, "jpg");
			// An absent override is tried as an empty string; a failed parse leaves bg null, so an
			// unrecognized color gives no override instead of an error.
			bool hasBg = Color.TryParse(this.BackgroundColorOverride ?? "", out Color bgColor);
			Color? bg = hasBg ? bgColor : null;

			// Only the binder flag decides between the two renderer calls; both write to the same
			// computed path.
			if (this.IsBinderBuild)
			{
				this.Renderer.RenderBinderBuild(car, this.Detail, this.TechDisplay, true, bg, path);
			}
			else
			{
				this.Renderer.Render(car, this.Detail, this.TechDisplay, false, true, bg, path);
			}

			// The label, when present, is wrapped in quotes plus a trailing space and put before
			// the cost, e.g. a label Racer gives a line starting with "Racer" and then the cost.
			this.Out($"{car.GetCost()}".Prepend(car.Label?.Wrap("\"", "\" ")));
			this.Out($"{car.ToToken()}");
			this.Out($"{path}");

			return Task.CompletedTask;
		}

		// From here on only card rendering is done; the loaded-build branch has already returned.
		CardFilter filter = this.Browser.GetCardFilter(this.Filter, this.Ignore, this.ExcludeIncomplete, this.IncludeCustom);
		// Filter messages print only in verbose mode with a non-empty inclusion set, and the
		// exclusion message only if something was excluded.
		if (this.Verbose && filter.Included?.Any() == true)
		{
			if (filter.Excluded?.Any() == true)
				this.Out(filter.ExcludedMessage);
			this.Out(filter.IncludedMessage);
		}

		// Render unknown card.
		if (filter.Included?.Any() != true)
		{
			// Interpolation turns a null OutDir into an empty string; only {type} is replaced
			// (with None), and the other tokens stay literal in the path.
			string dir = $"{this.OutDir}".Replace("{type}", "None", StringComparison.OrdinalIgnoreCase);
			Card unknownCard = this.Browser[Id<Card>.None];
			// The ".{Code}" suffix goes through NullIf with a predicate that is true when --code
			// is off, so with --code and a code ab12 the name is "!Jallalio.CarWars.ab12.png".
			string path = Path.Combine(dir, $"!Jallalio.CarWars{$".{unknownCard.Code}".NullIf(o => !this.Code)}.png");
			if (this.OutJpeg)
				path = Path.ChangeExtension(path, "jpg");
			bool hasBg = Color.TryParse(this.BackgroundColorOverride ?? "", out Color bgColor);
			Color? bg = hasBg ? bgColor : null;
			// This runs when Included is null or empty; an empty set also reaches the parallel
			// loop below, which then does nothing.
			this.Renderer.Render(unknownCard, this.Detail, this.TechDisplay, this.Code, path, bg);
		}

		// Render!
		if (filter.Included != null)
		{
			// The color is parsed once here and the resulting value is read by every parallel
			// iteration.
			bool hasBg = Color.TryParse(this.BackgroundColorOverride ?? "", out Color bgColor);
			Color? bg = hasBg ? bgColor : null;
			// ForAll runs the body on several threads, so cards are rendered in no fixed order,
			// and the Browser indexer and Renderer.Render are called concurrently.
			filter.Included
				.AsParallel()
				.ForAll(
					o =>
					{
						Card card = this.Browser[o];
						// Only {type} is matched ignoring case; the other tokens use the ordinal,
						// case-sensitive Replace. Null costs and durability become 0, and the tech
						// level is written as its byte value, e.g. "cards/TL{tl}/{type}" for a
						// level 2 card gives "cards/TL2/" plus its TypeString.
						string dir = $"{this.OutDir}"
							.Replace("{type}", card.TypeString, StringComparison.OrdinalIgnoreCase)
							.Replace("{bp}", $"{card.BuildPointCost ?? 0}")
							.Replace("{cp}", $"{card.CrewPointCost ?? 0}")
							.Replace("{durability}", $"{card.Durability ?? 0}")
							.Replace("{set}", $"{card.Set}")
							.Replace("{tl}", $"{(byte)card.TechLevel}");
						// The file name is the card Id, plus a ".{Code}" suffix only under --code,
						// e.g. "Core.X.ab12.png".
						string path = Path.Combine(dir, $"{card.Id}{$".{card.Code}".NullIf(s => !this.Code)}.png");
						if (this.OutJpeg)
							path = Path.ChangeExtension(path, "jpg");
						this.Renderer.Render(card, this.Detail, this.TechDisplay, this.Code, path, bg);
					});
		}

		// All work above is synchronous, so an already completed task is returned.
		return Task.CompletedTask;
	}
}
