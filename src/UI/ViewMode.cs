/*
 * Names the three view modes: overview, follow and eyes.
 */
namespace BattleArena.UI
{
    public enum ViewMode { Overview, Follow, Eyes }
}
