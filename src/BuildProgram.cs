/*
 * Implements the "build" console command, which obtains one car construction, shows it, prints its
 * build token, and then saves it or lets the user edit it. The construction comes from the hidden
 * example, from a token given as the argument or by --load (which may name a .tcwb file), from
 * auto-generation, or starts empty, checked in that order. After the token is printed, the save
 * options are checked in turn, ending with the interactive action loop. That loop adds cards
 * through a search prompt and a placement prompt, deletes, renders, saves and regenerates, all on
 * the same construction. Parsed option values are copied into AutoBuild before every generation,
 * and the card filter is built once on first use.
 */
using McMaster.Extensions.CommandLineUtils;

using SixLabors.ImageSharp;

using Jallalio;
using Jallalio.CarWars.Cards;
using Jallalio.CarWars.Services;

namespace Jallalio.CarWars.Commands;

[Command("build", Description = "Create and manage car builds. WOW! What to do? "
		+ "Do you use interactive mode (-i) to construct or tweak your perfect build? "
		+ "Do you dabble in the numerous options to auto-generate (-g) builds? "
		+ "If you favor \"binder-builds\" (-b) then use that option!\n",
		ResponseFileHandling = ResponseFileHandling.ParseArgsAsSpaceSeparated)]

public class BuildProgram : ConsoleCommand
{
	/// <summary>
	/// Deferred so that GetCardFilter reads Search, Ignore and the other filter options when a
	/// search first needs them rather than in the constructor; its verbose messages therefore print
	/// at most once per run.
	/// </summary>
	private Lazy<CardFilter> CardFilter { get; }
	private CardBrowser Browser { get; }
	private CarBuilder Builder { get; }
	private Renderer Renderer { get; }
	private AutoBuild AutoBuild { get; }

	public BuildProgram (CardBrowser browser, CarBuilder builder, Renderer renderer, AutoBuild autoBuild, IConsole console)
		: base (console)
	{
		Browser = browser;
		Builder = builder;
		Renderer = renderer;
		AutoBuild = autoBuild;

		CardFilter = new Lazy<CardFilter>(GetCardFilter);
	}

	[Argument(0, "BUILD", Description = "TCWB builds for simulation in TCWB value format or a *.tcwb text file reference.\n")]
	public string? Build { get; set; }

	[Option("-o|--outdir <DIR>", Description = "Output directory.\n")]
	public string? OutDir { get; set; }

	[Option("-l|--load <TCWB>", Description = "Load a TCWB car configuration build (e.g., tcwbxxxxrbez). "
			+ "You can also load a build from a *.tcwb text file containing the build by using an \"@<FILE>\" argument (e.g., \"@mybuild.tcwb\") that references the file.\n")]
	public string? LoadBuild { get; set; }

	[Option("-g|--generate", Description = "Generate a random build. Use additional options to control build parameters, such as target build points and weights applied to probability of choosing cards. Use the '--verbose' option for additional insight to the card selection process. (This option is ignored when '--load' option is specified.)\n")]
	public bool AutoGenerate { get; }

	[Option("-n|--name <NAME>", Description = "Name of build.\n")]
	public string? Name { get; set; }

	/// <summary>
	/// Left at 0 when not given; GetAutoGenGameSize treats 0 as "unspecified" and rolls a size
	/// instead.
	/// </summary>
	[Option("-d|--division <DIVISION>", Description = "The DIVISION (1-20) to use for generating build. (When unspecified, a [1dB] is rolled and [$] uses Division 4 and [*] uses Division 8.)\n")]
	public int Division { get; }

	[Option("-ap|--armor-point <AP>", Description = "Override target Armor Point (AP).\n")]
	public int? TargetArmorPoint { get; }

	[Option("-bp|--build-point <BP>", Description = "Override target Build Point (BP).\n")]
	public int? TargetBuildPoint { get; }

	[Option("-cp|--crew-point <CP>", Description = "Override target Crew Point (CP).\n")]
	public int? TargetCrewPoint { get; }

	[Option("-f|--filter <ID[;ID[;...]]>", CommandOptionType.MultipleValue, Description = "Filter by card ID. "
		+ "When specified, ONLY these cards are considered for inclusion (e.g., -f \"Core.*\"). "
		+ "Wildcards (*, ?) are supported. Use `-f \"*\"` for all cards. Multiple allowed.\n")]
	public string[]? Search { get; set; }

