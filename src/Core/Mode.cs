/*
 * Mode is what Sides.Form returns; ModeChoice steers how it forms sides.
 */
namespace BattleArena.Core
{
    public enum Mode { None, Teams, Duel, Lords, FreeForAll }

    public enum ModeChoice { Auto, Rooms, EachAlone }
}
