/*
 * Builds the mod's English and German text tables, hands them to Jotunn's localization, and turns
 * tokens into localized, formatted strings at runtime. Register fills two dictionaries in a fixed
 * order: the static Texts table, then ring texts generated for each radius in ArcMath.Radii, then
 * material variants derived from ArenaPieces.All, then two category names. Each step can read what
 * earlier steps wrote and replace it. Only after all four steps are the entries added as
 * translations. T and L read Valheim's Localization.instance at each call and hand back their
 * input as given while it is null.
 */
using BattleArena.Core;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BattleArena
{
    /// <summary>
    /// The English and German strings of the mod, registered as a Jotunn localisation and
    /// looked up by token (T formats them, L localizes a plain text). Besides the fixed
    /// table, Register builds the texts of the ring pieces for every radius
    /// ("ba_ring_low_LLL", "ba_ring_tall_LLL", "ba_ringgate_LLL" with their descriptions)
    /// and the names of the pieces that carry a material in their token.
    /// </summary>
    public static class Lang
    {
        /// <summary>
        /// Nothing reaches the localization until both dictionaries are complete. The order of the
        /// steps matters: the material step looks up base tokens that the fixed table and the ring
        /// step wrote before it. Any step that writes a token already present replaces the earlier
        /// text for that token. Each token therefore ends with exactly one text per language, the
        /// text of the last step that wrote it.
        /// </summary>
        public static void Register()
        {
            // Both languages are gathered first and then handed to Jotunn's localization.
            var loc = LocalizationManager.Instance.GetLocalization();
            // Keys are bare tokens, without the "$" that Valheim puts in front when it looks a
            // text up; T adds that prefix itself. Every write uses the indexer rather than Add, so
            // a token written twice never throws and simply keeps its last text.
            var en = new Dictionary<string, string>();
            // Every step below writes the German dictionary under exactly the same tokens as the
            // English one. The two dictionaries therefore always hold the same key set, which the
            // material step relies on when it checks each language separately.
            var de = new Dictionary<string, string>();
            // Each Texts entry is deconstructed into its token and its two texts. If a token were
            // listed twice in Texts, the texts of its later entry would win, because of the
            // indexer writes.
            foreach (var (token, english, german) in Texts)
            {
                // Entries are copied in table order, before the ring and material steps run. This
                // means the material step below can find every fixed base name and every fixed
                // "_desc" entry it needs.
                en[token] = english;
                de[token] = german;
            }
            // The ring pieces: the radius is part of the token.
            foreach (float radius in ArcMath.Radii)
            {
                // The radius is printed with the custom format "0": no decimals, rounded to a
                // whole metre. So 16f gives the token "ba_ring_low_16" and the text "Ring wall,
                // chest high (16 m)", and 11.6f would give "12". The same formatted number goes
                // into both the token and the visible text, so a name always states the radius its
                // token carries. Two radii that round to the same whole number would share one
                // token, and the later radius would overwrite the earlier one's texts.
                en[$"ba_ring_low_{radius:0}"] = $"Ring wall, chest high ({radius:0} m)";
                de[$"ba_ring_low_{radius:0}"] = $"Ringbande, brusthoch ({radius:0} m)";
                // The tall wall uses the same token pattern with "tall" in place of "low". These
                // two words are also the height strings the description loop below uses to build
                // the matching "_desc" tokens, so name and description stay paired.
                en[$"ba_ring_tall_{radius:0}"] = $"Ring wall, tall ({radius:0} m)";
                de[$"ba_ring_tall_{radius:0}"] = $"Ringbande, hoch ({radius:0} m)";
                // The description text does not depend on the height. This one loop therefore
                // writes the same text under both the low and the tall description token of the
                // current radius.
                foreach (string height in new[] { "low", "tall" })
                {
                    // For a radius of 24 this writes "ba_ring_low_24_desc" and
                    // "ba_ring_tall_24_desc". Both read "A sixteenth of a round arena wall of 24 m
                    // radius: sixteen close the ring."
                    en[$"ba_ring_{height}_{radius:0}_desc"] =
                        $"A sixteenth of a round arena wall of {radius:0} m radius: sixteen close the ring.";
                    // The German description follows the same rule: one text for both heights,
                    // differing between radii only in the number.
                    de[$"ba_ring_{height}_{radius:0}_desc"] =
                        $"Ein Sechzehntel einer runden Arenawand mit {radius:0} m Radius: sechzehn schließen den Ring.";
                }
                // Every radius in ArcMath.Radii gets a ring gate name and description. The gate
                // token has no height part: for a radius of 12 it is "ba_ringgate_12", with
                // "ba_ringgate_12_desc" as its description.
                en[$"ba_ringgate_{radius:0}"] = $"Ring gate ({radius:0} m)";
                de[$"ba_ringgate_{radius:0}"] = $"Ring-Tor ({radius:0} m)";
                // The gate opening size in the description is fixed text and is the same for every
                // radius; only the radius number is filled in.
                en[$"ba_ringgate_{radius:0}_desc"] =
                    $"A piece of the {radius:0} m ring wall with a small portcullis in it (2.6 x 3.2 m). The desk opens it.";
                // The comma decimal and "×" in the German text are literal characters, not culture
                // formatting. The "0" format prints no separator at all, so the generated texts do
                // not depend on the current culture.
                de[$"ba_ringgate_{radius:0}_desc"] =
                    $"Ein Stück der {radius:0}-m-Ringbande mit kleinem Fallgatter (2,6 × 3,2 m). Das Pult öffnet es.";
            }
            // Every piece that took a material in its name: the name of the base piece with
            // the material in brackets ("Rampe (Holz)" / "Rampe (Dunkelholz)"), and the base
            // piece's description as the description of the materialled one.
            foreach (var p in ArenaPieces.All)
            {
                // A piece whose Prefab equals its BaseToken carries no material. Its texts already
                // sit under that token from the steps above, so nothing is derived for it. Pieces
                // are handled in the order of ArenaPieces.All. If two pieces shared one Prefab,
                // the texts of the later piece would be the ones kept.
                if (p.Prefab == p.BaseToken) continue;
                // Array.Find returns the default tuple when no entry matches, so a material
                // missing from MaterialNames leaves its en and de null. Concatenating null adds
                // nothing, which gives a name like "Ring wall ()".
                var m = Array.Find(MaterialNames, x => x.material == p.Material);
                // The English name is built from the base piece's name. With a base text of "Ring
                // wall, chest high (8 m)" and the material "stone", it becomes "Ring wall, chest
                // high (8 m) (stone)". If the base token has no text yet, nothing is written. If
                // the Prefab token also appears in Texts, this later write replaces the fixed
                // name.
                if (en.TryGetValue(p.BaseToken, out var baseEn)) en[p.Prefab] = baseEn + " (" + m.en + ")";
                // The German check looks up the same key as the English one. Every earlier step
                // wrote both dictionaries under the same tokens, so both checks agree: a piece
                // gets a name in both languages or in neither. For the stone example above, the
                // German name is "Ringbande, brusthoch (8 m) (Stein)".
                if (de.TryGetValue(p.BaseToken, out var baseDe)) de[p.Prefab] = baseDe + " (" + m.de + ")";
                // The description is copied unchanged, without the material in it. If the base
                // token has no "_desc" entry, the materialled piece gets no description token of
                // its own.
                if (en.TryGetValue(p.BaseToken + "_desc", out var baseEnDesc)) en[p.Prefab + "_desc"] = baseEnDesc;
                // As with the name, the German description check always agrees with the English
                // one, because the key sets are equal.
                if (de.TryGetValue(p.BaseToken + "_desc", out var baseDeDesc)) de[p.Prefab + "_desc"] = baseDeDesc;
            }
            // Category names, English and German.
            en["jotunn_cat_arenatimber"] = "Arena timber";
            // The category tokens are written after every other step. They would therefore replace
            // any text that an earlier step had given the same tokens. Like every other entry,
            // each one is set in both dictionaries.
            de["jotunn_cat_arenatimber"] = "Arenabau Holz";
            // The stone category follows the timber one. These two tokens are not in Texts, so
            // these assignments are their only source.
            en["jotunn_cat_arenastone"] = "Arena stone";
            de["jotunn_cat_arenastone"] = "Arenabau Stein";
            // Each dictionary holds one value per key, so every token is added to the localization
            // once per language, carrying its final text. The tokens are added in the dictionary's
            // enumeration order.
            foreach (KeyValuePair<string, string> text in en)
                loc.AddTranslation("English", text.Key, text.Value);
            // The German pass runs after the English one over the same key set. Every token is
            // therefore registered in both languages.
            foreach (KeyValuePair<string, string> text in de)
                loc.AddTranslation("German", text.Key, text.Value);
        }

        /// <summary>
        /// The localized string for one token (looked up as "$" + token by Valheim),
        /// formatted with the arguments ("{0} wins round {1}"). Without a localization
        /// the token itself is returned.
        /// </summary>
        public static string T(string token, params object[] args)
        {
            // While Valheim's Localization.instance is null, the token comes back exactly as
            // given, without any "$": T("ba_desk") yields "ba_desk". Only when an instance exists
            // is "$" + token localized. Callers therefore pass bare tokens such as those in Texts,
            // never ones that already start with "$".
            string text = Localization.instance != null ? Localization.instance.Localize("$" + token) : token;
            // With no arguments the text is not passed through string.Format, so its braces stay
            // literal: T("ba_round") returns "Round {0} of {1}". Writing a literal null as the
            // only argument binds args itself to null, and that call takes this path too.
            if (args == null || args.Length == 0) return text;
            // string.Format throws FormatException when the text names an index beyond the given
            // arguments or has unmatched braces; the unformatted text is then returned instead.
            // For example, T("ba_round", 2) against "Round {0} of {1}" has no second argument, so
            // the result is "Round {0} of {1}". Extra arguments are ignored, so
            // T("ba_board_empty", 5) just gives "No fights yet".
            try { return string.Format(text, args); }
            catch (FormatException) { return text; }
        }

        /// <summary>
        /// A plain text, localized when a localization is there.
        /// </summary>
        public static string L(string token)
        {
            // Unlike T, L adds no "$" and formats nothing: the text is localized as given. Any
            // tokens inside it must already carry their "$", as in L("$ba_desk"); L("ba_desk")
            // adds none. Without an instance, the input comes back untouched.
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }

        /// <summary>
        /// Each entry holds a bare token with its English and German texts. An entry's two texts
        /// must use the same placeholder indices; otherwise T formats one language and falls back
        /// to the raw text in the other. A description sits under the piece's token plus "_desc",
        /// which is the convention the material step in Register relies on when it copies
        /// descriptions. The tokens Register generates per radius, such as "ba_ring_low_16", are
        /// not listed here.
        /// </summary>
        private static readonly (string token, string en, string de)[] Texts =
        {
            ("jotunn_cat_arena", "Arena", "Arena"),
            ("ba_desk", "Arena moderator", "Arena-Moderator"),
            ("ba_desk_desc", "The holmgang desk of the arena moderator: set the rules, make announcements, start the fight now, on a timer or when you stand in your room. The horn sounds, the gates open, the sides fight.", "Das Holmgang-Pult des Arena-Moderators: Regeln einstellen, Ansagen machen, den Kampf sofort, per Timer oder beim Betreten des Lagers starten. Das Horn erklingt, die Tore öffnen sich, die Seiten kämpfen."),
            ("ba_banner", "Side banner", "Lagerbanner"),
            ("ba_banner_desc", "Makes the ground around it a room. Everything in a room is calm; at the horn it fights for the banner's colour.", "Macht den Boden um sich zu einem Raum. Alles im Raum bleibt ruhig; beim Horn kämpft es für die Farbe des Banners."),
            ("ba_chamber", "Chamber post", "Kammerpfahl"),
            ("ba_chamber_desc", "Makes a small room a free-for-all chamber: whoever waits in it fights alone, against everyone. One to a chamber – with two in it its gate stays shut and they sit out the round.", "Macht einen kleinen Raum zur Einzelkammer: Wer darin wartet, kämpft allein gegen alle. Einer pro Kammer – sind zwei darin, bleibt ihr Tor zu und sie setzen die Runde aus."),
            ("ba_chamber_room", "Chamber: {0} m around the post", "Kammer: {0} m um den Pfahl"),
            ("ba_chamber_rule", "Free-for-all: one fighter to a chamber (a rider and his mount are one)", "Jeder gegen jeden: ein Kämpfer pro Kammer (Reiter und Reittier zählen als einer)"),
            ("ba_chamber_shut", "More than one inside: shut this round", "Mehr als einer darin: diese Runde geschlossen"),
            ("ba_betboard", "Betting board", "Wetttafel"),
            ("ba_betboard_desc", "Takes bets in coins on the fight of the nearest arena during the countdown (it lasts longer then). The right bet shares the pot and a little from the house, more the more fighters, bettors and onlookers there are; and a crowd makes the fighters learn more.", "Nimmt während des Countdowns Wetten in Münzen auf den Kampf der nächsten Arena an (er dauert dann länger). Wer richtig wettet, teilt den Topf und bekommt etwas vom Haus dazu, mehr, je mehr Kämpfer, Wettende und Zuschauer da sind; und vor vollen Rängen lernen die Kämpfer mehr."),
            ("ba_gate_s", "Portcullis (small)", "Fallgatter (klein)"),
            ("ba_gate_s_desc", "An iron grid on a winch, 2.6 m wide, 3.2 m high: players, wolves, boars, Dvergr. The desk opens it.", "Ein Eisengitter an einer Winde, 2,6 m breit, 3,2 m hoch: Spieler, Wölfe, Eber, Dverger. Das Pult öffnet es."),
            ("ba_gate_m", "Portcullis (large)", "Fallgatter (groß)"),
            ("ba_gate_m_desc", "An iron grid on a winch, 4.2 m wide, 5.2 m high: bears, lox, Fenrir. The desk opens it.", "Ein Eisengitter an einer Winde, 4,2 m breit, 5,2 m hoch: Bären, Lox, Fenris. Das Pult öffnet es."),
            ("ba_gate_l", "Arena gate", "Arenator"),
            ("ba_gate_l_desc", "Two timber wings, 7 m wide, 8.6 m high: trolls, golems, moose. The desk opens it.", "Zwei Torflügel aus Holz, 7 m breit, 8,6 m hoch: Trolle, Golems, Elche. Das Pult öffnet es."),
            ("ba_gate_xl", "Great arena gate", "Großes Arenator"),
            ("ba_gate_xl_desc", "Two timber wings, 11 m wide, 14 m high: dragons and the great beasts. The desk opens it.", "Zwei Torflügel aus Holz, 11 m breit, 14 m hoch: Drachen und die großen Bestien. Das Pult öffnet es."),
            ("ba_net", "Rope net", "Seilnetz"),
            ("ba_net_desc", "A 4 x 4 m net of knotted rope. Spread over the arena it keeps bats, drakes and dragons in.", "Ein Netz aus geknotetem Seil, 4 × 4 m. Über die Arena gespannt hält es Fledermäuse, Drachen und Drakes drinnen."),
            ("ba_barrier", "Arena barrier", "Arenabande"),
            ("ba_barrier_desc", "Timber barrier, 4 m long and chest high: a field's edge to watch over.", "Holzbande, 4 m lang und brusthoch: der Rand des Kampfplatzes, über den man schauen kann."),
            ("ba_barrier_tall", "Arena barrier (tall)", "Arenabande (hoch)"),
            ("ba_barrier_tall_desc", "Timber barrier, 4 m long and 3 m high: walls for the rooms.", "Holzbande, 4 m lang und 3 m hoch: Wände für die Räume."),
            ("ba_board", "Roll of honour", "Ehrentafel"),
            ("ba_skill", "Holmgang", "Holmgang"),
            ("ba_skill_desc", "Fighting in the arena. Each level spends 0.2 % less stamina in arena fights.", "Kämpfen in der Arena. Jede Stufe spart in Arenakämpfen 0,2 % Ausdauer."),
            ("jotunn_cat_arenakit", "Arena building", "Arenabau"),
            ("ba_seat", "Seat", "Sitzplatz"),
            ("ba_ground", "Ground stake", "Kampfboden-Pflock"),
            ("ba_ground_desc", "Levels the ground around it and treads it down to bare earth: the floor of a field.", "Ebnet den Boden um sich herum und tritt ihn zu blanker Erde fest: der Boden eines Kampfplatzes."),
            ("ba_ground_radius", "Radius: {0} m", "Radius: {0} m"),
            ("ba_key_radius", "Radius", "Radius"),
            ("ba_key_level", "Level and tread down the ground", "Boden ebnen und festtreten"),
            ("ba_msg_levelled", "The ground is levelled {0} m around the stake", "Der Boden ist im Umkreis von {0} m geebnet"),
            ("ba_vebond", "Vébönd (hazel post and rope)", "Vébönd (Haselpfahl mit Seil)"),
            ("ba_vebond_desc", "Hazel posts with a rope between them: how the old holmgang marked its field. Each post holds the rope to the next, 4 m on.", "Haselpfähle mit Seil dazwischen: So steckte der alte Holmgang seinen Platz ab. Jeder Pfahl hält das Seil zum nächsten, 4 m weiter."),
            ("ba_bench", "Arena bench", "Arenabank"),
            ("ba_bench_desc", "A 4 m bench, four seats.", "Eine Bank, 4 m lang, vier Plätze."),
            ("ba_bench_back", "Arena bench with back", "Arenabank mit Lehne"),
            ("ba_bench_back_desc", "A 4 m bench with a back, four seats.", "Eine Bank mit Lehne, 4 m lang, vier Plätze."),
            ("ba_stand_straight", "Stand (straight)", "Tribüne (gerade)"),
            ("ba_stand_straight_desc", "Three rows of seats, 4 m wide, rising away from the field.", "Drei Sitzreihen, 4 m breit, vom Platz weg ansteigend."),
            ("ba_gang_s", "Gangway (small)", "Gang (klein)"),
            ("ba_gang_s_desc", "A roofed gangway, 4 m long, as wide as the small portcullis.", "Ein überdachter Gang, 4 m lang, so breit wie das kleine Fallgatter."),
            ("ba_gang_s_corner", "Gangway corner (small)", "Gang-Ecke (klein)"),
            ("ba_gang_s_corner_desc", "A roofed corner for the small gangway.", "Eine überdachte Ecke für den kleinen Gang."),
            ("ba_gang_m", "Gangway (large)", "Gang (groß)"),
            ("ba_gang_m_desc", "A roofed gangway, 4 m long, as wide as the large portcullis.", "Ein überdachter Gang, 4 m lang, so breit wie das große Fallgatter."),
            ("ba_gang_m_corner", "Gangway corner (large)", "Gang-Ecke (groß)"),
            ("ba_gang_m_corner_desc", "A roofed corner for the large gangway.", "Eine überdachte Ecke für den großen Gang."),
            ("ba_ring_wood_low_8", "Ring wall, wood, low (8 m)", "Ringbande, Holz, niedrig (8 m)"),
            ("ba_ring_wood_low_8_desc", "A sixteenth of a round arena wall of 8 m radius: sixteen close the ring.", "Ein Sechzehntel einer runden Arenawand mit 8 m Radius: sechzehn schließen den Ring."),
            ("ba_ring_wood_tall_8", "Ring wall, wood, tall (8 m)", "Ringbande, Holz, hoch (8 m)"),
            ("ba_ring_wood_tall_8_desc", "A sixteenth of a round arena wall of 8 m radius: sixteen close the ring.", "Ein Sechzehntel einer runden Arenawand mit 8 m Radius: sechzehn schließen den Ring."),
            ("ba_ring_wood_low_12", "Ring wall, wood, low (12 m)", "Ringbande, Holz, niedrig (12 m)"),
            ("ba_ring_wood_low_12_desc", "A sixteenth of a round arena wall of 12 m radius: sixteen close the ring.", "Ein Sechzehntel einer runden Arenawand mit 12 m Radius: sechzehn schließen den Ring."),
            ("ba_ring_wood_tall_12", "Ring wall, wood, tall (12 m)", "Ringbande, Holz, hoch (12 m)"),
            ("ba_ring_wood_tall_12_desc", "A sixteenth of a round arena wall of 12 m radius: sixteen close the ring.", "Ein Sechzehntel einer runden Arenawand mit 12 m Radius: sechzehn schließen den Ring."),
            ("ba_ring_wood_low_16", "Ring wall, wood, low (16 m)", "Ringbande, Holz, niedrig (16 m)"),
            ("ba_ring_wood_low_16_desc", "A sixteenth of a round arena wall of 16 m radius: sixteen close the ring.", "Ein Sechzehntel einer runden Arenawand mit 16 m Radius: sechzehn schließen den Ring."),
            ("ba_ring_wood_tall_16", "Ring wall, wood, tall (16 m)", "Ringbande, Holz, hoch (16 m)"),
            ("ba_ring_wood_tall_16_desc", "A sixteenth of a round arena wall of 16 m radius: sixteen close the ring.", "Ein Sechzehntel einer runden Arenawand mit 16 m Radius: sechzehn schließen den Ring."),
            ("ba_ring_wood_low_24", "Ring wall, wood, low (24 m)", "Ringbande, Holz, niedrig (24 m)"),
            ("ba_ring_wood_low_24_desc", "A sixteenth of a round arena wall of 24 m radius: sixteen close the ring.", "Ein Sechzehntel einer runden Arenawand mit 24 m Radius: sechzehn schließen den Ring."),
            ("ba_ring_wood_tall_24", "Ring wall, wood, tall (24 m)", "Ringbande, Holz, hoch (24 m)"),
            ("ba_ring_wood_tall_24_desc", "A sixteenth of a round arena wall of 24 m radius: sixteen close the ring.", "Ein Sechzehntel einer runden Arenawand mit 24 m Radius: sechzehn schließen den Ring."),
            ("ba_ringgate_wood_12", "Ring gate, wood (12 m)", "Ring-Tor, Holz (12 m)"),
            ("ba_ringgate_wood_12_desc", "A piece of the 12 m ring wall with a small portcullis in it (2.6 x 3.2 m). The desk opens it.", "Ein Stück der 12-m-Ringbande mit kleinem Fallgatter (2,6 × 3,2 m). Das Pult öffnet es."),
            ("ba_ringgate_wood_16", "Ring gate, wood (16 m)", "Ring-Tor, Holz (16 m)"),
            ("ba_ringgate_wood_16_desc", "A piece of the 16 m ring wall with a small portcullis in it (2.6 x 3.2 m). The desk opens it.", "Ein Stück der 16-m-Ringbande mit kleinem Fallgatter (2,6 × 3,2 m). Das Pult öffnet es."),
            ("ba_ringgate_wood_24", "Ring gate, wood (24 m)", "Ring-Tor, Holz (24 m)"),
            ("ba_ringgate_wood_24_desc", "A piece of the 24 m ring wall with a small portcullis in it (2.6 x 3.2 m). The desk opens it.", "Ein Stück der 24-m-Ringbande mit kleinem Fallgatter (2,6 × 3,2 m). Das Pult öffnet es."),
            ("ba_ring_stone_low_8", "Ring wall, stone, low (8 m)", "Ringbande, Stein, niedrig (8 m)"),
            ("ba_ring_stone_low_8_desc", "A sixteenth of a round arena wall of 8 m radius: sixteen close the ring.", "Ein Sechzehntel einer runden Arenawand mit 8 m Radius: sechzehn schließen den Ring."),
            ("ba_ring_stone_tall_8", "Ring wall, stone, tall (8 m)", "Ringbande, Stein, hoch (8 m)"),
            ("ba_ring_stone_tall_8_desc", "A sixteenth of a round arena wall of 8 m radius: sixteen close the ring.", "Ein Sechzehntel einer runden Arenawand mit 8 m Radius: sechzehn schließen den Ring."),
            ("ba_ring_stone_low_12", "Ring wall, stone, low (12 m)", "Ringbande, Stein, niedrig (12 m)"),
            ("ba_ring_stone_low_12_desc", "A sixteenth of a round arena wall of 12 m radius: sixteen close the ring.", "Ein Sechzehntel einer runden Arenawand mit 12 m Radius: sechzehn schließen den Ring."),
            ("ba_ring_stone_tall_12", "Ring wall, stone, tall (12 m)", "Ringbande, Stein, hoch (12 m)"),
            ("ba_ring_stone_tall_12_desc", "A sixteenth of a round arena wall of 12 m radius: sixteen close the ring.", "Ein Sechzehntel einer runden Arenawand mit 12 m Radius: sechzehn schließen den Ring."),
            ("ba_ring_stone_low_16", "Ring wall, stone, low (16 m)", "Ringbande, Stein, niedrig (16 m)"),
            ("ba_ring_stone_low_16_desc", "A sixteenth of a round arena wall of 16 m radius: sixteen close the ring.", "Ein Sechzehntel einer runden Arenawand mit 16 m Radius: sechzehn schließen den Ring."),
            ("ba_ring_stone_tall_16", "Ring wall, stone, tall (16 m)", "Ringbande, Stein, hoch (16 m)"),
            ("ba_ring_stone_tall_16_desc", "A sixteenth of a round arena wall of 16 m radius: sixteen close the ring.", "Ein Sechzehntel einer runden Arenawand mit 16 m Radius: sechzehn schließen den Ring."),
            ("ba_ring_stone_low_24", "Ring wall, stone, low (24 m)", "Ringbande, Stein, niedrig (24 m)"),
            ("ba_ring_stone_low_24_desc", "A sixteenth of a round arena wall of 24 m radius: sixteen close the ring.", "Ein Sechzehntel einer runden Arenawand mit 24 m Radius: sechzehn schließen den Ring."),
            ("ba_ring_stone_tall_24", "Ring wall, stone, tall (24 m)", "Ringbande, Stein, hoch (24 m)"),
            ("ba_ring_stone_tall_24_desc", "A sixteenth of a round arena wall of 24 m radius: sixteen close the ring.", "Ein Sechzehntel einer runden Arenawand mit 24 m Radius: sechzehn schließen den Ring."),
            ("ba_ringgate_stone_12", "Ring gate, stone (12 m)", "Ring-Tor, Stein (12 m)"),
            ("ba_ringgate_stone_12_desc", "A piece of the 12 m ring wall with a small portcullis in it (2.6 x 3.2 m). The desk opens it.", "Ein Stück der 12-m-Ringbande mit kleinem Fallgatter (2,6 × 3,2 m). Das Pult öffnet es."),
            ("ba_ringgate_stone_16", "Ring gate, stone (16 m)", "Ring-Tor, Stein (16 m)"),
            ("ba_ringgate_stone_16_desc", "A piece of the 16 m ring wall with a small portcullis in it (2.6 x 3.2 m). The desk opens it.", "Ein Stück der 16-m-Ringbande mit kleinem Fallgatter (2,6 × 3,2 m). Das Pult öffnet es."),
            ("ba_ringgate_stone_24", "Ring gate, stone (24 m)", "Ring-Tor, Stein (24 m)"),
            ("ba_ringgate_stone_24_desc", "A piece of the 24 m ring wall with a small portcullis in it (2.6 x 3.2 m). The desk opens it.", "Ein Stück der 24-m-Ringbande mit kleinem Fallgatter (2,6 × 3,2 m). Das Pult öffnet es."),
            ("ba_stand_8", "Stand, curved (8 m)", "Tribüne, gebogen (8 m)"),
            ("ba_stand_8_desc", "Three rows of seats behind the 8 m ring wall, a sixteenth of the ring.", "Drei Sitzreihen hinter der 8-m-Ringbande, ein Sechzehntel des Rings."),
            ("ba_stand_12", "Stand, curved (12 m)", "Tribüne, gebogen (12 m)"),
            ("ba_stand_12_desc", "Three rows of seats behind the 12 m ring wall, a sixteenth of the ring.", "Drei Sitzreihen hinter der 12-m-Ringbande, ein Sechzehntel des Rings."),
            ("ba_stand_16", "Stand, curved (16 m)", "Tribüne, gebogen (16 m)"),
            ("ba_stand_16_desc", "Three rows of seats behind the 16 m ring wall, a sixteenth of the ring.", "Drei Sitzreihen hinter der 16-m-Ringbande, ein Sechzehntel des Rings."),
            ("ba_stand_24", "Stand, curved (24 m)", "Tribüne, gebogen (24 m)"),
            ("ba_stand_24_desc", "Three rows of seats behind the 24 m ring wall, a sixteenth of the ring.", "Drei Sitzreihen hinter der 24-m-Ringbande, ein Sechzehntel des Rings."),
            ("ba_board_desc", "Shows the last ten fights of the nearest arena.", "Zeigt die letzten zehn Kämpfe der nächsten Arena."),
            ("ba_board_empty", "No fights yet", "Noch keine Kämpfe"),
            ("ba_board_line", "Day {0} · {1} · {2} · {3} fighters", "Tag {0} · {1} · {2} · {3} Kämpfer"),
            ("ba_board_draw", "Draw", "Unentschieden"),
            ("ba_board_aborted", "Stopped", "Abgebrochen"),
            ("ba_color_red", "Red", "Rot"),
            ("ba_color_blue", "Blue", "Blau"),
            ("ba_color_green", "Green", "Grün"),
            ("ba_color_gold", "Gold", "Gold"),
            ("ba_color_white", "White", "Weiß"),
            ("ba_color_black", "Black", "Schwarz"),
            ("ba_color_purple", "Purple", "Purpur"),
            ("ba_color_orange", "Orange", "Orange"),
            ("ba_mode_none", "No fight", "Kein Kampf"),
            ("ba_mode_teams", "Team against team", "Mannschaft gegen Mannschaft"),
            ("ba_mode_duel", "Duel", "Zweikampf"),
            ("ba_mode_lords", "Each with his animals", "Jeder mit seinen Tieren"),
            ("ba_mode_freeforall", "Everyone for themselves", "Jeder gegen jeden"),
            ("ba_death_spare", "Spared", "Schonkampf"),
            ("ba_death_beastsdie", "Beasts to the death", "Tiere auf Leben und Tod"),
            ("ba_death_alldie", "All to the death", "Alle auf Leben und Tod"),
            ("ba_time_none", "none", "keins"),
            ("ba_time_min", "{0} min", "{0} Min."),
            ("ba_rounds_one", "One round", "Eine Runde"),
            ("ba_rounds_bestof", "Best of {0}", "Bester aus {0}"),
            ("ba_round", "Round {0} of {1}", "Runde {0} von {1}"),
            ("ba_rules_line", "{0} · time limit {1} · {2} round(s)", "{0} · Zeitlimit {1} · {2} Runde(n)"),
            ("ba_key_panel", "Desk", "Pult"),
            ("ba_key_lever", "Pull the lever: start the fight", "Hebel ziehen: Kampf beginnen"),
            ("ba_key_abort", "Pull the lever: stop the fight", "Hebel ziehen: Kampf abbrechen"),
            ("ba_key_colour", "Next colour", "Nächste Farbe"),
            ("ba_key_roomsize", "Size of the room", "Größe des Raums"),
            ("ba_banner_room", "Room: {0} m around the banner", "Raum: {0} m um das Banner"),
            ("ba_banner_nodesk", "No desk within {0} m: a calm room, but no fights", "Kein Pult in {0} m: ein ruhiger Raum, aber keine Kämpfe"),
            ("ba_gate_nodesk", "No desk within {0} m: it stays shut", "Kein Pult in {0} m: es bleibt zu"),
            ("ba_gate_open", "Open", "Offen"),
            ("ba_gate_shut", "Shut", "Geschlossen"),
            ("ba_gate_chamber", "Gate of a free-for-all chamber", "Tor einer Einzelkammer"),
            ("ba_gate_chamber_shut", "Its chamber held more than one: shut this round", "Seine Kammer war mehrfach belegt: diese Runde zu"),
            ("ba_status_crowded", "{0} chamber(s) with more than one: they sit out", "{0} Kammer(n) mehrfach belegt: sie setzen aus"),
            ("ba_ann_crowded", "More than one in a chamber ({0}): its gate stays shut, they sit out this round", "Mehr als einer in einer Kammer ({0}): Ihr Tor bleibt zu, sie setzen diese Runde aus"),
            ("ba_ui_chambers", "Chambers {0}/{1}", "Kammern {0}/{1}"),
            ("ba_key_bet", "Place a bet", "Wette abschließen"),
            ("ba_bet_off", "Betting is switched off on this server", "Wetten sind auf diesem Server abgeschaltet"),
            ("ba_bet_open", "Bets open: {0} s left · pot {1} coins", "Wetten offen: noch {0} s · Topf {1} Münzen"),
            ("ba_bet_running", "The fight is on: no more bets", "Der Kampf läuft: keine Wetten mehr"),
            ("ba_bet_wait", "Bets are taken from the horn until the gates open", "Wetten werden vom Horn bis zum Öffnen der Tore angenommen"),
            ("ba_bet_yours", "Your bet: {0} on {1}", "Deine Wette: {0} auf {1}"),
            ("ba_bet_owed", "{0} coins wait for you (they come when you are near the arena)", "{0} Münzen warten auf dich (sie kommen, wenn du bei der Arena bist)"),
            ("ba_bet_closed", "Bets are closed", "Die Wetten sind geschlossen"),
            ("ba_bet_oneside", "You have bet on {0} already: one side per round", "Du hast schon auf {0} gewettet: eine Seite pro Runde"),
            ("ba_bet_own", "A fighter bets only on his own side", "Ein Kämpfer wettet nur auf die eigene Seite"),
            ("ba_bet_max", "At most {0} coins per round", "Höchstens {0} Münzen pro Runde"),
            ("ba_bet_nocoins", "You do not carry that many coins", "So viele Münzen hast du nicht dabei"),
            ("ba_bet_refused", "Bet refused: the coins come back", "Wette abgelehnt: Die Münzen kommen zurück"),
            ("ba_bet_placed", "Bet: {0} coins on {1}", "Wette: {0} Münzen auf {1}"),
            ("ba_bet_paid", "The betting board pays you {0} coins", "Die Wetttafel zahlt dir {0} Münzen"),
            ("ba_bet_note", "Last round: pot {0} + {1} from the house, {2} winner(s)", "Letzte Runde: Topf {0} + {1} vom Haus, {2} Gewinner"),
            ("ba_bet_note_back", "Last round: {0} coins back to the bettors", "Letzte Runde: {0} Münzen zurück an die Wettenden"),
            ("ba_bet_note_lost", "Last round: nobody was right, the house keeps {0}", "Letzte Runde: Keiner lag richtig, das Haus behält {0}"),
            ("ba_ann_betsclosed", "Bets are closed: {0} coins from {1} bettor(s)", "Die Wetten sind geschlossen: {0} Münzen von {1} Wettenden"),
            ("ba_ann_betspaid", "The betting board pays {0} coins to {1} winner(s)", "Die Wetttafel zahlt {0} Münzen an {1} Gewinner"),
            ("ba_ann_betsback", "No winner: {0} coins go back to the bettors", "Kein Sieger: {0} Münzen gehen zurück an die Wettenden"),
            ("ba_ann_betslost", "Nobody bet on the winner: the house keeps {0} coins", "Keiner hat auf den Sieger gewettet: Das Haus behält {0} Münzen"),
            ("ba_betui_side", "On whom?", "Auf wen?"),
            ("ba_betui_stake", "How much?", "Wie viel?"),
            ("ba_betui_now", "{0} coins on {1}", "{0} Münzen auf {1}"),
            ("ba_betui_purse", "You carry {0} coins", "Du trägst {0} Münzen"),
            ("ba_betui_place", "Place the bet", "Wette abschließen"),
            ("ba_status_nobanner", "No banner near: put up a banner for every side", "Kein Banner in der Nähe: Stell für jede Seite ein Banner auf"),
            ("ba_status_idle", "{0} room(s), {1} waiting: not enough for a fight", "{0} Raum/Räume, {1} wartend: zu wenig für einen Kampf"),
            ("ba_status_ready", "Ready: {0}, {1} sides, {2} fighters", "Bereit: {0}, {1} Seiten, {2} Kämpfer"),
            ("ba_status_countdown", "The gates open in {0} s · {1}", "Die Tore öffnen sich in {0} s · {1}"),
            ("ba_status_fight", "Fight: {0} · {1}", "Kampf: {0} · {1}"),
            ("ba_call_holmgang", "Holmgang!", "Holmgang!"),
            ("ba_call_fight", "Fight!", "Kämpft!"),
            ("ba_result_win", "{0} wins", "{0} gewinnt"),
            ("ba_result_round", "{0} wins round {1} ({2})", "{0} gewinnt Runde {1} ({2})"),
            ("ba_result_match", "{0} wins the holmgang ({1})", "{0} gewinnt den Holmgang ({1})"),
            ("ba_result_draw", "Draw: nobody is left standing", "Unentschieden: niemand steht mehr"),
            ("ba_result_aborted", "The fight was stopped at the desk", "Der Kampf wurde am Pult abgebrochen"),
            ("ba_msg_nobanner", "No banner belongs to this desk", "Zu diesem Pult gehört kein Banner"),
            ("ba_msg_toofew", "Nobody to fight: bring at least two into the rooms", "Niemand zum Kämpfen: Bring mindestens zwei in die Räume"),
            ("ba_msg_oneside", "Everyone in the rooms is on one side", "Alle in den Räumen gehören zu einer Seite"),
            ("ba_msg_running", "Not while a fight is on", "Nicht während eines Kampfes"),
            ("ba_msg_wait", "Wait until everyone is back in the rooms", "Warte, bis alle wieder in den Räumen sind"),
            ("ba_msg_down", "You are down. You stay out of this fight.", "Du liegst am Boden. Dieser Kampf ist für dich vorbei."),
            ("ba_key_spectate", "Watch the fight", "Kampf zuschauen"),
            ("ba_ui_spectate", "Watch", "Zuschauen"),
            ("ba_view_overview", "Overview", "Überblick"),
            ("ba_view_follow", "Following", "Folgen"),
            ("ba_view_eyes", "Through its eyes", "Mit seinen Augen"),
            ("ba_spectate_line", "Watching · {0} · {1}", "Zuschauen · {0} · {1}"),
            ("ba_spectate_keys", "A/D next fighter · 1 overview · 2 follow · 3 its eyes · mouse turns, wheel zooms · {0} or Esc: back", "A/D nächster Kämpfer · 1 Überblick · 2 Folgen · 3 seine Augen · Maus dreht, Rad zoomt · {0} oder Esc: zurück"),
            ("ba_ghost", "You are dead. Your spirit stays until the fight is over.", "Du bist tot. Dein Geist bleibt, bis der Kampf vorbei ist."),
            ("ba_news_down", "{0} brings down {1}", "{0} streckt {1} nieder"),
            ("ba_news_fell", "{0} goes down", "{0} geht zu Boden"),
            ("ba_news_killed", "{0} kills {1}", "{0} tötet {1}"),
            ("ba_news_died", "{0} dies", "{0} stirbt"),
            ("ba_news_outcold", "{0} is out cold – out of the fight", "{0} ist bewusstlos – raus aus dem Kampf"),
            ("ba_news_countedout", "{0} left the field and is out", "{0} hat den Platz verlassen und ist raus"),
            ("ba_msg_moderated", "{0} moderates this arena", "{0} moderiert diese Arena"),
            ("ba_ann_moderator", "{0} moderates the arena", "{0} moderiert jetzt die Arena"),
            ("ba_ann_cancelled", "The start is called off", "Der Start ist abgesagt"),
            ("ba_ann_waitfor", "The fight starts as soon as {0} steps into a room", "Der Kampf beginnt, sobald {0} ein Lager betritt"),
            ("ba_ann_timer", "The holmgang begins in {0}", "Der Holmgang beginnt in {0}"),
            ("ba_ann_entered", "{0} is in the room – the fight begins in {1}", "{0} ist im Lager – der Kampf beginnt in {1}"),
            ("ba_ann_nostart", "The fight could not begin: not enough fighters in the rooms", "Der Kampf konnte nicht beginnen: zu wenige Kämpfer in den Lagern"),
            ("ba_ann_speaker", "{0} announces:", "{0} verkündet:"),
            ("ba_ann_soon", "The holmgang begins in {0} s", "Der Holmgang beginnt in {0} s"),
            ("ba_status_startin", "The fight begins in {0}", "Der Kampf beginnt in {0}"),
            ("ba_status_waitfor", "Waiting for {0} to step into a room", "Warte, bis {0} ein Lager betritt"),
            ("ba_ui_start", "Start", "Start"),
            ("ba_ui_now", "Now", "Sofort"),
            ("ba_ui_in", "In {0} min", "In {0} Min."),
            ("ba_ui_whenin", "When I stand in my room", "Wenn ich im Lager stehe"),
            ("ba_ui_cancel", "Call off", "Absagen"),
            ("ba_ui_moderation", "Moderation", "Moderation"),
            ("ba_ui_nomoderator", "No moderator: everyone allowed by the ward works the desk", "Kein Moderator: Jeder, den die Schutzrune lässt, bedient das Pult"),
            ("ba_ui_moderator", "Moderator: {0}", "Moderator: {0}"),
            ("ba_ui_take", "Take the desk", "Moderation übernehmen"),
            ("ba_ui_release", "Give up the desk", "Moderation abgeben"),
            ("ba_ui_text", "Announcement…", "Ansage…"),
            ("ba_ui_announce", "Announce", "Ansagen"),
            ("ba_quick_ready", "Get ready!", "Macht euch bereit!"),
            ("ba_quick_quiet", "Quiet in the stands!", "Ruhe auf den Rängen!"),
            ("ba_quick_last", "Last round!", "Letzte Runde!"),
            ("ba_shield_gen", "Shield generator", "Schildgenerator"),
            ("ba_shield_gen_desc", "Burns bones for a shield. It feeds the nearest dome core, ring adapter or arena moderator within 20 m; several on one shield make it last longer.", "Verbrennt Knochen für einen Schild. Er speist den nächsten Kuppelkern, Ringschild-Adapter oder Arena-Moderator in 20 m; mehrere an einem Schild machen ihn haltbarer."),
            ("ba_dome_core", "Dome core", "Kuppelkern"),
            ("ba_dome_core_desc", "The middle of the arena dome. With charged generators around it no building inside the dome takes damage and no missile from outside gets in.", "Die Mitte der Arenakuppel. Mit geladenen Generatoren nimmt kein Bauwerk in der Kuppel Schaden, und kein Geschoss von außen kommt hinein."),
            ("ba_ring_adapter", "Ring shield adapter", "Ringschild-Adapter"),
            ("ba_ring_adapter_desc", "Set on the ring wall: the adapters around an arena give its ring shield its shape (at least three). Without them only a round arena of ring walls gets a ring shield.", "Wird auf die Ringbande gesetzt: Die Adapter rund um eine Arena geben ihrem Ringschild die Form (mindestens drei). Ohne sie bekommt nur eine runde Arena aus Ringbande einen Ringschild."),
            ("ba_gen_link_dome", "Feeds the arena dome", "Speist die Arenakuppel"),
            ("ba_gen_link_ring", "Feeds the ring shield", "Speist den Ringschild"),
            ("ba_gen_link_none", "Nothing to feed within {0} m", "Nichts zu speisen in {0} m"),
            ("ba_key_fuel", "Add {0}", "{0} nachlegen"),
            ("ba_key_fuel10", "Add ten", "Zehn nachlegen"),
            ("ba_msg_gen_full", "The generator is full", "Der Generator ist voll"),
            ("ba_msg_gen_nofuel", "You have no {0}", "Du hast keine {0}"),
            ("ba_msg_gen_added", "{0} {1} in the generator", "{0} {1} im Generator"),
            ("ba_dome_off", "Switched off", "Ausgeschaltet"),
            ("ba_dome_empty", "No charge: feed its generators", "Keine Ladung: Generatoren befüllen"),
            ("ba_dome_on", "Up · charge {0} from {1} generator(s)", "Steht · Ladung {0} aus {1} Generator(en)"),
            ("ba_key_dome_on", "Switch on", "Einschalten"),
            ("ba_key_dome_off", "Switch off", "Ausschalten"),
            ("ba_adapter_ring", "{0} adapters shape the ring shield", "{0} Adapter formen den Ringschild"),
            ("ba_adapter_few", "{0} adapter(s): at least three give the ring its shape", "{0} Adapter: mindestens drei geben dem Ring die Form"),
            ("ba_ring_charge", "Ring shield: charge {0} from {1} generator(s)", "Ringschild: Ladung {0} aus {1} Generator(en)"),
            ("ba_ui_mode", "Sides", "Seiten"),
            ("ba_choice_auto", "From the rooms", "Aus den Räumen"),
            ("ba_choice_rooms", "One team per colour", "Je Farbe ein Team"),
            ("ba_choice_alone", "Everyone alone", "Jeder für sich"),
            ("ba_ui_death", "Death", "Tod"),
            ("ba_ui_time", "Time limit", "Zeitlimit"),
            ("ba_ui_rounds", "Rounds", "Runden"),
            ("ba_ui_field", "Field", "Kampfplatz"),
            ("ba_ui_field_auto", "Auto", "Auto"),
            ("ba_ui_field_m", "{0} m around the middle", "{0} m um die Mitte"),
            ("ba_ui_field_autom", "{0} m (from the banners)", "{0} m (aus den Bannern)"),
            ("ba_ui_nofight", "Not enough for a fight yet", "Noch zu wenig für einen Kampf"),
            ("ba_ui_lever", "Pull the lever", "Hebel ziehen"),
            ("ba_ui_abort", "Stop the fight", "Kampf abbrechen"),
            ("ba_ui_gates_open", "Open the gates", "Tore öffnen"),
            ("ba_ui_gates_shut", "Shut the gates", "Tore schließen"),
            ("ba_ui_close", "Close", "Schließen"),
        };

        /// <summary>
        /// The materials a piece can carry in its token, with their English and German names
        /// that go in brackets after the name of the base piece.
        /// </summary>
        private static readonly (string material, string en, string de)[] MaterialNames =
        {
            ("wood", "wood", "Holz"),
            ("darkwood", "dark wood", "Dunkelholz"),
            ("stone", "stone", "Stein"),
            ("marble", "black marble", "Schwarzmarmor"),
            ("grausten", "grausten", "Grausten"),
        };
    }
}