	[Option("-x|--exclude <ID[;ID[;...]]>", CommandOptionType.MultipleValue, Description = "Exclude by card ID. "
		+ "When specified, these cards are ALWAYS excluded (e.g., -x \"Core.ArmoredBeerRefrigerator\" -x \"Drop.*\"). "
		+ "Wildcards (*, ?) are supported.  Multiple allowed.\n")]
	public string[]? Ignore { get; set; }

	[Option("-xi|--exclude-incomplete", Description = "Exclude cards with incomplete simulation rules.\n")]
	public bool ExcludeIncomplete { get; set; }

	[Option("-ix|--include-extra", Description = "Include non-standard cards with custom rules.\n")]
	public bool IncludeCustom { get; set; }

	[Option("-wn|--weight-number", Description = "Use number of copies per color in base weight calculation, when specified.\n")]
	public bool WeightByNumberPerColor { get; set; }

	[Option("-wc|--weight-cost", Description = "Use build and crew point cost (plus one squared) in base weight calculation, when specified.\n")]
	public bool WeightByPointCostSquared { get; set; }

	[Option("-xc|--ignore-color-limit", Description = "Remove the number of copies per color limit for duplicate weapons, which is still a \"legal\" build, but may start an argument when you win.\n")]
	public bool IgnoreNumberPerColorLimit { get; set; }

	[Option("-w|--weight <VALUE[;VALUE[;...]]>", CommandOptionType.MultipleValue, Description = ""
		+ "Overrides the likelihood of picking the specified cards with a relative WEIGHT (floating-point value) during automatic build generation. Multiple allowed.\n"
		+ "\n"
		+ "Format for each VALUE is: \"<ID>:<WEIGHT>\" or \"<TECHLEVEL>:<WEIGHT>\". Wildcards (*, ?) for ID are supported.\n"
		+ "\n"
		+ "Semi-colons delimit values (-w \"<ID>:<WEIGHT>;<ID>:<WEIGHT>;...\") in a single option; multiple '--weight VALUE' options can be used; or, both, optionally. ;)\n"
		+ "\n"
		+ "ID is a unique identifier for cards in the form \"SetName.CardName\".\n"
		+ "(Use 'cwsim list' command to display the currently supported card ID values.)\n"
		+ "\n"
		+ "TECHLEVEL applies to all cards at the specified tech level. \"TL0\" specifies all non-equipment cards.\n"
		+ "(Use 'cwsim list tech' command to display the currently supported card TECHLEVEL values.)\n"
		+ "\n"
		+ "Default weight value for all cards is 1. Other options can dynamically change the default for each card (e.g., --weight-number).\n"
		+ "\n"
		+ "Wildcards for ID apply the weight to all matching card ID. Multiple WEIGHT values matching the same card are averaged. WEIGHT values can be negative to offset other matches.\n"
		+ "\n"
		+ "Use the --verbose (-v) option to display the calculated weights of non-default values in effect when auto-generating builds.\n"
		+ "\n"
		+ "Examples:\n"
		+ "\n"
		+ "\t-w \"Core.Devastator:42\"\n"
		+ "\t-w \"Crew.*Grenades:5.4321\"\n"
		+ "\t-w \"Core.*:10;Core.ArmoredBeerRefrigerator:-10\"\n"
		+ "\t-w \"TL5:10;TL9:0\"\n"
		+ "\n"
		+ "Consider placing frequently used options in a text file (e.g., options.txt). (Use one option per line and # for comments.) Then, use @ followed by the file name (e.g., \"@options.txt\") as an argument to include options from your file.\n")]
	public string[]? Weight { get; set; }

	[Option("-b|--binder-build", Description = "Prefer 16-card binder builds. Auto-generate will be restricted to binder configurations and, when possible, cards will display in binder format.\n")]
	public bool IsBinderBuild { get; set; }

	[Option("--sbb16", ShowInHelpText = false, Description = "Load \"Steele's 16-card 'Binder Build'\" example.\n")]
	public bool Example { get; set; }

	[Option("-a|--table", Description = "Display cards in \"standard\" table format.\n")]
	public bool ListTable { get; set; }

	[Option("-as|--simple", Description = "Use simple \"one-liner\" card display. Combine with '--table' option.\n")]
	public bool OneLineCards { get; set; }

	[Option("-ab|--abbreviate-placement", Description = "Use abbreviated placement for \"mounted\" locations in simple display. Combine with '--table --simple' options.\n")]
	public bool AbbreviatePlacement { get; set; }

