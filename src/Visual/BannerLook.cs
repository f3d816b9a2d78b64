/*
 * Dresses a banner each frame. Its cloth renderers take a material that matches the banner's
 * colour, and the cloth sways gently. A radius ring is shown while room marks are on, while the
 * banner's desk is counting down, or while that desk's panel is open. Start looks up the parts
 * once, and Update swaps materials only when the colour changes.
 */
using BattleArena.Core;
using BattleArena.Gameplay;
using UnityEngine;

namespace BattleArena.Visual
{
    public class BannerLook : MonoBehaviour
    {
        Banner _banner;
        Transform _cloth;
        Renderer[] _renderers;
        RadiusRing _ring;
        /// <summary>
        /// Starts at -1, so the first valid frame assigns the cloth material unless the banner's
        /// colour is itself -1.
        /// </summary>
        int _shown = -1;
        /// <summary>
        /// A random phase offset between 0 and 10 keeps neighbouring banners from swaying in step.
        /// </summary>
        float _seed;

        void Start()
        {
            _banner = GetComponent<Banner>();
            // Inactive children are included too, and if several are named ba_cloth, the last one
            // found wins.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name == "ba_cloth") _cloth = t;
            _renderers = _cloth != null ? _cloth.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            _ring = RadiusRing.Attach(gameObject);
            _seed = Random.value * 10f;
        }

        void Update()
        {
            if (_banner == null || !_banner.Valid) return;
            int c = _banner.Color;
            if (c != _shown)
            {
                _shown = c;
                var m = Mats.Cloth(Desk.ColorOf(c));
                foreach (var r in _renderers) r.sharedMaterial = m;
            }

            // The cloth flutters in the breeze.
            if (_cloth != null)
            {
                float t = Time.time + _seed;
                // Two sines at different rates give an irregular pitch of at most 6 degrees and a
                // roll of at most 2 degrees.
                _cloth.localRotation = Quaternion.Euler(
                    4f * Mathf.Sin(t * 0.9f) + 2f * Mathf.Sin(t * 2.3f), 0f,
                    2f * Mathf.Sin(t * 0.7f));
            }

            var desk = _banner.Desk;
            bool show = Rooms.ShowMarks || (desk != null
                && (desk.Phase == Phase.Countdown || UI.DeskPanel.IsOpenFor(desk)));
            if (_ring != null && show) _ring.Show(_banner.Radius, 0.2f);
        }
    }
}
