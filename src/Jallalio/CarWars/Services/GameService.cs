using System.Diagnostics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;
using Jallalio.CarWars.Cards;
using Jallalio.CarWars.Rules;
using Jallalio.CarWars.Simulation;

namespace Jallalio.CarWars.Services;

/// <summary>
/// Plays a simple game of the builds: each round every car picks a personality, moves, then fires
/// each weapon that bears on its target. Hits less the defender's skid/shield icons go to the
/// armor of the side hit, then past it to the power plant and an internal damage card. A car is
/// out when its power plant is gone; the game ends when one team is left or at the round limit.
/// </summary>
public class GameService
{
    /// <summary>
    /// Frames keep a one-unit margin on every side of the table.
    /// </summary>
    private const int PixelsPerUnit = 12;

    private DiceRoller Roller { get; }
    private MarkdownLogger Logger { get; }

    private string seed = "";
    private string path = "";
    /// <summary>
    /// The side of the square table in units; X and Y both run from 0 to size.
    /// </summary>
    private double size;
    private Car[] cars = [];
    private readonly List<Image<Rgba32>> frames = [];

    public GameService(DiceRoller roller, MarkdownLogger logger)
    {
        Roller = roller;
        Logger = logger;
    }

    /// <summary>
    /// Play stops after this many rounds even when several teams are still running.
    /// </summary>
    public int MaxRoundCount { get; set; } = 100;
    public bool IsMonteCarloMode { get; set; }

    /// <summary>
    /// Places the cars evenly round the table, facing its centre.
    /// </summary>
    public void Setup(string seed, string path, GameTableSize tableSize, Car[] cars)
    {
        this.seed = seed;
        this.path = path;
        this.cars = cars;
        // Playmat gives 20, Table gives 48, and any other size gives 32.
        size = tableSize switch { GameTableSize.Playmat => 20, GameTableSize.Table => 48, _ => 32 };
        for (int i = 0; i < cars.Length; i++)
        {
            // For example, 4 cars on a 32 table sit 12.8 units from the centre (16, 16); car 0
            // starts at (28.8, 16) with heading 180, facing the centre.
            double angle = 2 * Math.PI * i / cars.Length;
            cars[i].X = size / 2 + Math.Cos(angle) * size * 0.4;
            cars[i].Y = size / 2 + Math.Sin(angle) * size * 0.4;
            cars[i].Heading = Normalize(angle * 180 / Math.PI + 180);
        }
    }

    /// <summary>
    /// C# % keeps the sign, so the added 360 and the second % are needed: -30 gives 330, and 725
    /// gives 5.
    /// </summary>
    private static double Normalize(double degrees) => ((degrees % 360) + 360) % 360;

    /// <summary>
    /// The bearing from one car to another, relative to the first car's heading (0 ahead, 90 right).
    /// </summary>
    private static double Bearing(Car from, Car to) => Normalize(Math.Atan2(to.Y - from.Y, to.X - from.X) * 180 / Math.PI - from.Heading);

    /// <summary>
    /// Four 90-degree arcs. The boundaries resolve as 45 to Front, 135 to Right, 225 to Rear and
    /// 315 to Left.
    /// </summary>
    private static Sides SideOf(double bearing) => bearing switch
    {
        <= 45 or > 315 => Sides.Front,
        <= 135 => Sides.Right,
        <= 225 => Sides.Rear,
        _ => Sides.Left,
    };