	[Option("-t|--text", Description = "Show full-size cards with some obfuscated rules. "
			+ "(Occasionally useful.)\n")]
	public bool Detail { get; set; }

	[Option("-td|--tech-display <OPTION>", Description = "Show equipment tech level (basic) and capability requirements (detail) indicators on full-size cards. (HeatDeath's amazingly imaginative masterpiece. More info in ABOUT text.)\n")]
	public TechDisplay TechDisplay { get; set; }

	[Option("-c|--code", Description = "Show build identifier codes for cards. Simple internal code used to uniquely identify cards. Not sure if SJG has one already, but I needed something! It's simply the first two bytes of the MD5 hash of the ID (Set.Name).\n")]
	public bool Code { get; set; }

	[Option("-oo|--output-only-tcwb", Description = "Output only the TCWB build then exit.\n")]
	public bool OutputOnlyToken { get; set; }

	[Option("-s|--save", Description = "Save build to TCWB and image files then exit. "
			+ "Use '--name' option to customize output file name. "
			+ "Overwrites existing files. "
			+ "Enable file confirmation prompts with '--interactive' option.\n")]
	public bool RenderBoth { get; set; }

	[Option("-sf|--save-file", Description = "Save build to TCWB file then exit. "
			+ "Use '--name' option to customize output file name. "
			+ "Overwrites existing files. "
			+ "Enable file confirmation prompts with '--interactive' option.\n")]
	public bool RenderFile { get; set; }

	[Option("-si|--save-image", Description = "Save build to image file then exit. "
			+ "Use '--name' option to customize output file name. "
			+ "Overwrites existing files. "
			+ "Enable file confirmation prompts with '--interactive' option.\n")]
	public bool RenderImage { get; set; }

	[Option("-j|--jpeg", Description = "Output JPEG (with EXIF metadata) instead of PNG. "
			+ "No fancy transparency, but smaller file size.\n")]
	public bool OutJpeg { get; set; }

	[Option("-bg|--background-color <COLOR>", Description = "Overrides the background color of rendered image. "
			+ "COLOR is name of the color or the hexadecimal representation in RGB, RGBA, RRGGBB, or RRGGBBAA format.\n")]
	public string? BackgroundColorOverride { get; set; }

	/// <summary>
	/// Returns the confirmed card, or null on cancel. Entering 0, or any number above the list
	/// length, ends the loop and returns null. A negative number shows every card in full and
	/// prompts again. Declining the confirmation also prompts again.
	/// </summary>
	private Card? PromptCard (Card[] cards)
	{
		string display = Utility.WrapBorder(
				Utility.ToCell(
						cards.Indexed ()
								.Select(o => new[] { $"[{o.Index + 1}]",
										o.Value.NameTitleString + " (" + o.Value.SetString + ")",
										o.Value.TypeString ?? "",
										o.Value.CostString ?? "" })
								.ToArray(), false, Border.NoVertical),
				Border.MinimalBox);

		while (true)
		{
			Out();
			Out(display);
			Out();

			var i = Prompt.GetInt($"Select {(cards.Length > 1 ? $"[1] - [{cards.Length}]" : "[1]")}, [-1] to preview, or [0] to cancel{Environment.NewLine}:", 0);

			if (i > 0 && i <= cards.Length)
			{
				var c = cards[i - 1];
				Out();
				Out(Utility.WrapBorder(c.ToTextCard(true, TechDisplay, Code), Border.Box));

				if (Prompt.GetYesNo("Confirm:", true))
				{
					return c;
				}
			}
			else if (i < 0)
			{
				Out();
				Out(ToIndexedCardDisplay(cards, -3));
			}
			else
			{
				break;
			}
		}
		return null;
	}
	/// <summary>
	/// A negative width means the chunks are filled from the end. For five cards with a chunk size
	/// of 2, the reversed list 5,4,3,2,1 chunks to [5,4],[3,2],[1]. Reversing both the chunks and
	/// each chunk gives [1],[2,3],[4,5], so the card order is kept and the short row comes first.
	/// </summary>
	private string ToIndexedCardDisplay (IEnumerable<Card> cards, int width)
	{
		var reverse = width < 0;
		width = Math.Abs(width);

		IEnumerable<string> display = cards.Indexed()
				.Select(o => Utility.WrapBorder(o.Value.ToTextCard(true, TechDisplay, Code), Border.Box, aside: $": [{o.Index + 1}] :"));

		if (reverse) display = display.Reverse();

		// Materialized so that Count and Chunk do not each rerun the enumeration and render every
		// card again.
		display = display.ToArray();

		// Each chunk becomes one table row of boxed cards. The rows are then stacked and wrapped
		// as a single right-padded cell.
		var chunks = display.Chunk(MathUtility.BalancedChunkSize(display.Count(), width));

		var table = (reverse ? chunks.Reverse() : chunks).SelectMany(o => Utility.ToCellLines(Utility.ToTable(reverse ? o.Reverse() : o), true, pad: ContentAlign.Right));

		var row = Utility.ToRow(string.Join(Environment.NewLine, table));

		return string.Join(Environment.NewLine, Utility.ToCellLines(Utility.ToTable(row), true, pad: ContentAlign.Right));
	}
	/// <summary>
	/// Searches only among cards the builder will still accept for this construction, limited by
	/// the lazily built filter. A blank entry or "/" leaves and returns null. Cancelling the card
	/// list returns to the search prompt rather than leaving.
	/// </summary>
	private Card? PromptCardSearch (CarConstruction cc)
	{
		while (true)
		{
			Out();
			string? o = Prompt.GetString($"Search by name, set, type, subtype, or cost...{Environment.NewLine}(Use [.] for all available or [/] to cancel){Environment.NewLine}:");
			if (!string.IsNullOrWhiteSpace(o) && o != "/")
			{
				CardFilter filter = CardFilter.Value;
				Card[] cards = Builder.GetAdditionalCardOptions(cc, filter.Included, filter.Excluded, o);
				if (cards.IsEmpty())
				{
					Out("No valid matches.");
					continue;
				}
				Card? c = PromptCard(cards);
				if (c != null)
				{
					return c;
				}
				continue;
			}
			break;
		}

		return null;
	}

