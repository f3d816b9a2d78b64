/*
 * Three message placements: centre, top left, or off.
 */
namespace BattleArena.Gameplay
{
    public enum MessagePlace { Center, TopLeft, Off }
}