    private static double Distance(Car a, Car b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static double Range(Card card) => card.Subtype switch
    {
        CardSubtype.Ram => 2,
        CardSubtype.Dropped => 3,
        CardSubtype.Flamer or CardSubtype.Sprayer or CardSubtype.Grenade => 5,
        _ => card.Type == CardType.Sidearm ? 5 : 12,
    };

    /// <summary>
    /// Sums one rule value over the rules each of the car's cards gives for that sequence and car.
    /// </summary>
    private int Dice(Car car, RoundSequence sequence, Func<CardRules, int> rule) =>
        car.State.AllCards().Sum(o => rule(o.Value.Card.GetRules(sequence, car)));

    /// <summary>
    /// Teams are compared by name.
    /// </summary>
    private IEnumerable<Car> Enemies(Car car) => cars.Where(o => !o.IsOut && o.Player.Team.Name != car.Player.Team.Name);

    /// <summary>
    /// The personality for this round: by the situation with Standard, otherwise evenly among the
    /// enabled ones; none enabled leaves the base rules.
    /// </summary>
    private BotRules Personality(Car car)
    {
        // Standard and BaseRules are never returned from this list; Standard only switches to
        // weighted choice.
        BotRules[] enabled = new[] { BotRules.Desperate, BotRules.Aggressive, BotRules.Balanced, BotRules.Defensive, BotRules.CharlesDeMar, BotRules.GoodDog }
            .Where(o => car.Player.BotRules.HasFlag(o)).ToArray();
        if (enabled.Length == 0) return BotRules.BaseRules;
        if (car.Player.BotRules.HasFlag(BotRules.Standard))
        {
            // A car is exposed when any one side's armor is 0.
            bool exposed = new[] { car.Dashboard.FrontArmor, car.Dashboard.BackArmor, car.Dashboard.LeftArmor, car.Dashboard.RightArmor }.Any(o => (int)o == 0);
            BotRules[] fitting = enabled.Where(o => o != BotRules.Desperate || exposed).ToArray();
            // Exposed with Desperate, Defensive and Aggressive enabled gives weights 4, 2 and 1,
            // so Desperate has 4/7. A null pick, for example when only Desperate is enabled and
            // the car is not exposed, gives BaseRules.
            return fitting.Select(o => new { Rule = o }).RandomElementByWeight(o => o.Rule switch
            {
                BotRules.Desperate => 4,
                BotRules.Defensive => exposed ? 2 : 1,
                BotRules.Aggressive or BotRules.Balanced => exposed ? 1 : 3,
                _ => 0.25,
            })?.Rule ?? BotRules.BaseRules;
        }
        // Without Standard, each enabled personality is equally likely.
        return enabled[Static<Random>.Do(r => r.Next(enabled.Length))];
    }

    private void Move(Car car, BotRules personality, Car target)
    {
        int speed = (int)car.Dashboard.Speed;
        // BaseRules falls to the default branch and keeps the current speed.
        speed = personality switch
        {
            BotRules.Desperate or BotRules.CharlesDeMar => 5,
            BotRules.Aggressive => speed + 1,
            BotRules.Balanced => 3,
            BotRules.Defensive => speed - 1,
            BotRules.GoodDog => 0,
            _ => speed,
        };
        // The result goes through Bound(0, 5), and a car with no tires left does not move.
        speed = (int)car.Dashboard.Tires == 0 ? 0 : speed.Bound(0, 5);
        car.Dashboard.Speed = (SpeedLevel)speed;

        double bearing = Bearing(car, target);
        // Turns the bearing into a signed turn: 270 becomes -90, a left turn; 100 stays 100 and is
        // clamped to 90 below.
        double turn = bearing > 180 ? bearing - 360 : bearing;
        // With under 4 total armor, a Defensive car turns away from its target: a turn of 30
        // becomes -150, then clamps to -90.
        if (personality == BotRules.Defensive && car.TotalArmor < 4) turn = turn > 0 ? turn - 180 : turn + 180;
        // Turns 90 only when another living car within 3 units is in its front arc; otherwise it
        // goes straight.
        if (personality == BotRules.CharlesDeMar) turn = cars.Any(o => o != car && !o.IsOut && Distance(car, o) < 3 && SideOf(Bearing(car, o)) == Sides.Front) ? 90 : 0;
        car.Heading = Normalize(car.Heading + Math.Clamp(turn, -90, 90));
        // The car moves speed units along its new heading.
        double x = car.X + Math.Cos(car.Heading * Math.PI / 180) * speed, y = car.Y + Math.Sin(car.Heading * Math.PI / 180) * speed;
        // At the edge of the table the car stops there and turns round.
        if (x < 0 || y < 0 || x > size || y > size) car.Heading = Normalize(car.Heading + 180);
        car.X = Math.Clamp(x, 0, size);
        car.Y = Math.Clamp(y, 0, size);
        Logger.Log($"- {car} {personality}: speed {speed}, to ({car.X:0.0}, {car.Y:0.0}) heading {car.Heading:0}");
    }

    private void Attack(Car attacker, Car defender, CardState weapon, Sides mount)
    {
        // PlayRound passes only WeaponCard entries here.
        var card = (WeaponCard)weapon.Card;
        double bearing = Bearing(attacker, defender);
        // A weapon with no side fires in any direction; a mounted one needs the defender inside
        // its mount's arc.
        bool bears = mount == Sides.None || SideOf(bearing) == mount;
        // && binds tighter than ||: a weapon is skipped when its durability is used up on a card
        // that has durability, when it does not bear, or when the defender is out of range.
        if (weapon.Durability <= 0 && card.Durability != null || !bears || Distance(attacker, defender) > Range(card)) return;

        // For example, 1 extra die from card rules plus 1 bonus token appends "+2R".
        int extra = Dice(attacker, RoundSequence.Combat, o => o.ExtraAttackDice) + attacker.BonusTokens;
        RollRequest attack = RollRequest.Parse($"{card.AttackDice}" + (extra > 0 ? $"+{extra}R" : ""));
        // Tokens are cleared on every attack, whether or not any were held.
        attacker.BonusTokens = 0;
        RollResult hit = Roller.Roll(attack);
        // Speed gives a die per two levels: speed 5 gives 2 dice, speed 1 gives none. With zero
        // dice, nothing is rolled and the defence has an empty result.
        int defenceDice = (int)defender.Dashboard.Speed / 2 + Dice(defender, RoundSequence.Combat, o => o.ExtraDefenseDice);
        RollResult defence = defenceDice > 0 ? Roller.Roll(RollRequest.Parse($"{defenceDice}K")) : new RollResult();
        int damage = Math.Max(0, card.GetDamage(hit.IconCount) - defence.IconCount.SkidShield);
        // A roll with no hit icons earns a token only for cars whose bot rules include BonusToken.
        if (hit.IconCount.Hit == 0 && attacker.Player.BotRules.HasFlag(BotRules.BonusToken)) attacker.BonusTokens++;

        // The side is taken from the defender's view: an attacker straight behind hits Rear.
        Sides side = SideOf(Bearing(defender, attacker));
        Logger.Log($"- {attacker} fires {card.NameString} ({attack}) at {defender}'s {side}: {hit.IconCount} against {defence.IconCount}, {damage} damage");
        Logger.Dice($"attack {string.Join(" ", attack.Explain().Zip(attack.Explain(hit.DiceSet), (c, f) => $"{c.ToDisplayValue()}[{f?.ToDisplayValue()?.Trim()}]"))}");
        if (damage > 0) Damage(defender, side, damage);
    }

    /// <summary>
    /// The side's armor takes the damage first; of what gets past it, a structure card with
    /// durability left absorbs one point, and the rest hits the power plant and draws an internal
    /// damage card.
    /// </summary>
    internal void Damage(Car car, Sides side, int damage)
    {
        var d = car.Dashboard;
        // None and Right both use the right armor.
        int armor = side switch { Sides.Front => (int)d.FrontArmor, Sides.Rear => (int)d.BackArmor, Sides.Left => (int)d.LeftArmor, _ => (int)d.RightArmor };
        // Armor 3 against damage 5 leaves 0 armor with 2 through; armor 5 against damage 3 leaves
        // 2 with 0 through.
        int left = Math.Max(0, armor - damage), through = Math.Max(0, damage - armor);
        switch (side)
        {
            case Sides.Front: d.FrontArmor = (ArmorLevel)left; break;
            case Sides.Rear: d.BackArmor = (ArmorLevel)left; break;
            case Sides.Left: d.LeftArmor = (ArmorLevel)left; break;
            default: d.RightArmor = (ArmorLevel)left; break;
        }
        if (through == 0) return;

        // Only the first structure card with durability left absorbs, and only one point.
        CardState? structure = car.State.AllCards().Select(o => o.Value).FirstOrDefault(o => o.Card.Type == CardType.Structure && o.Durability > 0);
        if (structure != null)
        {
            structure.Durability--;
            through--;
            Logger.Log($"  - {car}'s {structure.Card.NameString} takes a hit");
        }
        if (through == 0) return;
        // The internal damage card is drawn with RandomElementByWeight from the cards of the
        // build's game size.
        GameSizeType game = car.Build.GetCost().Size;
        InternalDamageCard? drawn = InternalDamageCard.Cards.Where(o => o.GameSize == game).ToArray().RandomElementByWeight();
        // The power plant loses the points that got through plus the card's loss, floored at 0: 2
        // through with Engine Fire costs 4. Tires and speed lose only the card's amounts, so Spin
        // Out's 5 takes any speed to 0.
        d.PowerPlant = (PowerPlantLevel)Math.Max(0, (int)d.PowerPlant - through - (drawn?.PowerPlant ?? 0));
        d.Tires = (TiresLevel)Math.Max(0, (int)d.Tires - (drawn?.Tires ?? 0));
        d.Speed = (SpeedLevel)Math.Max(0, (int)d.Speed - (drawn?.Speed ?? 0));
        Logger.Log($"  - {through} through to {car}'s power plant; internal damage: {drawn?.Name}: {drawn?.Effect}{(car.IsOut ? $" **{car.Player.Name} is out.**" : "")}");
    }

    /// <summary>
    /// One round: movement, then attacks; cars that are out take no turn. True when the game is over.
    /// </summary>
    internal bool PlayRound(int round)
    {
        Logger.Log("");
        Logger.Log($"## Round {round}");
        // Personalities are chosen once, before anyone moves, and reused for the attack phase.
        var turns = cars.Where(o => !o.IsOut).Select(o => (Car: o, Personality: Personality(o))).ToArray();
        foreach (var (car, personality) in turns)
        {
            Car? target = Target(car, personality);
            if (target != null) Move(car, personality, target);
        }
        // A car put out earlier in this attack phase does not fire.
        foreach (var (car, personality) in turns.Where(o => !o.Car.IsOut))
        {
            // Targets are chosen again because movement changed the distances.
            Car? target = Target(car, personality);
            if (target == null) continue;
            foreach (var (mount, weapon) in car.State.AllCards().Where(o => o.Value.Card is WeaponCard))
                if (!target.IsOut) Attack(car, target, weapon, mount);
        }
        // Also true when no car is left.
        return cars.Where(o => !o.IsOut).Select(o => o.Player.Team.Name).Distinct().Count() <= 1;
    }

    /// <summary>
    /// Desperate goes for the least total armor, breaking ties by distance; every other personality
    /// goes for the nearest enemy.
    /// </summary>
    private Car? Target(Car car, BotRules personality) => personality == BotRules.Desperate
        ? Enemies(car).OrderBy(o => o.TotalArmor).ThenBy(o => Distance(car, o)).FirstOrDefault()
        : Enemies(car).OrderBy(o => Distance(car, o)).FirstOrDefault();

    public void Play()
    {
        Logger.Start();
        frames.Clear();
        Logger.Log($"# Game {seed}");
        Logger.Log("");
        Logger.Log($"- Seed: `{seed}` (replay with `--seed {seed}`)");
        Logger.Log($"- Table: {size} x {size}, at most {MaxRoundCount} rounds");
        Logger.Log("");
        Logger.Log("| Player | Team | Bot rules | Build | Cost | Token | Dashboard |");
        Logger.Log("| --- | --- | --- | --- | --- | --- | --- |");
        foreach (Car car in cars)
            Logger.Log($"| {car.Player.Number} {car.Player.Name} | {car.Player.Team.Name} | {car.Player.BotRules} | {car.Build.GetLabelWithFallbackName()} | {car.Build.GetCost()} | `{car.Build.ToTokenWithFallbackName()}` | `{car.Dashboard.ToToken()}` |");

        int round = 0;
        bool over = false;
        // Frame 0 shows the starting positions before any round.
        bool video = path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);
        if (video) Frame(0);
        while (!over && round < MaxRoundCount)
        {
            // The pre-increment makes round equal to the number of rounds played.
            over = PlayRound(++round);
            if (video) Frame(round);
        }

        string[] teams = cars.Where(o => !o.IsOut).Select(o => o.Player.Team.Name).Distinct().ToArray();
        // There is a winner only when exactly one team is left.
        string winner = teams.Length == 1 ? teams[0] : "";
        Logger.Log("");
        Logger.Log("## Result");
        Logger.Log("");
        Logger.Log(winner != "" ? $"Team {winner} wins after {round} rounds." : teams.Length == 0 ? $"No car is left after {round} rounds." : $"No winner after {round} rounds.");
        foreach (Car car in cars) Logger.Log($"- {car}: {(car.IsOut ? "out" : "running")}, {car.Dashboard.ToToken()}");

        if (IsMonteCarloMode) AppendCsv(round, winner);
        else Logger.Save(Path.ChangeExtension(path, ".md"));
        if (video) SaveVideo();
    }