	/// <summary>
	/// The pairs cover all 16 combinations of the four sides, so both lookups in PromptSides can be
	/// built with ToDictionary without duplicate-key errors.
	/// </summary>
	internal static IEnumerable<(int, Sides)> SideCodes ()
	{
		yield return (0, default);
		yield return (1, Sides.Front);
		yield return (2, Sides.Right);
		yield return (3, Sides.Rear);
		yield return (4, Sides.Left);
		yield return (12, Sides.Front | Sides.Right);
		yield return (34, Sides.Rear | Sides.Left);
		yield return (134, Sides.Front | Sides.Rear | Sides.Left);
		yield return (234, Sides.Right | Sides.Rear | Sides.Left);
		yield return (13, Sides.Front | Sides.Rear);
		yield return (14, Sides.Front | Sides.Left);
		yield return (23, Sides.Right | Sides.Rear);
		yield return (24, Sides.Right | Sides.Left);
		yield return (123, Sides.Front | Sides.Right | Sides.Rear);
		yield return (124, Sides.Front | Sides.Right | Sides.Left);
		yield return (1234, Sides.Front | Sides.Right | Sides.Rear | Sides.Left);
	}
	/// <summary>
	/// The reverse map labels each offered option with its code. The number typed is then read one
	/// decimal digit at a time, from the last digit to the first. Each digit is looked up as a
	/// single-digit code and kept only if that side is among the options. For example, entering 31
	/// with Front and Rear offered yields [Front, Rear], and digits for sides not offered are
	/// skipped. Zero or an empty entry returns null.
	/// </summary>
	private Sides[]? PromptSides (Sides[] options, Func<Sides, string[]>? display = null)
	{
		Dictionary<int, Sides> sideCode = SideCodes().ToDictionary(o => o.Item1, o => o.Item2);
		Dictionary<Sides, int> sideInt = SideCodes().ToDictionary(o => o.Item2, o => o.Item1);

		string sideDisplay = Utility.ToCell(Utility.ToTable(Utility.Join(
			Utility.ToCellLines(Utility
				.ToTable(options.Select((o, i) => new[] { $"[{sideInt[o]}]" }
				.Concat(display?.Invoke(o) ?? new[] { $"{o}" }))), true, Border.NoVertical)
			)), true, Border.MinimalBox);

		string prompt = $"{sideDisplay}{Environment.NewLine}[####] or [0] to cancel{Environment.NewLine}:";

		Out();
		var n = Prompt.GetInt(prompt, 0);

		if (n > 0)
		{
			var v = new List<Sides>();

			int t = n % 10;
			while (n > 0)
			{
				if (sideCode.TryGetValue(t, out var s) && options.Contains(s))
				{
					v.Add(s);
				}
				n /= 10;
				t = n % 10;
			}
			return v.ToArray();
		}
		return null;
	}
	/// <summary>
	/// Because T is a struct, T? is Nullable&lt;T&gt;, and default here is null. This is how a
	/// cancel or an out-of-range number is reported to the caller.
	/// </summary>
	private T? PromptIndex<T> (T[] options, Func<T, string[]>? display = null)
		where T : struct
	{
		string optionDisplay = Utility.ToCell(Utility.ToTable(Utility.Join(
			Utility.ToCellLines(Utility
				.ToTable(options.Select((o, i) => new[] { $"[{i + 1}]" }
				.Concat(display?.Invoke(o) ?? new[] { $"{o}" }))), true, Border.NoVertical)
			)), true, Border.MinimalBox);

		string prompt = $"{optionDisplay}{Environment.NewLine}[1]{(options.Length > 1 ? $"-[{options.Length}]" : "")} or [0] to cancel{Environment.NewLine}:";

		Out();
		var n = Prompt.GetInt(prompt, 0);

		if (n > 0 && n <= options.Length)
		{
			return options[n - 1];
		}
		return default;
	}

