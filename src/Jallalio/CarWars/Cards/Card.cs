using System.Text;
using Jallalio.CarWars.Simulation;

namespace Jallalio.CarWars.Cards;

/// <summary>
/// One entry of the catalogue file (cards.json).
/// </summary>
public record CardData(CardSet Set, string Name, string Title, CardType Type, CardSubtype? Sub = null, int TL = 0,
                       TechCapabilities Cap = TechCapabilities.None, int? BP = null, int? CP = null, int? Dur = null, int N = 1,
                       Restriction[]? R = null, string? Dice = null, int Plus = 0, string? Fx = null, int Armor = 0,
                       int Def = 0, int Atk = 0, bool Inc = false, bool Extra = false);

public class Card
{
    // The obfuscated rules text is made of these letters only; no card stores its rules text.
    private const string Phrase = "therightofwaygoestothebiggestguns";
    protected const int Width = 26;

    public Card(CardData data)
    {
        Data = data;
        Id = new Id<Card>($"{data.Set}.{data.Name}");
        Code = Convert.ToHexStringLower(StringUtility.ToMD5Hash(Id.Value), 0, 2);
    }

    protected CardData Data { get; }
    public Id<Card> Id { get; }
    public string Code { get; }
    public CardSet Set => Data.Set;
    public CardType Type => Data.Type;
    public CardSubtype? Subtype => Data.Sub;
    public TechLevel TechLevel => (TechLevel)Data.TL;
    public TechCapabilities TechCapabilities => Data.Cap;
    public int? BuildPointCost => Data.BP;
    public int? CrewPointCost => Data.CP;
    public int? Durability => Data.Dur;
    public int NumberPerColor => Data.N;
    public Restriction[]? Restrictions => Data.R;
    public bool HasIncompleteSimRule => Data.Inc;
    public bool IsCustom => Data.Extra;
    public string NameString => Data.Title;
    public string NameTitleString => Data.Title.ToUpperInvariant();
    public string SetString => $"{Set}";
    public string TypeString => Type.ToDisplayValue() + Subtype?.X(o => $" ({o.ToDisplayValue()})");
    public string CostString => string.Join(" ", new[] { BuildPointCost?.X(o => $"{o} BP"), CrewPointCost?.X(o => $"{o} CP") }.WhereNotNull());

    /// <summary>
    /// Text that reads like a paragraph of rules, made from the card's Id so it is always the same.
    /// </summary>
    public string GetObfuscatedRules()
    {
        var random = new Random(StringUtility.ToMD5HashInt32(Id.Value));
        int words = random.Next(10, 28), at = random.Next(Phrase.Length);
        var text = new StringBuilder();
        bool capital = true;
        for (int w = 0; w < words; w++)
        {
            int length = random.Next(2, 8);
            string word = string.Concat(Enumerable.Range(at, length).Select(i => Phrase[i % Phrase.Length]));
            at += length;
            bool end = w == words - 1 || random.Next(6) == 0;
            text.Append(capital ? char.ToUpperInvariant(word[0]) + word[1..] : word).Append(end ? ". " : " ");
            capital = end;
        }
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// What the card does in a phase of the round: extra armor when the cars are readied, extra
    /// defence and attack dice in combat.
    /// </summary>
    public CardRules GetRules(RoundSequence sequence, Car? car) => sequence switch
    {
        RoundSequence.ModificationsAndFinance => new CardRules(ExtraArmor: Data.Armor),
        RoundSequence.Combat => new CardRules(ExtraDefenseDice: Data.Def, ExtraAttackDice: Data.Atk),
        _ => CardRules.None,
    };

    /// <summary>
    /// Lines a weapon adds to its card.
    /// </summary>
    protected virtual IEnumerable<string> Details() => [];

    /// <summary>
    /// The card in text: name, type, cost, durability and set; detail makes it full size with the
    /// rules shown obfuscated; the tech display adds the tech level and capability marks.
    /// </summary>
    public string ToTextCard(bool detail = false, TechDisplay techDisplay = TechDisplay.None, bool code = false)
    {
        string tech = techDisplay == TechDisplay.None || TechLevel == TechLevel.None ? "" : $"{TechLevel:G}";
        if (techDisplay == TechDisplay.Detail && TechCapabilities != TechCapabilities.None)
            tech += " [" + Enum.GetValues<TechCapabilities>().Where(o => o.IsSingleBit() && TechCapabilities.HasFlag(o)).Select(o => o.ToKeyValue()).Join(" ") + "]";
        string Both(string left, string right) => left.PadRight(Math.Max(Width - right.Length, left.Length + 1)) + right;

        var lines = new List<string>
        {
            tech.Length > 0 ? Both(NameTitleString, tech) : NameTitleString,
            TypeString,
            Both(CostString, Durability?.X(o => $"<{o}>") ?? ""),
        };
        if (detail)
        {
            lines.AddRange(Details());
            if (Restrictions != null) lines.Add(Restrictions.Select(o => o.ToDisplayValue()?.ToUpperInvariant()).Join(", "));
            lines.Add(new string('-', Width));
            lines.Add(GetObfuscatedRules().Wrap(Width)!);
            lines.Add(new string('-', Width));
        }
        lines.Add(code ? Both(SetString, $"[{Code}]") : SetString);
        return lines.Join().TrimEnd();
    }
}

public record AttackPlus(int BasicCount);

public record DamageStatistics(int Min, int Max, float Mean, int Median);

public class WeaponCard : Card
{
    public WeaponCard(CardData data) : base(data)
    {
        AttackDice = RollRequest.Parse(data.Dice!);
        AttackPlus = new AttackPlus(data.Plus);
    }

    public RollRequest AttackDice { get; }
    public AttackPlus AttackPlus { get; }

    public string GetAttackText() => $"{AttackDice}" + (AttackPlus.BasicCount > 0 ? $" + {AttackPlus.BasicCount}" : "");

    /// <summary>
    /// The damage symbol a wrench deals, or null when wrenches do nothing.
    /// </summary>
    public string? WrenchSpecial() => Data.Fx;

    /// <summary>
    /// Damage of one attack: the hits, the basic bonus and the wrenches when they deal damage.
    /// </summary>
    public int GetDamage(IconCount icons) => icons.Hit + AttackPlus.BasicCount + (WrenchSpecial() != null ? icons.Wrench : 0);

    /// <summary>
    /// The mean comes from the given statistics; the range and median from the exact distribution.
    /// </summary>
    public DamageStatistics GetDamageStatistics(Icon<Statistics> stats, AttackResult result)
    {
        Statistics exact = Statistics.Of(AttackDice.GetDistribution().Select(o => KeyValuePair.Create(GetDamage(o.Key), o.Value)));
        float mean = stats.Hit.Mean + AttackPlus.BasicCount + (WrenchSpecial() != null ? stats.Wrench.Mean : 0);
        return new DamageStatistics(exact.Min, exact.Max, mean, exact.Median);
    }

    protected override IEnumerable<string> Details() => [$"Attack: {GetAttackText()}".Append(WrenchSpecial()?.Prepend("  X=")), ""];
}