    private void AppendCsv(int round, string winner)
    {
        string csv = Path.ChangeExtension(path, ".csv");
        if (Path.GetDirectoryName(Path.GetFullPath(csv)) is string dir) Directory.CreateDirectory(dir);
        string[] columns = ["Player", "Team", "Out", "Power", "Front", "Back", "Left", "Right", "Tires", "Speed"];
        var lines = new List<string>();
        // The header is written only when the file is new, so its columns fit only later runs with
        // the same number of cars. With 2 cars, the header runs Seed, Rounds, Winner, Player1 to
        // Speed1, then Player2 to Speed2.
        if (!File.Exists(csv))
            lines.Add(string.Join(",", new[] { "Seed", "Rounds", "Winner" }.Concat(cars.Select((_, i) => i + 1).SelectMany(n => columns.Select(c => $"{c}{n}")))));
        lines.Add(string.Join(",", new[] { seed, $"{round}", winner }.Concat(cars.SelectMany(o => new[]
        {
            o.Player.Name, o.Player.Team.Name, $"{o.IsOut}", $"{(int)o.Dashboard.PowerPlant}", $"{(int)o.Dashboard.FrontArmor}", $"{(int)o.Dashboard.BackArmor}",
            $"{(int)o.Dashboard.LeftArmor}", $"{(int)o.Dashboard.RightArmor}", $"{(int)o.Dashboard.Tires}", $"{(int)o.Dashboard.Speed}",
        }))));
        File.AppendAllLines(csv, lines);
    }

