/*
 * The "sim" command turns TCWB builds into cars and runs a batch of seeded games through
 * GameService. RunAsync checks the builds, folds the bot-rule option and exception arrays into
 * flag sets, expands build file references into tokens, and parses each build once. It then loops
 * once per simulation: it seeds the shared Random from that game's seed string, rebuilds the cars
 * with CreateCars, and calls Service.Setup and then Service.Play. CreateCars takes cars from the
 * eight default colors, reuses builds when there are fewer builds than players, and gives every
 * car the same base armor and speed.
 */
using System.Collections;
using System.Drawing;

using McMaster.Extensions.CommandLineUtils;

using Jallalio.CarWars.Services;
using Jallalio.CarWars.Simulation;

namespace Jallalio.CarWars.Commands;

[Command("sim",
         Description = "This will be really cool one day. Sorry, that day isn't today.\n",
         ResponseFileHandling = ResponseFileHandling.ParseArgsAsSpaceSeparated)]
public class SimProgram(GameService service,
                        CardBrowser browser,
                        CarBuilder builder,
                        MarkdownLogger logger,
                        IConsole console) : ConsoleCommand(console)
{
   /// <summary>
   /// Injected services are kept for the whole command; Service is reconfigured and replayed for
   /// every game in the batch.
   /// </summary>
   private GameService Service { get; } = service;
   private CardBrowser Browser { get; } = browser;
   private CarBuilder Builder { get; } = builder;
   private MarkdownLogger Logger { get; } = logger;

   [Option("-g|--game-name <NAME>",
           Description = "Base template name used for output files. (Default is \"game\".)\n")]
   public string FileName { get; set; } = "game";

   /// <summary>
   /// Each value from 0 up to this count becomes one game and one seed suffix in RunAsync, so zero
   /// or a negative value plays no games.
   /// </summary>
   [Option("-n|--sample-size <SAMPLESIZE>",
           Description =
@"Sample size (or number of simulated games) in the batch. This is where the sim command gets really interesting when combined with the Monte Carlo option. With a large enough sample size, margin of error (MoE) becomes smaller. 1000 is about +/-3.1%; however, 10000 is less than +/-1.0%. (Defaut sample size is 1 so you can validate other inputs first.)
")]
   public int NumberOfSimulations { get; set; } = 1;

   [Option("-o|--outdir <DIR>", Description = "Output directory.\n")]
   public string? OutDir { get; set; }

   [Option("-r|--max-rounds <MAXROUNDS>", Description = "Maximum number of rounds in a single game.\n")]
   public int MaxRounds { get; set; } = 100;

   /// <summary>
   /// Passed to the service, and also keeps every game in the batch on the same output file name
   /// instead of adding an index suffix.
   /// </summary>
   [Option("-m|--monte-carlo",
           Description = "Enables Monte Carlo simulation batch mode. Results from the batch are appended to a CSV output file.\n")]
   public bool MonteCarloMode { get; set; }

   /// <summary>
   /// When null, CreateCars uses the number of builds, and the count is passed through Bound(2, 8).
   /// </summary>
   [Option("-p|--players <NUMPLAYERS>",
           Description =
@"Number of players. Can be different than the number of builds, but then the sim just reuses or ignores builds. (Defaults to 2 or the number of builds, whichever is greater.)
")]
   public int? PlayerCount { get; set; }

   /// <summary>
   /// Player index modulo the array length picks the team, so two names with four players give
   /// teams A, B, A, B.
   /// </summary>
   [Option("-t|--team <TEAMNAME>",
           CommandOptionType.MultipleValue,
           Description =
@"Team names for players. (Optional, but requires 2 or more when specified.)
")]
   public string[]? Teams { get; set; }

   [Option("-oa|--override-armor <ARMOR>",
           Description =
@"Overrides the starting armor level for all players. Useful for changing the default based on individual builds.
")]
   public int? ArmorOverride { get; set; }

   [Option("-os|--override-speed <SPEED>",
           Description = "Overrides the starting speed for all players. (Default is 2.)\n")]
   public int? SpeedOverride { get; set; }

   [Option("-a|--table-size <SIZE>",
           Description =
@"Size of table used for playfield. Might help analyze ranged weapons, collision builds, etc. When enabled, the smaller playmat option generates video output faster.
")]
   public GameTableSize TableSize { get; set; }

   [Option("--video",
           Description =
@"Enables gameplay video generation. Produces an animated GIF and will create an MP4 if FFmpeg is installed. Time-consuming and needs more disk space, but the output looks cool!
")]
   public bool Video { get; set; }

   /// <summary>
   /// The default is a single element that ORs every listed flag except BonusToken, so aggregating
   /// it yields the standard set.
   /// </summary>
   [Option("-b|--bot-rules <RULE>",
           Description =
@"Bot rules modifications. Default follows ""Standard"" rules and excludes the ""BonusToken"" rule. (Multiple can be specified.)

""BaseRules"" - Base bot rules.
""BonusToken"" - Bot Out of Control ""BONUS"" token rule.
""Standard"" - Base bot rules and standard personality options.
""Desperate"" - Desperate bot personality.
""Aggressive"" - Aggressive bot personality.
""Balanced"" - Balanced bot personality.
""Defensive"" - Defensive bot personality.
""CharlesDeMar"" - ""Go that way REALLY FAST. If something gets in your way, TURN.""
""GoodDog"" - ""Sit, Ubu, Sit. Good dog!""

")]
   public BotRules[] BotRuleOptions { get; set; } = [BotRules.BaseRules | BotRules.Desperate | BotRules.Aggressive | BotRules.Balanced | BotRules.Defensive | BotRules.Standard | BotRules.CharlesDeMar | BotRules.GoodDog];

   /// <summary>
   /// The default single element is zero, so its complement masks nothing out of the options.
   /// </summary>
   [Option("-B|--except-bot-rules <RULE>",
           Description =
@"Bot rules exceptions. (Multiple can be specified.)

")]
   public BotRules[] BotRuleExceptions { get; set; } = [default];

   /// <summary>
   /// Holds the combined shared rule set that RunAsync computes from the non-numbered options.
   /// </summary>
   BotRules BotRules { get; set; }

   /// <summary>
   /// Numbered options override the shared options for one player; when null, that player falls
   /// back to the shared array.
   /// </summary>
   [Option("-b1|--bot-rules-1 <RULE>",
           ShowInHelpText = false)]
   public BotRules[]? BotRuleOptions1 { get; set; }

   [Option("-B1|--except-bot-rules-1 <RULE>",
           ShowInHelpText = false)]
   public BotRules[]? BotRuleExceptions1 { get; set; }

   [Option("-b2|--bot-rules-2 <RULE>",
           ShowInHelpText = false)]
   public BotRules[]? BotRuleOptions2 { get; set; }

   [Option("-B2|--except-bot-rules-2 <RULE>",
           ShowInHelpText = false)]
   public BotRules[]? BotRuleExceptions2 { get; set; }

   [Option("-b3|--bot-rules-3 <RULE>",
           ShowInHelpText = false)]
   public BotRules[]? BotRuleOptions3 { get; set; }

   [Option("-B3|--except-bot-rules-3 <RULE>",
           ShowInHelpText = false)]
   public BotRules[]? BotRuleExceptions3 { get; set; }

   [Option("-b4|--bot-rules-4 <RULE>",
           ShowInHelpText = false)]
   public BotRules[]? BotRuleOptions4 { get; set; }

   [Option("-B4|--except-bot-rules-4 <RULE>",
           ShowInHelpText = false)]
   public BotRules[]? BotRuleExceptions4 { get; set; }

   [Option("-b5|--bot-rules-5 <RULE>",
           ShowInHelpText = false)]
   public BotRules[]? BotRuleOptions5 { get; set; }

   [Option("-B5|--except-bot-rules-5 <RULE>",
           ShowInHelpText = false)]
   public BotRules[]? BotRuleExceptions5 { get; set; }

   [Option("-b6|--bot-rules-6 <RULE>",
           ShowInHelpText = false)]
   public BotRules[]? BotRuleOptions6 { get; set; }

   [Option("-B6|--except-bot-rules-6 <RULE>",
           ShowInHelpText = false)]
   public BotRules[]? BotRuleExceptions6 { get; set; }

   [Option("-b7|--bot-rules-7 <RULE>",
           ShowInHelpText = false)]
   public BotRules[]? BotRuleOptions7 { get; set; }

   [Option("-B7|--except-bot-rules-7 <RULE>",
           ShowInHelpText = false)]
   public BotRules[]? BotRuleExceptions7 { get; set; }

   [Option("-b8|--bot-rules-8 <RULE>",
           ShowInHelpText = false)]
   public BotRules[]? BotRuleOptions8 { get; set; }

   [Option("-B8|--except-bot-rules-8 <RULE>",
           ShowInHelpText = false)]
   public BotRules[]? BotRuleExceptions8 { get; set; }

   /// <summary>
   /// Eight entries, one per player slot, indexed by the zero-based player index in CreateCar.
   /// </summary>
   BotRules[]? BotRulesByPlayer { get; set; }

   [Argument(0, "BUILD [BUILD [...]]",
             Description =
@"TCWB builds for simulation in TCWB value format or a *.tcwb file reference. Supports multiple.
")]
   public string[]? Builds { get; set; }

   protected override async Task RunAsync()
   {
      await Task.Yield(); // "fix" console colors

      if (RedactedUtility.IfRedacted(false, true))
      {
         Out("Sorry, that day STILL isn't today. (Ahhh...help text flashback humor.)");
      }
      else
      {
         Logger.Verbose = Verbose;

         // Exits before any rule or build parsing when no builds are given.
         if (Builds == null || Builds.Length == 0)
         {
            Out("No builds.");
            return;
         }

         // Options are ORed together and the ORed exceptions are removed, so options [Aggressive,
         // GoodDog] with exceptions [GoodDog] give Aggressive. Aggregate needs at least one
         // element in each array or it throws.
         BotRules = BotRuleOptions.Aggregate((a, b) => a | b) & ~BotRuleExceptions.Aggregate((a, b) => a | b);
         // Options and exceptions fall back to the shared arrays independently, so giving only -B3
         // still uses the shared -b options for player 3.
         BotRulesByPlayer =
         [
            (BotRuleOptions1 ?? BotRuleOptions).Aggregate((a, b) => a | b) & ~(BotRuleExceptions1 ?? BotRuleExceptions).Aggregate((a, b) => a | b),
            (BotRuleOptions2 ?? BotRuleOptions).Aggregate((a, b) => a | b) & ~(BotRuleExceptions2 ?? BotRuleExceptions).Aggregate((a, b) => a | b),
            (BotRuleOptions3 ?? BotRuleOptions).Aggregate((a, b) => a | b) & ~(BotRuleExceptions3 ?? BotRuleExceptions).Aggregate((a, b) => a | b),
            (BotRuleOptions4 ?? BotRuleOptions).Aggregate((a, b) => a | b) & ~(BotRuleExceptions4 ?? BotRuleExceptions).Aggregate((a, b) => a | b),
            (BotRuleOptions5 ?? BotRuleOptions).Aggregate((a, b) => a | b) & ~(BotRuleExceptions5 ?? BotRuleExceptions).Aggregate((a, b) => a | b),
            (BotRuleOptions6 ?? BotRuleOptions).Aggregate((a, b) => a | b) & ~(BotRuleExceptions6 ?? BotRuleExceptions).Aggregate((a, b) => a | b),
            (BotRuleOptions7 ?? BotRuleOptions).Aggregate((a, b) => a | b) & ~(BotRuleExceptions7 ?? BotRuleExceptions).Aggregate((a, b) => a | b),
            (BotRuleOptions8 ?? BotRuleOptions).Aggregate((a, b) => a | b) & ~(BotRuleExceptions8 ?? BotRuleExceptions).Aggregate((a, b) => a | b),
         ];

         // Invalid file name characters are stripped; a name left empty or only whitespace falls
         // back to "game".
         FileName = FileName?.RemoveAny(Path.GetInvalidFileNameChars()).NullIfWhitespace() ?? "game";

         // Expand/substitute complete saved builds on a filename reference.
         for (var i = 0; i < Builds.Length; i++)
         {
            // Matching is case-insensitive; if the file yields no tokens, the reference stays as
            // it is and goes to ParseToken unchanged.
            if (Builds[i].EndsWithAny(StringComparison.OrdinalIgnoreCase, ".tcwb", ".tcwb.txt"))
            {
               var tokens = CarConstruction.TokensFromFile(Builds[i]).ToArray();
               if (tokens.Any())
               {
                  Builds[i] = tokens.Join(" ");
               }
            }
         }

         // One parsed construction per build, in argument order; CreateCar later picks from this
         // array by player index.
         var cc = Builds.Select(o => Builder.ParseToken(o)).ToArray();

         Service.MaxRoundCount = MaxRounds;
         Service.IsMonteCarloMode = MonteCarloMode;

         // Index 0 gives a null suffix, so the first seed is RandomSeed itself; later seeds read
         // RandomSeed+1, RandomSeed+2 and so on.
         var range = Enumerable.Range(0, NumberOfSimulations)
                               .Select(o => RandomSeed + o.NullIfDefault()?.ToString("+#"));

         // The KeepAwake object lives for the whole batch and is disposed after the loop; each
         // finished game nudges it.
         using var awake = new KeepAwake();
         foreach (var seed in range.Indexed())
         {
            // The seed string is hashed to an int, so the same seed string always gives the same
            // Random seed for that game.
            Static<Random>.Init(() => StringUtility.ToMD5HashInt32(seed.Value)
                                                   .X(o => new Random(o)));
            // Cars are rebuilt for every game so armor and speed start fresh rather than carrying
            // over from the previous game.
            var cars = CreateCars(cc);
            // Outside Monte Carlo mode the first game uses the plain name and later games add
            // "-1", "-2", so a batch of three writes game, game-1, game-2.
            var fileName = FileName + (MonteCarloMode ? "" : seed.Index.NullIfDefault()?.ToString("-#") ?? "");
            // The extension is ".gif" only when video output is enabled; otherwise ".invalid" is
            // appended.
            Service.Setup(seed.Value, Path.Combine(OutDir ?? "", fileName + (Video ? ".gif" : ".invalid")), TableSize, cars);
            Service.Play();
            awake.Nudge();
         }
      }
   }

   /// <summary>
   /// These eight slots are the only source of players, so no more than eight cars can ever be
   /// created.
   /// </summary>
   static IEnumerable<(string Name, string Team, Color Color)> Defaults
   {
      get
      {
         yield return ("Red", "Red", Car.Red);
         yield return ("Yellow", "Yellow", Car.Yellow);
         yield return ("Blue", "Blue", Car.Blue);
         yield return ("Green", "Green", Car.Green);
         yield return ("Orange", "Orange", Car.Orange);
         yield return ("Purple", "Purple", Car.Purple);
         yield return ("Brown", "Brown", Car.Brown);
         yield return ("Gray", "Gray", Car.Gray);
      }
   }

   /// <summary>
   /// Yields lazily, so the Take in CreateCars decides how many cars are actually constructed.
   /// </summary>
   IEnumerable<Car> Cars(CarConstruction[] cc)
   {
      foreach (var o in Defaults.Indexed())
      {
         yield return CreateCar(cc, o.Value.Name, o.Value.Team, o.Index, o.Value.Color);
      }
   }

   /// <summary>
   /// Number is one-based. Builds repeat modulo their count, so with three players and two builds
   /// the third car uses build 0. A null per-player rule array gives no bot rules.
   /// </summary>
   Car CreateCar(CarConstruction[] cc, string name, string team, int index, Color color) => new(new BotPlayer
                                                                                                {
                                                                                                  Number = index + 1,
                                                                                                  Name = name,
                                                                                                  Team = new Team { Name = Teams?[index % Teams.Length] ?? team },
                                                                                                  BotRules = this.BotRulesByPlayer?[index] ?? default
                                                                                                }, color, cc[index % cc.Length]);

   /// <summary>
   /// Cars start on equal footing: a common armor base plus any armor from each car's own cards,
   /// and one shared speed.
   /// </summary>
   Car[] CreateCars(CarConstruction[] cc)
   {
      // With two builds and no -p this takes two cars; with -p 5 and two builds it takes five cars
      // that alternate the two builds.
      var cars = Cars(cc).Take((PlayerCount ?? cc.Length).Bound(2, 8)).ToArray();
      // Without an override, the base is the highest armor cost among the chosen builds, so every
      // car starts level with the best-armored one.
      var leadArmor = (ArmorOverride ?? cars.Max(o => o.Build.GetCost().Armor)).Bound(0, 12);
      var leadSpeed = (SpeedOverride ?? 2).Bound(0, 5);

      foreach (var car in cars)
      {
         // Extra armor is summed from each card's rules for the ModificationsAndFinance step and
         // added on top of the shared base.
         var armorUp = car.State.AllCards().Sum(o => o.Value.Card.GetRules(RoundSequence.ModificationsAndFinance, null)
                                                       .ExtraArmor);
         // With a base of 6 and two extra armor from cards, all four sides start at level 8.
         var bankArmor = (ArmorLevel)(leadArmor + armorUp);
         car.Dashboard.FrontArmor = bankArmor;
         car.Dashboard.BackArmor = bankArmor;
         car.Dashboard.LeftArmor = bankArmor;
         car.Dashboard.RightArmor = bankArmor;
         // Speed is the same for every car: the override if given, otherwise 2, passed through
         // Bound(0, 5).
         car.Dashboard.Speed = (SpeedLevel)leadSpeed;
      }

      return cars;
   }
}