	/// <summary>
	/// renderReminder redraws the cost and the card list at the top of each pass. Actions that
	/// print their own output clear it for one pass so that output is not scrolled away.
	/// Unrecognized input simply loops.
	/// </summary>
	private async Task PromptBuild (CarConstruction cc)
	{
		bool exit = false;
		bool renderReminder = true;

		while (!exit)
		{
			Out();

			if (renderReminder)
			{
				Out($"{cc.GetCost()}");
				RenderList(cc);
			}
			else renderReminder = true;

			Out(cc.ToTokenWithFallbackName() ?? "");

			Out();

			var action = Prompt.GetString(Utility.WrapBorder(
					Utility.Join(
						"[A]dd / [D]elete | [C]ards [T]able [R]ules | [S]ave [I]mage | [G]en | [Q]uit")
					, Border.Box, aside: ":Actions") + Environment.NewLine + ":");

			// Matching is case-insensitive. A null answer ends the loop the same way as "Q".
			switch (action?.ToUpperInvariant())
			{
				case null:
				case "Q":
					exit = true;
					break;
				case "I":
				{
					var name = PromptBuildName(cc);
					WriteImage(cc, name);
					renderReminder = false;
					break;
				}
				// Replaces the construction being edited with a freshly generated one, with
				// options copied into AutoBuild first. Limit is cleared just as RunAsync does
				// before it enters this loop.
				case "G":
					if (Prompt.GetYesNo("Generate new build:", true))
					{
						SetAutoBuildProperties();
						cc = AutoBuild.AutoCreateCarConstruction(GetAutoGenGameSize());
						cc.Limit = null;
					}
					else
					{
						renderReminder = false;
					}
					break;
				case "S":
				{
					var name = PromptBuildName(cc);
					SaveText(cc, name);
					renderReminder = false;
					break;
				}
				case "C":
				{
					var build = IsBinderBuild ? cc.ToBinderBuild() : null;
					// Upper-case input asks for card detail; because action has been matched
					// against "C", it is known to be non-null and non-empty.
					if (build != null) Render(build, char.IsUpper(action![0]));
					else RenderCards(cc, char.IsUpper(action![0]));
					renderReminder = false;
					break;
				}
				case "T":
					RenderTable(cc);
					renderReminder = false;
					break;
				case "R":
				{
					var table = Browser.ToRuleDisplayTable(cc.Cards);
					Out(Utility.ToCellLines(table, true, Border.Box));
					renderReminder = false;
					break;
				}
				// The list holds indexed placement/card pairs; Key is the placement and Value is
				// the card. renderReminder stays set after a deletion, so the next pass shows the
				// updated list.
				case "D":
				{
					var list = cc.Sorted().Indexed().ToArray();

					if (list.Any())
					{
						var remove = PromptIndex(list, o => new[] {
							o.Value.Value.NameTitleString + " (" + o.Value.Value.SetString + ")",
							o.Value.Value.TypeString??"",
							$"{o.Value.Key.NullIfDefault()}".PadRight(5),
							o.Value.Value.CostString??"" });
						if (remove?.Value.Value != null)
						{
							Out("Removing " + remove.Value.Value.Value.NameTitleString.Prepend(Builder.PlacementString(remove.Value.Value.Key)?.Append(" ")) + " ...");
							cc.Remove(remove.Value.Value.Key, remove.Value.Value.Value);
						}
					}
					break;
				}
				// SelectSides is handed to the builder as the callback that asks the user where to
				// mount the card. The messages the builder returns are printed.
				case "A":
				{
					var add = PromptCardSearch(cc);

					if (add != null)
					{
						var v = await Builder.AddCard(cc, add, SelectSides);
						if (v != null)
						{
							foreach (var s in v) Out(s);
						}
					}
					break;
				}
			}
		}
	}

