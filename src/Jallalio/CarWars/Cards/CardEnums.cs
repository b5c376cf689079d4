/*
 * Enumerations that describe cards and how they are shown. The Display attributes hold the names,
 * descriptions and one-letter marks that the display helpers read. The member names matter as
 * well: a card's Id is built from its set's member name, and a tech level's member name is printed
 * on the card. TechCapabilities and Sides are flag sets whose members can be combined.
 */
using System.ComponentModel.DataAnnotations;

namespace Jallalio.CarWars.Cards;

/// <summary>
/// A card's Id is "{Set}.{Name}" using the member name, not the display name, so renaming Core
/// would change the Id and the hashed Code of every Core card.
/// </summary>
public enum CardSet
{
    [Display(Name = "Unknown", Description = "unknown card")] None,
    [Display(Name = "Core Set", Description = "the base game")] Core,
    [Display(Name = "Crew Pack", Description = "crew and sidearms")] Crew,
    [Display(Name = "Dropped Weapons Pack", Description = "dropped weapons")] Drop,
    [Display(Name = "Extras", Description = "non-standard cards with custom rules")] Extra,
}

public enum CardType { None, Weapon, Accessory, Upgrade, Structure, Crew, Sidearm, Gear }

public enum CardSubtype { Gun, Laser, Rocket, Flamer, Sprayer, Ram, Dropped, Grenade, Cargo, Electronics, Armor, Tire, Engine, Driver, Gunner, Mechanic }

/// <summary>
/// How advanced a piece of equipment is; None (TL0) is every card that is not equipment.
/// </summary>
public enum TechLevel : byte
{
    None,
    /// <summary>
    /// With None at 0, TLn has the value n, so Card can cast the catalogue's integer TL directly.
    /// ToTextCard prints the member name, so TL5 shows as "TL5".
    /// </summary>
    [Display(Name = "Scrap", Description = "Salvage and garage work; anything with a wrench.")] TL1,
    [Display(Name = "Street", Description = "Mass-produced parts sold to any driver.")] TL2,
    [Display(Name = "Arena", Description = "Tuned hardware built for arena combat.")] TL3,
    [Display(Name = "Military Surplus", Description = "Hardware that once served an army.")] TL4,
    [Display(Name = "Military", Description = "Current military hardware, hard to come by.")] TL5,
    [Display(Name = "Corporate", Description = "Corporate research made into weapons.")] TL6,
    [Display(Name = "Prototype", Description = "One-off prototypes; they may not work twice.")] TL7,
    [Display(Name = "Experimental", Description = "Laboratory equipment that should not be on a road.")] TL8,
    [Display(Name = "Fringe", Description = "Equipment that science has not caught up with.")] TL9,
}

/// <summary>
/// What building or running a piece of equipment needs; the key value is its one-letter mark.
/// </summary>
[Flags]
public enum TechCapabilities
{
    None = 0,
    /// <summary>
    /// Each value is its own bit, so a card can need several: Electronics | Chemistry is 3, and
    /// ToTextCard lists the single-bit members it holds by their letters, giving "[E C]".
    /// </summary>
    [Display(ShortName = "E", Name = "Electronics", Description = "Circuits, sensors and computers.")] Electronics = 1,
    [Display(ShortName = "C", Name = "Chemistry", Description = "Fuels, explosives and compounds.")] Chemistry = 2,
    [Display(ShortName = "R", Name = "Robotics", Description = "Actuators and automatic control.")] Robotics = 4,
    [Display(ShortName = "N", Name = "Energy", Description = "Power storage and directed energy.")] Energy = 8,
    [Display(ShortName = "M", Name = "Materials", Description = "Alloys, composites and machining.")] Materials = 16,
}

/// <summary>
/// None hides the tech level, Basic shows it, and Detail also adds the capability letters.
/// </summary>
public enum TechDisplay { None, Basic, Detail }

/// <summary>
/// Where a card may be mounted.
/// </summary>
public enum Restriction { Front, Rear, Side, Turret }

[Flags]
public enum Sides { None = 0, Front = 1, Right = 2, Rear = 4, Left = 8 }
