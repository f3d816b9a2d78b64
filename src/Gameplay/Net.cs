/*
 * Sends a localized centre-screen message to one player: Tell joins the arguments into one string
 * and either shows it here or routes it to that peer, whose handler splits it again. A Game.Start
 * postfix registers that handler along with the news, announcement and pay RPCs.
 */
using UnityEngine;
namespace BattleArena.Gameplay
{
    /// <summary>
    /// One message to one player, over RPC, or shown right here when it is meant for
    /// this machine.
    /// </summary>
    public static class Net
    {
        public static void Tell(long peer, string token, params string[] args)
        {
            // An argument must not contain a newline, or Show splits it into two placeholder
            // values. Null or no arguments give an empty string, which Show turns back into no
            // arguments.
            string packed = args == null ? "" : string.Join("\n", args);

            // Single player, this machine's own UID and a peer of 0 are all shown locally instead
            // of being routed.
            if (ZNet.instance == null || peer == ZNet.GetUID() || peer == 0)
                Show(token, packed);
            else
                ZRoutedRpc.instance?.InvokeRoutedRPC(peer, Keys.RpcMessage, token, packed);
        }

        [HarmonyLib.HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class Register
        {
            private static void Postfix()
            {
                ZRoutedRpc.instance?.Register<string, string>(Keys.RpcMessage, RPC_Message);
                FightNews.Register();
                Announcement.Register();
                Desk.RegisterPay();
            }
        }

        private static void RPC_Message(long sender, string token, string args)
        {
            Show(token, args);
        }

        private static void Show(string token, string args)
        {
            if (Player.m_localPlayer == null) return;
            object[] a = !string.IsNullOrEmpty(args) ? args.Split('\n') : new object[0];
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, Lang.T(token, a));
        }
    }
}
