/*
 * Decides whether room markings should be drawn: the config setting must be on, and the local
 * player must exist and be in placement mode. The answer is computed at most once per frame and
 * cached, so many callers in a frame cost one check.
 */
using BattleArena.Core;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BattleArena.Visual
{
    // Room markings show only while placing, when the setting allows it.
    public static class Rooms
    {
        public static bool ShowMarks
        {
            get
            {
                if (_frame == Time.frameCount) return _show;
                _frame = Time.frameCount;
                var p = Player.m_localPlayer;
                _show = Cfg.ShowRoomsWithHammer.Value && p != null && p.InPlaceMode();
                return _show;
            }
        }
        static bool _show;
        static int _frame = -1;
    }
}
