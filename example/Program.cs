// The host's part: starts the stand-in game at its start menu, loads the mod through the
// stand-in chainloader (with --mods, the stand-in mods first) and plays a script of the player's
// actions, one a line (see the README). What a line does is the game's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Parses with the invariant culture, so "1.5" in a script reads the same under any system
    /// locale. A malformed number throws FormatException, which Main's loop prints as that line's
    /// result.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns 2 only when no script is named. Otherwise it returns 0, even if script lines failed,
    /// because each failure is only printed.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length == 0) { Console.Error.WriteLine("usage: SCRIPT|- [--mods] [game arguments]"); return 2; }
        // Both File.ReadLines and ReadInput's iterator are lazy, so the script is read one line at
        // a time as the loop asks for it, including from standard input.
        var lines = args[0] == "-" ? ReadInput() : File.ReadLines(args[0]);
        GameHost.Boot();
        // The order of this list does not decide load order. Load sorts the types by GUID and puts
        // each one after the plugins it names as dependencies.
        var plugins = new List<Type> { typeof(Jotunn.Main), typeof(BattleArena.BattleArenaPlugin) };
        // The word is looked for among all arguments. It adds every BaseUnityPlugin type of the
        // host's assembly whose namespace starts with "Mods.". Load drops any that lack a
        // BepInPlugin attribute.
        if (args.Contains("--mods"))
            plugins.AddRange(typeof(GameHost).Assembly.GetTypes().Where(t => t.Namespace != null && t.Namespace.StartsWith("Mods.") && typeof(BaseUnityPlugin).IsAssignableFrom(t)));
        Chainloader.Load(plugins);
        Engine.Step();
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // Blank lines and lines starting with # are skipped before anything is echoed. Each
            // remaining line is echoed after "> " so its output follows it.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // A failing line prints only its exception's message, and the script goes on with the
            // next line. This includes a missing word that makes w[i] throw.
            try { Run(line); }
            catch (Exception e) { Console.WriteLine("  " + e.Message); }
            // The check runs after every line, so once a line has set Application.HasQuit, the
            // lines after it are never run.
            if (Application.HasQuit) break;
        }
        return 0;
    }

    /// <summary>
    /// Yields standard input line by line until ReadLine returns null at end of input.
    /// </summary>
    static IEnumerable<string> ReadInput() { string l; while ((l = Console.ReadLine()) != null) yield return l; }

    static void Run(string line)
    {
        // RemoveEmptyEntries lets words be split by several spaces. w always has at least one word
        // here, because Main skips lines that are blank after trimming.
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Arg gives null past the last word, for optional words. Required words index w directly,
        // so leaving one out throws.
        string Arg(int i) => i < w.Length ? w[i] : null;
        switch (w[0])
        {
            case "play": GameHost.Play(); break;
            // The fourth word is optional: "place NAME 1 2" passes 0 for it.
            case "place": GameHost.Place(w[1], F(w[2]), F(w[3]), Arg(4) != null ? F(w[4]) : 0f); break;
            case "spawn":
                var stars = w.FirstOrDefault(a => a.StartsWith("stars="));
                // "tame" may stand anywhere among the words. For "stars=3", Substring(6) drops the
                // six-character prefix and parses 3. Without a stars= word the count is 0.
                GameHost.Spawn(w[1], F(w[2]), F(w[3]), w.Contains("tame"), stars != null ? int.Parse(stars.Substring(6)) : 0);
                break;
            case "wild": GameHost.Wild(w[1], F(w[2]), F(w[3])); break;
            case "goto": GameHost.GoTo(F(w[1]), F(w[2])); break;
            case "give": GameHost.Give(w[1], int.Parse(w[2])); break;
            case "hammer": GameHost.Hammer(); break;
            case "menu": Console.WriteLine(GameHost.Menu(w[1])); break;
            case "use": GameHost.Use(w[1], Arg(2) == "alt"); break;
            case "hover": Console.WriteLine(GameHost.Hover(w[1])); break;
            case "hit": GameHost.Hit(w[1], F(w[2])); break;
            // The third number defaults to 1.5 when left out.
            case "shoot": GameHost.Shoot(F(w[1]), F(w[2]), Arg(3) != null ? F(w[3]) : 1.5f); break;
            case "wheel": GameHost.Wheel(F(w[1])); break;
            case "key": GameHost.Key(w[1]); break;
            // click and type take the raw rest of the line, not words, so repeated inner spaces
            // survive. If nothing follows the word, Substring throws and the loop prints it.
            case "click": GameHost.Click(line.Substring(6).Trim()); break;
            case "type": GameHost.Type(line.Substring(5)); break;
            case "screen": Console.WriteLine(GameHost.Screen()); break;
            case "look": Console.WriteLine(GameHost.Look()); break;
            case "wait": GameHost.Wait(F(w[1])); break;
            // set and api likewise pass on everything after their word, trimmed.
            case "set": Set(line.Substring(4).Trim()); break;
            case "api": Api(line.Substring(4).Trim()); break;
            default: Console.WriteLine("  no such line: " + w[0]); break;
        }
    }

    // SECTION/KEY VALUE, as the configuration manager would set it.
    static void Set(string rest)
    {
        // Splits at the first slash and the first space after it, so the value may contain spaces:
        // "General/Size 2 3" gives section General, key Size, value "2 3". A line with no slash,
        // or no space after it, throws in Substring.
        int slash = rest.IndexOf('/'), space = rest.IndexOf(' ', slash + 1);
        string section = rest.Substring(0, slash), key = rest.Substring(slash + 1, space - slash - 1), value = rest.Substring(space + 1);
        var entry = Chainloader.PluginInfos.Values.Select(p => p.Instance.Config[section, key]).FirstOrDefault(e => e != null);
        if (entry == null) { Console.WriteLine($"  no setting {section}/{key}"); return; }
        // The text goes through the entry's parsing, clamping and change handling, and the echo
        // reads the value back. So with a 0 to 10 range, "15" prints 10.
        entry.SetSerializedValue(value);
        Console.WriteLine($"  {section}/{key} = {entry.GetSerializedValue()}");
    }

    // Another mod calling the arena's API with the nearest desk, as the local player or, with
    // "as TARGET" at the end, as that character; a call's last text takes the rest of the line.
    static void Api(string rest)
    {
        var me = Player.m_localPlayer;
        Character who = me;
        // The last " as " is the one used, so text earlier in the call may contain " as ". at > 0
        // requires at least one word before it: "Join as Bob" gives target "Bob" and rest "Join".
        int at = rest.LastIndexOf(" as ", StringComparison.Ordinal);
        if (at > 0)
        {
            var target = rest.Substring(at + 4).Trim();
            // If Find gives null or the object has no Character, the line stops here before any
            // call is made.
            who = GameHost.Find(target)?.GetComponent<Character>();
            if (who == null) { Console.WriteLine("  no character " + target); return; }
            rest = rest.Substring(0, at);
        }
        var w = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The desk and any Vector3 argument always come from the local player's position, even
        // when the call is made as another character.
        var desk = BattleArena.Api.ArenaApi.NearestDesk(me.transform.position);
        // Parameters of these three types are filled by the host and take no words from the line.
        bool Given(ParameterInfo p) => p.ParameterType == typeof(Component) || p.ParameterType == typeof(Character) || p.ParameterType == typeof(Vector3);
        // Takes the first method of that name whose other parameters match the word count exactly,
        // or whose last such parameter is a string and is outnumbered by the words. For example,
        // one string parameter matches two or more words.
        var m = typeof(BattleArena.Api.ArenaApi).GetMethods().Where(x => x.Name == w[0]).FirstOrDefault(x =>
        {
            var typed = x.GetParameters().Where(p => !Given(p)).ToArray();
            return typed.Length == w.Length - 1 || typed.Length > 0 && typed.Length < w.Length - 1 && typed[^1].ParameterType == typeof(string);
        });
        if (m == null) { Console.WriteLine("  no such call: " + w[0]); return; }
        // next moves through the words from 1 as each typed parameter takes one, converted with
        // the invariant culture. A final string parameter joins all words left, with single spaces
        // between them.
        int next = 1;
        var values = m.GetParameters().Select(p =>
            p.ParameterType == typeof(Component) ? desk :
            p.ParameterType == typeof(Character) ? who :
            p.ParameterType == typeof(Vector3) ? me.transform.position :
            p.ParameterType == typeof(string) && p.Position == m.GetParameters().Length - 1 ? string.Join(" ", w.Skip(next)) :
            Convert.ChangeType(w[next++], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
        // The call is static. An exception thrown inside the method arrives wrapped in
        // TargetInvocationException, and Main prints the wrapper's general message.
        var result = m.Invoke(null, values);
        // Sequences other than strings print as their items joined by ", ", null prints as "null",
        // and anything else prints by ToString.
        Console.WriteLine("  " + (result is System.Collections.IEnumerable list && !(result is string)
            ? string.Join(", ", list.Cast<object>()) : result?.ToString() ?? "null"));
    }
}
