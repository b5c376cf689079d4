namespace Jallalio.CarWars.Services;

/// <summary>
/// Plays simulated games between bot-driven builds.
/// </summary>
public class GameService
{
}