    /// <summary>
    /// A frame of the table: each car a square in its colour with a line for its heading.
    /// </summary>
    private void Frame(int round)
    {
        // A 32 table gives 32 * 12 + 24 = 408 pixels square.
        int pixels = (int)size * PixelsPerUnit + 2 * PixelsPerUnit;
        var image = new Image<Rgba32>(pixels, pixels, Color.ParseHex("3A3A3A").ToPixel<Rgba32>());
        void Fill(Rgba32 color, int x, int y, int w, int h)
        {
            for (int i = Math.Max(0, x); i < Math.Min(pixels, x + w); i++)
                for (int j = Math.Max(0, y); j < Math.Min(pixels, y + h); j++) image[i, j] = color;
        }
        Rgba32 white = Color.White.ToPixel<Rgba32>();
        // Draws the round label character by character, 8 pixels apart from (4, 2), with
        // Renderer.Draw calling Fill.
        foreach (var (c, i) in $"ROUND {round}".Select((c, i) => (c, i)))
            Renderer.Draw(c, 4 + i * 8, 2, (x, y, w, h) => Fill(white, x, y, w, h));
        foreach (Car car in cars)
        {
            // The +1 shifts past the margin. Each car is a 12-pixel square centred on its
            // position, and its heading is a row of 2-pixel dots 6 to 13 pixels out.
            int x = (int)((car.X + 1) * PixelsPerUnit), y = (int)((car.Y + 1) * PixelsPerUnit);
            Rgba32 color = (car.IsOut ? Color.Black : car.Color).ToPixel<Rgba32>();
            Fill(color, x - 6, y - 6, 12, 12);
            for (int step = 6; step < 14; step++)
                Fill(white, x + (int)(Math.Cos(car.Heading * Math.PI / 180) * step), y + (int)(Math.Sin(car.Heading * Math.PI / 180) * step), 2, 2);
        }
        // A GIF frame delay of 50 hundredths of a second, so each round shows for half a second.
        image.Frames.RootFrame.Metadata.GetGifMetadata().FrameDelay = 50;
        frames.Add(image);
    }

