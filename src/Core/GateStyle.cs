/*
 * Names the two gate styles: portcullis and doors.
 */
namespace BattleArena.Core
{
    public enum GateStyle { Portcullis, Doors }
}
