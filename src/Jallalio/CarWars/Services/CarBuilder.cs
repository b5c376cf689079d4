using Jallalio.CarWars.Cards;

namespace Jallalio.CarWars.Services;

/// <summary>
/// Builds cars from cards: tokens, placement, and the displays of a build.
/// </summary>
public class CarBuilder
{
    private CardBrowser Browser { get; }

    public CarBuilder(CardBrowser browser)
    {
        Browser = browser;
    }

    /// <summary>
    /// Build and crew points of the cards, a card counted once for each time its id appears.
    /// </summary>
    public GameSize GetBuildPointCount(IEnumerable<Id<Card>> ids)
    {
        Card[] cards = ids.Select(o => Browser[o]).ToArray();
        return new GameSize { Build = cards.Sum(o => o.BuildPointCost ?? 0), Crew = cards.Sum(o => o.CrewPointCost ?? 0) };
    }
}
