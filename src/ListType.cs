/*
 * Declares ListType, an eight-member enumeration whose members take the default values zero
 * through seven.
 */
using McMaster.Extensions.CommandLineUtils;
using Jallalio.CarWars.Cards;

using C = Jallalio.CarWars.Cards;
using Jallalio.CarWars.Services;

namespace Jallalio.CarWars.Commands;

public enum ListType
{
	ID,
	DICE,
	SET,
	DIVISION,
	DAMAGE,
	SYMBOL,
	CARDTYPE,
	TECH
}
