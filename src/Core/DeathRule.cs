/*
 * Three death rules; ArenaApi.SetRules clamps its raw number to 0–2.
 */
namespace BattleArena.Core
{
    public enum DeathRule { Spare, BeastsDie, AllDie }
}
