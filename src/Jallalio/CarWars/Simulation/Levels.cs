namespace Jallalio.CarWars.Simulation;

/// <summary>
/// Dashboard dials; a level is its number (power and tires 0-10, armor 0-12).
/// </summary>
public enum PowerPlantLevel : byte { }

public enum ArmorLevel : byte { }

public enum TiresLevel : byte { }

/// <summary>
/// Speed 0-5, or R for reverse.
/// </summary>
public enum SpeedLevel : sbyte { R = -1 }
