/*
 * Names the four kinds of fall: down, killed, out cold, counted out.
 */
namespace BattleArena.Gameplay
{
    public enum Fall { Down, Killed, OutCold, CountedOut }
}
