/*
 * Gathers in one place the names of every RPC a fight's desk answers to and the keys of every
 * value a fight keeps on a synced ZDO, so the sender and the receiver spell them alike. The RPC
 * names are plain strings. The data keys are int hashes, computed once when the class is first
 * used.
 */
namespace BattleArena.Gameplay
{
    /// <summary>
    /// The fight's data, carried on its desk's own ZDO: the phase, the round, the roster, who
    /// shouts it, who gets paid, and the desk's RPC names.
    /// </summary>
    public static class Keys
    {
        /// <summary>
        /// An RPC name must be identical on the machine that registers the handler and on the one
        /// that invokes it, or the call finds no handler. The BA_ prefix keeps these apart from
        /// other mods' handlers on the same routed channel.
        /// </summary>
        public const string RpcLever = "BA_Lever";
        public const string RpcSetRules = "BA_SetRules";
        public const string RpcGates = "BA_Gates";
        public const string RpcFieldRadius = "BA_FieldRadius";
        public const string RpcBannerSet = "BA_BannerSet";
        public const string RpcModerate = "BA_Moderate";
        public const string RpcSchedule = "BA_Schedule";
        public const string RpcAnnounce = "BA_AnnounceReq";
        public const string RpcBlow = "BA_Blow";
        /// <summary>
        /// Registered by the Game.Start postfix in Net and invoked by Net.Tell, which sends a
        /// message token and its newline-joined arguments to a single peer.
        /// </summary>
        public const string RpcMessage = "BA_Message";
        public const string RpcBet = "BA_Bet";
        public const string RpcClaim = "BA_Claim";
        public const string RpcPay = "BA_Pay";

        /// <summary>
        /// GetStableHashCode gives the same int for the same string on every machine and in every
        /// session, which a ZDO key needs because the value is synced to peers and saved with the
        /// world. Renaming one of these strings therefore changes the key: a world saved before the
        /// change reads as if the value was never set, and the Get falls back to its default.
        /// </summary>
        public static readonly int Phase = StringExtensionMethods.GetStableHashCode("ba_phase");
        public static readonly int PhaseAt = StringExtensionMethods.GetStableHashCode("ba_phase_at");
        public static readonly int Match = StringExtensionMethods.GetStableHashCode("ba_match");
        public static readonly int Round = StringExtensionMethods.GetStableHashCode("ba_round");
        public static readonly int RoundId = StringExtensionMethods.GetStableHashCode("ba_round_id");
        public static readonly int Rules = StringExtensionMethods.GetStableHashCode("ba_rules");
        public static readonly int RosterText = StringExtensionMethods.GetStableHashCode("ba_roster");
        public static readonly int OutText = StringExtensionMethods.GetStableHashCode("ba_out");
        public static readonly int Score = StringExtensionMethods.GetStableHashCode("ba_score");
        public static readonly int Winner = StringExtensionMethods.GetStableHashCode("ba_winner");
        public static readonly int MatchWinner = StringExtensionMethods.GetStableHashCode("ba_match_winner");
        public static readonly int ModeKey = StringExtensionMethods.GetStableHashCode("ba_mode");
        public static readonly int GatesOpen = StringExtensionMethods.GetStableHashCode("ba_gates_open");
        public static readonly int History = StringExtensionMethods.GetStableHashCode("ba_history");
        public static readonly int FieldRadius = StringExtensionMethods.GetStableHashCode("ba_field_radius");
        public static readonly int Moderator = StringExtensionMethods.GetStableHashCode("ba_moderator");
        public static readonly int ModeratorZdo = StringExtensionMethods.GetStableHashCode("ba_moderator_zdo");
        public static readonly int ModeratorName = StringExtensionMethods.GetStableHashCode("ba_moderator_name");
        public static readonly int StartAt = StringExtensionMethods.GetStableHashCode("ba_start_at");
        public static readonly int WaitFor = StringExtensionMethods.GetStableHashCode("ba_wait_for");
        public static readonly int WaitForName = StringExtensionMethods.GetStableHashCode("ba_wait_for_name");
        public static readonly int WaitSince = StringExtensionMethods.GetStableHashCode("ba_wait_since");
        public static readonly int Shut = StringExtensionMethods.GetStableHashCode("ba_shut");
        public static readonly int CountLen = StringExtensionMethods.GetStableHashCode("ba_count_len");
        public static readonly int BetsTaken = StringExtensionMethods.GetStableHashCode("ba_bets_taken");
        public static readonly int Bets = StringExtensionMethods.GetStableHashCode("ba_bets");
        public static readonly int BetsPaid = StringExtensionMethods.GetStableHashCode("ba_bets_paid");
        public static readonly int Owed = StringExtensionMethods.GetStableHashCode("ba_owed");
        public static readonly int HouseBonus = StringExtensionMethods.GetStableHashCode("ba_house_bonus");
        public static readonly int XpBoost = StringExtensionMethods.GetStableHashCode("ba_xp_boost");
        public static readonly int Onlookers = StringExtensionMethods.GetStableHashCode("ba_onlookers");
        public static readonly int BetNote = StringExtensionMethods.GetStableHashCode("ba_bet_note");
        public static readonly int Color = StringExtensionMethods.GetStableHashCode("ba_color");
        public static readonly int RoomRadius = StringExtensionMethods.GetStableHashCode("ba_room_radius");
        /// <summary>
        /// A key added here needs a string that no other key on the same ZDO uses, whether it is in
        /// this class or elsewhere, because the hash alone tells the values apart.
        /// </summary>
        public static readonly int Down = StringExtensionMethods.GetStableHashCode("ba_down");
        public static readonly int Healed = StringExtensionMethods.GetStableHashCode("ba_healed");
        public static readonly int HadPatrol = StringExtensionMethods.GetStableHashCode("ba_had_patrol");
        public static readonly int SavedPatrol = StringExtensionMethods.GetStableHashCode("ba_saved_patrol");
    }
}
