/*
 * Names the four kinds of blow an attack can be.
 */
namespace BattleArena.Core
{
    public enum Blow { Ram, Peck, Kick, Bite }
}
