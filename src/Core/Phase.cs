/*
 * The desk's four phases, which ArenaApi.PhaseOf reports by name.
 */
namespace BattleArena.Core
{
    public enum Phase { Idle, Countdown, Fight, Result }
}
