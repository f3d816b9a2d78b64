/*
 * Names eighteen kinds of arena piece and three tabs in PieceTab; values follow declaration order,
 * so inserting a member renumbers every one after it.
 */
namespace BattleArena.Core
{
    public enum PieceKind
    {
        Desk,
        Banner,
        Gate,
        Net,
        Barrier,
        Board,
        RingWall,
        RingGate,
        Stand,
        Bench,
        Gangway,
        Ground,
        Vebond,
        ShieldGen,
        DomeCore,
        RingAdapter,
        Chamber,
        BetBoard
    }

    public enum PieceTab { Arena, Timber, Stone }
}