	/// <summary>
	/// A Division of 0 rolls 0–3. The first two results pick divisions 4 and 8; the other two
	/// return fixed custom sizes. Any division is clamped to 1–20, so -d 25 uses 20. Target
	/// overrides replace the division's values, and armor is always clamped to 0–12.
	/// </summary>
	private GameSize GetAutoGenGameSize ()
	{
		int? g = Division.NullIfDefault();

		if (g == null)
		{
			const int Rulebook = 0;
			const int Tournament = 1;
			const int LARPish = 2;
			const int Freedom = 3;

			var r = Static<Random>.Do(o => o.Next(4));

			switch (r)
			{
				case Rulebook: g = 4; break;
				case Tournament: g = 8; break;
				case LARPish: return new()
				{
					Armor = MathUtility.Bound(TargetArmorPoint ?? 2, 0, 12),
					Build = TargetBuildPoint ?? 10,
					Crew = TargetCrewPoint ?? 3
				};
				case Freedom: return new()
				{
					Armor = MathUtility.Bound(TargetArmorPoint ?? 6, 0, 12),
					Build = TargetBuildPoint ?? 8 + 6 + 10 + 1,
					Crew = TargetCrewPoint ?? 6
				};
			}
		}

		return GameSize.Division[MathUtility.Bound(g ?? 4, 1, 20)].X(o => new GameSize()
		{
			Armor = MathUtility.Bound(TargetArmorPoint ?? o.Armor, 0, 12),
			Build = TargetBuildPoint ?? o.Build,
			Crew = TargetCrewPoint ?? o.Crew,
		});
	}

	/// <summary>
	/// Adapts the synchronous side prompt to the task-returning callback the builder expects. A
	/// null label is shown as an empty cell.
	/// </summary>
	private Task<Sides[]?> SelectSides (Sides[] options, Func<Sides, string> valueToLabel)
	{
		return Task.FromResult(PromptSides(options, o => new[] { valueToLabel(o) ?? "" }));
	}

	/// <summary>
	/// A bare file name has no directory part, and then nothing is created.
	/// </summary>
	private static void EnsureDirectoryForPath (string path)
	{
		string d = Path.GetDirectoryName(path) ?? "";
		if (!string.IsNullOrWhiteSpace(d)) Directory.CreateDirectory(d);
	}

	/// <summary>
	/// Returns null when the user enters "/", and the save methods then write nothing. Without
	/// interactive mode, the name comes from --name or the build comment, falling back to the
	/// construction's suggestion. In interactive mode an empty answer stays empty, so nothing is
	/// saved. Non-alphanumeric runs become kebab form, and invalid path characters are removed.
	/// </summary>
	private string? PromptBuildName (CarConstruction cc)
	{
		if (Interactive) Out();

		string? name = !Interactive ? (Name ?? cc.Comment)
				: Prompt.GetString("(Use [/] to cancel)" + Environment.NewLine + "Name:", Name ?? cc.Comment);

		if (name?.Trim() == "/") return null;

		name = name?.ToKebabForNonAlphaNumeric().RemoveAny(Path.GetInvalidPathChars());

		if (!Interactive && string.IsNullOrWhiteSpace(name)) name = cc.GetNameSuggestion();

		return name;
	}

