/*
 * Render maps each Sound to one private generator that fills a fresh mono float array sized
 * duration times rate, adds its layers into it, and finishes through Normalize, which scales the
 * loudest sample to a fixed peak. Randomness comes only from a System.Random built from seed, so
 * the same sound, rate and seed give identical samples. Nothing is kept between calls. Knock is
 * also the fallback for any Sound value not listed.
 */
using System;

namespace BattleArena.Core
{
    public enum Sound { HornCall, HornStart, Winch, Creak, Knock }

    /// <summary>
    /// Renders the arena's sounds as plain float samples: pure and seeded. The horn starts a little
    /// flat and settles onto its pitch in its first moments, with a slow waver and breath under it.
    /// </summary>
    public static class SoundSynth
    {
        private const double Tau = 6.283185307179586;

        /// <summary>
        /// rate is samples per second; at 48000, Knock's 0.25 s gives 12000 samples.
        /// </summary>
        public static float[] Render(Sound s, int rate, int seed = 1)
        {
            switch (s)
            {
                case Sound.HornCall: return Horn(rate, new[] { (0f, 2.6f) }, seed);
                case Sound.HornStart: return Horn(rate, new[] { (0f, 0.55f), (0.75f, 1.9f) }, seed);
                case Sound.Winch: return Winch(rate, 3.8f, seed);
                case Sound.Creak: return Creak(rate, 2.8f, seed);
                default: return Knock(rate, seed);
            }
        }

        /// <summary>
        /// The buffer runs to the latest blast end plus 0.5 s, and blasts are summed into it, so
        /// HornStart's two blasts share one array.
        /// </summary>
        private static float[] Horn(int rate, (float start, float dur)[] blasts, int seed)
        {
            float len = 0f;
            foreach (var b in blasts) len = Math.Max(len, b.start + b.dur + 0.5f);
            var d = new float[(int)(len * rate)];
            var rng = new Random(seed);
            var partial = new[] { 1.0, 0.82, 0.62, 0.48, 0.36, 0.26, 0.19, 0.13, 0.09, 0.06 };
            foreach (var (start, dur) in blasts)
            {
                // Each blast plays its length plus a 0.45 s release, cut short at the buffer end.
                int i0 = (int)(start * rate), i1 = (int)((dur + 0.45f) * rate);
                double phase = 0, noise = 0;
                for (int i = 0; i < i1 && i0 + i < d.Length; i++)
                {
                    double t = (double)i / rate;
                    // Smoothstep attack over 0.22 s, a linear sag to 0.88 by dur, then a fall to
                    // zero 0.42 s later; Max(0.01, …) keeps the divisor positive.
                    double env = t < 0.22 ? Smooth(t / 0.22) : t < dur ? 1.0 - 0.12 * (t - 0.22) / Math.Max(0.01, dur - 0.22)
                        : 0.88 * Math.Max(0, 1 - (t - dur) / 0.42);
                    // Pitch starts 3.5% low and rises linearly to true by 0.18 s.
                    double sharp = t < 0.18 ? -0.035 * (1 - t / 0.18) : 0;           // the crass lip: flat at the start
                    // A 5.2 Hz waver of ±0.4%, faded in over 0.6 s.
                    double wow = 0.004 * Math.Sin(Tau * 5.2 * t) * Math.Min(1, t / 0.6);
                    // Phase is accumulated sample by sample around a 98 Hz base, so the shifting
                    // pitch never jumps in phase.
                    phase += Tau * 98.0 * (1 + sharp + wow) / rate;
                    double tone = 0;
                    // Ten partials; partial p follows env to the power 0.6+0.35p, so upper
                    // partials swell later and die sooner.
                    for (int p = 0; p < partial.Length; p++) tone += partial[p] * Math.Pow(Math.Max(0, env), 0.6 + 0.35 * p) * Math.Sin(phase * (p + 1) + p * 0.7);
                    // One-pole low-pass of white noise.
                    noise += (rng.NextDouble() * 2 - 1 - noise) * 0.08;              // breath under the reed
                    d[i0 + i] += (float)(0.2 * tone * env + 0.05 * noise * env);
                }
            }
            return Normalize(d, 0.85f);
        }

