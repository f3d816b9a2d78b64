/*
 * Runs an arena round as shared networked state: every client copies the desk's ZDO into cached
 * properties and lookup sets through Refresh, while only the owner of that ZDO moves the phases
 * Idle, Countdown, Fight, Result and back to Idle in OwnerTick and writes the results. Clients ask
 * for changes such as the lever, rules, gates, field radius, moderation, schedule, announcements,
 * bets and claims through RPCs. Each handler acts only on the owner and checks the request again
 * against fresh state. TryStart builds the roster and a new round key from who stands under the
 * linked banners, and WatchFight judges who is still standing and who has left the field. The end
 * of a round writes history, grants experience and settles bets into a per-player owed ledger,
 * which players collect by polling ClaimTick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BattleArena.Core;
using BattleArena.UI;
using BattleArena.Visual;
using UnityEngine;

namespace BattleArena.Gameplay
{
    /// <summary>
    /// The arena desk: gathers fighters under its banners, runs the rounds and takes bets on them.
    /// The owner of the desk's state judges the round; every client shows it.
    /// </summary>
    public class Desk : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Every desk that had a ZDO when it woke. Awake adds it and OnDestroy removes it. Nearest
        /// scans this list, and it can hold destroyed entries between frames, so readers skip
        /// nulls.
        /// </summary>
        public static readonly List<Desk> All = new List<Desk>();

        /// <summary>
        /// Side colours indexed by side number. ColorOf wraps any side into this table. The order
        /// matches ColorKeys, so a side's colour and its localised colour name share one index.
        /// </summary>
        public static readonly Color[] SideColors =
        {
            new Color(0.72f, 0.12f, 0.10f), new Color(0.13f, 0.29f, 0.72f),
            new Color(0.16f, 0.52f, 0.20f), new Color(0.86f, 0.66f, 0.16f),
            new Color(0.92f, 0.91f, 0.88f), new Color(0.13f, 0.13f, 0.14f),
            new Color(0.45f, 0.19f, 0.60f), new Color(0.90f, 0.45f, 0.10f),
        };
        /// <summary>
        /// Name suffixes for the "ba_color_" language keys. SideName indexes this array directly
        /// for colour sides, so it must stay as long as SideColors and in the same order.
        /// </summary>
        public static readonly string[] ColorKeys =
        {
            "red", "blue", "green", "gold", "white", "black", "purple", "orange",
        };

        /// <summary>Winner code of a round that was called off.</summary>
        public const int Aborted = -3;

        /// <summary>
        /// Set once in Awake. It is null when the GameObject has no ZNetView, and then Valid is
        /// false and every sender method does nothing.
        /// </summary>
        public ZNetView NView { get; private set; }
        public ZDO Zdo => NView != null ? NView.GetZDO() : null;
        public bool Valid => NView != null && NView.IsValid();

        /// <summary>
        /// The properties from here to BetsTaken are only a cache. Refresh overwrites them from the
        /// ZDO, and owner code writes the ZDO and calls Refresh again rather than setting them
        /// directly.
        /// </summary>
        public Phase Phase { get; private set; }
        /// <summary>
        /// Network time in .NET ticks when the current phase began. It is shared through the ZDO,
        /// so every client measures PhaseSeconds from the same start.
        /// </summary>
        public long PhaseAt { get; private set; }
        public int Match { get; private set; }
        public int Round { get; private set; }
        /// <summary>
        /// Random nonzero key for the current round. Bets, the once-only bet payout and the
        /// fighters' down marks all compare against it, so stale data from an earlier round never
        /// matches.
        /// </summary>
        public int RoundKey { get; private set; }
        public MatchRules Rules { get; private set; } = MatchRules.Default;
        public Mode Mode { get; private set; }
        /// <summary>
        /// -1 while undecided. It becomes a side number, Outcome.Draw or Aborted once the round is
        /// judged.
        /// </summary>
        public int Winner { get; private set; } = -1;
        public int MatchWinner { get; private set; } = -1;
        public bool GatesOpenByHand { get; private set; }
        public float FieldRadiusSet { get; private set; }
        public List<RosterEntry> Roster { get; private set; } = new List<RosterEntry>();
        public Dictionary<int, int> Score { get; private set; } = new Dictionary<int, int>();
        public List<Wager> Bets { get; private set; } = new List<Wager>();
        public float CountdownLength { get; private set; } = 10f;
        public float XpBoost { get; private set; } = 1f;
        public float HouseBonus { get; private set; }
        public int Onlookers { get; private set; }
        public bool BetsTaken { get; private set; }
        /// <summary>
        /// Network ticks run at ten million per second, so 25,000,000 ticks past PhaseAt gives 2.5
        /// seconds. Without a ZNet instance it reads 0.
        /// </summary>
        public float PhaseSeconds => ZNet.instance != null
            ? (float)((ZNet.instance.GetTime().Ticks - PhaseAt) / 10000000.0) : 0f;
        public bool Running => Phase == Phase.Countdown || Phase == Phase.Fight;

        /// <summary>Seconds left in a timed fight, or -1.</summary>
        public float TimeLeft => Phase == Phase.Fight && Rules.TimeLimitMinutes > 0
            ? Mathf.Max(0f, Rules.TimeLimitMinutes * 60f - PhaseSeconds) : -1f;

        /// <summary>
        /// Roster entries keyed by fighter ZDOID, rebuilt on every Refresh so TryEntry and SideOf
        /// need no list scan.
        /// </summary>
        private readonly Dictionary<ZDOID, RosterEntry> _byId = new Dictionary<ZDOID, RosterEntry>();
        /// <summary>
        /// Fighters counted out of the field this round. The set is parsed from the OutText string
        /// on Refresh, and WatchFight adds to it on the owner and writes it back.
        /// </summary>
        private readonly HashSet<ZDOID> _out = new HashSet<ZDOID>();
        /// <summary>
        /// Room keys of crowded banners that sit the round out. IsShut reports them only while the
        /// desk is not Idle.
        /// </summary>
        private readonly HashSet<string> _shut = new HashSet<string>();
        /// <summary>
        /// Owner-only record of when, in phase seconds, each standing fighter was first seen
        /// outside the field. It is not synced, and TryStart clears it for each new round.
        /// </summary>
        private readonly Dictionary<ZDOID, float> _outSince = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Starts at the largest value so the first Refresh finds a different revision and reads
        /// everything.
        /// </summary>
        private uint _rev = uint.MaxValue;
        /// <summary>
        /// Starts well in the past so the first field query computes the field instead of returning
        /// the defaults.
        /// </summary>
        private float _fieldAt = -9f;
        private Vector3 _fieldCenter;
        private float _fieldRadius = 12f;
        /// <summary>
        /// Time.time when this client last became owner, or -1 while it is not owner. It makes a
        /// new owner wait before judging a fight.
        /// </summary>
        private float _ownerSince = -1f;
        private float _pendingSince = -1f;
        private float _tick;
        private float _claimAt;
        /// <summary>
        /// The phase and round key this client last showed a message for. ShowChanges compares
        /// against them so each change is announced once.
        /// </summary>
        private Phase _shownPhase;
        private int _shownKey;

        /// <summary>
        /// Reads the ZDO only when its DataRevision has moved, so calling this every frame and
        /// again after each owner write costs little. It bumps the static Revision so observers can
        /// tell two readings apart.
        /// </summary>
        public void Refresh()
        {
            var zdo = Zdo;
            if (zdo == null || zdo.DataRevision == _rev) return;
            _rev = zdo.DataRevision;
            Revision++;
            Phase = (Phase)zdo.GetInt(Keys.Phase, 0);
            PhaseAt = zdo.GetLong(Keys.PhaseAt, 0);
            Match = zdo.GetInt(Keys.Match, 0);
            Round = zdo.GetInt(Keys.Round, 0);
            RoundKey = zdo.GetInt(Keys.RoundId, 0);
            Rules = MatchRules.Unpack(zdo.GetInt(Keys.Rules, 0));
            Mode = (Mode)zdo.GetInt(Keys.ModeKey, 0);
            Winner = zdo.GetInt(Keys.Winner, -1);
            MatchWinner = zdo.GetInt(Keys.MatchWinner, -1);
            GatesOpenByHand = zdo.GetBool(Keys.GatesOpen, false);
            FieldRadiusSet = zdo.GetFloat(Keys.FieldRadius, 0f);
            // The roster, score and bets are parsed again into fresh collections each time. Owner
            // code that changes Score or Bets must write the result back to the ZDO, or the next
            // Refresh discards the change.
            Roster = Core.Roster.Read(zdo.GetString(Keys.RosterText, ""));
            Score = Core.Roster.ReadScore(zdo.GetString(Keys.Score, ""));
            Bets = Wagers.Read(zdo.GetString(Keys.Bets, ""));
            // Desks that never stored a countdown length fall back to the configured countdown.
            CountdownLength = zdo.GetFloat(Keys.CountLen, Cfg.CountdownSeconds.Value);
            // The boost never drops below 1, so a missing or smaller stored value cannot reduce
            // experience.
            XpBoost = Mathf.Max(1f, zdo.GetFloat(Keys.XpBoost, 1f));
            HouseBonus = zdo.GetFloat(Keys.HouseBonus, 0f);
            Onlookers = zdo.GetInt(Keys.Onlookers, 0);
            BetsTaken = zdo.GetBool(Keys.BetsTaken, false);
            _shut.Clear();
            // The shut list is stored as room keys each followed by a semicolon. Splitting leaves
            // an empty last part, which is skipped.
            foreach (var part in zdo.GetString(Keys.Shut, "").Split(';'))
                if (part.Length > 0) _shut.Add(part);
            _byId.Clear();
            foreach (var e in Roster) _byId[new ZDOID(e.User, e.Id)] = e;
            _out.Clear();
            // OutText holds entries written as user:id; with a semicolon after each. Malformed or
            // empty parts fail to parse and are ignored.
            foreach (var part in zdo.GetString(Keys.OutText, "").Split(';'))
            {
                var p = part.Split(':');
                if (p.Length == 2 && long.TryParse(p[0], out var u) && uint.TryParse(p[1], out var i))
                    _out.Add(new ZDOID(u, i));
            }
        }

        public bool TryEntry(ZDOID id, out RosterEntry e) => _byId.TryGetValue(id, out e);
        public bool IsOut(ZDOID id) => _out.Contains(id);
        /// <summary>
        /// An empty or null room key is never shut, and nothing is shut while Idle, even if a stale
        /// list is still stored.
        /// </summary>
        public bool IsShut(string roomKey) => Phase != Phase.Idle && !string.IsNullOrEmpty(roomKey) && _shut.Contains(roomKey);

        /// <summary>
        /// Banners link themselves to a desk through their Desk field. This lazy query scans every
        /// banner on each use, so callers that need it twice take a ToList copy.
        /// </summary>
        public IEnumerable<Banner> Banners => Banner.All.Where(b => b != null && b.Desk == this);

        /// <summary>
        /// Both field getters call UpdateField first, so the centre and radius are at most one
        /// second old.
        /// </summary>
        public Vector3 FieldCenter
        {
            get
            {
                UpdateField();
                return _fieldCenter;
            }
        }

        public float FieldRadius
        {
            get
            {
                UpdateField();
                return _fieldRadius;
            }
        }

        /// <summary>
        /// With two or more banners the centre is their centroid and the radius reaches the far
        /// edge of the farthest banner, plus 3, and is never below 10. For example, banners at x 0
        /// and x 20 with radius 4 give a centre at x 10 and a radius of 10 + 4 + 3 = 17. With one
        /// banner the centre is that banner, with none it is the desk, and the radius is 14 in both
        /// cases. A radius set by hand replaces any computed one.
        /// </summary>
        private void UpdateField()
        {
            if (Time.time - _fieldAt < 1f) return;
            _fieldAt = Time.time;
            var bs = Banners.ToList();
            if (bs.Count >= 2)
            {
                var centroid = Vector3.zero;
                foreach (var b in bs) centroid += b.transform.position;
                _fieldCenter = centroid / bs.Count;
                var r = 0f;
                foreach (var b in bs)
                    r = Mathf.Max(r, Utils.DistanceXZ(b.transform.position, _fieldCenter) + b.Radius);
                _fieldRadius = Mathf.Max(10f, r + 3f);
            }
            else { _fieldCenter = bs.Count == 1 ? bs[0].transform.position : transform.position; _fieldRadius = 14f; }
            if (FieldRadiusSet > 0f) _fieldRadius = FieldRadiusSet;
        }

        /// <summary>
        /// Distance is measured on the horizontal plane, and the point must also lie within 30
        /// units of the centre's height, so someone far above or below the field is outside it.
        /// </summary>
        public bool InField(Vector3 p, float margin = 0f) =>
            Utils.DistanceXZ(p, FieldCenter) <= FieldRadius + margin && System.Math.Abs(p.y - FieldCenter.y) < 30f;

        /// <summary>The desk on duty nearest to a point.</summary>
        public static Desk Nearest(Vector3 p)
        {
            // The search starts at the configured link range as its limit, so a desk counts only
            // if it is nearer than that. The result is null when no valid desk is in range.
            Desk best = null;
            var range = Cfg.LinkRange.Value;
            foreach (var d in All)
            {
                if (d == null || !d.Valid) continue;
                var dist = Vector3.Distance(d.transform.position, p);
                if (dist < range) { range = dist; best = d; }
            }
            return best;
        }

        /// <summary>
        /// Without a ZDO the desk registers no RPCs and never joins All, so it stays inert.
        /// </summary>
        private void Awake()
        {
            NView = GetComponent<ZNetView>();
            if (NView == null || NView.GetZDO() == null) return;
            NView.Register<long>(Keys.RpcLever, RPC_Lever);
            NView.Register<int>(Keys.RpcSetRules, RPC_SetRules);
            NView.Register<bool>(Keys.RpcGates, RPC_Gates);
            NView.Register<float>(Keys.RpcFieldRadius, RPC_FieldRadius);
            NView.Register<long, string, string, bool>(Keys.RpcModerate, RPC_Moderate);
            NView.Register<long, string, string, int>(Keys.RpcSchedule, RPC_Schedule);
            NView.Register<long, string, string>(Keys.RpcAnnounce, RPC_Announce);
            NView.Register<long, string, ZDOID, int, int, int>(Keys.RpcBet, RPC_Bet);
            NView.Register<long>(Keys.RpcClaim, RPC_Claim);

            All.Add(this);
            // The shown phase and key are seeded from the first reading, so a player who loads in
            // mid-round hears no horn for a phase already under way.
            Refresh();
            _shownPhase = Phase;
            _shownKey = RoundKey;
        }

        private void OnDestroy() { All.Remove(this); }

        public const int HistoryLength = 10;

        // ----- bets ---------------------------------------------------------

        public bool BetsOpen => Phase == Phase.Countdown && BetsTaken;

        /// <summary>
        /// Bets close when the countdown ends, so the time left to bet is the time left in the
        /// countdown, and 0 while bets are closed.
        /// </summary>
        public float BetSecondsLeft =>
            BetsOpen ? Mathf.Max(0f, CountdownLength - PhaseSeconds) : 0f;

        /// <summary>Bets are settled in coins only; there is nothing else to stake.</summary>
        public const string CoinPrefab = "Coins";
        /// <summary>
        /// Inventory counts and removal match items by their shared display name, so this looks up
        /// the coin prefab's name and falls back to the coin token when ObjectDB or the prefab is
        /// missing.
        /// </summary>
        public static string CoinName =>
            ObjectDB.instance?.GetItemPrefab(CoinPrefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name
            ?? "$item_coins";

        /// <summary>
        /// A stake is taken from the bettor's inventory up front and sent to the
        /// desk's owner; if the owner refuses the bet, the stake is owed back.
        /// </summary>
        public bool PlaceBet(Player p, int side, int coins, out string why)
        {
            // These checks run on the bettor's own copy of the state to give quick answers.
            // RPC_Bet checks again on the owner, because the copy can be out of date.
            why = "";
            if (!Valid || p == null || coins <= 0) return false;
            if (!BetsOpen) { why = Lang.T("ba_bet_closed"); return false; }
            // A side that no fighter stands on is refused without a reason text.
            if (!Roster.Any(e => e.Side == side)) return false;

            // A player's stakes must all go on one side. StakeOf reports the side of their last
            // wager, or -1 if they have none.
            var mine = StakeOf(p.GetPlayerID(), out var hisSide);
            if (hisSide >= 0 && hisSide != side)
            {
                why = Lang.T("ba_bet_oneside", ColoredSide(hisSide));
                return false;
            }
            // A fighter on the roster may bet only on their own side. A bettor who is not fighting
            // gets no value here and may pick any side.
            var bettorsSide = SideOf(p);
            if (bettorsSide.HasValue && bettorsSide.Value != side)
            {
                why = Lang.T("ba_bet_own");
                return false;
            }

            // The request is cut down to the room left under the cap. For example, with a cap of
            // 100 and 80 already staked, asking for 50 stakes 20, and asking when 100 is already
            // staked leaves 0 and is refused.
            coins = Mathf.Min(coins, Cfg.MaxStake.Value - mine);
            if (coins <= 0) { why = Lang.T("ba_bet_max", Cfg.MaxStake.Value); return false; }

            var inv = p.GetInventory();
            if (inv.CountItems(CoinName, -1, true) < coins)
            {
                why = Lang.T("ba_bet_nocoins");
                return false;
            }
            // The coins leave the inventory before the owner has accepted the bet. If the owner
            // refuses it, RPC_Bet adds the stake to the owed ledger, and ClaimTick later collects
            // it.
            inv.RemoveItem(CoinName, coins, -1, true);

            // The round key travels with the bet, so a bet that reaches the owner after the next
            // round has started is refused instead of landing on the wrong round.
            NView.InvokeRPC(Keys.RpcBet, p.GetPlayerID(), p.GetPlayerName(), p.GetZDOID(), side,
                coins, RoundKey);
            return true;
        }

        /// <summary>Asks the owner for what this desk owes the local player, now and then while near.</summary>
        private void ClaimTick()
        {
            // The check runs at most every 2 seconds. After a claim is sent it waits 6 seconds, so
            // the owner has time to clear the debt in the ZDO before this client would ask again.
            var p = Player.m_localPlayer;
            if (p == null || Time.time < _claimAt) return;
            _claimAt = Time.time + 2f;
            if (!LocalNear() || OwedTo(p.GetPlayerID()) <= 0) return;
            NView.InvokeRPC(Keys.RpcClaim, p.GetPlayerID());
            _claimAt = Time.time + 6f;
        }

        private void RPC_Bet(long sender, long player, string name, ZDOID character, int side, int coins, int round)
        {
            // Only the owner records bets. Refresh first so the checks below see the latest stored
            // bets and round key.
            if (!NView.IsOwner() || coins <= 0) return;
            Refresh();
            var bets = Bets;
            var mine = bets.Where(w => w.Player == player).Sum(w => w.Stake);
            // The bettor's character is looked up on the roster, so Wagers.MayBet can tell a
            // fighter from a spectator.
            int? hisSide = TryEntry(character, out var e) ? (int?)e.Side : null;
            // Refusals are checked in order: bets closed or a different round, no fighter on that
            // side, over the cap, then Wagers.MayBet. The first reason found is the one reported.
            var refusal = !BetsOpen || round != RoundKey ? "ba_bet_closed"
                : !Roster.Any(r => r.Side == side) ? "ba_bet_closed"
                : mine + coins > Cfg.MaxStake.Value ? "ba_bet_max"
                : !Wagers.MayBet(bets, player, side, hisSide) ? "ba_bet_refused"
                : null;
            if (refusal != null)
            {
                // A refused stake has already left the bettor's inventory, so it is added to the
                // owed ledger for them to collect.
                Owe(new Dictionary<long, int> { [player] = coins });
                Message(sender, refusal, Cfg.MaxStake.Value.ToString());
                return;
            }

            // A second bet by the same player on the same side raises the existing wager, so each
            // player has at most one wager per side. Wager is copied out, changed and stored back,
            // as a struct would need.
            var i = bets.FindIndex(w => w.Player == player && w.Side == side);
            if (i >= 0) { var w = bets[i]; w.Stake += coins; bets[i] = w; }
            else bets.Add(new Wager { Player = player, Name = name, Side = side, Stake = coins });
            Zdo.Set(Keys.Bets, Wagers.Write(bets));
            // The reply reports the player's new total on that side, including the earlier stakes.
            Message(sender, "ba_bet_placed", (mine + coins).ToString(), SideName(side));
            Refresh();
        }

        public int StakeOn(int side) => Bets.Where(w => w.Side == side).Sum(w => w.Stake);

        public int StakeOf(long player, out int side)
        {
            side = -1;
            var sum = 0;
            // When a player has wagers on several sides, the side reported is that of the last one
            // in the list.
            foreach (var w in Bets) if (w.Player == player) { sum += w.Stake; side = w.Side; }
            return sum;
        }

        public int Pot => Bets.Sum(w => w.Stake);
        public int Bettors => Bets.Select(w => w.Player).Distinct().Count();

        /// <summary>Coins this desk owes a player that they have yet to collect.</summary>
        public int OwedTo(long player) =>
            Wagers.ReadOwed(Zdo?.GetString(Keys.Owed, "")).TryGetValue(player, out var coins) ? coins : 0;

        /// <summary>The side someone fights for, by who they are rather than by their name tag.</summary>
        public int? SideOf(Character c)
        {
            // Sides come from the roster by ZDOID, so a character that is not a fighter this round
            // gets null.
            return c != null && TryEntry(c.GetZDOID(), out var e) ? (int?)e.Side : null;
        }

        /// <summary>Pays a player what the desk owes them, once, and clears the debt.</summary>
        private void RPC_Claim(long sender, long player)
        {
            // SentBy makes sure a peer can collect only the debt of the player it is playing as.
            if (!NView.IsOwner() || !SentBy(sender, player)) return;
            var owed = Wagers.ReadOwed(Zdo.GetString(Keys.Owed, ""));
            if (!owed.TryGetValue(player, out var coins) || coins <= 0) return;
            // The debt is removed and written back before the coins are sent, so a second claim
            // that arrives later finds nothing to pay.
            owed.Remove(player);
            Zdo.Set(Keys.Owed, Wagers.WriteOwed(owed));
            Pay(sender, coins);
        }

        /// <summary>Whether the peer that sent a call is the one playing as that player id.</summary>
        private static bool SentBy(long sender, long player)
        {
            // With no network, or when the call came from this machine, the sender can only be the
            // local player. Otherwise the sender must own the character ZDO that carries that
            // player id. If no such character is found the answer is false.
            if (ZNet.instance == null || sender == ZNet.GetUID() || sender == 0L)
                return Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == player;
            foreach (var info in ZNet.instance.GetPlayerList())
            {
                var zdo = ZDOMan.instance?.GetZDO(info.m_characterID);
                if (zdo != null && zdo.GetOwner() == sender && zdo.GetLong(ZDOVars.s_playerID, 0L) == player)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Adds each amount to what the player is already owed, so several refunds or payouts build
        /// up until they are claimed. An empty map writes nothing.
        /// </summary>
        private void Owe(Dictionary<long, int> pay)
        {
            if (pay.Count == 0) return;
            var owed = Wagers.ReadOwed(Zdo.GetString(Keys.Owed, ""));
            foreach (var kv in pay)
            {
                owed.TryGetValue(kv.Key, out var had);
                owed[kv.Key] = had + kv.Value;
            }
            Zdo.Set(Keys.Owed, Wagers.WriteOwed(owed));
        }

        /// <summary>
        /// Runs once, at the moment the countdown ends. It freezes the crowd count, the house bonus
        /// and the experience boost from the bettors and onlookers present at that moment, and the
        /// round keeps them until it ends.
        /// </summary>
        private void CloseBets()
        {
            var zdo = Zdo;
            var all = Bets;
            var onlookers = CountOnlookers();
            var bettors = all.Select(w => w.Player).Distinct().Count();
            zdo.Set(Keys.Onlookers, onlookers, false);
            zdo.Set(Keys.HouseBonus, Wagers.HouseBonus(Roster.Count, bettors, onlookers));
            zdo.Set(Keys.XpBoost, Wagers.XpBoost(bettors, onlookers));
            if (all.Count > 0)
                Announcement.Send(this, "ba_ann_betsclosed", all.Sum(w => w.Stake).ToString(), bettors.ToString());
        }

        /// <summary>
        /// Onlookers are living players who are not on the roster and stand within 40 units beyond
        /// the field's edge, the same reach LocalNear uses.
        /// </summary>
        private int CountOnlookers()
        {
            var center = FieldCenter;
            var nearby = FieldRadius + 40f;
            var n = 0;
            foreach (var p in Player.GetAllPlayers())
                if (p != null && !p.IsDead() && !TryEntry(p.GetZDOID(), out _) && Utils.DistanceXZ(p.transform.position, center) < nearby) n++;
            return n;
        }

        /// <summary>
        /// Settles a round's bets at most once: the round key is stored as paid first, and a second
        /// call for the same round returns at once. A round with no bets is still marked as paid.
        /// </summary>
        private void PayBets(int winner, bool tooShort, float seconds)
        {
            var zdo = Zdo;
            if (zdo.GetInt(Keys.BetsPaid, 0) == RoundKey) return;
            zdo.Set(Keys.BetsPaid, RoundKey, false);

            var all = Bets;
            if (all.Count == 0) return;
            // An abort and every negative outcome, such as a draw, count as overturned and go to
            // Wagers.Settle as such, and the announcement below then reports the bets as returned.
            var overturned = winner == Aborted || winner < 0;
            // A round that ended too quickly, which WatchFight counts as under 20 seconds and an
            // abort always is, gets no house bonus. The bonus passed on is also limited by the
            // configured stake cap for bonuses.
            var owed = Wagers.Settle(all, winner, overturned, tooShort ? 0f : HouseBonus, Cfg.BonusStakeCap.Value, out var house);
            Owe(owed);
            var staked = all.Sum(w => w.Stake);
            // Counts distinct players who backed the winning side. Zero on a decided round means
            // every stake was lost.
            var bettors = overturned ? 0 : all.Where(w => w.Side == winner).Select(w => w.Player).Distinct().Count();
            // The note is stored as staked|house|bettors|winner. For example, 120 coins staked, 30
            // added by the house, 2 winning bettors and side 1 give "120|30|2|1".
            zdo.Set(Keys.BetNote, staked + "|" + house + "|" + bettors + "|" + winner);
            if (overturned) Announcement.Send(this, "ba_ann_betsback", staked.ToString(), "");
            else if (bettors == 0) Announcement.Send(this, "ba_ann_betslost", staked.ToString(), "");
            else Announcement.Send(this, "ba_ann_betspaid", (staked + house).ToString(), bettors.ToString());
            BattleArenaPlugin.Log.LogInfo($"Arena {zdo.m_uid}: bets {all.Count} after {seconds:0} s (bonus {(tooShort ? 0f : HouseBonus):0.000}), pot {staked}, house {house}, paid {string.Join(", ", owed.Select(kv => kv.Key + "=" + kv.Value))}");
        }

        /// <summary>
        /// Coins for this machine's own player are given directly. Any other peer gets a routed pay
        /// RPC, which RegisterPay must have set up on that client.
        /// </summary>
        private static void Pay(long peer, int coins)
        {
            if (ZNet.instance == null || peer == ZNet.GetUID() || peer == 0L)
            {
                Receive(coins);
                return;
            }
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, Keys.RpcPay, coins);
        }

        public static void RegisterPay()
            => ZRoutedRpc.instance?.Register<int>(Keys.RpcPay, (_, coins) => Receive(coins));

        /// <summary>
        /// Coins go into the inventory when they fit. If they don't, the whole amount is dropped as
        /// one stack just ahead of the player at chest height.
        /// </summary>
        private static void Receive(int coins)
        {
            var p = Player.m_localPlayer;
            if (p == null || coins <= 0) return;
            Received += coins;
            var prefab = ObjectDB.instance.GetItemPrefab(CoinPrefab);
            if (prefab == null) return;
            var inv = p.GetInventory();
            if (inv.CanAddItem(prefab, coins)) inv.AddItem(CoinPrefab, coins, 1, 0, 0L, "", false, false);
            else ItemDrop.DropItem(
                prefab.GetComponent<ItemDrop>().m_itemData, coins,
                p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            p.Message(MessageHud.MessageType.Center, Lang.T("ba_bet_paid", coins));
        }

        /// <summary>Bumped whenever a desk reads new state, so observers never confuse two readings.</summary>
        public static int Revision;
        // Coins this client has been paid.
        public static int Received;

        /// <summary>
        /// A change of phase or of round key both count, so a new round whose phase matches the
        /// last one seen is still announced. The stored values update before the distance check, so
        /// walking near later does not replay an old message.
        /// </summary>
        private void ShowChanges() {
            if (Phase == _shownPhase && RoundKey == _shownKey) return;
            var was = _shownPhase;
            _shownPhase = Phase;
            _shownKey = RoundKey;
            if (!LocalNear() || MessageHud.instance == null) return;
            switch (Phase)
            {
                case Phase.Countdown:
                    Sfx.Horn(transform.position, false);
                    // The round counter is shown only in matches of more than one round.
                    var rounds = Rules.Rounds > 1 ? Lang.T("ba_round", Round, Rules.Rounds) + " · " : "";
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                        Lang.T("ba_call_holmgang") + "\n<size=70%>" + rounds + ModeName(Mode) + ": " + SidesLine(false) + "</size>");
                    break;
                case Phase.Fight:
                    Sfx.Horn(transform.position, true);
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Lang.T("ba_call_fight"));
                    break;
                case Phase.Result:
                    // The result horn sounds only when this client saw the round end. It stays
                    // silent when the first phase seen was already Result.
                    if (was == Phase.Fight || was == Phase.Countdown)
                    {
                        Sfx.Horn(transform.position, false);
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, ResultLine());
                    }
                    break;
            }
        }

        /// <summary>
        /// Every client refreshes, shows messages and polls for debts each frame. Only the owner
        /// goes on to judge, and only every quarter of a second.
        /// </summary>
        private void Update()
        {
            if (!Valid) return;
            Refresh();
            ShowChanges();
            ClaimTick();

            if (!NView.IsOwner())
            {
                // Losing ownership resets the timer, so a client that becomes owner again starts a
                // fresh grace period.
                _ownerSince = -1f;
                return;
            }
            if (_ownerSince < 0f) _ownerSince = Time.time;
            _tick -= Time.deltaTime;
            if (_tick > 0f) return;
            _tick = 0.25f;
            // An exception in a tick is logged and the next tick runs as usual.
            try
            {
                OwnerTick();
            }
            catch (Exception ex)
            {
                BattleArenaPlugin.Log.LogError("Desk: " + ex);
            }
        }

        // ----- moderation ---------------------------------------------------

        /// <summary>0 nobody has taken the desk; negative an NPC.</summary>
        public long ModeratorId => Zdo?.GetLong(Keys.Moderator, 0) ?? 0;
        public string ModeratorName => Zdo?.GetString(Keys.ModeratorName, "") ?? "";
        public long StartAt => Zdo?.GetLong(Keys.StartAt, 0) ?? 0;
        public string WaitingFor => Zdo?.GetString(Keys.WaitFor, "") ?? "";
        public string WaitingForName => Zdo?.GetString(Keys.WaitForName, "") ?? "";

        /// <summary>Seconds until the round starts on its own, or -1.</summary>
        public float StartIn => StartAt != 0 && ZNet.instance != null
            ? (float)((StartAt - ZNet.instance.GetTime().Ticks) / 10000000.0) : -1f;

        /// <summary>
        /// An NPC moderator, with a negative id, counts as present while its ZDO exists. A player
        /// counts as present when loaded nearby, or when any connected player has the stored name.
        /// </summary>
        public bool ModeratorPresent
        {
            get
            {
                var id = ModeratorId;
                if (id == 0) return false;
                var zid = ParseZdoid(Zdo.GetString(Keys.ModeratorZdo, ""));
                if (zid.HasValue && !zid.Value.IsNone() && ZDOMan.instance?.GetZDO(zid.Value) != null && id < 0)
                    return true;
                foreach (var p in Player.GetAllPlayers()) if (p != null && p.GetPlayerID() == id) return true;
                var name = ModeratorName;
                return ZNet.instance != null && ZNet.instance.GetPlayerList().Any(i => i.m_name == name);
            }
        }

        /// <summary>The desk belongs to whoever is running it for as long as they are still in the world.</summary>
        public bool MayOperate(long playerId) => ModeratorId == 0 || ModeratorId == playerId || !ModeratorPresent;

        /// <summary>
        /// The cast picks the Character overload, so players and NPCs take the same path.
        /// </summary>
        public void SendModerate(Player p, bool take) => SendModerate((Character)p, take);

        /// <summary>An NPC has no player id, so the desk takes one of its own for it.</summary>
        public static long OperatorId(Character c)
        {
            // The id is built from the NPC's ZDOID. The modulo keeps the absolute value in range,
            // and after adding 1 and negating, the result is always between -long.MaxValue and -1,
            // so an NPC never gets 0, which means nobody.
            if (c == null) return 0;
            if (c is Player p) return p.GetPlayerID();
            var z = c.GetZDOID();
            return -(Math.Abs(((z.UserID * 397L) ^ (long)z.ID) % long.MaxValue) + 1L);
        }

        /// <summary>
        /// An NPC is named by ViewPatches.Plain, the same helper used for fighter names elsewhere.
        /// </summary>
        public static string OperatorName(Character c) => c is Player p ? p.GetPlayerName() : ViewPatches.Plain(c);

        /// <summary>
        /// The operator's ZDOID goes as text, so an NPC moderator can later be found again by
        /// ModeratorPresent.
        /// </summary>
        public void SendModerate(Character who, bool take)
        {
            if (Valid && who != null)
                NView.InvokeRPC(Keys.RpcModerate, OperatorId(who), OperatorName(who), who.GetZDOID().ToString(), take);
        }

        /// <summary>
        /// Seconds of 0 cancel a schedule, a negative value means wait for the caller to step under
        /// a banner, and a positive value starts the timer. RPC_Schedule handles each case.
        /// </summary>
        public void SendSchedule(Character who, int seconds)
        {
            if (!Valid || who == null) return;
            NView.InvokeRPC(Keys.RpcSchedule, OperatorId(who), OperatorName(who), who.GetZDOID().ToString(), seconds);
        }

        public void SendAnnounce(Character who, string text)
        {
            // The text is trimmed and cut to 160 characters before it goes out.
            if (!Valid || who == null || string.IsNullOrWhiteSpace(text)) return;
            NView.InvokeRPC(Keys.RpcAnnounce, OperatorId(who), OperatorName(who),
                text.Trim().Length > 160 ? text.Trim().Substring(0, 160) : text.Trim());
        }

        /// <summary>
        /// Taking the desk succeeds only when MayOperate allows it. Letting go counts only for the
        /// current moderator, and a release from anyone else is ignored without a message.
        /// </summary>
        private void RPC_Moderate(long sender, long playerId, string name, string zdoid, bool take)
        {
            if (!NView.IsOwner()) return;
            if (take)
            {
                if (!MayOperate(playerId))
                {
                    Message(sender, "ba_msg_moderated", ModeratorName);
                    return;
                }
                var zdo = Zdo;
                zdo.Set(Keys.Moderator, playerId);
                zdo.Set(Keys.ModeratorName, name);
                zdo.Set(Keys.ModeratorZdo, zdoid ?? "");
                Announcement.Send(this, "ba_ann_moderator", name, "");
            }
            else if (ModeratorId == playerId)
            {
                var zdo = Zdo;
                zdo.Set(Keys.Moderator, 0L);
                zdo.Set(Keys.ModeratorName, "");
                zdo.Set(Keys.ModeratorZdo, "");
            }
        }

        /// <summary>
        /// Refresh first so the phase check sees the current round. Cancelling, with 0 seconds, is
        /// allowed even while a round runs; new schedules are not.
        /// </summary>
        private void RPC_Schedule(long sender, long playerId, string name, string zdoid, int seconds)
        {
            if (!NView.IsOwner()) return;
            Refresh();
            if (!MayOperate(playerId)) { Message(sender, "ba_msg_moderated", ModeratorName); return; }
            if (Phase != Phase.Idle && seconds != 0) { Message(sender, "ba_msg_running"); return; }

            var zdo = Zdo;
            // Any earlier wait is cleared first, so only one kind of schedule is ever active.
            zdo.Set(Keys.WaitFor, "");
            zdo.Set(Keys.WaitForName, "");
            zdo.Set(Keys.WaitSince, 0L);
            if (seconds == 0)
            {
                zdo.Set(Keys.StartAt, 0L);
                Announcement.Send(this, "ba_ann_cancelled", name, "");
            }
            else if (seconds < 0)
            {
                zdo.Set(Keys.StartAt, 0L);
                // Wait mode stores the caller's ZDOID as text and the time the wait began.
                // WatchStart measures its ten-minute limit from that time.
                zdo.Set(Keys.WaitFor, zdoid);
                zdo.Set(Keys.WaitForName, name);
                zdo.Set(Keys.WaitSince, ZNet.instance.GetTime().Ticks);
                Announcement.Send(this, "ba_ann_waitfor", name, "");
            }
            else
            {
                // For example, 90 seconds puts the start 900,000,000 ticks after now.
                zdo.Set(Keys.StartAt, ZNet.instance.GetTime().Ticks + seconds * 10000000L);
                Announcement.Send(this, "ba_ann_timer", Clock(seconds), name);
            }
        }

        private void RPC_Announce(long sender, long playerId, string name, string text)
        {
            if (!NView.IsOwner()) return;
            if (!MayOperate(playerId)) { Message(sender, "ba_msg_moderated", ModeratorName); return; }
            Announcement.SendText(this, name, text);
        }

        /// <summary>
        /// Whole minutes from 60 up read as minutes, so 120 shows as 2 minutes, while 90 stays "90
        /// s".
        /// </summary>
        private static string Clock(int seconds)
        {
            return seconds >= 60 && seconds % 60 == 0 ? Lang.T("ba_time_min", seconds / 60) : seconds + " s";
        }

        /// <remarks>Wait mode holds the start until that fighter stands under a banner, then sets the timer; after ten minutes it gives up.</remarks>
        private void WatchStart()
        {
            // Called by the owner on every tick while Idle.
            var zdo = Zdo;
            var now = ZNet.instance.GetTime().Ticks;
            var want = WaitingFor;
            if (want.Length > 0)
            {
                // Compares seconds since the wait began with 600, so the wait ends after ten
                // minutes.
                if ((now - zdo.GetLong(Keys.WaitSince, 0)) / 10000000.0 > 600)
                {
                    zdo.Set(Keys.WaitFor, "");
                    Announcement.Send(this, "ba_ann_cancelled", WaitingForName, "");
                    return;
                }
                ZDO who = null;
                var zid = ParseZdoid(want);
                if (zid.HasValue && !zid.Value.IsNone()) who = ZDOMan.instance.GetZDO(zid.Value);
                // A fighter that has not loaded, or that has no ZDO, cannot be found, and the wait
                // goes on.
                if (who != null && Banners.Any(b => b.Contains(who.GetPosition())))
                {
                    var secs = Mathf.RoundToInt(Cfg.EnterSeconds.Value);
                    zdo.Set(Keys.WaitFor, "");
                    zdo.Set(Keys.StartAt, now + secs * 10000000L);
                    Announcement.Send(this, "ba_ann_entered", WaitingForName, Clock(secs));
                }
                return;
            }
            // The stored start time is cleared before TryStart runs, so a failed start does not
            // fire again on the next tick. Passing 0 as the sender means no player is asking, so
            // TryStart announces its failures to everyone.
            var at = StartAt;
            if (at != 0 && now >= at)
            {
                zdo.Set(Keys.StartAt, 0L);
                TryStart(0);
                Refresh();
                // Refresh shows whether TryStart changed the phase. If the desk is still Idle the
                // round did not start.
                if (Phase == Phase.Idle) Announcement.Send(this, "ba_ann_nostart", "", "");
            }
        }

        /// <summary>
        /// Reads text of the form user:id. Anything else, including an empty string, gives null.
        /// </summary>
        private static ZDOID? ParseZdoid(string s)
        {
            var p = s.Split(':');
            return p.Length == 2 && long.TryParse(p[0], out var u) && uint.TryParse(p[1], out var i)
                ? new ZDOID(u, i) : (ZDOID?)null;
        }

        private void OwnerTick()
        {
            var t = PhaseSeconds;
            switch (Phase)
            {
                case Phase.Idle:
                    WatchStart();
                    break;

                // Bets close before the phase changes, so the bonus and boost are fixed before the
                // fight starts.
                case Phase.Countdown:
                    if (t >= CountdownLength)
                    {
                        CloseBets();
                        SetPhase(Phase.Fight);
                    }
                    break;

                case Phase.Fight:
                    // A new owner waits a moment before judging.
                    if (Time.time - _ownerSince >= 3f) WatchFight(t);
                    break;

                case Phase.Result:
                    // The result is shown for at least ResultSeconds. After that the desk returns
                    // to Idle when every NPC fighter is back in a room, or at the latest
                    // ReturnSeconds later.
                    if (t >= Cfg.ResultSeconds.Value
                        && (t >= Cfg.ResultSeconds.Value + Cfg.ReturnSeconds.Value || AllHome()))
                        SetPhase(Phase.Idle);
                    break;
            }
        }

        /// <summary>
        /// The phase start is stamped with network time, so every client's PhaseSeconds counts from
        /// the same moment. Refresh makes the new phase visible at once to the code that runs next.
        /// </summary>
        private void SetPhase(Phase p)
        {
            var zdo = Zdo;
            zdo.Set(Keys.Phase, (int)p, false);
            zdo.Set(Keys.PhaseAt, ZNet.instance.GetTime().Ticks);
            BattleArenaPlugin.Log.LogInfo($"Arena {zdo.m_uid}: {p} (match {Match}, round {Round})");
            Refresh();
        }

        // ----- received -----------------------------------------------------

        private void RPC_Lever(long sender, long playerId)
        {
            // The owner reads fresh state first, because the lever's meaning depends on the
            // current phase.
            if (!NView.IsOwner()) return;
            Refresh();
            if (!MayOperate(playerId)) { Message(sender, "ba_msg_moderated", ModeratorName); return; }
            var zdo = Zdo;
            // Any use of the lever drops a pending timer or wait.
            zdo.Set(Keys.StartAt, 0L);
            zdo.Set(Keys.WaitFor, "");

            // While a round runs, the lever calls it off: the winner is set to Aborted, the round
            // goes into history, stakes are returned through PayBets, and the result is shown.
            if (Phase == Phase.Countdown || Phase == Phase.Fight)
            {
                zdo.Set(Keys.Winner, Aborted, false);
                Remember(Aborted);
                PayBets(Aborted, true, PhaseSeconds);
                SetPhase(Phase.Result);
            }
            else if (Phase == Phase.Result)
            {
                Message(sender, "ba_msg_wait");
            }
            else
            {
                TryStart(sender);
            }
        }

        /// <summary>
        /// The sender only receives failure messages. A sender of 0 means the start came from the
        /// schedule.
        /// </summary>
        private void TryStart(long sender)
        {
            var banners = Banners.ToList();
            if (banners.Count == 0) { Message(sender, "ba_msg_nobanner"); return; }
            Zdo.Set(Keys.StartAt, 0L);

            // Crowded rooms sit this round out; say who is left waiting in each.
            var line = LineUpNow();
            var entrants = line.Entrants;
            var who = line.Who;
            var mode = line.Mode;
            var side = line.SideOf;
            foreach (var b in line.Crowded)
            {
                var names = line.SittingOut
                    .Where(c => c != null && b.Contains(c.transform.position)).Select(ViewPatches.Plain).ToList();
                // Up to three names are listed, with an ellipsis when more are sitting out,
                // followed by the total count.
                Announcement.Send(this, "ba_ann_crowded", string.Join(", ", names.Take(3)) + (names.Count > 3 ? " …" : ""), names.Count.ToString());
            }
            if (mode == Mode.None)
            {
                Message(sender, entrants.Count < 2 ? "ba_msg_toofew" : "ba_msg_oneside");
                // When the schedule starts the round, the same failure reason is also announced to
                // everyone.
                if (sender == 0L) Announcement.Send(this, entrants.Count < 2 ? "ba_msg_toofew" : "ba_msg_oneside", "", "");
                return;
            }

            // The match goes on only if the same sides line up again; sides that are
            // not banner colours must also hold the same fighters. Otherwise a new
            // match starts and the score is cleared.
            var sidesNow = side.Values.Distinct().ToHashSet();
            // The match goes on only if the set of side numbers is the same as the stored
            // roster's. For example, red and blue against red and blue passes, while red and blue
            // against red and green starts a new match.
            var intact = sidesNow.SetEquals(Roster.Select(e => e.Side).ToHashSet());
            if (intact && sidesNow.Any(s => !Sides.IsColor(s)))
            {
                var last = Roster.ToDictionary(
                    e => new ZDOID(e.User, e.Id).ToString(), e => e.Side);
                // With named sides, every fighter must be on the same side as before and the
                // fighter count must not change.
                intact = last.Count == side.Count && side.All(kv =>
                    last.TryGetValue(kv.Key, out var was) && was == kv.Value);
            }
            // A match continues only when more than one round is played, no one has yet won the
            // match, the last round was not aborted and the sides are intact.
            var continuing = Match > 0 && Round > 0 && Rules.Rounds > 1 && MatchWinner == -1 && Winner != Aborted && intact;
            var zdo = Zdo;
            // A new round never reuses the last round's key; bets are tied to it.
            int key;
            // Random.Range with integers leaves out the upper bound, so the key lies between 1 and
            // int.MaxValue - 1, never 0, and it is drawn again if it matches the last key.
            do key = UnityEngine.Random.Range(1, int.MaxValue); while (key == RoundKey);
            zdo.Set(Keys.RoundId, key, false);
            if (continuing) zdo.Set(Keys.Round, Round + 1, false);
            else
            {
                zdo.Set(Keys.Match, Match + 1, false);
                zdo.Set(Keys.Round, 1, false);
                zdo.Set(Keys.Score, "");
            }

            var roster = new List<RosterEntry>();
            foreach (var e in entrants)
            {
                // An entrant's Id is its ZDOID text, the key Gather used for this map.
                var (c, b) = who[e.Id];
                var id = c.GetZDOID();
                // A fighter's home is the position of the banner it stood under. The roster keeps
                // it for returning fighters.
                var at = b.transform.position;
                roster.Add(new RosterEntry
                {
                    User = id.UserID, Id = id.ID, Side = side[e.Id],
                    IsPlayer = e.IsPlayer,
                    HomeX = at.x, HomeY = at.y, HomeZ = at.z,
                });
            }
            zdo.Set(Keys.RosterText, Core.Roster.Write(roster));
            zdo.Set(Keys.OutText, "");
            zdo.Set(Keys.ModeKey, (int)mode, false);
            zdo.Set(Keys.Winner, -1, false);
            zdo.Set(Keys.MatchWinner, -1, false);
            zdo.Set(Keys.GatesOpen, false);
            // Room keys are written each followed by a semicolon, the form Refresh splits.
            zdo.Set(Keys.Shut, string.Join("", line.Crowded.Select(b => b.Key + ";")));
            // When bets are taken, the countdown lasts at least the betting window.
            var bet = Cfg.Betting.Value && BetBoard.Serves(this);
            zdo.Set(Keys.CountLen, bet ? Mathf.Max(Cfg.CountdownSeconds.Value, Cfg.BetSeconds.Value) : Cfg.CountdownSeconds.Value);
            zdo.Set(Keys.BetsTaken, bet);
            zdo.Set(Keys.Bets, "");
            zdo.Set(Keys.XpBoost, 1f);
            zdo.Set(Keys.HouseBonus, 0f);
            zdo.Set(Keys.Onlookers, 0, false);
            // Out-of-field timers from the last round must not carry over to fighters who left the
            // field then.
            _outSince.Clear();
            BattleArenaPlugin.Log.LogInfo($"Arena {zdo.m_uid}: {mode}, {roster.Count} fighters on {sidesNow.Count} sides: "
                + string.Join(", ", roster.Select(r => $"{who[new ZDOID(r.User, r.Id).ToString()].Item1.name.Replace("(Clone)", "")}={r.Side}")));
            SetPhase(Phase.Countdown);
        }

        // ----- watched ------------------------------------------------------

        private void WatchFight(float t)
        {
            // Works out each fighter's state from its ZDO when it is not loaded here, and from its
            // live Character when it is.
            var states = new List<FighterState>(Roster.Count);
            var pendingDown = false;
            var newOut = false;
            var center = FieldCenter;
            var radius = FieldRadius;
            foreach (var e in Roster)
            {
                var id = new ZDOID(e.User, e.Id);
                var zdo = ZDOMan.instance.GetZDO(id);
                var c = zdo != null ? ZNetScene.instance.FindInstance(zdo)?.GetComponent<Character>() : null;
                // A fighter counts as present when its ZDO exists, unless a loaded instance is
                // dead. An unloaded fighter is judged by its stored health alone.
                var loaded = zdo != null && (c == null || !c.IsDead());
                // Stored health comes first. The live value or 1 is used only when none is stored,
                // and a fighter with no ZDO has no health.
                var hp = zdo != null ? zdo.GetFloat(ZDOVars.s_health, c != null ? c.GetHealth() : 1f) : 0f;
                var max = c != null ? c.GetMaxHealth()
                    : zdo != null ? zdo.GetFloat(ZDOVars.s_maxHealth, Mathf.Max(hp, 1f)) : 1f;
                // A fighter counts as down only when its down mark equals this round's key, so
                // marks left from earlier rounds do nothing.
                var downed = zdo != null && zdo.GetInt(Keys.Down, 0) == RoundKey;
                var standing = loaded && hp > 0f && !downed && !_out.Contains(id);
                // Zero health without a down mark this round holds up judging, checked below.
                if (loaded && hp <= 0f && !downed) pendingDown = true;

                if (standing)
                {
                    // The margin past the field edge is 2 units for players and 6 for NPCs.
                    var outside = Utils.DistanceXZ(zdo.GetPosition(), center) > radius
                                  + (e.IsPlayer ? 2f : 6f);
                    if (outside)
                    {
                        if (!_outSince.TryGetValue(id, out var since)) _outSince[id] = since = t;
                        // A player is counted out after more than OutOfFieldSeconds outside, and
                        // an NPC after three times that. For example, with 10 seconds a player is
                        // out after 10 and an NPC after 30. Coming back inside resets the timer.
                        if (t - since > Cfg.OutOfFieldSeconds.Value * (e.IsPlayer ? 1f : 3f))
                        {
                            _out.Add(id);
                            newOut = true;
                            FightNews.TellByName(this, NameOf(e), e.Side, Fall.CountedOut);
                            standing = false;
                        }
                    }
                    else _outSince.Remove(id);
                }
                states.Add(new FighterState
                {
                    Side = e.Side, Standing = standing,
                    Health = max > 0f ? Mathf.Clamp01(hp / max) : 0f,
                });
            }
            if (newOut)
            {
                // Written back only when someone new is out. Refresh then rebuilds _out from this
                // string.
                Zdo.Set(Keys.OutText, string.Join("", _out.Select(o => o.UserID + ":" + o.ID + ";")));
            }

            // While any fighter sits at zero health without a down mark, judging waits up to 3
            // seconds of phase time. After that the winner is decided as things stand.
            if (pendingDown)
            {
                if (_pendingSince < 0f) _pendingSince = t;
                if (t - _pendingSince < 3f) return;
            }
            else _pendingSince = -1f;

            var winner = Outcome.LastStanding(states);
            // Only when last-standing gives no winner and the time limit has passed does health
            // decide.
            if (winner == Outcome.Open && Rules.TimeLimitMinutes > 0 && t >= Rules.TimeLimitMinutes * 60f)
                winner = Outcome.ByHealth(states);
            if (winner == Outcome.Open) return;
            var deskZdo = Zdo;
            deskZdo.Set(Keys.Winner, winner, false);
            // Only a real side scores. A draw or other negative outcome adds nothing, and the
            // match winner is checked again after each point.
            if (winner >= 0)
            {
                var score = Score;
                score.TryGetValue(winner, out var had);
                score[winner] = had + 1;
                deskZdo.Set(Keys.Score, Core.Roster.WriteScore(score));
                deskZdo.Set(Keys.MatchWinner, Outcome.MatchWinner(score, Rules.WinsNeeded), false);
            }
            Remember(winner);
            Reward(winner, t);
            // A round shorter than 20 seconds counts as too short for the house bonus.
            PayBets(winner, t < 20f, t);
            SetPhase(Phase.Result);
        }

        /// <summary>
        /// Players are skipped. An NPC fighter whose ZDO is gone counts as home, and any other must
        /// stand in some banner's room.
        /// </summary>
        private bool AllHome()
        {
            foreach (var e in Roster)
            {
                if (e.IsPlayer) continue;
                var zdo = ZDOMan.instance.GetZDO(new ZDOID(e.User, e.Id));
                if (zdo != null && Banner.RoomAt(zdo.GetPosition()) == null) return false;
            }
            return true;
        }

        /// <summary>
        /// Only fighters loaded here and alive earn experience. The winning side's share comes from
        /// ArenaXp, scaled by the boost fixed when bets closed.
        /// </summary>
        private void Reward(int winner, float seconds)
        {
            foreach (var e in Roster)
            {
                var zdo = ZDOMan.instance.GetZDO(new ZDOID(e.User, e.Id));
                var c = zdo != null ? ZNetScene.instance.FindInstance(zdo)?.GetComponent<Character>() : null;
                if (c == null || c.IsDead()) continue;
                Experience.Grant(c, ArenaXp.ForRound(winner >= 0 && e.Side == winner, false, seconds) * XpBoost);
            }
        }

        /// <summary>
        /// Adds the round to the desk's history, newest first. A banner colour is kept
        /// as its number, any other side by its name, and a negative outcome as its code.
        /// </summary>
        private void Remember(int winner)
        {
            // For example, colour side 2 is stored as "c:2", a named side as its name with
            // separators replaced so the line still splits cleanly, and an abort as "-3".
            var encoded = winner >= 0 && Sides.IsColor(winner) ? "c:" + winner : winner >= 0
                ? SideName(winner).Replace("|", "/").Replace("\n", " ") : winner.ToString();
            var day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            var line = $"{day}|{encoded}|{(int)Mode}|{Roster.Count}";
            // The new line goes on top and at most HistoryLength - 1 older lines are kept, so the
            // history holds no more than ten rounds.
            var rest = Zdo.GetString(Keys.History, "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Take(HistoryLength - 1);
            var written = new List<string> { line };
            written.AddRange(rest);
            Zdo.Set(Keys.History, string.Join("\n", written));
        }

        // ----- between rounds ----------------------------------------------

        /// <remarks>Rules change only while no round is running.</remarks>
        private void RPC_SetRules(long sender, int packed)
        {
            if (!NView.IsOwner()) return;
            Refresh();
            if (Running) { Message(sender, "ba_msg_running"); return; }
            // Unpacking and packing again stores only what MatchRules understands of the value.
            Zdo.Set(Keys.Rules, MatchRules.Unpack(packed).Pack(), false);
        }
        private void RPC_Gates(long sender, bool open)
        {
            if (!NView.IsOwner()) return;
            Refresh();
            // Gates can be changed only in Idle, which is stricter than the Running check, so they
            // are also locked while a result is shown.
            if (Phase != Phase.Idle) { Message(sender, "ba_msg_running"); return; }
            Zdo.Set(Keys.GatesOpen, open);
        }

        private void RPC_FieldRadius(long sender, float r)
        {
            if (!NView.IsOwner()) return;
            Refresh();
            if (Running) { Message(sender, "ba_msg_running"); return; }
            // Zero or less clears the hand-set radius, so the field is sized from the banners
            // again. Any other value is clamped between 6 and 80.
            Zdo.Set(Keys.FieldRadius, r <= 0f ? 0f : Mathf.Clamp(r, 6f, 80f));
        }

        // ----- helpers ------------------------------------------------------

        private static void Message(long peer, string token, params string[] args) => Net.Tell(peer, token, args);

        /// <summary>
        /// Gathers living, networked characters under the given banners, leaving out players in
        /// ghost or debug flight. Each is added once, keyed by its ZDOID text.
        /// </summary>
        public static List<Entrant> Gather(List<Banner> banners, out Dictionary<string, (Character, Banner)> who)
        {
            var entrants = new List<Entrant>();
            who = new Dictionary<string, (Character, Banner)>();

            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid()) continue;
                var p = c as Player;
                if (p != null && (p.InGhostMode() || p.InDebugFlyMode())) continue;

                Banner banner = null;
                foreach (var b in banners)
                    if (b.Contains(c.transform.position)) { if (banner == null || (b.Lone && !banner.Lone)) banner = b; }
                if (banner == null) continue;

                var tag = c.GetZDOID().ToString();
                if (who.ContainsKey(tag)) continue;
                who[tag] = (c, banner);
                entrants.Add(new Entrant
                {
                    Id = tag, Color = banner.Color,
                    IsPlayer = p != null,
                    PlayerName = p != null ? p.GetPlayerName() : null,
                    // A tame creature follows its rider, or else its master.
                    Follows = p == null && c.IsTamed() ? RiderOrMaster(c) : null,
                    Alone = banner.Lone, Room = banner.Key,
                    // A creature with a rider in the saddle carries them.
                    Carries = p == null && Ridden(c),
                });
            }
            return entrants;
        }

        /// <summary>
        /// A creature is ridden when its saddle has a valid user.
        /// </summary>
        private static bool Ridden(Character c)
        {
            var t = c.GetComponent<Tameable>();
            return t != null && t.m_saddle != null && t.m_saddle.HaveValidUser();
        }

        /// <summary>Who stands under the banners, with crowded rooms left out
        /// before their sides are formed.</summary>
        public LineUp LineUpNow()
        {
            var line = new LineUp();
            var banners = Banners.ToList();
            var all = Gather(banners, out line.Who);
            // Sides.Crowded marks rooms by their key. Everyone in such a room sits out, and sides
            // are formed only from the rest, using the desk's chosen mode.
            var crowded = Sides.Crowded(all);
            foreach (var e in all)
            {
                if (e.Room != null && crowded.Contains(e.Room)) line.SittingOut.Add(line.Who[e.Id].Item1);
                else line.Entrants.Add(e);
            }
            line.Crowded = banners.Where(b => crowded.Contains(b.Key)).ToList();
            line.Mode = Sides.Form(line.Entrants, Rules.Mode, out line.SideOf);
            return line;
        }

        /// <summary>
        /// The rider's name is used only when that player is loaded on this client. Otherwise the
        /// name the tamed creature follows is read from its ZDO, and it can be empty.
        /// </summary>
        private static string RiderOrMaster(Character c)
        {
            var t = c.GetComponent<Tameable>();
            if (t != null && t.m_saddle != null && t.m_saddle.HaveValidUser())
            {
                var id = t.m_saddle.GetUser();
                foreach (var p in Player.GetAllPlayers())
                    if (p != null && p.GetPlayerID() == id) return p.GetPlayerName();
            }
            return c.m_nview.GetZDO().GetString(ZDOVars.s_follow, "");
        }

        // ----- presentation -------------------------------------------------

        public static Color ColorOf(int side) => SideColors[((side % Sides.Colors) + Sides.Colors) % Sides.Colors];
        /// <summary>
        /// Side 5 of every eight, named black in ColorKeys, shows as a fixed grey. Every other
        /// side's colour is lightened a quarter of the way to white for text.
        /// </summary>
        public static string Hex(int side) => side % 8 != 5
            ? $"#{ColorUtility.ToHtmlStringRGB(Color.Lerp(ColorOf(side), Color.white, 0.25f))}"
            : "#9a9a9a";

        /// <summary>
        /// Colour sides use their localised colour name. Any other side is named after a member,
        /// preferring a player, and shows "?" when no fighter holds it.
        /// </summary>
        public string SideName(int side)
        {
            if (Sides.IsColor(side)) return Lang.T("ba_color_" + ColorKeys[side]);
            RosterEntry? shown = null;
            foreach (var e in Roster)
                if (e.Side == side)
                {
                    if (e.IsPlayer) { shown = e; break; }
                    if (!shown.HasValue) shown = e;
                }
            return shown.HasValue ? NameOf(shown.Value) : "?";
        }

        /// <summary>
        /// Players are named from their ZDO, loaded NPCs by their display name, and unloaded NPCs
        /// by their prefab's localised name. "?" is used when none of these can be found.
        /// </summary>
        public static string NameOf(RosterEntry e)
        {
            var zdo = ZDOMan.instance?.GetZDO(new ZDOID(e.User, e.Id));
            if (zdo == null) return "?";
            if (e.IsPlayer) return zdo.GetString(ZDOVars.s_playerName, "?");
            var c = ZNetScene.instance.FindInstance(zdo)?.GetComponent<Character>();
            if (c != null) return ViewPatches.Plain(c);
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.GetComponent<Character>();
            return prefab != null ? Lang.L(prefab.m_name) : "?";
        }
        public string ColoredSide(int side) => $"<color={Hex(side)}>{SideName(side)}</color>";

        public string ModeName(Mode m) => Lang.T("ba_mode_" + m.ToString().ToLowerInvariant());

        /// <summary>
        /// Sides are listed in ascending order. With standingOnly set, only fighters
        /// Arena.IsStanding accepts are counted, and in matches of more than one round each side's
        /// score is added.
        /// </summary>
        public string SidesLine(bool standingOnly)
        {
            var parts = new List<string>();
            foreach (var side in Roster.Select(e => e.Side).Distinct().OrderBy(s => s))
            {
                var n = Roster.Count(e => e.Side == side && (!standingOnly || Arena.IsStanding(this, e)));
                var score = Rules.Rounds > 1 && Score.TryGetValue(side, out var r) ? $" ({r})" : "";
                parts.Add($"{ColoredSide(side)} {n}{score}");
            }
            return string.Join("  ·  ", parts);
        }

        // ----- hover --------------------------------------------------------

        public string GetHoverName() => Lang.T("ba_desk");
        public float GetHoverOffset() => 0f;

        /// <summary>
        /// The text is built with $KEY tokens, and Localize turns them into the player's own key
        /// bindings at the end.
        /// </summary>
        public string GetHoverText()
        {
            if (!Valid) return "";
            var sb = new StringBuilder();
            sb.Append(Lang.T("ba_desk"));
            sb.Append("\n").Append(StatusLine());
            sb.Append("\n<size=80%>").Append(Lang.T("ba_rules_line", DeathText(Rules.Death), TimeText(Rules.TimeLimitMinutes), Rules.Rounds)).Append("</size>");
            sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] ").Append(Lang.T("ba_key_panel"));
            // The lever's key toggles it: throw to start, throw again to call off.
            sb.Append("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ")
              .Append(Lang.T(Running ? "ba_key_abort" : "ba_key_lever"));
            if (Phase != Phase.Idle)
            {
                sb.Append("\n[<color=yellow><b>").Append(Cfg.SpectateKey.Value).Append("</b></color>] ")
                  .Append(Lang.T("ba_key_spectate"));
            }
            return Localization.instance.Localize(sb.ToString());
        }

        /// <summary>
        /// Idle shows a pending wait or timer before the line-up preview.
        /// </summary>
        public string StatusLine()
        {
            switch (Phase)
            {
                case Phase.Countdown:
                    return Lang.T("ba_status_countdown", Mathf.CeilToInt(Mathf.Max(0f, CountdownLength - PhaseSeconds)), SidesLine(false));
                case Phase.Fight:
                    return Lang.T("ba_status_fight", SidesLine(true), Clock());
                case Phase.Result:
                    return ResultLine();
                default:
                    if (WaitingFor.Length > 0) return Lang.T("ba_status_waitfor", WaitingForName);
                    if (StartAt != 0) return Lang.T("ba_status_startin", Clock(Mathf.Max(0f, StartIn)));
                    // Forming the line-up takes real work and this line is re-read on
                    // every hover redraw, so the preview is refreshed twice a second.
                    if (Time.time - _previewAt > 0.5f) { _previewAt = Time.time; _preview = Preview(); }
                    return _preview;
            }
        }

        private string _preview = "";
        private float _previewAt = -9f;

        /// <summary>Recounted across the whole field, not whichever banner a player happens to stand under.</summary>
        public string Preview()
        {
            if (!Banners.Any()) return Lang.T("ba_status_nobanner");
            var line = LineUpNow();
            var banner = line.Crowded.Count > 0 ? "\n<color=#e08060>" + Lang.T("ba_status_crowded", line.Crowded.Count) + "</color>" : "";
            // When no mode can be formed, the line shows how many banners and entrants there are;
            // otherwise it shows the mode, the number of sides and the number of entrants. Crowded
            // rooms add a warning line either way.
            if (line.Mode == Mode.None) return Lang.T("ba_status_idle", Banners.Count(), line.Entrants.Count) + banner;
            var sides = line.SideOf.Values.Distinct().Count();
            return Lang.T("ba_status_ready", ModeName(line.Mode), sides, line.Entrants.Count) + banner;
        }

        /// <summary>
        /// The checks run in order: aborted, draw, any other negative as empty, then a match win or
        /// a round win in multi-round play, else a plain win.
        /// </summary>
        public string ResultLine()
        {
            if (Winner == Aborted) return Lang.T("ba_result_aborted");
            if (Winner == Outcome.Draw) return Lang.T("ba_result_draw");
            if (Winner < 0) return "";
            if (Rules.Rounds > 1 && MatchWinner >= 0) return Lang.T("ba_result_match", ColoredSide(MatchWinner), ScoreText());
            if (Rules.Rounds > 1) return Lang.T("ba_result_round", ColoredSide(Winner), Round, ScoreText());
            return Lang.T("ba_result_win", ColoredSide(Winner));
        }

        private string ScoreText() => string.Join(" : ", Score.OrderBy(kv => kv.Key).Select(kv => kv.Value.ToString()));

        /// <summary>
        /// Rounds up, so 75.2 seconds shows as 1:16, and never goes below 0:00.
        /// </summary>
        public static string Clock(float seconds)
        {
            var s = Mathf.Max(0, Mathf.CeilToInt(seconds));
            return $"{s / 60}:{s % 60:00}";
        }

        /// <summary>Counts down in a timed fight and up otherwise.</summary>
        public string Clock()
        {
            // Rounds down, unlike the static overload, so 75.8 seconds left shows as 1:15.
            var remaining = TimeLeft;
            var t = remaining >= 0f ? remaining : PhaseSeconds;
            var s = Mathf.Max(0, Mathf.FloorToInt(t));
            return $"{s / 60}:{s % 60:00}";
        }

        public static string DeathText(DeathRule d) => Lang.T("ba_death_" + d.ToString().ToLowerInvariant());
        public static string TimeText(int minutes) => minutes > 0 ? Lang.T("ba_time_min", minutes) : Lang.T("ba_time_none");

        // ----- use ----------------------------------------------------------

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing, and only players can use the desk. A failed access
            // check still returns true, so the use is consumed with no action.
            if (hold || !(user is Player p) || !Valid) return false;
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;

            // The alternate use throws the lever; plain use opens the panel.
            if (alt) PullLever(p);
            else DeskPanel.Open(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>
        /// Moderation is checked here only to answer at once. The owner checks again in RPC_Lever.
        /// The lever animation plays on this client whatever the owner decides.
        /// </summary>
        public void PullLever(Character who)
        {
            if (!Valid || who == null) return;
            if (!MayOperate(OperatorId(who))) { who.Message(MessageHud.MessageType.Center, Lang.T("ba_msg_moderated", ModeratorName)); return; }
            NView.InvokeRPC(Keys.RpcLever, OperatorId(who));
            var look = GetComponent<DeskLook>();
            if (look != null) look.Pull();
        }

        public void SendRules(MatchRules r)
        {
            if (Valid) NView.InvokeRPC(Keys.RpcSetRules, r.Pack());
        }

        public void SendGates(bool open)
        {
            if (Valid) NView.InvokeRPC(Keys.RpcGates, open);
        }

        public void SendFieldRadius(float r)
        {
            if (Valid) NView.InvokeRPC(Keys.RpcFieldRadius, r);
        }

        /// <summary>
        /// Near means within 40 units beyond the field's edge, measured on the horizontal plane.
        /// </summary>
        public bool LocalNear()
        {
            var p = Player.m_localPlayer;
            return p != null && Utils.DistanceXZ(p.transform.position, FieldCenter) < FieldRadius + 40f;
        }

        /// <summary>
        /// Result of LineUpNow: Who maps every gathered ZDOID text to its character and banner,
        /// Entrants and SideOf cover only those not sitting out, and Mode is None when no valid
        /// sides can be formed.
        /// </summary>
        public sealed class LineUp
        {
            public Mode Mode;
            public List<Entrant> Entrants = new List<Entrant>();
            public Dictionary<string, (Character, Banner)> Who = new Dictionary<string, (Character, Banner)>();
            public List<Banner> Crowded = new List<Banner>();
            public List<Character> SittingOut = new List<Character>();
            public Dictionary<string, int> SideOf = new Dictionary<string, int>();
        }
    }
}