	/// <summary>
	/// Writes to OutDir/name.tcwb, or to the working directory when no OutDir is given. Without
	/// interactive mode an existing file is overwritten without asking. The interactive prompt
	/// defaults to yes for a new file and to no for an overwrite.
	/// </summary>
	private void SaveText (CarConstruction cc, string? name)
	{
		if (!string.IsNullOrWhiteSpace(name))
		{
			string basePath = (OutDir?.RemoveAny(Path.GetInvalidPathChars()) ?? "");
			string path = Path.GetFullPath(Path.Combine(basePath, (name + ".tcwb")));
			Out();
			Out("File: " + path);

			bool exists = File.Exists(path);
			if (!Interactive || Prompt.GetYesNo((!exists ? "Create" : "Overwrite") + ":", !exists))
			{
				// The directory is only created for a new file; an existing file implies its
				// directory exists.
				if (!exists)
				{
					EnsureDirectoryForPath(path);
				}
				// The name is set on the construction before the lines are produced, so the saved
				// content carries it; this also renames the build being edited.
				cc.SetName(name);
				IEnumerable<string> lines = Builder.ToFileContentLines(cc);

				try
				{
					Out($"Writing to {path} ...");
					File.WriteAllLines(path, lines);
					Out("Done.");
				}
				catch (Exception ex)
				{
					Out(Utility.WrapBorder(Utility.WrapLinesInCell(ex.Message, 64, Border.Clear), Border.MinimalBox, aside: ":ERROR"));
				}
			}
		}
	}

	private void WriteImage (CarConstruction cc, string? name)
	{
		if (!string.IsNullOrWhiteSpace(name))
		{
			string basePath = (OutDir?.RemoveAny(Path.GetInvalidPathChars()) ?? "");
			string path = Path.GetFullPath(Path.Combine(basePath, (name + ".tcwb.png")));
			// ChangeExtension replaces only the last extension, so "car.tcwb.png" becomes
			// "car.tcwb.jpg".
			if (OutJpeg) path = Path.ChangeExtension(path, "jpg");
			Out();
			Out("File: " + path);

			bool exists = File.Exists(path);
			if (!Interactive || Prompt.GetYesNo((!exists ? "Create" : "Overwrite") + ":", !exists))
			{
				if (!exists)
				{
					EnsureDirectoryForPath(path);
				}
				cc.SetName(name);

				try
				{
					Out($"Writing to {path} ...");
					// An empty or unparsable color gives null, which leaves the renderer's own
					// background in place.
					Color? bg = Color.TryParse(BackgroundColorOverride ?? "", out Color c) ? c : null;
					// Binder layout is used whenever the binder option is set.
					if (IsBinderBuild) Renderer.RenderBinderBuild(cc, Detail, TechDisplay, true, bg, path);
					else Renderer.Render(cc, Detail, TechDisplay, false, true, bg, path);
					Out("Done.");
				}
				catch (Exception ex)
				{
					Out(Utility.WrapBorder(Utility.WrapLinesInCell(ex.Message, 64, Border.Clear), Border.MinimalBox, aside: ":ERROR"));
				}
			}
		}
	}

	protected override async Task RunAsync ()
	{
		CarConstruction cc;

		// The positional argument is used when --load is absent.
		LoadBuild ??= Build;

		if (LoadBuild != null && LoadBuild.EndsWithAny(StringComparison.OrdinalIgnoreCase, ".tcwb", ".tcwb.txt"))
		{
			// Only the first token in the file is used. If the file yields none, the original text
			// is passed on to ParseToken unchanged.
			LoadBuild = CarConstruction.TokensFromFile(LoadBuild).FirstOrDefault() ?? LoadBuild;
		}

		if (Example)
		{
			cc = Builder.ToCarConstruction(BinderBuild.Example);
			cc.SetName("BinderBuildExample");
		}
		else if (LoadBuild != null)
		{
			cc = Builder.ParseToken(LoadBuild);
		}
		else if (AutoGenerate)
		{
			SetAutoBuildProperties();
			cc = AutoBuild.AutoCreateCarConstruction(GetAutoGenGameSize());
		}
		else cc = new CarConstruction();

		// The --name option overrides the name of every source, including the example.
		if (!string.IsNullOrWhiteSpace(Name))
		{
			cc.SetName(Name);
		}

		if (!OutputOnlyToken)
		{
			Out(cc.GetLabelWithFallbackName().Wrap("\"", "\"") ?? "");
			Out($"{cc.GetCost()}");
			Out();

			Render(cc, Detail);
			Out();
		}

		Out(cc.ToTokenWithFallbackName() ?? "");

		// Only the first matching save option runs; saving both takes precedence over image, then
		// file. The edit loop runs only when no save option is set.
		if (!OutputOnlyToken)
		{
			if (RenderBoth)
			{
				var name = PromptBuildName(cc);
				SaveText(cc, name);
				WriteImage(cc, name);
			}
			else if (RenderImage)
			{
				var name = PromptBuildName(cc);
				WriteImage(cc, name);
			}
			else if (RenderFile)
			{
				var name = PromptBuildName(cc);
				SaveText(cc, name);
			}
			else if (Interactive)
			{
				cc.Limit = null;
				await PromptBuild(cc);
			}
		}
	}