        /// <summary>The windlass: ratchet clicks over a low dragging scrape.</summary>
        private static float[] Winch(int rate, float len, int seed)
        {
            var d = new float[(int)(len * rate)];
            var rng = new Random(seed);
            // About eight clicks a second, slightly uneven.
            double t = 0.05;
            while (t < len - 0.1)
            {
                int i0 = (int)(t * rate);
                float amp = 0.7f + 0.3f * (float)rng.NextDouble();
                // Each click lasts rate/40 samples, that is 25 ms.
                for (int i = 0; i < rate / 40 && i0 + i < d.Length; i++)
                {
                    double tt = (double)i / rate;
                    // Two inharmonic resonances with a fast bite at the start, stone-struck.
                    double ring = Math.Exp(-tt / 0.006) * Math.Sin(Tau * 2200 * tt)
                                + 0.6 * Math.Exp(-tt / 0.004) * Math.Sin(Tau * 3500 * tt);
                    double bite = tt < 0.0015 ? rng.NextDouble() * 2 - 1 : 0;
                    d[i0 + i] += (float)(amp * (0.6 * ring + 0.5 * bite));
                }
                // Gaps between clicks run from 0.110 to 0.135 s.
                t += 0.11 + 0.025 * rng.NextDouble();
            }
            // A low dragging scrape under it all.
            double n = 0;
            for (int i = 0; i < d.Length; i++)
            {
                double tt = (double)i / rate;
                n += (rng.NextDouble() * 2 - 1 - n) * 0.05;
                // 0.3 s fade at each end.
                double env = Math.Min(1, tt / 0.3) * Math.Min(1, (len - tt) / 0.3);
                // Scrape level wobbles between 0.2 and 1.0 at 17 Hz.
                d[i] += (float)(0.5 * n * env * (0.6 + 0.4 * Math.Sin(Tau * 17 * tt)));
            }
            return Normalize(d, 0.7f);
        }

        /// <summary>A swinging beam: uneven pulses driven through two wooden resonances.</summary>
        private static float[] Creak(int rate, float len, int seed)
        {
            var d = new float[(int)(len * rate)];
            var rng = new Random(seed);
            // Last two outputs of each resonator.
            double y1 = 0, y2 = 0, z1 = 0, z2 = 0;
            var (b1r, b1) = Res(430, 0.012, rate);
            var (b2r, b2) = Res(1150, 0.006, rate);
            double next = 0;
            for (int i = 0; i < d.Length; i++)
            {
                double t = (double)i / rate;
                double vib = Math.Min(1, t / 0.15) * Math.Min(1, (len - t) / 0.35);
                double exc = 0;
                if (t >= next)
                {
                    // The pulse rate swings between about 8 and 68 per second, and each gap is
                    // jittered by ±10%.
                    double interval = 38 + 22 * Math.Sin(Tau * 0.31 * t + 1) + 8 * Math.Sin(Tau * 1.3 * t);
                    next = t + (1.0 / interval) * (0.9 + 0.2 * rng.NextDouble());
                    exc = vib * (0.8 + 0.4 * rng.NextDouble());
                }
                // Two-pole recursion, out = in + r·prev − a·prev2, ringing at the Res frequency.
                double o1 = exc + b1r * y1 - b1 * y2;
                y2 = y1; y1 = o1;
                double o2 = exc + b2r * z1 - b2 * z2;
                z2 = z1; z1 = o2;
                d[i] = (float)(o1 * 0.6 + o2 * 0.4);
            }
            return Normalize(d, 0.6f);
        }

        private static float[] Knock(int rate, int seed)
        {
            var d = new float[(int)(0.25f * rate)];
            var rng = new Random(seed);
            for (int i = 0; i < d.Length; i++)
            {
                double t = (double)i / rate;
                double ring = Math.Exp(-t / 0.03) * Math.Sin(Tau * 780 * t)
                            + 0.5 * Math.Exp(-t / 0.015) * Math.Sin(Tau * 1930 * t);
                // A 2 ms noise burst gives the strike.
                if (t < 0.002) ring += rng.NextDouble() * 2 - 1;
                d[i] = (float)ring;
            }
            return Normalize(d, 0.8f);
        }

        /// <summary>
        /// Clamped smoothstep, 3u² − 2u³.
        /// </summary>
        private static double Smooth(double u) => u <= 0 ? 0 : u >= 1 ? 1 : u * u * (3 - 2 * u);

        private static float[] Normalize(float[] d, float peak)
        {
            float m = 0;
            foreach (var x in d) m = Math.Max(m, Math.Abs(x));
            // A near-silent buffer is returned as is rather than scaled up.
            if (m < 1e-6f) return d;
            float k = peak / m;
            for (int i = 0; i < d.Length; i++) d[i] *= k;
            return d;
        }

        /// <summary>
        /// Pole radius R = exp(−1/(decay·rate)), so the ring falls by a factor of e every decay
        /// seconds; returns 2R·cos(2πf/rate) and R².
        /// </summary>
        private static (double r, double a) Res(double f, double decay, int rate)
            => (2 * Math.Exp(-1 / (decay * rate)) * Math.Cos(Tau * f / rate), Math.Exp(-2 / (decay * rate)));
    }
}
