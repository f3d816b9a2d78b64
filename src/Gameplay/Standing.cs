/*
 * Names five standings, from Free through Fighting and Down to Returning.
 */
namespace BattleArena.Gameplay
{
    public enum Standing { Free, Calm, Fighting, Down, Returning }
}
