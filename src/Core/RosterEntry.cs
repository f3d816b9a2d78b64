/*
 * Plain value for one roster line: user, id, side, player flag, home position.
 */
namespace BattleArena.Core
{
    public struct RosterEntry
    {
        public long User;
        public uint Id;
        public int Side;
        public bool IsPlayer;
        public float HomeX;
        public float HomeY;
        public float HomeZ;
    }
}
