/*
 * Plain data for an attack: its blow, damage, timing and piercing.
 */
namespace BattleArena.Core
{
    public struct BrawlProfile
    {
        public Blow Blow;
        public float Damage;
        public float Interval;
        public float Windup;
        public bool Pierce;
    }
}
