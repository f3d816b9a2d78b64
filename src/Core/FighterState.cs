/*
 * Plain value holding a side number, a standing flag and health.
 */
namespace BattleArena.Core
{
    public struct FighterState
    {
        public int Side;
        public bool Standing;
        public float Health;
    }
}