	/// <summary>
	/// Lays the binder slots out four per row, each card drawn for the side of its slot.
	/// </summary>
	private void Render (BinderBuild build, bool cardDetail)
	{
		foreach (string line in Utility.ToCellLines(Utility.ToTable(build.Slots().Chunk(4).Select(o => o.Select(s => Builder.ToCardDisplay(build[s.Position], s.Kind.Side, cardDetail, TechDisplay, Code)))), true)) Out(line);
	}

	private void Render (CarConstruction cc, bool cardDetail)
	{
		if (ListTable)
		{
			if (OneLineCards) RenderOneLineCards(cc);
			else RenderTable(cc);
		}
		else
		{
			// Falls back to plain card text when the construction cannot be expressed as a binder
			// build.
			var build = IsBinderBuild ? cc.ToBinderBuild() : null;
			if (build != null) Render(build, cardDetail);
			else RenderCards(cc, cardDetail);
		}
	}
	/// <summary>
	/// The single-space cells act as column gaps in a table drawn without vertical borders.
	/// </summary>
	private void RenderList (CarConstruction cc)
	{
		var list = Builder.Cards(cc).Select(o => new[] {
				o.Value.NameTitleString + " (" + o.Value.SetString + ")",
				" ",
				o.Value.TypeString??"",
				" ",
				$"{o.Key.NullIfDefault()}".PadRight(5),
				" ",
				o.Value.CostString??"" });

		string display = Utility.ToCell(Utility.ToTable(
				Utility.Join(Utility.ToCellLines(Utility.ToTable(list), true, Border.NoVertical))
			), true, Border.MinimalBox);
		Out(display);
	}
	private void RenderCards (CarConstruction cc, bool cardDetail)
	{
		Out(Builder.ToTextDisplay(cc, cardDetail, TechDisplay, Code));
	}
	private void RenderTable (CarConstruction cc)
	{
		Out(Builder.ToVehicleGuideTableText(cc, Code));
	}
	/// <summary>
	/// With --code, each line is prefixed with the card's code in brackets.
	/// </summary>
	private void RenderOneLineCards (CarConstruction cc)
	{
		var display = Builder.Cards(cc).Select(o => new[]
			{ $"{Builder.SideStringPrefix(o.Key, AbbreviatePlacement)}{o.Value.NameString} ({o.Value.SetString}) {o.Value.TypeString} {o.Value.CostString}" }
				.X(oo => Code ? oo.Prepend($"[{o.Value.Code}] ") : oo));

		Out(Utility.ToCellLines(Utility.ToTable(display), true));
	}

	private CardFilter GetCardFilter ()
	{
		var filter = Browser.GetCardFilter(Search, Ignore, ExcludeIncomplete, IncludeCustom);

		// The excluded message is printed only when exclusions exist; the included message is
		// always printed.
		if (Verbose)
		{
			if (filter.Excluded?.Any() ?? false) Out(filter.ExcludedMessage);
			Out(filter.IncludedMessage);
		}

		return filter;
	}

	private void SetAutoBuildProperties ()
	{
		// Filter options are assigned only on the first call and kept afterwards; the remaining
		// settings are copied again on every call.
		AutoBuild.FilterOptions.Value ??= new FilterOptions()
		{
			Search = Search,
			Ignore = Ignore,
			ExcludeIncomplete = ExcludeIncomplete,
			IncludeCustom = IncludeCustom,
		};
		AutoBuild.IgnoreNumberPerColorLimit = IgnoreNumberPerColorLimit;
		AutoBuild.IsBinderBuild = IsBinderBuild;
		AutoBuild.Out = Out;
		AutoBuild.Verbose = Verbose;
		AutoBuild.Weight = Weight;
		AutoBuild.WeightByNumberPerColor = WeightByNumberPerColor;
		AutoBuild.WeightByPointCostSquared = WeightByPointCostSquared;
	}
}