    /// <summary>
    /// The frames as an animated GIF at the path, and an MP4 beside it when ffmpeg is on the PATH.
    /// </summary>
    private void SaveVideo()
    {
        using Image<Rgba32> gif = frames[0];
        // Each later frame's root frame is copied into the first image and its source is disposed;
        // the using disposes the first image.
        foreach (var frame in frames.Skip(1))
        {
            gif.Frames.AddFrame(frame.Frames.RootFrame);
            frame.Dispose();
        }
        // A repeat count of 0 makes the GIF loop forever.
        gif.Metadata.GetGifMetadata().RepeatCount = 0;
        if (Path.GetDirectoryName(Path.GetFullPath(path)) is string dir) Directory.CreateDirectory(dir);
        gif.SaveAsGif(path);
        frames.Clear();

        // Looks for a file named exactly "ffmpeg" in each PATH directory.
        bool ffmpeg = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Any(o => File.Exists(Path.Combine(o, "ffmpeg")));
        if (!ffmpeg) return;
        // -y overwrites an existing MP4. The scale filter rounds both dimensions down to even
        // numbers, as yuv420p needs, and the call waits so the MP4 is written before Play returns.
        using var process = Process.Start(new ProcessStartInfo("ffmpeg", ["-y", "-loglevel", "error", "-i", path, "-pix_fmt", "yuv420p", "-vf", "scale=trunc(iw/2)*2:trunc(ih/2)*2", Path.ChangeExtension(path, ".mp4")])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        });
        process?.WaitForExit();
    }
}
