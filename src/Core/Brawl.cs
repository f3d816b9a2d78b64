using System;

namespace BattleArena.Core
{
    // How a beast fights in a brawl. The prefab name decides what kind of blow it
    // lands; its health decides how hard, clamped so neither end is unreasonable.
    public static class Brawl
    {
        // The kind of blow a beast lands, judged from its prefab name and size.
        public static Blow BlowFor(string prefab, float radius)
        {
            var p = (prefab ?? "").ToLowerInvariant();
            // These are substring tests on the lowercased name, and the first test to match
            // decides the blow. Reordering them can change which blow a name gets.
            if (p.Contains("hen") || p.Contains("chicken") || p.Contains("cluck")
                || p.Contains("bird") || p.Contains("seagal") || p.Contains("crow"))
                return Blow.Peck;
            // Hares and rabbits kick with their back paws rather than swinging a fist.
            if (p.Contains("hare") || p.Contains("rabbit")) return Blow.Kick;
            // Deer, moose, goats, lox and boars put their head down and ram.
            if (p.Contains("deer") || p.Contains("moose") || p.Contains("elk")
                || p.Contains("goat") || p.Contains("lox") || p.Contains("boar")
                || p.Contains("piggy"))
                return Blow.Ram;
            if (p.Contains("wolf") || p.Contains("bjorn") || p.Contains("bear")
                || p.Contains("seal") || p.Contains("asksvin") || p.Contains("fox"))
                return Blow.Bite;
            // Anything else rams if it is big enough, and pecks otherwise.
            return radius < 0.45f ? Blow.Peck : Blow.Ram;
        }

        public static BrawlProfile For(string prefab, float radius, float maxHealth)
        {
            var kind = BlowFor(prefab, radius);
            float hp = Math.Max(1f, maxHealth);
            // Damage grows with the square root of health; each kind of blow scales it.
            float raw = 3f + 1.6f * (float)Math.Sqrt(hp);
            switch (kind)
            {
                case Blow.Peck:
                    return new BrawlProfile { Blow = kind, Damage = Clamp(raw * 0.7f), Interval = 1.1f, Windup = 0.18f, Pierce = true };
                case Blow.Kick:
                    return new BrawlProfile { Blow = kind, Damage = Clamp(raw * 0.9f), Interval = 1.5f, Windup = 0.3f, Pierce = false };
                case Blow.Bite:
                    return new BrawlProfile { Blow = kind, Damage = Clamp(raw * 1.1f), Interval = 1.6f, Windup = 0.25f, Pierce = true };
                default:
                    return new BrawlProfile { Blow = kind, Damage = Clamp(raw), Interval = 1.8f, Windup = 0.35f, Pierce = true };
            }
        }

        private static float Clamp(float d)
        {
            // Every damage value ends up within 2 to 90.
            return d < 2f ? 2f : (d > 90f ? 90f : d);
        }
    }
}
