/*
 * Runs an in-game test harness when an environment variable names an output folder. TryStart
 * checks that variable and a -savedir argument and adds the component; Start hooks Unity's log and
 * starts Run. Run waits for the start screen and can create a profile and world and load in.
 * WorldTest then runs each scene whose BATTLE_SELFTEST_<NAME> variable is "1", each wrapped in
 * Safe so that a thrown exception counts as one failure. Scenes build at the spot that Stage picks
 * from _home and stores in _stage, record results through Check and Note into report.txt, and save
 * screenshots beside it; then the game quits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using BattleArena.Api;
using BattleArena.Core;
using BattleArena.Gameplay;
using HarmonyLib;
using UnityEngine;

namespace BattleArena.Dev
{
    /// <summary>
    /// Test harness, switched on by the BATTLE_SELFTEST environment variable, whose
    /// value names the output folder. It needs a scratch -savedir, arrives in a fresh
    /// world, builds arenas and fights next to the start, records lines and
    /// screenshots in that folder, and quits.
    /// </summary>
    public class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Output folder named by BATTLE_SELFTEST. TryStart sets it right after AddComponent, which
        /// is before Unity calls Start, so Start can already create the folder.
        /// </summary>
        string _out;
        /// <summary>
        /// Every report line, in order: scene headers, PASS and FAIL lines, notes indented by two
        /// spaces, failed steps and logged errors. The list only grows, and Flush rewrites the
        /// whole file from it.
        /// </summary>
        readonly List<string> _report = new List<string>();
        /// <summary>
        /// Running totals. Each Check adds one, and Safe adds a failure for each step that throws.
        /// Run prints both as the final RESULT line.
        /// </summary>
        int _pass, _fail;
        /// <summary>
        /// The first flat meadow spot, found once by Stage and reused by every later scene.
        /// Vector3.zero means it has not been found yet, and every scene slot is measured from it.
        /// </summary>
        Vector3 _home;
        /// <summary>
        /// Ground-level centre of the scene being built. Stage sets it only as its very last step,
        /// so a scene must yield to Stage before it reads this field.
        /// </summary>
        Vector3 _stage;

        /// <summary>
        /// The host calls this with a GameObject to attach to. Without BATTLE_SELFTEST, or without
        /// a non-empty value after -savedir, the component is never added and nothing else in this
        /// class runs. runInBackground keeps frames, and with them coroutines and real-time waits,
        /// going while the window lacks focus.
        /// </summary>
        public static void TryStart(GameObject host)
        {
            var folder = Environment.GetEnvironmentVariable("BATTLE_SELFTEST");
            if (string.IsNullOrEmpty(folder)) return;
            Application.runInBackground = true;
            // The harness keeps its worlds apart from the real ones: in its own
            // save folder.
            var args = Environment.GetCommandLineArgs();
            // Records whether a usable -savedir pair was seen. The loop stops one entry short of
            // the end, so args[i + 1] always exists. If the flag appears twice, both folders are
            // created and set in turn, and the later one stays in effect.
            var dir = false;
            for (var i = 0; i < args.Length - 1; i++)
                if (args[i] == "-savedir" && !string.IsNullOrEmpty(args[i + 1]))
                {
                    Directory.CreateDirectory(args[i + 1]);
                    Utils.SetSaveDataPath(args[i + 1]);
                    dir = true;
                }
            if (!dir)
            {
                BattleArenaPlugin.Log.LogError("Self test needs -savedir <scratch folder>; not starting it.");
                return;
            }
            // Unless photos are wanted, textures load at half size.
            if (!Flag("PHOTO")) QualitySettings.globalTextureMipmapLimit = 1;
            var test = host.AddComponent<SelfTest>();
            test._out = folder;
        }

        /// <summary>
        /// True only when BATTLE_SELFTEST_&lt;name&gt; is exactly "1". An unset or empty variable,
        /// or a value such as "true" or "0", reads as false. For example, Flag("TROLL") reads
        /// BATTLE_SELFTEST_TROLL.
        /// </summary>
        static bool Flag(string name) => (Environment.GetEnvironmentVariable("BATTLE_SELFTEST_" + name) ?? "") == "1";

        /// <summary>
        /// The output folder may not exist yet, so it is created before anything writes to it. The
        /// log hook is attached before Run starts, so errors from the first frames of the run are
        /// captured as well.
        /// </summary>
        void Start()
        {
            Directory.CreateDirectory(_out);
            Application.logMessageReceived += OnLog;
            StartCoroutine(Run());
        }

        /// <summary>
        /// Keeps only errors and exceptions from Unity's log, with their stack traces; plain
        /// messages and warnings are dropped. These lines go into the report but do not change the
        /// pass or fail counts.
        /// </summary>
        void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Exception || type == LogType.Error)
                _report.Add($"[{type}] {condition}\n{stackTrace}");
        }

        System.Collections.IEnumerator Run()
        {
            // Waits for both the start screen and the item database, giving up after 600 s of real
            // time. A further 4 s then pass before anything else happens. Unscaled real-time waits
            // are used throughout, so none of the timing depends on the game's time scale.
            var timeout = Time.realtimeSinceStartup + 600;
            while ((FejdStartup.instance == null || ObjectDB.instance == null) && Time.realtimeSinceStartup < timeout)
                yield return null;
            yield return new WaitForSecondsRealtime(4);

            // Without BATTLE_SELFTEST_WORLD=1 no world is entered, and the report holds only
            // logged errors and a RESULT line of zero passes and zero fails. WorldTest runs only
            // if EnterWorld ended with a local player spawned.
            if (Flag("WORLD"))
            {
                yield return StartCoroutine(Safe(EnterWorld()));
                if (Player.m_localPlayer != null)
                    yield return StartCoroutine(Safe(WorldTest()));
            }

            // The totals are added last and written to disk before the log hook is removed. A
            // short real-time pause follows before the application is told to quit.
            _report.Add($"RESULT pass {_pass} fail {_fail}");
            Flush();
            Application.logMessageReceived -= OnLog;
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        /// <summary>
        /// Steps an inner coroutine by hand so that an exception from MoveNext or Current is
        /// caught. The exception is reported, counted as one failure, and the inner coroutine ends
        /// there. The yield sits outside the try because C# does not allow yield return inside a
        /// try block that has a catch. Whatever the inner step yields, such as a wait or a started
        /// coroutine, is passed on to Unity unchanged.
        /// </summary>
        System.Collections.IEnumerator Safe(System.Collections.IEnumerator inner)
        {
            while (true)
            {
                object cur;
                try { if (!inner.MoveNext()) yield break; cur = inner.Current; }
                catch (Exception e) { _report.Add($"step failed: {e}"); _fail++; yield break; }
                yield return cur;
            }
        }

        /// <summary>
        /// Rewrites report.txt in full from _report, so the file on disk holds every line recorded
        /// up to that moment even if the process ends early.
        /// </summary>
        void Flush() => File.WriteAllLines(Path.Combine(_out, "report.txt"), _report);

        /// <summary>
        /// Counts one pass or fail and writes the report at once. The text after PASS or FAIL is
        /// all a reader sees, so callers put their measured values in it, as in "(0.23 m difference
        /// within 11 m)".
        /// </summary>
        void Check(bool ok, string what)
        {
            if (ok) _pass++; else _fail++;
            _report.Add((ok ? "PASS " : "FAIL ") + what);
            Flush();
        }
        // --- enter a world ----------------------------------------------------

        // Makes a character and a world in the scratch save folder, starts a
        // local server on it and waits for the player to arrive.
        System.Collections.IEnumerator EnterWorld()
        {
            // Only the start screen can launch a world. If it is missing, no player ever spawns
            // and Run skips WorldTest.
            var start = FejdStartup.instance;
            if (start == null) { _report.Add("world: no FejdStartup"); yield break; }

            // The profile is saved to local files first, and Game.SetProfile then selects it by
            // the same file name and the same local file source, so the profile in play is the one
            // just written.
            var profile = new PlayerProfile("arenatester", FileHelpers.FileSource.Local);
            profile.SetName("Holmgangr");
            profile.m_firstSpawn = false;
            profile.Save();
            Game.SetProfile("arenatester", FileHelpers.FileSource.Local);

            // The world is given a fixed seed string, so every run builds the same terrain. Its
            // metadata is saved into the save folder that TryStart set.
            var world = new World("BattleArenaTest", "HQ7GnTiegh") { m_fileSource = FileHelpers.FileSource.Local };
            world.SaveWorldFWLData(DateTime.Now);

            // The start screen's world fields and the ZNet server settings are all filled in
            // before the scene switch is triggered. The report line records which world and seed
            // are loading.
            start.m_world = world;
            start.m_startingWorld = true;
            ZNet.SetServer(true, false, false, world.m_name, "", world);
            ZNet.ResetServerHost();
            start.TransitionToMainScene();
            _report.Add("world: loading " + world.m_name + " seed " + world.m_seedName);

            // Waits up to 300 s for the local player, the network scene and the end of the arrival
            // teleport. On timeout the player is still null, which is reported below and makes Run
            // skip the world scenes.
            var timeout = Time.realtimeSinceStartup + 300;
            while ((Player.m_localPlayer == null || ZNetScene.instance == null || Player.m_localPlayer.IsTeleporting())
                   && Time.realtimeSinceStartup < timeout)
                yield return null;
            if (Player.m_localPlayer == null) { _report.Add("world: player never spawned"); yield break; }
            yield return new WaitForSecondsRealtime(6);   // world, terrain and zone objects
            _report.Add("world: spawned at " + Player.m_localPlayer.transform.position);
        }

        // In the world: run every scene whose flag is set.
        System.Collections.IEnumerator WorldTest()
        {
            // Research runs first, before the countdown is changed. The countdown is then set to 5
            // s for every later scene, which is why scenes wait only 20 to 25 s for the fight
            // phase. Scenes run one at a time in this fixed order, and a scene that throws ends
            // only itself.
            if (Flag("RESEARCH")) yield return StartCoroutine(Safe(Research()));
            Cfg.CountdownSeconds.Value = 5;
            if (Flag("LOOK")) yield return StartCoroutine(Safe(LookScene()));
            if (Flag("CALM")) yield return StartCoroutine(Safe(CalmScene()));
            if (Flag("WOLFBOAR")) yield return StartCoroutine(Safe(WolfBoarScene()));
            if (Flag("TROLL")) yield return StartCoroutine(Safe(TrollScene()));
            if (Flag("BRAWL")) yield return StartCoroutine(Safe(BrawlScene()));
            if (Flag("CLUCK")) yield return StartCoroutine(Safe(CluckScene()));
            if (Flag("FLY")) yield return StartCoroutine(Safe(FlyScene()));
            if (Flag("SHOWCASE")) yield return StartCoroutine(Safe(ShowcaseScene()));
            if (Flag("IMMORTAL")) yield return StartCoroutine(Safe(ImmortalScene()));
            if (Flag("SPECTATE")) yield return StartCoroutine(Safe(SpectateScene()));
            if (Flag("MODERATOR")) yield return StartCoroutine(Safe(ModeratorScene()));
            if (Flag("MATERIALS")) yield return StartCoroutine(Safe(MaterialsScene()));
            if (Flag("SHIELDS")) yield return StartCoroutine(Safe(ShieldsScene()));
            if (Flag("XP")) yield return StartCoroutine(Safe(XpScene()));
            if (Flag("CHAMBERS")) yield return StartCoroutine(Safe(ChambersScene()));
            if (Flag("KIT")) yield return StartCoroutine(Safe(KitScene()));
            if (Flag("GHOST")) yield return StartCoroutine(Safe(GhostScene()));
            if (Flag("DEATH")) yield return StartCoroutine(Safe(DeathScene()));
        }

        // --- helpers ----------------------------------------------------------

        /// <summary>Puts a player on the ground at a point, body and all, at rest.</summary>
        static void Stand(Player p, Vector3 at)
        {
            // The player is put 0.1 m above the ground height. Both the transform and the
            // rigidbody are moved and the velocity zeroed, so the next physics step neither pulls
            // the player back nor carries on an earlier fall.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
            p.transform.position = at;
            p.m_body.position = at;
            p.m_body.linearVelocity = Vector3.zero;
        }

        /// <summary>Removes trees, logs, rocks, pickables and untamed creatures
        /// around a point. Players are never touched.</summary>
        void ClearArea(Vector3 c, float r)
        {
            // Walks every networked object in the scene once. DistanceXZ ignores height, so the
            // cleared area is a vertical cylinder of radius r around c. Tamed characters are kept
            // and wild ones destroyed, alongside trees, logs, destructibles, mine rocks and
            // pickables.
            int cleared = 0;
            foreach (var nv in FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (nv == null || !nv.IsValid()) continue;
                if (nv.GetComponent<Player>() != null) continue;
                if (Utils.DistanceXZ(nv.transform.position, c) > r) continue;
                if (nv.GetComponent<TreeBase>() != null || nv.GetComponent<TreeLog>() != null
                    || nv.GetComponent<Destructible>() != null || nv.GetComponent<MineRock>() != null
                    || nv.GetComponent<MineRock5>() != null || nv.GetComponent<Pickable>() != null
                    || (nv.GetComponent<Character>() != null && !nv.GetComponent<Character>().IsTamed()))
                {
                    nv.Destroy();
                    cleared++;
                }
            }
            _report.Add("scene: cleared " + cleared + " objects");
        }

        /// <summary>Level, dry meadow land on a ring around 'from', with dry and
        /// level ground around it.</summary>
        Vector3 FlatSpot(Vector3 from)
        {
            // Searches rings from 40 m to 296 m out in 8 m steps, 24 directions per ring, 15
            // degrees apart. It returns the first candidate that is meadow, more than 2 m above
            // water, and whose 36 neighbours all lie more than 1.5 m above water and within 1.6 m
            // of its height; the neighbours are 12 directions at 6, 12 and 18 m. For example, ring
            // 40 with i = 6 gives 90 degrees and tests from + (0, 0, 40). The returned y is that
            // candidate's ground height.
            var water = ZoneSystem.instance.m_waterLevel;
            for (float ring = 40; ring < 300; ring += 8)
                for (var i = 0; i < 24; i++)
                {
                    var ang = i * Mathf.PI * 2f / 24f;
                    var c = new Vector3(from.x + Mathf.Cos(ang) * ring, 0, from.z + Mathf.Sin(ang) * ring);
                    if (WorldGenerator.instance.GetBiome(c) != Heightmap.Biome.Meadows) continue;
                    var h = ZoneSystem.instance.GetGroundHeight(c);
                    var ok = h > water + 2;
                    // Once ok turns false no further directions are tried, but the remaining radii
                    // of the current direction are still sampled.
                    for (var a = 0; a < 12 && ok; a++)
                    {
                        var d = a * Mathf.PI / 6;
                        foreach (var rr in new[] { 6f, 12f, 18f })
                        {
                            var q = ZoneSystem.instance.GetGroundHeight(c + new Vector3(Mathf.Cos(d), 0, Mathf.Sin(d)) * rr);
                            ok &= q > water + 1.5f && Mathf.Abs(q - h) < 1.6f;
                        }
                    }
                    if (ok) return new Vector3(c.x, h, c.z);
                }
            // If nothing in the whole search passes, a note is written and the spot 40 m along +x
            // from the start is used, whatever the ground there.
            _report.Add("scene: no flat spot found");
            return from + new Vector3(40, 0, 0);
        }

        /// <summary>A camera pose looking at 'target' from 'bearing' degrees,
        /// 'dist' metres away and 'height' metres up.</summary>
        static Pose Look(Vector3 target, float bearing, float dist, float height)
        {
            // Bearing 0 puts the camera on the +z side of the target, and bearing 90 turns that to
            // +x. So Look(t, 90, 10, 3) sits 10 m along +x from t and 3 m above it, looking back
            // at t and slightly down.
            var at = target + Quaternion.Euler(0, bearing, 0) * Vector3.forward * dist + Vector3.up * height;
            return new Pose(at, Quaternion.LookRotation(target - at));
        }

        /// <summary>A frame from the main camera at a chosen pose, with the HUD
        /// hidden and the game camera paused, saved as name.png.</summary>
        System.Collections.IEnumerator MainShot(string name, Pose pose)
        {
            // The game camera is turned off so it does not move the main camera during the waits,
            // and the HUD is hidden so it stays out of the picture. Both, and the field of view,
            // are put back at the end.
            var main = Utils.GetMainCamera();
            var gc = GameCamera.instance;
            if (main == null) { _report.Add("mainshot: no camera"); yield break; }

            if (gc != null) gc.enabled = false;
            if (Hud.instance != null) Hud.instance.m_userHidden = true;
            main.transform.SetPositionAndRotation(pose.position, pose.rotation);
            var fov = main.fieldOfView;
            main.fieldOfView = 50;
            NoBlur(main);
            // The new pose is applied first, and the frames waited here let the scene update
            // around it before anything is rendered.
            yield return null;   // where we are now
            yield return null;
            yield return new WaitForEndOfFrame();

            // Renders into a temporary 1600×900 target with a 24-bit depth buffer. The camera
            // renders three times in a row, and the pixels read back are those of the last render.
            // The finally block restores the camera's own target and releases the temporary one
            // even if reading or writing fails.
            var tex = RenderTexture.GetTemporary(1600, 900, 24, RenderTextureFormat.ARGB32);
            var target = main.targetTexture;
            try
            {
                main.targetTexture = tex;
                main.Render(); main.Render(); main.Render();
                var prev = RenderTexture.active;
                RenderTexture.active = tex;
                var shot = new Texture2D(tex.width, tex.height, TextureFormat.RGB24, false);
                shot.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
                shot.Apply();
                // The active render texture is put back before encoding, so anything rendered
                // afterwards uses the target it had before.
                RenderTexture.active = prev;
                File.WriteAllBytes(Path.Combine(_out, name + ".png"), EncodePng(shot));
                Destroy(shot);
            }
            finally
            {
                main.targetTexture = target;
                RenderTexture.ReleaseTemporary(tex);
            }
            yield return null;
            main.fieldOfView = fov;
            if (gc != null) gc.enabled = true;
            if (Hud.instance != null) Hud.instance.m_userHidden = false;
        }

        /// <summary>Turns motion blur and depth of field off in the camera's
        /// post-processing profile. Profiles are read through reflection: a member
        /// that is missing changes nothing.</summary>
        static void NoBlur(Camera cam)
        {
            try
            {
                // Walks a chain: the CameraEffects component, its m_postProcessing field (public
                // or not), that object's profile as a field or else as a property, and then the
                // motionBlur and depthOfField settings, each switched off through an "enabled"
                // property. A null anywhere ends the walk quietly, and the catch absorbs any
                // reflection error, so the picture is still taken, just with blur left as it was.
                var src = cam.GetComponent<CameraEffects>();
                var pp = src != null ? typeof(CameraEffects).GetField("m_postProcessing", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(src) : null;
                var profile = pp?.GetType().GetField("profile")?.GetValue(pp) ?? pp?.GetType().GetProperty("profile")?.GetValue(pp);
                if (profile == null) return;
                foreach (var name in new[] { "motionBlur", "depthOfField" })
                {
                    var setting = profile.GetType().GetField(name)?.GetValue(profile);
                    setting?.GetType().GetProperty("enabled")?.SetValue(setting, false);
                }
            }
            catch (Exception) { }
        }

        /// <summary>The game camera as it sits right now, no repositioning.</summary>
        System.Collections.IEnumerator CamShot(string name)
        {
            // Unlike MainShot, nothing is moved and a single render is taken, so the picture shows
            // exactly what the current camera, such as a spectator view, sees. Without a main
            // camera nothing is written.
            var main = Utils.GetMainCamera();
            if (main == null) yield break;
            NoBlur(main);
            yield return new WaitForEndOfFrame();
            var tex = RenderTexture.GetTemporary(1600, 900, 24, RenderTextureFormat.ARGB32);
            var target = main.targetTexture;
            try
            {
                main.targetTexture = tex;
                main.Render();
                var prev = RenderTexture.active;
                RenderTexture.active = tex;
                var shot = new Texture2D(tex.width, tex.height, TextureFormat.RGB24, false);
                shot.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
                shot.Apply();
                RenderTexture.active = prev;
                File.WriteAllBytes(Path.Combine(_out, name + ".png"), EncodePng(shot));
                Destroy(shot);
            }
            finally
            {
                main.targetTexture = target;
                RenderTexture.ReleaseTemporary(tex);
            }
        }

        /// <summary>
        /// Captures the full screen, HUD included, through ScreenCapture, which takes its image at
        /// the end of a frame. Two further frames pass before the caller goes on.
        /// </summary>
        System.Collections.IEnumerator Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            yield return null;
            yield return null;
        }

        /// <summary>
        /// Copies any texture through a temporary render target with Blit, reads it back as RGBA32
        /// so alpha is kept, and writes a PNG to the given path. The temporary target is released
        /// before encoding.
        /// </summary>
        static void SavePng(Texture tex, string path)
        {
            var tmp = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(tex, tmp);
            var prev = RenderTexture.active;
            RenderTexture.active = tmp;
            var shot = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            shot.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            shot.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(tmp);
            File.WriteAllBytes(path, EncodePng(shot));
            Destroy(shot);
        }

        /// <summary>ImageConversion.EncodeToPNG through reflection, so we do not
        /// have to say which Unity assembly that function sits in.</summary>
        static byte[] EncodePng(Texture2D tex)
        {
            // Finds the type by its assembly-qualified name at run time. If the module or the
            // method cannot be found, an empty array comes back, and callers then write an empty
            // .png instead of throwing.
            var t = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            var m = t?.GetMethod("EncodeToPNG", new[] { typeof(Texture2D) });
            return m != null ? (byte[])m.Invoke(null, new object[] { tex }) : Array.Empty<byte>();
        }

        /// <summary>
        /// Turns a multi-line text into one report line by putting '|' in place of each newline. A
        /// null text prints as "null", so a missing value stays visible.
        /// </summary>
        static string Flat(string s) => s == null ? "null" : s.Replace('\n', '|');

        /// <summary>Bounds over the enabled renderers of an object, particle
        /// systems left out.</summary>
        static Bounds RendererBounds(GameObject go)
        {
            // Starts from the first qualifying renderer's bounds, because encapsulating into the
            // default box would stretch it to the world origin. With no enabled renderer the
            // result is a zero-size box at the origin.
            var b = new Bounds();
            var any = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer || !r.enabled) continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            return b;
        }

        // Slot i of sixteen on a circle of radius r around c, one per 22.5
        // degrees: where such a piece goes and the rotation that faces it inward.
        static (Vector3 at, Quaternion rot) RingSlot(Vector3 c, float r, int i)
        {
            // Slot 0 lies on +z and slot 4 at 90 degrees on +x. The rotation adds 180 degrees, so
            // slot 4 with r = 12 sits at c + (12, 0, 0) turned to 270 degrees, facing −x toward c.
            // Sixteen slots of 22.5 degrees make one full turn.
            var ang = i * 22.5f;
            var dir = Quaternion.Euler(0, ang, 0) * Vector3.forward;
            return (c + dir * r, Quaternion.Euler(0, ang + 180f, 0));
        }

        /// <summary>Places a prefab with a given rotation, on the ground unless
        /// told otherwise.</summary>
        GameObject PlaceAt(string prefab, Vector3 at, Quaternion rot, bool onGround = true)
        {
            // An unknown prefab name adds a report line and returns null. With onGround false the
            // caller's y is kept, which lets all sixteen ring pieces share one height.
            var pf = ZNetScene.instance.GetPrefab(prefab);
            if (pf == null) { _report.Add("place: no prefab " + prefab); return null; }
            if (onGround) at.y = ZoneSystem.instance.GetGroundHeight(at);
            return Instantiate(pf, at, rot);
        }

        /// <summary>The building kit: a ground stake levels the field, sixteen
        /// ring pieces close into a ring, stands, gangways and benches go around
        /// it, a player sits down, and fighters come in through the gates.</summary>
        System.Collections.IEnumerator KitScene()
        {
            _report.Add("== KIT");
            // Stage(4) sets _stage, so c is read only after it returns. The ground stake levels a
            // 16 m radius, and 4 s pass for the terrain change before heights are sampled.
            yield return StartCoroutine(Stage(4));
            var c = _stage;
            var ground = Place("ba_ground", c + new Vector3(0, 0, 0), 0);
            GroundStake.Level(ground.transform.position, 16f);
            yield return new WaitForSecondsRealtime(4);

            // Takes 24 samples 15 degrees apart, alternating 6 m and 11 m out, so both the inner
            // and the outer field are covered. The check passes when the highest and lowest
            // samples differ by less than 0.4 m.
            float low = float.MaxValue, high = float.MinValue;
            for (var i = 0; i < 24; i++)
            {
                var at = c + Quaternion.Euler(0, i * 15f, 0) * Vector3.forward * (i % 2 == 0 ? 6f : 11f);
                var h = ZoneSystem.instance.GetGroundHeight(at);
                low = Mathf.Min(low, h);
                high = Mathf.Max(high, h);
            }
            Check(high - low < 0.4f, $"KIT the ground stake levels the field ({high - low:0.00} m difference within 11 m)");
            // The stake is removed once measured, so it takes no part in the ring built next.
            if (ground != null) ZNetScene.instance.Destroy(ground);

            // One height, taken at the levelled centre, is used for all sixteen pieces.
            var y = ZoneSystem.instance.GetGroundHeight(c);
            var pieces = new List<GameObject>();
            for (var n = 0; n < 16; n++)
            {
                var (at, rot) = RingSlot(c, 12f, n);
                at.y = y;
                // Layout by slot: 0 and 8, on +z and −z, are gates. Slots 3–5 and 11–13, around +x
                // and −x, are low pieces that the stands go on. Slots 2, 6, 10 and 14 are tall
                // stone, and 1, 7, 9 and 15 are tall wood: 2 + 6 + 4 + 4 = 16 pieces.
                var lowSide = n >= 3 && n <= 5 || n >= 11 && n <= 13;
                string prefab;
                if (n == 0 || n == 8) prefab = "ba_ringgate_wood_12";
                else if (lowSide) prefab = "ba_ring_wood_low_12";
                else if (n % 4 == 2) prefab = "ba_ring_stone_tall_12";
                else prefab = "ba_ring_wood_tall_12";
                pieces.Add(PlaceAt(prefab, at, rot, false));
            }
            Check(pieces.All(g => g != null), "KIT sixteen ring pieces placed");

            // For each piece and its neighbour, with slot 15 wrapping round to 0, the closest pair
            // among their direct snappoint children is measured, and gap keeps the worst pair over
            // the whole ring. A piece with no snap points gives 99 m, which fails the 5 cm check.
            var gap = 0f;
            for (var u = 0; u < 16; u++)
            {
                var here = pieces[u].transform;
                var next = pieces[(u + 1) % 16].transform;
                var mine = new List<Vector3>();
                foreach (Transform t in here)
                    if (t.CompareTag("snappoint")) mine.Add(t.position);
                var others = new List<Vector3>();
                foreach (Transform t in next)
                    if (t.CompareTag("snappoint")) others.Add(t.position);
                var closest = mine.Count == 0 || others.Count == 0 ? 99f : mine.Min(e => others.Min(o => Vector3.Distance(e, o)));
                gap = Mathf.Max(gap, closest);
            }
            Check(gap < 0.05f, $"KIT the ring closes: neighbouring ends {gap * 100f:0.0} cm apart");

            // Stands go on the six low slots, turned inward like the ring pieces themselves.
            foreach (var slot in new[] { 3, 4, 5, 11, 12, 13 })
            {
                var (at, rot) = RingSlot(c, 12f, slot);
                at.y = y;
                PlaceAt("ba_stand_12", at, rot, false);
            }
            // Gangways lie on the z axis outside both gates, 14.35 m and 18.35 m from the centre,
            // just beyond the 12 m ring. The rooms of 3 m radius at ±23 m lie at their far ends:
            // red beyond the +z gate and blue beyond the −z gate.
            foreach (var side in new[] { 1, -1 })
            {
                var dir = new Vector3(0, 0, side);
                PlaceAt("ba_gang_s", c + dir * 14.35f, Quaternion.identity, true);
                PlaceAt("ba_gang_s", c + dir * 18.35f, Quaternion.identity, true);
            }
            var red = PlaceBanner(c + new Vector3(0, 0, 23), 0, 3);
            var blue = PlaceBanner(c + new Vector3(0, 0, -23), 1, 3);
            // The desk and a bench stand on the +x side at x = 18, outside the ring. Four
            // ba_vebond pieces stand in a row at x = −19, from z = −6 to z = 6 in 4 m steps.
            var d = Place("ba_desk", c + new Vector3(18, 0, -3), 270)?.GetComponent<Desk>();
            PlaceAt("ba_bench_back", c + new Vector3(18, 0, 3), Quaternion.Euler(0, 270, 0), true);
            for (var i = 0; i < 4; i++)
                PlaceAt("ba_vebond", c + new Vector3(-19, 0, -6 + i * 4f), Quaternion.Euler(0, 270, 0), true);
            yield return new WaitForSecondsRealtime(3);
            yield return StartCoroutine(LookAtStage("kit_ring", 135, 30, 18, c));
            yield return StartCoroutine(LookAtStage("kit_gate", 20, 9, 3, c + new Vector3(0, 2, 12)));

            // A player takes a seat on the stand nearest the desk side.
            var p = Player.m_localPlayer;
            // Picks, among chairs within 17 m of the centre, the one nearest a point 14 m along +x
            // and 1.5 m up, which lies on the stand toward the desk. The player is stood 0.8 m in
            // front of it before interacting.
            var chair = FindObjectsByType<Chair>(FindObjectsSortMode.None)
                .Where(ch => Vector3.Distance(ch.transform.position, c) < 17f)
                .OrderBy(ch => Vector3.Distance(ch.transform.position, c + new Vector3(14, 1.5f, 0)))
                .FirstOrDefault();
            if (chair != null)
            {
                Stand(p, chair.transform.position + chair.transform.forward * 0.8f);
                yield return new WaitForSecondsRealtime(1);
                chair.Interact(p, false, false);
                yield return new WaitForSecondsRealtime(1.5f);
            }
            Check(chair != null && p.IsAttached(), "KIT a player sits down on the stand");
            if (p.IsAttached())
                yield return StartCoroutine(LookAtStage("kit_seated", 250, 5, 2, p.transform.position + Vector3.up));

            // Spare rules apply. The boars get two stars, which Spawn turns into level 3.
            SetRules(d, DeathRule.Spare, 1, 0, ModeChoice.Auto);
            var fighters = new[] { Spawn("Wolf", red.transform.position + new Vector3(-1, 0, 0), true),
                                   Spawn("Wolf", red.transform.position + new Vector3(1, 0, 0), true),
                                   Spawn("Boar", blue.transform.position + new Vector3(-1, 0, 0), true, 2),
                                   Spawn("Boar", blue.transform.position + new Vector3(1, 0, 0), true, 2) };
            yield return new WaitForSecondsRealtime(3);
            d.PullLever(p);
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Fight, 25));
            // The grid is looked up under the slot-0 gate, inactive children included, and read 5
            // s into the fight, when it must sit more than 2.5 m up.
            var grid = pieces[0].GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "ba_grid");
            yield return new WaitForSecondsRealtime(5);
            Check(grid != null && grid.localPosition.y > 2.5f, $"KIT the ring gate is wound up in the fight ({grid?.localPosition.y:0.0})");

            // For each fighter, keeps the smallest XZ distance to the centre seen so far, starting
            // from 99. Samples every 0.2 s and stops at the first fighter closer than 10.5 m,
            // which is inside the 12 m ring, or when the fight ends, or after 90 s.
            var inside = false;
            var nearest = new float[fighters.Length];
            for (var i = 0; i < nearest.Length; i++) nearest[i] = 99f;
            var until = Time.realtimeSinceStartup + 90;
            while (!inside && d.Phase == Phase.Fight && Time.realtimeSinceStartup < until)
            {
                for (var i = 0; i < fighters.Length; i++)
                    if (fighters[i] != null)
                        nearest[i] = Mathf.Min(nearest[i], Utils.DistanceXZ(fighters[i].transform.position, c));
                inside = nearest.Any(x => x < 10.5f);
                yield return new WaitForSecondsRealtime(0.2f);
            }
            Note("closest to the middle: " + string.Join(", ", nearest.Select(x => x.ToString("0.0"))) + " · phase " + d.Phase);
            Check(inside, "KIT fighters come through the gangways and gates into the ring");
            yield return StartCoroutine(LookAtStage("kit_fight", 200, 16, 9, c));
            // Allows up to 200 s for the result and the walk back to Idle. The seated player is
            // then stood up, and the area is cleaned within 60 m.
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Idle, 200));
            Check(d.Phase == Phase.Idle, "KIT the fight ends and everyone walks back: " + Flat(d.ResultLine()));
            if (p.IsAttached()) p.AttachStop();
            yield return new WaitForSecondsRealtime(1);
            Clean(60);
            yield return new WaitForSecondsRealtime(1);
        }

        /// <summary>Every material must have a cost: a colour button that needs
        /// nothing would still build, and a player would have coloured his first
        /// arena for free.</summary>
        System.Collections.IEnumerator MaterialsScene()
        {
            _report.Add("== MATERIALS");
            // Counts pieces whose prefab is not registered in the network scene. In the cost
            // count, a missing prefab, Piece or resource list yields null, which does not equal 0,
            // so only a registered piece with an empty resource list is counted as free.
            var missing = ArenaPieces.All.Count(p => ZNetScene.instance.GetPrefab(p.Prefab) == null);
            Check(missing == 0, $"MATERIALS all {ArenaPieces.All.Count} pieces registered ({missing} missing)");
            var free = ArenaPieces.All.Count(p => ZNetScene.instance.GetPrefab(p.Prefab)?.GetComponent<Piece>()?.m_resources?.Length == 0);
            Check(free == 0, $"MATERIALS every piece has a cost ({free} without)");
            var cost = ZNetScene.instance.GetPrefab("ba_gate_s_marble")?.GetComponent<Piece>();
            Note("marble gate cost: " + (cost != null ? string.Join(", ", cost.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount)) : "-")
                 + " · station " + (cost?.m_craftingStation != null ? cost.m_craftingStation.name : "-"));
            Note("names: " + string.Join(" | ", new[] { "ba_gate_s_marble", "ba_ring_grausten_tall_12", "ba_desk_darkwood", "ba_stand_12_darkwood" }.Select(n => Localization.instance.Localize("$" + n))));

            yield return StartCoroutine(Stage(6));
            var c = _stage;
            // One material per row, the same subset in each, so the rows can be
            // compared one against another in one picture.
            var mats = ArenaPieces.Materials;
            // Row m lies at z = −16 + 8m. Within a row, eight base pieces step along +x from x =
            // −18, by 4.5 m, or by 5 m after the gate: −18, −13.5, −9, −4, 0.5, 5, 9.5 and 14. Tok
            // finds the prefab for a base token in that row's material, and a base with no variant
            // in it leaves its place empty.
            for (var m = 0; m < mats.Length; m++)
            {
                string Tok(string b) => ArenaPieces.All.FirstOrDefault(p => p.BaseToken == b && p.Material == mats[m])?.Prefab;
                var z = -16f + m * 8f;
                var x = -18f;
                foreach (var baseName in new[] { "ba_desk", "ba_banner", "ba_gate_s", "ba_barrier_tall", "ba_barrier", "ba_board", "ba_bench_back", "ba_ring_tall_8" })
                {
                    var pf = Tok(baseName);
                    if (pf != null) Place(pf, c + new Vector3(x, 0, z), 180f);
                    x += baseName == "ba_gate_s" ? 5f : 4.5f;
                }
            }
            yield return new WaitForSecondsRealtime(3);
            yield return StartCoroutine(LookAtStage("materials_all", 180, 30, 14, c + new Vector3(0, 1, -2)));
            yield return StartCoroutine(LookAtStage("materials_near", 200, 12, 4, c + new Vector3(-8, 1.5f, 0)));
            Clean(40f);
            yield return new WaitForSecondsRealtime(1);
        }

        /// <summary>Moderation at the desk: a player takes it, announces, sets a
        /// timer or waits for a starter, stops the fight with the lever and gives
        /// the desk up; then an NPC does the same through the API.</summary>
        System.Collections.IEnumerator ModeratorScene()
        {
            _report.Add("== MODERATOR");
            yield return StartCoroutine(Stage(5));
            // Rooms 14 m apart with 3 m radius. A tamed wolf and a one-star boar give the desk a
            // fight to start, and the player stands 2 m south of the desk.
            var (d, red, blue) = Arena2(14f, 3f);
            SetRules(d, DeathRule.Spare, 1, 0, ModeChoice.Auto);
            Spawn("Wolf", red.transform.position + new Vector3(1, 0, 0), true);
            Spawn("Boar", blue.transform.position, true, 1);
            var p = Player.m_localPlayer;
            Stand(p, d.transform.position + new Vector3(0, 0, -2));
            yield return new WaitForSecondsRealtime(2);

            // --- the player takes the desk
            d.SendModerate(p, true);
            yield return StartCoroutine(WaitFor(() => d.ModeratorId == p.GetPlayerID(), 3));
            Check(d.ModeratorId == p.GetPlayerID() && d.ModeratorName == p.GetPlayerName(), "MODERATOR the player takes the desk: " + d.ModeratorName);
            // MayOperate is asked about an id that is not the player's, and must say no while he
            // holds the desk.
            Check(!d.MayOperate(123456789L), "MODERATOR nobody else works the desk while he moderates");

            // --- he announces
            Announcement.Last = null;
            d.SendAnnounce(p, "Ragnar gegen Astrid – gleich geht es los!");
            yield return StartCoroutine(WaitFor(() => Announcement.Last != null, 3));
            Check(Announcement.Last != null && Announcement.Last.Contains("Ragnar gegen Astrid"), "MODERATOR an announcement reaches the arena: " + Flat(Announcement.Last));

            // --- the timer: started by the desk, no lever pull needed
            d.SendSchedule(p, 6);
            yield return StartCoroutine(WaitFor(() => d.StartAt != 0, 3));
            Check(d.StartAt != 0 && d.StartIn > 3, $"MODERATOR the timer is set ({d.StartIn:0.0} s left): " + Flat(d.StatusLine()));
            Check(d.Phase == Phase.Idle, "MODERATOR nothing starts before the time");
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Countdown || d.Phase == Phase.Fight, 15));
            Check(d.Phase == Phase.Countdown || d.Phase == Phase.Fight, "MODERATOR the fight starts on the timer: " + d.Phase);

            // --- the lever still stops it, any time
            d.PullLever(p);
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Result, 5));
            Check(d.Winner == Desk.Aborted, "MODERATOR the lever stops it again");
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Idle, 80));

            // --- starting only when a player is ready
            Cfg.EnterSeconds.Value = 4;
            d.SendSchedule(p, -1);
            yield return StartCoroutine(WaitFor(() => d.WaitingFor.Length > 0, 3));
            Check(d.WaitingFor.Length > 0 && d.WaitingForName == p.GetPlayerName(), "MODERATOR waiting for the starter: " + Flat(d.StatusLine()));
            yield return new WaitForSecondsRealtime(3);
            Check(d.Phase == Phase.Idle && d.StartAt == 0, "MODERATOR nothing happens while he stays outside");
            // This spot is 1 m west and 1 m north of the red banner, well inside its 3 m room.
            Stand(p, red.transform.position + new Vector3(-1, 0, 1));
            yield return StartCoroutine(WaitFor(() => d.StartAt != 0, 5));
            Check(d.StartAt != 0 && d.WaitingFor.Length == 0, $"MODERATOR he stepped into the room: the count runs ({d.StartIn:0.0} s)");
            yield return StartCoroutine(WaitFor(() => d.Phase != Phase.Idle, 15));
            Check(d.Phase == Phase.Countdown || d.Phase == Phase.Fight, "MODERATOR then the fight starts, with him in it: " + d.Phase + " · roster " + d.Roster.Count);
            d.PullLever(p);
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Idle, 80));

            // --- his seat is free again, open to all
            d.SendModerate(p, false);
            yield return StartCoroutine(WaitFor(() => d.ModeratorId == 0, 3));
            Check(d.ModeratorId == 0 && d.MayOperate(123456789L), "MODERATOR he gives the desk up: open to all again");

            // --- an NPC moderates through the API
            var npc = Spawn("Skeleton_Friendly", d.transform.position + new Vector3(2, 0, -1.5f), true);
            yield return new WaitForSecondsRealtime(1);
            var desk = ArenaApi.NearestDesk(npc.transform.position);
            Check(desk == d, "MODERATOR the API finds the desk");
            ArenaApi.TakeModeration(desk, npc);
            yield return StartCoroutine(WaitFor(() => d.ModeratorId != 0, 3));
            Check(d.ModeratorId < 0 && ArenaApi.ModeratorOf(desk).Length > 0 && !d.MayOperate(p.GetPlayerID()), "MODERATOR an NPC moderates (" + ArenaApi.ModeratorOf(desk) + "): the player may not work the desk now");
            Announcement.Last = null;
            ArenaApi.Announce(desk, npc, "Die Leibeigenen bitten zum Holmgang!");
            yield return StartCoroutine(WaitFor(() => Announcement.Last != null, 3));
            Check(Announcement.Last != null && Announcement.Last.Contains("Leibeigenen"), "MODERATOR the NPC's announcement: " + Flat(Announcement.Last));
            Check(ArenaApi.CanStart(desk), "MODERATOR the API sees that a fight could start");
            ArenaApi.StartIn(desk, npc, 4);
            yield return StartCoroutine(WaitFor(() => d.Phase != Phase.Idle, 12));
            Check(d.Phase == Phase.Countdown || d.Phase == Phase.Fight, "MODERATOR the NPC's timer starts the fight: " + ArenaApi.PhaseOf(desk));
            // StartNow during a running countdown or fight aborts it, as the Aborted winner then
            // shows.
            ArenaApi.StartNow(desk, npc);
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Result, 5));
            Check(d.Winner == Desk.Aborted, "MODERATOR and its lever stops it");
            ArenaApi.ReleaseModeration(desk, npc);
            yield return StartCoroutine(WaitFor(() => d.ModeratorId == 0, 3));
            Check(d.ModeratorId == 0, "MODERATOR the NPC gives the desk up");
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Idle, 80));

            Clean(45);
            yield return new WaitForSecondsRealtime(1);
        }

        /// <summary>Writes a table of every creature prefab (size, AI, weapons,
        /// head bone, animations) to creatures.tsv, and lists sound prefabs by
        /// keyword.</summary>
        System.Collections.IEnumerator Research()
        {
            var p = Player.m_localPlayer;
            // God mode keeps the player unharmed while the copies exist. The copies sit 400 m
            // above the player in rows of ten, 30 m apart, so copy number 12 lands at (60, 0, 30)
            // from that point.
            p.SetGodMode(true);
            var lab = p.transform.position + new Vector3(0, 400, 0);
            var rows = new List<string>{string.Join("\t", new[]{"prefab","name","type","ai","faction","boss","health","group","scale","capH","capR","rendH","rendW","rendL","fly","swim","avoidLand","tame","weapons","head","anim"})};
            var creatures = ZNetScene.instance.m_prefabs.Where(g => g != null && g.GetComponent<Character>() != null).OrderBy(g=>g.name).ToList();
            _report.Add("research: " + creatures.Count + " creature prefabs");
            var done = 0;
            foreach (var pf in creatures)
            {
                string line;
                GameObject go = null;
                try
                {
                    var c = pf.GetComponent<Character>();
                    // The flag is cleared right after Instantiate, and again in the catch, so a
                    // throw during instantiation does not leave it set for every later spawn.
                    ZNetView.m_forceDisableInit = true;
                    go = UnityEngine.Object.Instantiate(pf, lab + new Vector3(done % 10 * 30, 0, done / 10 * 30), Quaternion.identity);
                    ZNetView.m_forceDisableInit = false;
                    // A lifeless copy: no physics, no scripts.
                    var rb = go.GetComponent<Rigidbody>();
                    if (rb != null) rb.isKinematic = true;
                    foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>()) mb.enabled = false;
                    line = Measure(pf, go, c);
                }
                catch (Exception e)
                {
                    ZNetView.m_forceDisableInit = false;
                    line = pf.name + "\tERROR " + e.GetType().Name + ": " + e.Message;
                }
                // The copy is destroyed whether measuring worked or not, and a failure still
                // yields a row holding ERROR and the exception. Every ten creatures the table is
                // rewritten and one frame passes, so a partial file exists while the game keeps
                // drawing.
                if (go != null) UnityEngine.Object.Destroy(go);
                rows.Add(line);
                if (++done % 10 == 0) { File.WriteAllLines(Path.Combine(_out, "creatures.tsv"), rows); yield return null; }
            }
            File.WriteAllLines(Path.Combine(_out, "creatures.tsv"), rows);
            _report.Add("research: wrote creatures.tsv (" + (rows.Count - 1) + " rows)");

            // sounds live in prefabs named sfx_* and fx_*; list those with one of these words
            var words = new[] { "horn", "gate", "door", "chain", "winch", "lever", "gong", "bell", "tick", "click", "gui", "drum", "crowd", "cheer" };
            // Keeps prefab names starting with sfx_ or fx_ that contain any keyword, compared in
            // lower case, sorted by name.
            var snd = ZNetScene.instance.m_prefabs.Where(g => g != null && (g.name.StartsWith("sfx_") || g.name.StartsWith("fx_")) && words.Any(w => g.name.ToLowerInvariant().Contains(w))).Select(g => g.name).OrderBy(n => n);
            _report.Add("research: sounds " + string.Join(", ", snd));
            var pc = p.GetComponent<CapsuleCollider>();
            if (pc != null) _report.Add($"research: player capsule h {pc.height:0.00} r {pc.radius:0.00}");
            yield return null;
        }

        // One row of the creature table for a prefab and its lifeless copy.
        static string Measure(GameObject pf, GameObject go, Character c)
        {
            // AI, collider and scale are read from the prefab; renderers, bones and animator from
            // the copy. capH and capR are the capsule's height and radius times the y scale, so a
            // height of 2 at scale 1.5 prints 3.00. rendW and rendL are the smaller and larger of
            // the x and z sizes over all renderers, inactive ones included.
            var ai = pf.GetComponent<BaseAI>();
            var human = c as Humanoid;
            var cap = pf.GetComponent<CapsuleCollider>();
            var scale = pf.transform.localScale.y;
            var b = new Bounds(); var any = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            var size = any ? b.size : Vector3.zero;
            var weapons = new List<string>();
            if (human != null)
            {
                // Weapon candidates are the default items, the random weapons and every random
                // set's items. Only those with an ItemDrop and an attack animation are listed, as
                // name[type,animation,range,damage,target]; a range of 2.5 and 20 total damage
                // print as r2.5,d20.
                IEnumerable<GameObject> defaults = (human.m_defaultItems ?? Array.Empty<GameObject>()).Concat(human.m_randomWeapon ?? Array.Empty<GameObject>());
                if (human.m_randomSets != null) foreach (var set in human.m_randomSets) if (set?.m_items != null) defaults = defaults.Concat(set.m_items);
                foreach (var item in defaults)
                {
                    var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    if (drop == null) continue;
                    var shared = drop.m_itemData.m_shared;
                    if (shared.m_attack == null || string.IsNullOrEmpty(shared.m_attack.m_attackAnimation)) continue;
                    weapons.Add($"{item.name}[{shared.m_itemType},{shared.m_attack.m_attackAnimation},r{shared.m_aiAttackRange:0.0},d{shared.m_damages.GetTotalDamage():0},{shared.m_aiTargetType}]");
                }
            }
            // The head bone: one named exactly "head", else the first with "head"
            // in its name.
            var head = go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.Equals("head", StringComparison.OrdinalIgnoreCase))
                    ?? go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0);
            var anim = go.GetComponentInChildren<Animator>(true);
            var anims = new List<string>();
            if (anim != null && anim.runtimeAnimatorController != null)
            {
                // Keeps only animator parameters for sleep, wakeup, attack, stagger, consume and
                // eat. If reading them throws, "?" is written instead.
                try { foreach (var p in anim.parameters) { var n = p.name; if (n.StartsWith("sleep") || n.StartsWith("attack") || n == "wakeup" || n.StartsWith("stagger") || n == "consume" || n == "eat") anims.Add(n); } }
                catch (Exception) { anims.Add("?"); }
            }
            // Columns come in the same order as the header row written in Research, tab-separated,
            // 21 in all; an empty cell means the flag is off.
            return new System.Text.StringBuilder().Append(pf.name).Append('\t').Append(c.m_name).Append('\t')
              .Append(c is Player ? "Player" : human != null ? "Humanoid" : "Character").Append('\t')
              .Append(ai != null ? ai.GetType().Name : "-").Append('\t')
              .Append(c.m_faction).Append('\t').Append(c.m_boss ? "boss" : "").Append('\t')
              .Append(c.m_health.ToString("0")).Append('\t').Append(c.m_group).Append('\t')
              .Append(scale.ToString("0.00")).Append('\t')
              .Append(cap != null ? (cap.height * scale).ToString("0.00") : "-").Append('\t')
              .Append(cap != null ? (cap.radius * scale).ToString("0.00") : "-").Append('\t')
              .Append(size.y.ToString("0.00")).Append('\t')
              .Append(Mathf.Min(size.x, size.z).ToString("0.00")).Append('\t')
              .Append(Mathf.Max(size.x, size.z).ToString("0.00")).Append('\t')
              .Append(c.m_flying ? "fly" : "").Append('\t')
              .Append(c.m_canSwim ? "swim" : "").Append('\t')
              .Append(ai is MonsterAI ma && ma.m_avoidLand ? "avoidLand" : "").Append('\t')
              .Append(pf.GetComponent<Tameable>() != null ? "tame" : "").Append('\t')
              .Append(string.Join(" ", weapons)).Append('\t')
              .Append(head != null ? head.name : "-").Append('\t')
              .Append(string.Join(",", anims)).ToString();
        }

        /// <summary>The look of the pieces: a desk, banners, the four gates shut
        /// and open, barriers, a board and a net, each photographed.</summary>
        System.Collections.IEnumerator LookScene()
        {
            _report.Add("== LOOK");
            yield return StartCoroutine(Stage(0));
            var d = Place("ba_desk", _stage + new Vector3(0, 0, -4), 0)?.GetComponent<Desk>();
            PlaceBanner(_stage + new Vector3(-4, 0, -3), 0, 3);
            PlaceBanner(_stage + new Vector3(4, 0, -3), 1, 3);
            PlaceBanner(_stage + new Vector3(8, 0, -3), 3, 3);
            // All four gates in a row, a metre and a half apart.
            var gates = new List<Gate>();
            // Gates stand in a row along x at z = 10, turned 180 degrees. Each centre lies half
            // the gate's width plus 1.5 m past the previous gate's end, leaving 3 m between gates;
            // with a width of 2 m the first centre is at x = −13.5 and the next gate is measured
            // from −11.
            var gx = -16f;
            foreach (var token in new[] { "ba_gate_s", "ba_gate_m", "ba_gate_l", "ba_gate_xl" })
            {
                var w = ArenaPieces.Get(token).Width;
                gx += w / 2 + 1.5f;
                var go = Place(token, _stage + new Vector3(gx, 0, 10), 180);
                if (go != null) gates.Add(go.GetComponent<Gate>());
                gx += w / 2 + 1.5f;
            }
            Check(d != null && gates.Count == 4, "LOOK desk and four gates placed");
            Place("ba_barrier", _stage + new Vector3(-6, 0, 3), 0);
            Place("ba_barrier", _stage + new Vector3(-2, 0, 3), 0);
            Place("ba_barrier_tall", _stage + new Vector3(2.5f, 0, 3), 0);
            Place("ba_board", _stage + new Vector3(6.5f, 0, 3), 180);
            var net = Place("ba_net", _stage + new Vector3(-10, 0, -3), 0);
            // The net is lifted 3 m above the ground it was placed on.
            if (net != null) net.transform.position += Vector3.up * 3;
            yield return new WaitForSecondsRealtime(2f);

            yield return StartCoroutine(LookAtStage("look_desk", 200, 3.2f, 1.6f, _stage + new Vector3(0, 1, -4)));
            yield return StartCoroutine(LookAtStage("look_banners", 180, 9, 2.5f, _stage + new Vector3(2, 1.8f, -3)));
            yield return StartCoroutine(LookAtStage("look_kit", 160, 12, 4, _stage + new Vector3(-2, 1.2f, 0)));
            // The gates shut, then opened by hand from the desk
            yield return StartCoroutine(LookAtStage("look_gates_shut", 180, 30, 8, _stage + new Vector3(4, 5, 10)));
            // Opens all gates by hand from the desk. After the desk confirms, 5 s let them finish
            // moving before the first gate's grid and the fourth gate's left wing are read. The
            // wing passes when its yaw is more than 80 degrees from zero, either way.
            d.SendGates(true);
            yield return StartCoroutine(WaitFor(() => d.GatesOpenByHand, 3));
            yield return new WaitForSecondsRealtime(5f);
            var g0 = gates[0].GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "ba_grid");
            var g3 = gates[3].GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "ba_wing_l");
            Check(g0 != null && g0.localPosition.y > 2.5f, $"LOOK portcullis wound up (grid y {g0?.localPosition.y:0.0}, must be > 2.5)");
            Check(g3 != null && Mathf.Abs(Mathf.DeltaAngle(0, g3.localEulerAngles.y)) > 80, $"LOOK doors swung open (wing {g3?.localEulerAngles.y:0})");
            yield return StartCoroutine(LookAtStage("look_gates_open", 180, 30, 8, _stage + new Vector3(4, 5, 10)));
            d.SendGates(false);

            // The hover texts of a desk and a banner
            Note("hover desk: " + Flat(d.GetHoverText()));
            // Banner.All.First takes any one banner; three were placed in this scene.
            Note("hover banner: " + Flat(Banner.All.First().GetHoverText()));
            Clean(45);
            yield return new WaitForSecondsRealtime(1);
        }

        // --- calm ---------------------------------------------------------------

        /// <summary>No fight on: a troll in the player's red room, greydwarfs and a
        /// deer in the blue one. The troll keeps standing there, the player is
        /// unhurt, the deer does not flee, and a blow at the troll does nothing.</summary>
        System.Collections.IEnumerator CalmScene()
        {
            _report.Add("== CALM");
            yield return StartCoroutine(Stage(1));
            // Only the two rooms, 16 m apart with 4 m radius, are used, and none of the creatures
            // are tamed.
            var (_, red, blue) = Arena2(16f, 4f);
            var p = Player.m_localPlayer;
            var troll = Spawn("Troll", red.transform.position + new Vector3(0, 0, 1), tame: false);
            Spawn("Greydwarf", blue.transform.position + new Vector3(-1, 0, 0), tame: false);
            Spawn("Greydwarf_Elite", blue.transform.position + new Vector3(1, 0, 0), tame: false);
            var deer = Spawn("Deer", blue.transform.position + new Vector3(0, 0, 2), tame: false);
            yield return new WaitForSecondsRealtime(1f);
            // God mode is turned off and health filled, so any harm in the next 12 s shows as lost
            // health. God mode is turned back on at the end of the scene.
            p.SetGodMode(false);
            p.SetHealth(p.GetMaxHealth());
            Stand(p, red.transform.position + new Vector3(2.5f, 0, -1));
            var trollAt = troll.transform.position;
            var deerAt = deer.transform.position;
            var hpBefore = p.GetHealth();
            yield return new WaitForSecondsRealtime(12f);
            Check(Arena.Of(troll).What == Standing.Calm, "CALM troll in the red room is calm: " + Arena.Of(troll).What);
            Check(!BaseAI.IsEnemy(troll, p), "CALM troll is no foe of the player (must be False)");
            Check(p.GetHealth() >= hpBefore - 0.01f, $"CALM player unhurt next to the troll ({p.GetHealth():0}/{hpBefore:0})");
            var ai = troll.GetComponent<MonsterAI>();
            Check(ai.m_targetCreature == null, "CALM troll has no target: " + Name(ai.m_targetCreature));
            Check(Vector3.Distance(trollAt, troll.transform.position) < 1.5f, $"CALM troll stays put ({Vector3.Distance(trollAt, troll.transform.position):0.0} m)");
            Check(Vector3.Distance(deerAt, deer.transform.position) < 1.5f, $"CALM deer does not flee ({Vector3.Distance(deerAt, deer.transform.position):0.0} m)");

            var th = troll.GetHealth();
            // A 50-slash blow from the player at the troll's centre; its health must not drop by
            // more than 0.01.
            var hit = new HitData(); hit.m_damage.m_slash = 50; hit.m_point = troll.GetCenterPoint(); hit.m_dir = Vector3.forward; hit.SetAttacker(p);
            troll.Damage(hit);
            yield return new WaitForSecondsRealtime(0.5f);
            Check(troll.GetHealth() >= th - 0.01f, $"CALM a blow at the calm troll does nothing ({troll.GetHealth():0}/{th:0})");

            // A picture of the scene as well
            yield return StartCoroutine(LookAtStage("calm_rooms", 200, 20, 7));
            p.SetGodMode(true);
            Clean(45);
            yield return new WaitForSecondsRealtime(1);
        }

        /// <summary>Two wolves against three boars, spared: countdown, fight,
        /// result on the roll of honour, and everyone back home and healed.</summary>
        System.Collections.IEnumerator WolfBoarScene()
        {
            _report.Add("== WOLFBOAR");
            yield return StartCoroutine(Stage(2));
            var (d, red, blue) = Arena2(18f, 4f);
            SetRules(d, DeathRule.Spare, 1, 0, ModeChoice.Auto);
            // Two tamed wolves stand in red and three tamed two-star boars in blue, each about a
            // metre from its banner.
            var wolves = new[] { Spawn("Wolf", red.transform.position + new Vector3(-1, 0, 1), true),
                                 Spawn("Wolf", red.transform.position + new Vector3(1, 0, -1), true) };
            var boars = new[] { Spawn("Boar", blue.transform.position + new Vector3(-1, 0, 1), true, 2),
                                Spawn("Boar", blue.transform.position + new Vector3(1, 0, -1), true, 2),
                                Spawn("Boar", blue.transform.position + new Vector3(0, 0, 1.5f), true, 2) };
            var all = wolves.Concat(boars).ToList();
            var p = Player.m_localPlayer;
            Stand(p, d.transform.position + new Vector3(0, 0, -2));
            yield return new WaitForSecondsRealtime(3);
            // Preview shows what the desk would start; it is only noted.
            Note("preview: " + Flat(d.Preview()));
            d.PullLever(p);
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Countdown, 3));
            Check(d.Phase == Phase.Countdown, "WOLFBOAR lever starts the countdown: " + d.Phase);
            // During the countdown the roster must hold all five fighters in team mode, and the
            // fighters must still be calm.
            Check(d.Roster.Count == 5 && d.Mode == Mode.Teams, $"WOLFBOAR roster 5 fighters, two teams ({d.Roster.Count}, {d.Mode})");
            Check(Arena.Of(wolves[0]).What == Standing.Calm, "WOLFBOAR calm while counting down: " + Arena.Of(wolves[0]).What);
            yield return StartCoroutine(Shot("wolfboar_countdown"));
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Fight, 20));
            Check(d.Phase == Phase.Fight, "WOLFBOAR fight begins: " + d.Phase);
            Check(BaseAI.IsEnemy(wolves[0], boars[0]) && !BaseAI.IsEnemy(wolves[0], wolves[1]) && !BaseAI.IsEnemy(wolves[0], p),
                $"WOLFBOAR wolf-boar foes, wolf-wolf and wolf-onlooker not ({Arena.Of(wolves[0]).What}/{Arena.Of(boars[0]).What}/{Arena.Of(p).What}: {BaseAI.IsEnemy(wolves[0], boars[0])} {BaseAI.IsEnemy(wolves[0], wolves[1])} {BaseAI.IsEnemy(wolves[0], p)})");

            // The health sum at the start of the fight, then the lowest sum over 60 samples 0.25 s
            // apart, about 15 s, with missing creatures left out. A picture is taken at sample 40.
            // More than 5 points must be lost in total.
            var hp0 = all.Sum(c => Hp(c));
            var hp1 = hp0;
            for (var i = 0; i < 60 && d.Phase == Phase.Fight; i++)
            {
                hp1 = Mathf.Min(hp1, all.Where(c => c != null).Sum(c => Hp(c)));
                if (i == 40) yield return StartCoroutine(LookAtStage("wolfboar_fight", 190, 14, 5));
                yield return new WaitForSecondsRealtime(0.25f);
            }
            yield return StartCoroutine(Shot("wolfboar_hud"));
            Check(hp1 < hp0 - 5f, $"WOLFBOAR blows are exchanged (health {hp0:0} -> {hp1:0})");
            yield return StartCoroutine(WaitFor(() => d.Phase != Phase.Fight, 130));
            Check(d.Phase == Phase.Result, "WOLFBOAR fight decided: " + d.Phase + " · " + Flat(d.ResultLine()));
            var dead = all.Count(c => c == null || c.IsDead());
            // Fallen means a creature's network record holds this round's key under Keys.Down.
            // Under Spare at least one must fall and none may die.
            var fallen = all.Count(c => c != null && c.m_nview.GetZDO().GetInt(Keys.Down, 0) == d.RoundKey);
            Check(dead == 0 && fallen > 0, $"WOLFBOAR nobody dies when spared (dead {dead}, fallen {fallen})");
            // The history is split on newlines, and only its first line is passed to
            // RollOfHonour.Line.
            Note("roll of honour: " + Flat(RollOfHonour.Line(d, d.Zdo.GetString(Keys.History, "").Split('\n')[0])));
            Check(d.Zdo.GetString(Keys.History, "").Length > 0, "WOLFBOAR the result is on the roll of honour");
            Note("winner side " + d.Winner + ", landed " + string.Join(", ", Contender.Landed.Select(kv => kv.Key + " " + kv.Value)));
            yield return StartCoroutine(LookAtStage("wolfboar_result", 190, 12, 4));
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Idle, 70));
            Check(d.Phase == Phase.Idle, "WOLFBOAR back to idle: " + d.Phase);
            yield return new WaitForSecondsRealtime(3);
            // Three seconds after Idle, every creature must stand inside some room and be within
            // 0.5 of its maximum health.
            var home = all.Count(c => c != null && Banner.RoomAt(c.transform.position) != null);
            var healed = all.Count(c => c != null && c.GetHealth() >= c.GetMaxHealth() - 0.5f);
            Check(home == all.Count, $"WOLFBOAR everyone walked back to a room ({home}/{all.Count})");
            Check(healed == all.Count, $"WOLFBOAR everyone healed in the rooms ({healed}/{all.Count})");
            Clean(45);
            yield return new WaitForSecondsRealtime(1);
        }

        /// <summary>The player against a troll, spared: he falls and lies down,
        /// the troll's side wins, and afterwards the troll goes home and the
        /// player heals in his room.</summary>
        System.Collections.IEnumerator TrollScene()
        {
            _report.Add("== TROLL");
            yield return StartCoroutine(Stage(3));
            var (d, red, blue) = Arena2(14f, 3f);
            SetRules(d, DeathRule.Spare, 1, 0, ModeChoice.Auto);
            // An untamed troll in blue against the player in red; the rooms are 14 m apart, each
            // with a 3 m radius.
            var troll = Spawn("Troll", blue.transform.position, false);
            var p = Player.m_localPlayer;
            Stand(p, red.transform.position);
            yield return new WaitForSecondsRealtime(2);
            p.SetGodMode(false);
            p.SetHealth(p.GetMaxHealth());
            d.PullLever(p);
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Fight, 25));
            Check(d.Phase == Phase.Fight && d.Mode == Mode.Teams, "TROLL fight on: " + d.Phase + " " + d.Mode);
            // Waits up to 90 s for the player's Down marker to match this round.
            yield return StartCoroutine(WaitFor(() => p.m_nview.GetZDO().GetInt(Keys.Down, 0) == d.RoundKey, 90));
            yield return new WaitForSecondsRealtime(1.5f);
            Check(p.InEmote(), "TROLL the fallen player lies down (emote), also while the winner is called: " + d.Phase);
            yield return StartCoroutine(LookAtStage("troll_down", 140, 7, 2.5f, p.transform.position + Vector3.up));
            yield return StartCoroutine(WaitFor(() => d.Phase != Phase.Fight, 30));
            Check(!p.IsDead(), "TROLL the player is not dead (spared): dead " + p.IsDead());
            Check(p.m_nview.GetZDO().GetInt(Keys.Down, 0) == d.RoundKey, "TROLL the player fell (down)");
            // Winner 1 is the side of the banner with colour 1, blue, where the troll stood.
            Check(d.Winner == 1, "TROLL the troll's side wins: " + d.Winner);
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Idle, 70));
            Stand(p, red.transform.position + new Vector3(1.2f, 0, 0));
            yield return new WaitForSecondsRealtime(3);
            // After Idle the player is stood 1.2 m east, inside his room. The troll passes if it
            // is calm or inside any room, and a foe is allowed only if the troll is free.
            Check(Arena.Of(troll).What == Standing.Calm || Banner.RoomAt(troll.transform.position) != null, "TROLL the troll walked home: " + Arena.Of(troll).What);
            Check(!BaseAI.IsEnemy(troll, p) || Arena.Of(troll).What == Standing.Free, "TROLL no foes after the fight");
            Check(p.GetHealth() >= p.GetMaxHealth() - 1f, $"TROLL the player healed in his room ({p.GetHealth():0}/{p.GetMaxHealth():0})");
            p.SetGodMode(true);
            Clean(45);
            yield return new WaitForSecondsRealtime(1);
        }

        // --- brawl: everyone in one room -----------------------------------------

        /// <summary>Nine small kinds in one big room: everyone for themselves, most
        /// of them strike, and nobody dies.</summary>
        System.Collections.IEnumerator BrawlScene()
        {
            _report.Add("== BRAWL");
            yield return StartCoroutine(Stage(4));
            // One room, colour 2 with radius 9, around the stage; the check expects the desk to
            // choose free-for-all.
            var d = Place("ba_desk", _stage + new Vector3(0, 0, -12), 0)?.GetComponent<Desk>();
            PlaceBanner(_stage, 2, 9);
            SetRules(d, DeathRule.Spare, 1, 0, ModeChoice.Auto);
            var kinds = new[] { "Deer", "Hare", "Hen", "Lox_Calf", "Seal", "Wolf_cub", "Boar_piggy", "Bjorn_cub", "Chicken" };
            var all = new List<Character>();
            for (var i = 0; i < kinds.Length; i++)
            {
                // Nine kinds stand on a 4 m circle, 40 degrees apart, so kind 2, at 80 degrees,
                // stands near (0.69, 0, 3.94). A kind whose prefab is missing is left out of the
                // list.
                var ang = i * Mathf.PI * 2f / kinds.Length;
                var c = Spawn(kinds[i], _stage + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * 4f, false);
                if (c != null) all.Add(c);
            }
            var p = Player.m_localPlayer;
            Stand(p, d.transform.position + new Vector3(0, 0, -2));
            yield return new WaitForSecondsRealtime(3);
            // Landed is cleared before the lever, so it holds only blows from this fight.
            Contender.Landed.Clear();
            d.PullLever(p);
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Fight, 25));
            Check(d.Mode == Mode.FreeForAll && d.Roster.Count == all.Count, $"BRAWL one room is everyone for themselves ({d.Mode}, {d.Roster.Count}/{all.Count})");
            yield return new WaitForSecondsRealtime(6);
            yield return StartCoroutine(LookAtStage("brawl_a", 200, 8, 3));
            yield return new WaitForSecondsRealtime(1.5f);
            yield return StartCoroutine(LookAtStage("brawl_b", 120, 6, 2));
            yield return new WaitForSecondsRealtime(12);
            Note("landed: " + string.Join(", ", Contender.Landed.Select(kv => kv.Key + " " + kv.Value)));
            // Landed keys are counted once each after "(weapon)" is removed, and at least six
            // distinct ones must remain.
            var strikers = Contender.Landed.Keys.Select(k => k.Replace("(weapon)", "")).Distinct().Count();
            Check(strikers >= 6, $"BRAWL most kinds strike ({strikers} of {all.Count})");
            yield return StartCoroutine(WaitFor(() => d.Phase != Phase.Fight, 120));
            Check(d.Phase == Phase.Result, "BRAWL decided: " + Flat(d.ResultLine()));
            Check(all.All(c => c != null && !c.IsDead()), "BRAWL nobody died (spared)");
            Clean(45);
            yield return new WaitForSecondsRealtime(1);
        }

        /// <summary>Two fighters of the Cluck Fighters mod, with a wolf cub on one
        /// side: they strike and are struck with their own moves, and are spared.</summary>
        System.Collections.IEnumerator CluckScene()
        {
            _report.Add("== CLUCK");
            // Without the optional prefab the scene is noted as skipped and adds neither a pass
            // nor a fail.
            if (ZNetScene.instance.GetPrefab("CF_CluckFighter") == null) { Note("Cluck Fighters not installed: skipped"); yield break; }
            yield return StartCoroutine(Stage(5));
            var (d, redRoom, blueRoom) = Arena2(12f, 3f);
            SetRules(d, DeathRule.Spare, 1, 0, ModeChoice.Auto);
            var red = Spawn("CF_CluckFighter", redRoom.transform.position, true);
            var blue = Spawn("CF_CluckFighter", blueRoom.transform.position, true);
            var wolf = Spawn("Wolf_cub", blueRoom.transform.position + new Vector3(1, 0, 0), true);
            var p = Player.m_localPlayer;
            Stand(p, d.transform.position + new Vector3(0, 0, -2));
            yield return new WaitForSecondsRealtime(3);
            // Records each starting health, then tracks the minimum every 0.1 s through the fight,
            // for up to 120 s. The one picture is taken at the first sample after 5 s (until −
            // 115) while both fighters exist.
            var hr = Hp(red);
            var hb = Hp(blue);
            var hw = Hp(wolf);
            Contender.Landed.Clear();
            d.PullLever(p);
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Fight, 25));
            var minR = hr;
            var minB = hb;
            var minW = hw;
            var shot = false;
            var until = Time.realtimeSinceStartup + 120;
            while (d.Phase == Phase.Fight && Time.realtimeSinceStartup < until)
            {
                if (red != null) minR = Mathf.Min(minR, Hp(red));
                if (blue != null) minB = Mathf.Min(minB, Hp(blue));
                if (wolf != null) minW = Mathf.Min(minW, Hp(wolf));
                if (!shot && Time.realtimeSinceStartup > until - 115f && red != null && blue != null)
                {
                    shot = true;
                    yield return StartCoroutine(LookAtStage("cluck_fight", 200, 5, 2, (red.transform.position + blue.transform.position) / 2f));
                }
                yield return new WaitForSecondsRealtime(0.1f);
            }
            Note($"lowest health: red fighter {hr:0}->{minR:0}, blue fighter {hb:0}->{minB:0}, cub {hw:0}->{minW:0}; landed " + string.Join(", ", Contender.Landed.Select(kv => kv.Key + " " + kv.Value)));
            // The red fighter counts as striking if the blue fighter or the cub lost more than one
            // point.
            Check(minB < hb - 1f || minW < hw - 1f, "CLUCK the red fighter strikes the other side");
            Check(minR < hr - 1f, "CLUCK the red fighter is struck");
            Check(!Contender.Landed.Keys.Any(k => k.StartsWith("CF_")), "CLUCK fighters use their own moves, not our blows");
            Check(d.Phase == Phase.Result && !red.IsDead() && !blue.IsDead(), "CLUCK decided, fighters spared: " + Flat(d.ResultLine()));
            Clean(45);
            yield return new WaitForSecondsRealtime(1);
        }

        /// <summary>Bats against a deer: the flyers keep to the field.</summary>
        System.Collections.IEnumerator FlyScene()
        {
            _report.Add("== FLY");
            yield return StartCoroutine(Stage(7));
            var (d, red, blue) = Arena2(12f, 3f);
            SetRules(d, DeathRule.Spare, 1, 0, ModeChoice.Auto);
            // Two untamed bats start a metre up in red, and an untamed deer in blue.
            var bats = new[] { Spawn("Bat", red.transform.position + Vector3.up, false),
                               Spawn("Bat", red.transform.position + new Vector3(1, 1, 0), false) };
            Spawn("Deer", blue.transform.position, false);
            var p = Player.m_localPlayer;
            Stand(p, d.transform.position + new Vector3(0, 0, -2));
            yield return new WaitForSecondsRealtime(2);
            d.PullLever(p);
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Fight, 25));
            // Tracks the farthest XZ distance of either bat from the field centre over up to 40 s
            // of fight, sampled every 0.2 s. Up to 10 m beyond FieldRadius is allowed.
            var far = 0f;
            var until = Time.realtimeSinceStartup + 40;
            while (d.Phase == Phase.Fight && Time.realtimeSinceStartup < until)
            {
                foreach (var bat in bats)
                    if (bat != null) far = Mathf.Max(far, Utils.DistanceXZ(bat.transform.position, d.FieldCenter));
                yield return new WaitForSecondsRealtime(0.2f);
            }
            Check(far < d.FieldRadius + 10f, $"FLY bats keep to the field (farthest {far:0.0} m, field {d.FieldRadius:0} m)");
            Note("FLY phase " + d.Phase + " · " + Flat(d.ResultLine()));
            Clean(45);
            yield return new WaitForSecondsRealtime(1);
        }

        /// <summary>A walled arena with gates, a desk and a board, photographed
        /// from the setup through countdown and fight to the result, and everyone
        /// back through the gates.</summary>
        System.Collections.IEnumerator ShowcaseScene()
        {
            _report.Add("== SHOWCASE");
            yield return StartCoroutine(Stage(2));
            var c = _stage;
            // Builds a pen on each side: three tall walls turned 90 degrees at x = ±16, pairs at x
            // = ±10 and ±14 along z = ±6, and at x = ±8 two walls at z = ±4 with a small gate
            // between them at z = 0. Each pen thus opens to the middle only through its gate.
            foreach (var side in new[] { -1f, 1f })
            {
                var inner = side * 8f;
                var outer = side * 16f;
                foreach (var z in new[] { -4f, 0f, 4f })
                    Place("ba_barrier_tall", c + new Vector3(outer, 0, z), 90);
                foreach (var x in new[] { 10f, 14f })
                {
                    Place("ba_barrier_tall", c + new Vector3(side * x, 0, 6), 0);
                    Place("ba_barrier_tall", c + new Vector3(side * x, 0, -6), 0);
                }
                Place("ba_barrier_tall", c + new Vector3(inner, 0, 4), 90);
                Place("ba_barrier_tall", c + new Vector3(inner, 0, -4), 90);
                Place("ba_gate_s", c + new Vector3(inner, 0, 0), 90);
            }
            // Low barriers at z = ±10 close the middle on the −z and +z sides, at x = −4, 0 and 4.
            foreach (var z in new[] { -10f, 10f })
                foreach (var x in new[] { -4f, 0f, 4f })
                    Place("ba_barrier", c + new Vector3(x, 0, z), 0);
            var d = Place("ba_desk", c + new Vector3(-2, 0, -12.5f), 0)?.GetComponent<Desk>();
            Place("ba_board", c + new Vector3(2.5f, 0, -13), 0);
            PlaceBanner(c + new Vector3(-12, 0, 2), 0, 4.5f);
            PlaceBanner(c + new Vector3(12, 0, 2), 1, 4.5f);
            SetRules(d, DeathRule.Spare, 1, 0, ModeChoice.Auto);
            // The wolves, on the −x side, face +x (yaw 90), and the boars, on the +x side, face −x
            // (yaw 270). The wolves get 0 and 1 stars, the boars 2, 2 and 1.
            var fighters = new List<Character> { Spawn("Wolf", c + new Vector3(-12, 0, 0), true, 0, 90),
                                                 Spawn("Wolf", c + new Vector3(-13, 0, -1.5f), true, 1, 90),
                                                 Spawn("Boar", c + new Vector3(12, 0, 0), true, 2, 270),
                                                 Spawn("Boar", c + new Vector3(13, 0, -1.5f), true, 2, 270),
                                                 Spawn("Boar", c + new Vector3(12.5f, 0, 1.5f), true, 1, 270) };
            var p = Player.m_localPlayer;
            Stand(p, d.transform.position + new Vector3(0, 0, -1.5f));
            yield return new WaitForSecondsRealtime(4);
            yield return StartCoroutine(LookAtStage("show_arena", 165, 26, 13, c));
            yield return StartCoroutine(LookAtStage("show_desk", 200, 3.5f, 1.4f, d.transform.position + Vector3.up * 0.9f));
            d.PullLever(p);
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Countdown, 3));
            yield return new WaitForSecondsRealtime(1);
            yield return StartCoroutine(LookAtStage("show_countdown", 120, 7, 3, c + new Vector3(-12, 1, 0)));
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Fight, 20));
            yield return new WaitForSecondsRealtime(3);
            yield return StartCoroutine(LookAtStage("show_gate_open", 140, 9, 3, c + new Vector3(-8, 2, 0)));
            yield return new WaitForSecondsRealtime(4);
            // The close-up aims at the mean position of the fighters still present; if none remain
            // it falls back to the stage centre.
            var mid = Vector3.zero;
            var count = 0;
            foreach (var f in fighters)
                if (f != null) { mid += f.transform.position; count++; }
            mid = count > 0 ? mid / count : c;
            yield return StartCoroutine(LookAtStage("show_fight", 190, 9, 3.5f, mid + Vector3.up * 0.6f));
            yield return StartCoroutine(WaitFor(() => d.Phase != Phase.Fight, 120));
            yield return new WaitForSecondsRealtime(2);
            Check(d.Phase == Phase.Result, "SHOWCASE fight decided: " + Flat(d.ResultLine()));
            yield return StartCoroutine(LookAtStage("show_result", 170, 14, 6, c + Vector3.up));
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Idle, 70));
            // Passes only if every fighter still exists and stands inside a room once the arena is
            // idle.
            Check(fighters.All(f => f != null && Banner.RoomAt(f.transform.position) != null), "SHOWCASE everyone back through the gates");
            Note("roll of honour: " + Flat(d.Zdo.GetString(Keys.History, "")));
            yield return new WaitForSecondsRealtime(2);
            Clean(45);
            yield return new WaitForSecondsRealtime(1);
        }

        // --- Wolfborn immortal, troll decided beside it -------------------------

        /// <summary>Two Wolfborn, which their own mod keeps from dying, against a
        /// troll under all-die rules: a Wolfborn brought down counts as fallen,
        /// nobody targets it, and the fight still ends.</summary>
        System.Collections.IEnumerator ImmortalScene()
        {
            _report.Add("== IMMORTAL");
            if (ZNetScene.instance.GetPrefab("Wolfborn1") == null) { Note("Wolfborn not installed: skipped"); yield break; }
            yield return StartCoroutine(Stage(3));
            var (d, red, blue) = Arena2(14f, 3f);
            // All-die rules, with two tamed copies of the optional prefab in red against an
            // untamed two-star troll in blue.
            SetRules(d, DeathRule.AllDie, 1, 0, ModeChoice.Auto);
            var wolves = new[] { Spawn("Wolfborn1", red.transform.position + new Vector3(-1, 0, 0), tame: true), Spawn("Wolfborn1", red.transform.position + new Vector3(1, 0, 0), tame: true) };
            var troll = Spawn("Troll", blue.transform.position, tame: false, 2);
            var p = Player.m_localPlayer;
            Stand(p, d.transform.position + new Vector3(0, 0, -2));
            yield return new WaitForSecondsRealtime(4);
            d.PullLever(p);
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Fight, 25));
            Character first = null;
            var until = Time.realtimeSinceStartup + 120;
            // Every 0.2 s, looks for the first of the two whose Down marker matches this round.
            // The break leaves only the foreach, and the while loop ends because first is then
            // set.
            while (first == null && d.Phase == Phase.Fight && Time.realtimeSinceStartup < until)
            {
                foreach (var wl in wolves) if (wl != null && wl.m_nview.GetZDO().GetInt(Keys.Down, 0) == d.RoundKey) { first = wl; break; }
                yield return new WaitForSecondsRealtime(0.2f);
            }
            Check(first != null, "IMMORTAL a Wolfborn that cannot die is counted as fallen");
            if (first != null)
            {
                Note($"fallen Wolfborn: health {first.GetHealth():0}, AI on {first.GetBaseAI()?.enabled}, phase {d.Phase}");
                Check(!first.IsDead(), "IMMORTAL it is not dead (its own mod keeps it)");
                // While the fight runs it counts as down and the troll leaves it be.
                Check(d.Phase != Phase.Fight || ((Arena.Of(first).What == Standing.Down) && !BaseAI.IsEnemy(troll, first)), "IMMORTAL it lies out the fight, nobody targets it: " + Arena.Of(first).What);
                yield return StartCoroutine(LookAtStage("immortal_down", 150, 6, 2.5f, first.transform.position + Vector3.up * 0.5f));
            }
            yield return StartCoroutine(WaitFor(() => d.Phase != Phase.Fight, 120));
            Note("IMMORTAL result: " + Flat(d.ResultLine()) + $" · wolves dead {wolves.Count(w => w == null || w.IsDead())}");
            Check(d.Phase == Phase.Result, "IMMORTAL the fight ends although the wolves never die");
            Clean(45);
            yield return new WaitForSecondsRealtime(1);
        }

        /// <summary>Beasts to the death: a wolf against a greydwarf, the wolf wins
        /// and the greydwarf is dead.</summary>
        System.Collections.IEnumerator DeathScene()
        {
            _report.Add("== DEATH");
            yield return StartCoroutine(Stage(6));
            var (d, red, blue) = Arena2(10f, 3f);
            // Beasts-die rules: a tamed two-star wolf in red against an untamed greydwarf in blue.
            // Winner 0 is the red side, and the greydwarf passes as dead whether it was destroyed
            // or lies dead.
            SetRules(d, DeathRule.BeastsDie, 1, 0, ModeChoice.Auto);
            Spawn("Wolf", red.transform.position, true, 2);
            var grey = Spawn("Greydwarf", blue.transform.position, false);
            var p = Player.m_localPlayer;
            Stand(p, d.transform.position + new Vector3(0, 0, -2));
            yield return new WaitForSecondsRealtime(2);
            d.PullLever(p);
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Fight, 25));
            yield return StartCoroutine(WaitFor(() => d.Phase != Phase.Fight, 100));
            Check(d.Phase == Phase.Result && d.Winner == 0, "DEATH the wolf wins: " + Flat(d.ResultLine()));
            Check(grey == null || grey.IsDead(), "DEATH the greydwarf is dead (beasts to the death)");
            Clean(45);
            yield return new WaitForSecondsRealtime(1);
        }

        // --- stage helpers ------------------------------------------------------

        /// <summary>Takes the player to a clear, dry, level spot for a scene,
        /// in broad daylight, and clears it; the spot lands in _stage.</summary>
        System.Collections.IEnumerator Stage(int slot)
        {
            var p = Player.m_localPlayer;
            // Every scene passes through here: god mode, a fixed daytime sky through the debug
            // environment fields, and clutter off and cleared, so pictures are taken under the
            // same conditions.
            p.SetGodMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;
            EnvMan.instance.m_debugEnv = "Clear";
            ClutterSystem.instance.m_quality = ClutterSystem.Quality.Off;
            ClutterSystem.instance.ClearAll();
            // The first call searches from the player's position, and later calls reuse _home, so
            // slot n starts 70n m along +x from it. Slot 0 is _home itself and is never moved.
            if (_home == Vector3.zero) _home = FlatSpot(p.transform.position);
            var c = _home + new Vector3(slot * 70f, 0, 0);
            // For slot > 0, up to eight tries turn the offset by 45, 90 … 360 degrees around _home
            // until DryFlat holds. If none passes, the last try, at 360 degrees, equals the first
            // direction, and that spot is used.
            for (var i = 0; i < 8 && slot > 0 && !DryFlat(c); i++)
                c = _home + Quaternion.Euler(0, 45f * (i + 1), 0) * new Vector3(slot * 70f, 0, 0);
            // Before its zone has loaded, the generator's height plus 1 m gives a first y. The
            // player is put 14 m south and 1 m up so the zone around c loads. Up to 20 s are
            // allowed for the load, then 1.5 s more, before the real ground height is read.
            c.y = WorldGenerator.instance.GetHeight(c.x, c.z) + 1f;
            p.transform.position = c + new Vector3(0, 1, -14);
            p.m_body.position = p.transform.position;
            var limit = Time.realtimeSinceStartup + 20;
            while (Time.realtimeSinceStartup < limit && !ZoneSystem.instance.IsZoneLoaded(c))
                yield return null;
            yield return new WaitForSecondsRealtime(1.5f);
            c.y = ZoneSystem.instance.GetGroundHeight(c);
            _report.Add($"stage {slot} at {c}");
            Stand(p, c + new Vector3(0, 0, -14));
            yield return new WaitForSecondsRealtime(2);
            // The area is cleared only after the player stands on the ground, and _stage is set
            // last, once the clearing has had half a second.
            ClearArea(c, 45f);
            yield return new WaitForSecondsRealtime(0.5f);
            _stage = c;
        }

        /// <summary>Whether the land at c and sixteen metres around it is above
        /// water and roughly level.</summary>
        static bool DryFlat(Vector3 c)
        {
            // Uses generator heights, which need no loaded zone. The centre must be at least 1.5 m
            // above water, and eight points 16 m out, 45 degrees apart, at least 1 m above water
            // and within 2.5 m of the centre's height.
            var water = ZoneSystem.instance.m_waterLevel;
            var h = WorldGenerator.instance.GetHeight(c.x, c.z);
            if (h < water + 1.5f) return false;
            for (var i = 0; i < 8; i++)
            {
                var at = c + Quaternion.Euler(0, i * 45f, 0) * Vector3.forward * 16f;
                var q = WorldGenerator.instance.GetHeight(at.x, at.z);
                if (q < water + 1f || Mathf.Abs(q - h) > 2.5f) return false;
            }
            return true;
        }

        /// <summary>
        /// Like PlaceAt, but always on the ground and turned only about y, by yaw degrees. An
        /// unknown prefab gives a report line and null.
        /// </summary>
        GameObject Place(string prefab, Vector3 at, float yaw = 0f)
        {
            var pf = ZNetScene.instance.GetPrefab(prefab);
            if (pf == null) { _report.Add("place: no prefab " + prefab); return null; }
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return Instantiate(pf, at, Quaternion.Euler(0, yaw, 0));
        }

        /// <summary>
        /// Places a banner and writes its colour and room radius into its network record. It
        /// returns null if the prefab or its Banner component is missing, and callers that use the
        /// position then throw inside Safe.
        /// </summary>
        Banner PlaceBanner(Vector3 at, int colour, float radius)
        {
            var go = Place("ba_banner", at, 0);
            var banner = go != null ? go.GetComponent<Banner>() : null;
            if (banner == null) return null;
            banner.NView.GetZDO().Set(Keys.Color, colour, false);
            banner.NView.GetZDO().Set(Keys.RoomRadius, radius);
            return banner;
        }

        /// <summary>
        /// Creates a creature 0.2 m above the ground. With tame set, Tameable.Tame is used when
        /// present, else the character is marked tamed directly. stars &gt; 0 sets level stars + 1,
        /// so 2 stars give level 3. The AI's follow target is cleared afterwards.
        /// </summary>
        Character Spawn(string prefab, Vector3 at, bool tame, int stars = 0, float yaw = 0f)
        {
            var pf = ZNetScene.instance.GetPrefab(prefab);
            if (pf == null) { _report.Add("spawn: no prefab " + prefab); return null; }
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
            var go = Instantiate(pf, at, Quaternion.Euler(0, yaw, 0));
            var c = go.GetComponent<Character>();
            if (tame)
            {
                var t = go.GetComponent<Tameable>();
                if (t != null) t.Tame();
                else c.SetTamed(true);
            }
            if (stars > 0) c.SetLevel(stars + 1);
            var ai = go.GetComponent<MonsterAI>();
            if (ai != null) ai.SetFollowTarget(null);
            return c;
        }

        /// <summary>A desk and two rooms, red and blue, 'apart' metres apart.</summary>
        (Desk desk, Banner red, Banner blue) Arena2(float apart = 16f, float room = 4f)
        {
            // The desk stands 10 m south of _stage, with red apart/2 along −x and blue apart/2
            // along +x, both of the given room radius; with apart 14 the rooms sit at x = −7 and x
            // = +7.
            var d = Place("ba_desk", _stage + new Vector3(0, 0, -10), 0)?.GetComponent<Desk>();
            var red = PlaceBanner(_stage + new Vector3(-apart / 2f, 0, 0), 0, room);
            var blue = PlaceBanner(_stage + new Vector3(apart / 2f, 0, 0), 1, room);
            return (d, red, blue);
        }

        /// <summary>
        /// Writes the packed rules straight into the desk's network record, then calls Refresh on
        /// the desk.
        /// </summary>
        static void SetRules(Desk d, DeathRule death, int timeIndex = 1, int roundsIndex = 0, ModeChoice mode = ModeChoice.Auto)
        {
            var rules = new MatchRules { Death = death, TimeIndex = timeIndex, RoundsIndex = roundsIndex, Mode = mode };
            d.Zdo.Set(Keys.Rules, rules.Pack(), false);
            d.Refresh();
        }

        /// <summary>
        /// Yields one frame at a time until cond holds or the seconds run out in real time. It
        /// reports nothing on timeout, so callers check the state afterwards and a timeout shows up
        /// as a failed Check. cond is tested once before any frame is waited.
        /// </summary>
        System.Collections.IEnumerator WaitFor(Func<bool> cond, float seconds)
        {
            var limit = Time.realtimeSinceStartup + seconds;
            while (!cond() && Time.realtimeSinceStartup < limit)
                yield return null;
        }

        /// <summary>
        /// Adds an indented line without counting it and without writing the file; the next Check
        /// or Flush writes it out.
        /// </summary>
        void Note(string s) => _report.Add("  " + s);

        static string Name(Character c) => c == null ? "null" : Utils.GetPrefabName(c.gameObject);

        /// <summary>
        /// Gives −1 for a missing creature, so sums and minima still get a value.
        /// </summary>
        static float Hp(Character c) => c == null ? -1f : c.GetHealth();

        /// <summary>Removes creatures, pieces and items around the stage,
        /// players excepted.</summary>
        void Clean(float r = 45f)
        {
            // Unlike ClearArea, this removes every character, placed piece and dropped item within
            // r of _stage in XZ, tamed or not; trees and rocks stay. Players are skipped, so the
            // local player survives.
            foreach (var nv in FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (nv == null || !nv.IsValid()) continue;
                if (nv.GetComponent<Player>() != null) continue;
                if (Utils.DistanceXZ(nv.transform.position, _stage) > r) continue;
                if (nv.GetComponent<Character>() != null || nv.GetComponent<Piece>() != null || nv.GetComponent<ItemDrop>() != null)
                    nv.Destroy();
            }
        }

        /// <summary>
        /// With no target given, the camera aims 1.2 m above the stage centre.
        /// </summary>
        System.Collections.IEnumerator LookAtStage(string name, float bearing, float dist, float height, Vector3? target = null)
        {
            yield return StartCoroutine(MainShot(name, Look(target ?? _stage + Vector3.up * 1.2f, bearing, dist, height)));
        }

        // --- spectating ---------------------------------------------------------

        /// <summary>Watching a fight: overview, follow and eyes views, health
        /// bars, the fighter list and map pins, and back to the body afterwards;
        /// then a player brought down in a fight watches by himself until it is
        /// over.</summary>
        System.Collections.IEnumerator SpectateScene()
        {
            _report.Add("== SPECTATE");
            yield return StartCoroutine(Stage(2));
            // Rooms 22 m apart, two tamed wolves in red and two tamed two-star boars in blue, and
            // the player 3 m south of the desk. FightNews.Last is cleared before the lever, so the
            // later wait sees only this fight's call.
            var (d, red, blue) = Arena2(22f, 4f);
            SetRules(d, DeathRule.Spare, 1, 0, ModeChoice.Auto);
            var all = new[]{ Spawn("Wolf", red.transform.position + new Vector3(-1, 0, 1), true),
                             Spawn("Wolf", red.transform.position + new Vector3(1, 0, -1), true),
                             Spawn("Boar", blue.transform.position + new Vector3(-1, 0, 1), true, 2),
                             Spawn("Boar", blue.transform.position + new Vector3(1, 0, -1), true, 2) };
            var p = Player.m_localPlayer;
            Stand(p, d.transform.position + new Vector3(0, 0, -3));
            yield return new WaitForSecondsRealtime(3);

            FightNews.Last = null;
            d.PullLever(p);
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Fight, 25));

            // --- overview: the camera over the middle, every fighter found -------
            BattleArena.UI.Spectator.Start(d, BattleArena.UI.ViewMode.Overview, false, null);
            yield return new WaitForSecondsRealtime(2);
            var cam = Utils.GetMainCamera();
            // The overview camera must stay within 2.5 field radii of the centre in XZ and more
            // than 5 m above it; a 10 m field allows up to 25 m out.
            Check(BattleArena.UI.Spectator.Active && Utils.DistanceXZ(cam.transform.position, d.FieldCenter) < d.FieldRadius * 2.5f
                  && cam.transform.position.y > d.FieldCenter.y + 5, $"SPECTATE overview: the camera hangs over the field ({Utils.DistanceXZ(cam.transform.position, d.FieldCenter):0} m out, {cam.transform.position.y - d.FieldCenter.y:0} m up)");
            Check(!p.TakeInput(), "SPECTATE the body takes no input while watching");
            yield return StartCoroutine(CamShot("spectate_overview"));

            // Counts enemy health bars that belong to these fighters, allowing one to be missing;
            // −1 means there is no EnemyHud.
            var huds = EnemyHud.instance != null ? EnemyHud.instance.m_huds.Keys.Count(c => c != null && all.Contains(c)) : -1;
            Check(huds >= all.Length - 1, $"SPECTATE health bars over the fighters ({huds} of {all.Length})");
            Check(BattleArena.UI.FighterBoard.Shown == all.Length, $"SPECTATE the fighter list shows everyone ({BattleArena.UI.FighterBoard.Shown})");
            // The fighters are pinned on the map in their colours.
            var pins = Minimap.instance != null ? Minimap.instance.m_pins.Count(pin => pin.m_name != null && pin.m_name.Contains("<color=")) : -1;
            // A pin counts when its name contains a colour tag, and at least two are needed.
            Check(pins >= 2, $"SPECTATE fighters on the map ({pins})");

            // --- follow -------------------------------------------------------------
            BattleArena.UI.Spectator.Start(d, BattleArena.UI.ViewMode.Follow, false, all[0]);
            yield return new WaitForSecondsRealtime(2.5f);
            var target = BattleArena.UI.Spectator.Target;
            var gap = target != null ? Vector3.Distance(cam.transform.position, target.transform.position) : 99;
            Check(target != null && gap < 12, $"SPECTATE follow: behind {Name(target)} ({gap:0.0} m)");
            yield return StartCoroutine(CamShot("spectate_follow"));

            // --- eyes --------------------------------------------------------------
            BattleArena.UI.Spectator.Start(d, BattleArena.UI.ViewMode.Eyes, false, all[0]);
            yield return new WaitForSecondsRealtime(2);
            target = BattleArena.UI.Spectator.Target;
            var dist = target != null ? Vector3.Distance(cam.transform.position, target.GetHeadPoint()) : 99;
            var hidden = target != null && target.GetComponentsInChildren<SkinnedMeshRenderer>().All(r => r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly);
            Check(target != null && dist < 2 && hidden, $"SPECTATE eyes: at the head of {Name(target)} ({dist:0.0} m), its body drawn as shadow only ({hidden})");
            yield return StartCoroutine(CamShot("spectate_eyes"));

            // --- it ends ------------------------------------------------------------
            yield return StartCoroutine(WaitFor(() => FightNews.Last != null, 60));
            Check(FightNews.Last != null, "SPECTATE a fall is called: " + Flat(FightNews.Last));
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Idle, 200));
            yield return new WaitForSecondsRealtime(1);
            Check(!BattleArena.UI.Spectator.Active && p.TakeInput(), "SPECTATE back to the body when the arena is idle");
            var restored = all.Where(c => c != null).All(c => c.GetComponentsInChildren<SkinnedMeshRenderer>().All(r => r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly));
            Check(restored, "SPECTATE the watched creature is drawn again");
            Clean(45);
            yield return new WaitForSecondsRealtime(1);

            // --- a fallen player watches by himself ----------------------------------
            yield return StartCoroutine(Stage(3));
            (d, red, blue) = Arena2(14f, 3f);
            SetRules(d, DeathRule.Spare, 1, 0, ModeChoice.Auto);
            Spawn("Troll", blue.transform.position, false);
            Spawn("Wolf", red.transform.position + new Vector3(1.5f, 0, 0), true, 2);
            Stand(p, red.transform.position);
            yield return new WaitForSecondsRealtime(2);
            p.SetGodMode(false);
            p.SetHealth(p.GetMaxHealth());
            d.PullLever(p);
            yield return StartCoroutine(WaitFor(() => p.m_nview.GetZDO().GetInt(Keys.Down, 0) == d.RoundKey || d.Phase == Phase.Result, 120));
            yield return new WaitForSecondsRealtime(1.5f);
            Check(BattleArena.UI.Spectator.Active || d.Phase == Phase.Result, "SPECTATE a fallen player watches by himself: " + BattleArena.UI.Spectator.Mode + " · " + d.Phase);
            if (BattleArena.UI.Spectator.Active) yield return StartCoroutine(CamShot("spectate_fallen"));

            // And the arena ending is what ends the watching
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Idle, 200));
            yield return new WaitForSecondsRealtime(1);
            Check(!BattleArena.UI.Spectator.Active, "SPECTATE the fallen player is back when it is over");
            p.SetGodMode(true);
            Clean(45);
            yield return new WaitForSecondsRealtime(1);
        }

        /// <summary>Under all-die rules the player is killed: he watches as a
        /// ghost instead of respawning, and wakes up once the arena is idle.</summary>
        System.Collections.IEnumerator GhostScene()
        {
            _report.Add("== GHOST");
            yield return StartCoroutine(Stage(3));
            // All-die rules: an untamed two-star troll in blue, a tamed one-star wolf in red, and
            // the player in red without god mode.
            var (d, red, blue) = Arena2(14f, 3f);
            SetRules(d, DeathRule.AllDie, 1, 0, ModeChoice.Auto);
            Spawn("Troll", blue.transform.position, false, 2);
            Spawn("Wolf", red.transform.position + new Vector3(1.5f, 0, 0), true, 1);
            var p = Player.m_localPlayer;
            Stand(p, red.transform.position);
            yield return new WaitForSecondsRealtime(2);
            p.SetGodMode(false);
            p.SetHealth(p.GetMaxHealth());
            d.PullLever(p);
            // The p == null case covers the player object being gone after death.
            yield return StartCoroutine(WaitFor(() => p == null || p.IsDead(), 120));
            Check(p == null || p.IsDead(), "GHOST the player was killed");
            // Twelve seconds after death the spectator must be in ghost mode, or the arena must
            // already be idle.
            yield return new WaitForSecondsRealtime(12);
            Check(BattleArena.UI.Spectator.Ghost || d.Phase == Phase.Idle, "GHOST he watches as a ghost, no respawn yet (the game would respawn after 10 s): " + d.Phase);
            if (BattleArena.UI.Spectator.Ghost) yield return StartCoroutine(CamShot("ghost_watch"));

            // Once the arena is idle he is back on his feet.
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Idle, 200));
            // Reads Player.m_localPlayer afresh rather than p, and god mode is restored on
            // whichever player is local now.
            yield return StartCoroutine(WaitFor(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsDead(), 60));
            Check(Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() && !BattleArena.UI.Spectator.Active, "GHOST he wakes up once the fight is over");
            if (Player.m_localPlayer != null) Player.m_localPlayer.SetGodMode(true);
            Clean(45);
            yield return new WaitForSecondsRealtime(1);
        }

        /// <summary>The arena's experience: the player's Holmgang skill and a tame
        /// creature's own growth rise through one fight, and repeated gifts count
        /// for less as the daily budget runs out.</summary>
        System.Collections.IEnumerator XpScene()
        {
            _report.Add("== XP");
            yield return StartCoroutine(Stage(6));
            var (d, red, blue) = Arena2(12f, 3f);
            SetRules(d, DeathRule.Spare, 1, 0, ModeChoice.Auto);
            var boar = Spawn("Boar", blue.transform.position, true, 1);
            var p = Player.m_localPlayer;
            Stand(p, red.transform.position);
            yield return new WaitForSecondsRealtime(2);

            // The skill is read as level plus accumulator / 100, so level 3 with 40 accumulated
            // reads 3.40. The boar's own growth is a float in its network record under the hash of
            // "pr_xp", read as 0 when absent.
            var skill = p.GetSkills().GetSkill(Experience.Skill);
            var skillBefore = skill.m_level + skill.m_accumulator / 100f;
            var boarBefore = boar.m_nview.GetZDO().GetFloat("pr_xp".GetStableHashCode(), 0f);
            var totalBefore = Experience.Total;
            d.PullLever(p);
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Fight, 25));
            // After a while, heavy blows land on the boar until the fight ends.
            yield return new WaitForSecondsRealtime(24);
            // Every 0.5 s, for up to 20 s, a 200-slash blow from the player lands on the boar,
            // until the fight phase ends.
            var until = Time.realtimeSinceStartup + 20;
            while (d.Phase == Phase.Fight && Time.realtimeSinceStartup < until)
            {
                var hit = new HitData();
                hit.m_damage.m_slash = 200;
                hit.m_point = boar.GetCenterPoint();
                hit.m_dir = Vector3.forward;
                hit.SetAttacker(p);
                boar.Damage(hit);
                yield return new WaitForSecondsRealtime(0.5f);
            }
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Result, 10));
            yield return new WaitForSecondsRealtime(2);   // the growth is read when the result lands

            skill = p.GetSkills().GetSkill(Experience.Skill);
            var skillAfter = skill.m_level + skill.m_accumulator / 100f;
            // Reads −1 if the boar no longer exists, which fails the growth check.
            var boarAfter = boar != null ? boar.m_nview.GetZDO().GetFloat("pr_xp".GetStableHashCode(), 0f) : -1f;
            Note($"experience handed on {Experience.Total - totalBefore:0.0} · Holmgang {skillBefore:0.00} -> {skillAfter:0.00} (level {skill.m_level}) · boar growth {boarBefore:0.0} -> {boarAfter:0.0}");
            Check(d.Winner == 0, "XP the player's side wins: " + Flat(d.ResultLine()));
            Check(skillAfter > skillBefore, "XP the player's Holmgang skill rose");
            Check(boarAfter > boarBefore, "XP the tame boar's own growth (Pig Riding) rose for taking part");

            // and the daily budget: late points count for less
            var gains = new List<float>();
            // Eight gifts of 20 points in a row, each measured as the change in Experience.Total.
            // The last gain must be below half the first, so a first gain of 20.0 and a last of
            // 8.0 pass.
            for (var i = 0; i < 8; i++)
            {
                var before = Experience.Total;
                Experience.Receive(p, 20f);
                gains.Add(Experience.Total - before);
            }
            Note("eight gifts of 20 points: " + string.Join(", ", gains.Select(g => g.ToString("0.0"))));
            Check(gains[gains.Count - 1] < gains[0] * 0.5f, $"XP the daily budget makes late points count less (first {gains[0]:0.0}, last {gains[gains.Count - 1]:0.0})");
            Clean(45);
            yield return new WaitForSecondsRealtime(1);
        }

        /// <summary>Chambers and the betting board: four chambers, the crowded one
        /// is shut, bets go in during the countdown, and the right side wins back
        /// a little more than it put down.</summary>
        System.Collections.IEnumerator ChambersScene()
        {
            _report.Add("== CHAMBERS");
            yield return StartCoroutine(Stage(1));
            var c = _stage;
            // The desk and the betting board stand 5 m apart, 17 m south of the centre.
            var d = Place("ba_desk", c + new Vector3(4, 0, -17), 0)?.GetComponent<Desk>();
            var board = Place("ba_betboard", c + new Vector3(-1, 0, -17), 0)?.GetComponent<BetBoard>();
            var rooms = new List<Banner>();
            var gates = new List<Gate>();
            for (var i = 0; i < 4; i++)
            {
                // Four chambers 9 m out, at 45, 135, 225 and 315 degrees, each a 2 m room. i2
                // points from a chamber toward the centre and face is its yaw: for the first
                // chamber i2 ≈ (−0.71, 0, −0.71) and face = −135 degrees. The gate stands 2 m
                // toward the centre, one wall 2 m on the far side, and two walls on the flanks
                // turned a further 90 degrees.
                var a = Quaternion.Euler(0, 45 + i * 90, 0) * Vector3.forward;
                var at = c + a * 9;
                var room = Place("ba_chamber", at, 0)?.GetComponent<Banner>();
                if (room != null) room.NView.GetZDO().Set(Keys.RoomRadius, 2f);
                rooms.Add(room);
                // Its way out, toward the middle, with walls on the other sides.
                var i2 = -a;
                var face = Mathf.Atan2(i2.x, i2.z) * Mathf.Rad2Deg;
                var side = Quaternion.Euler(0, 90, 0) * i2;
                gates.Add(Place("ba_gate_s", at + i2 * 2, face)?.GetComponent<Gate>());
                Place("ba_barrier_tall", at - i2 * 2, face);
                Place("ba_barrier_tall", at + side * 2, face + 90);
                Place("ba_barrier_tall", at - side * 2, face + 90);
            }
            SetRules(d, DeathRule.Spare, 1, 0, ModeChoice.Auto);
            // One fighter each in the first three chambers; the boar and the neck are given 400
            // maximum and current health. The fourth chamber gets two boars.
            var wolf = Spawn("Wolf", rooms[0].transform.position + Vector3.right * 0.5f, true);
            var boar = Spawn("Boar", rooms[1].transform.position, true, 1);
            var neck = Spawn("Neck", rooms[2].transform.position, true, 1);
            foreach (var x in new[] { boar, neck })
                if (x != null) { x.SetMaxHealth(400); x.SetHealth(400); }
            var boar2 = Spawn("Boar", rooms[3].transform.position + Vector3.left * 0.6f, true);
            var boar3 = Spawn("Boar", rooms[3].transform.position + Vector3.right * 0.6f, true);
            var p = Player.m_localPlayer;
            Stand(p, c + new Vector3(1, 0, -19.5f));
            yield return new WaitForSecondsRealtime(3);
            // LineUpNow is read before the lever: three entrants on three sides in free-for-all,
            // with the fourth chamber crowded and its two boars sitting out.
            var line0 = d.LineUpNow();
            Note($"line-up: {line0.Mode}, {line0.Entrants.Count} fighters on {line0.SideOf.Values.Distinct().Count()} sides, crowded {line0.Crowded.Count}, sitting out {line0.SittingOut.Count} · " + Flat(d.Preview()));
            Check(line0.Mode == Mode.FreeForAll && line0.Entrants.Count == 3 && line0.SideOf.Values.Distinct().Count() == 3, "CHAMBERS three chambers with one each: a free-for-all of three");
            Check(line0.Crowded.Count == 1 && line0.Crowded[0] == rooms[3] && line0.SittingOut.Count == 2, "CHAMBERS the chamber with two boars is crowded, both sit out");
            Note("hover chamber: " + Flat(rooms[0].GetHoverText()));
            Note("hover board: " + Flat(board.GetHoverText()));
            yield return StartCoroutine(LookAtStage("chambers_overview", 200, 26, 15, c));
            // bets: enough to afford them, then the betting window itself, then one
            // bet that goes through and one that does not
            p.GetInventory().AddItem("Coins", 300, 1, 0, 0, "", false, false);
            var coins0 = p.GetInventory().CountItems(Desk.CoinName, -1, true);
            // The bet window setting is saved, set to 14 s for this countdown, and restored once
            // the fight has begun; the countdown must then last at least 13.9 s.
            float bs = Cfg.BetSeconds.Value;
            Cfg.BetSeconds.Value = 14;   // a leisurely window to bet in
            d.PullLever(p);
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Countdown, 10));
            Note($"countdown {d.CountdownLength:0} s, bets open {d.BetsOpen}, roster {d.Roster.Count}, chamber 4 shut {d.IsShut(rooms[3].Key)}");
            Check(d.BetsOpen && d.CountdownLength >= 13.9f, "CHAMBERS the betting board makes the countdown long enough to bet");
            Check(d.Roster.Count == 3 && d.IsShut(rooms[3].Key) && !d.IsShut(rooms[0].Key), "CHAMBERS the crowded chamber is shut, the others are not");
            Check(Announcement.Last != null && Announcement.Last.Length > 0, "CHAMBERS the crowded chamber is announced: " + Flat(Announcement.Last ?? ""));
            // The desk's side numbers for the wolf and the boar, −1 if it has none.
            var who0 = d.SideOf(wolf).GetValueOrDefault(-1);
            var who1 = d.SideOf(boar).GetValueOrDefault(-1);
            BattleArena.UI.BetPanel.Open(d);
            yield return new WaitForSecondsRealtime(0.5f);
            Check(BattleArena.UI.BetPanel.IsOpen, "CHAMBERS the betting window opens");
            yield return StartCoroutine(Shot("bet_window"));
            BattleArena.UI.BetPanel.Close();
            // Two bets from one player: 100 on the wolf must go through and put 100 coins in the
            // pot, while 50 on the boar's side must be refused, leaving one bet.
            bool ok = d.PlaceBet(p, who0, 100, out var note), ok2 = d.PlaceBet(p, who1, 50, out var note2);
            yield return new WaitForSecondsRealtime(1);
            var coins1 = p.GetInventory().CountItems(Desk.CoinName, -1, true);
            Note($"bets: first {ok} ({note}), second {ok2} ({Flat(note2)}), coins {coins0} -> {coins1}, pot {d.Pot}, board: {Flat(board.GetHoverText())}");
            Check(ok && !ok2 && coins1 == coins0 - 100 && d.Pot == 100 && d.Bets.Count == 1, "CHAMBERS one bet of 100 on the wolf; a second side is refused");
            yield return StartCoroutine(LookAtStage("betboard", 180, 4.5f, 1.6f, board.transform.position + Vector3.up * 1.4f));

            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Fight, 20));
            Cfg.BetSeconds.Value = bs;
            yield return new WaitForSecondsRealtime(6);
            // Six seconds into the fight, the first three gates must want to open while the
            // crowded chamber's gate stays shut; a missing gate counts as shut.
            var open = gates.Select(g => g != null && g.ShouldOpen).ToArray();
            Note($"fight: xp boost {d.XpBoost:0.00}, house bonus {d.HouseBonus:0.000}, onlookers {d.Onlookers}, gates open {string.Join(",", open)} · gate 4: {Flat(gates[3].GetHoverText())}");
            Check(open[0] && open[1] && open[2] && !open[3], "CHAMBERS three gates open, the crowded chamber's stays shut");
            Check(d.XpBoost > 1.01f && d.HouseBonus > 0.05f, "CHAMBERS a bettor and an onlooker raise the experience and the house bonus");
            Check(rooms[3].Contains(boar2.transform.position) && rooms[3].Contains(boar3.transform.position) && Arena.Of(boar2).What == Standing.Calm, "CHAMBERS the two boars stay calm in their shut chamber: " + Arena.Of(boar2).What);
            yield return StartCoroutine(LookAtStage("chambers_fight", 200, 24, 14, c));

            // Keep all three fighters whole for the first part of the fight.
            var until = Time.realtimeSinceStartup + 120;
            while (d.Phase == Phase.Fight && d.PhaseSeconds < 22 && Time.realtimeSinceStartup < until)
            {
                foreach (var x in new[] { wolf, boar, neck })
                    if (x != null && !x.IsDead()) x.Heal(x.GetMaxHealth(), true);
                yield return null;
            }
            Note($"bringing them down after {d.PhaseSeconds:0.0} s of the fight ({d.Phase})");
            // Desk.Received counts coins paid out, so its rise after the result is this payout.
            // Meanwhile, every 0.5 s, the boar and the neck each take 300 slash from the wolf
            // while still fighting, and the wolf heals 50.
            var got0 = Desk.Received;
            var until2 = Time.realtimeSinceStartup + 25;
            while (d.Phase == Phase.Fight && Time.realtimeSinceStartup < until2)
            {
                foreach (var x in new[] { boar, neck })
                    if (x != null && Arena.Of(x).What == Standing.Fighting)
                    {
                        var hit = new HitData(); hit.m_damage.m_slash = 300; hit.m_point = x.GetCenterPoint(); hit.m_dir = Vector3.forward; hit.SetAttacker(wolf);
                        x.Damage(hit);
                    }
                if (wolf != null) wolf.Heal(50, true);
                yield return new WaitForSecondsRealtime(0.5f);
            }
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Result, 10));
            Check(d.Winner == who0, "CHAMBERS the wolf wins its free-for-all: " + Flat(d.ResultLine()));
            yield return StartCoroutine(WaitFor(() => Desk.Received > got0, 12));
            yield return new WaitForSecondsRealtime(1);
            int paid = Desk.Received - got0;
            var coins2 = p.GetInventory().CountItems(Desk.CoinName, -1, true);
            Note($"paid {paid} coins, coins {coins1} -> {coins2}, owed now {d.OwedTo(p.GetPlayerID())} · board: {Flat(board.GetHoverText())}");
            // For a 100 stake the payout must be 101 to 140, the inventory must rise by exactly
            // that amount, and nothing may be left owed.
            Check(paid > 100 && paid <= 140 && coins2 == coins1 + paid && d.OwedTo(p.GetPlayerID()) == 0, "CHAMBERS the right bet comes back with a little more from the house");
            Clean(45);
            yield return new WaitForSecondsRealtime(1);
        }

        /// <summary>Shields: generators fuelled with the configured item feed a
        /// dome and the desk; the dome takes a blow at the ring wall, the ring
        /// shield rises with the countdown, stops an arrow from outside, pushes an
        /// onlooker out and falls after the fight, and four adapters on the ring
        /// give it a square shape.</summary>
        System.Collections.IEnumerator ShieldsScene()
        {
            _report.Add("== SHIELDS");
            yield return StartCoroutine(Stage(1));
            var c = _stage;
            ZoneSystem.instance.GetGroundHeight(c);
            var posts = new List<GameObject>();
            // Sixteen low wood pieces close a 12 m ring, each at the ground height of its own
            // slot.
            for (var i = 0; i < 16; i++)
            {
                var (at, rot) = RingSlot(c, 12f, i);
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                posts.Add(PlaceAt("ba_ring_wood_low_12", at, rot, false));
            }
            var d = Place("ba_desk", c + new Vector3(0, 0, -17), 0)?.GetComponent<Desk>();
            var red = PlaceBanner(c + new Vector3(-6, 0, 0), 0, 3);
            var blue = PlaceBanner(c + new Vector3(6, 0, 0), 1, 3);
            SetRules(d, DeathRule.Spare, 1, 0, ModeChoice.Auto);
            // A dome core and a plain generator stand about 28 m from the centre toward +x and +z,
            // outside the ring, and a marble generator stands near the desk at (3, 0, −18).
            var dome = Place("ba_dome_core", c + new Vector3(20, 0, 20), 0)?.GetComponent<DomeCore>();
            var gen = Place("ba_shield_gen", c + new Vector3(23, 0, 20), 0)?.GetComponent<ArenaShieldGen>();
            var pen = Place("ba_shield_gen_marble", c + new Vector3(3, 0, -18), 0)?.GetComponent<ArenaShieldGen>();
            var p = Player.m_localPlayer;
            yield return new WaitForSecondsRealtime(2.5f);

            // Gives two stacks of 50 of the configured fuel item. Each generator is used three
            // times, 0.2 s apart, and must then hold at least 29 fuel.
            var fuel = ObjectDB.instance.GetItemPrefab(Cfg.ShieldFuel.Value);
            p.GetInventory().AddItem(fuel, 50);
            p.GetInventory().AddItem(fuel, 50);
            foreach (var g in new[] { gen, pen })
                for (var i = 0; i < 3; i++)
                {
                    g.Interact(p, false, true);
                    yield return new WaitForSecondsRealtime(0.2f);
                }
            yield return new WaitForSecondsRealtime(1);
            Check(gen.Fuel >= 29 && pen.Fuel >= 29, $"SHIELDS generators take bones ({gen.Fuel:0} and {pen.Fuel:0})");
            // The plain generator must feed the dome, and the marble one the desk.
            Check(gen.Connector == dome && pen.Connector == d, $"SHIELDS each feeds its connector ({gen.Connector?.name} / {pen.Connector?.name})");
            Check(dome.Active && dome.Contains(c), "SHIELDS the dome stands over the arena: " + Flat(dome.GetHoverText()));

            // A blow at the wall is taken by the dome
            var wall = posts[4].GetComponent<WearNTear>();
            // posts[4] is the piece at 90 degrees, on the +x side. It takes 500 blunt 1 m above
            // its base; its health must not drop, while the generator's fuel must.
            var before = wall.GetHealthPercentage();
            var charge0 = gen.Fuel;
            var hit = new HitData(); hit.m_damage.m_blunt = 500; hit.m_point = wall.transform.position + Vector3.up; hit.m_dir = Vector3.forward;
            wall.Damage(hit);
            yield return new WaitForSecondsRealtime(1);
            Check(wall.GetHealthPercentage() >= before - 0.001f && gen.Fuel < charge0, $"SHIELDS a blow at the wall is taken by the dome (wall {wall.GetHealthPercentage():P0}, charge {charge0:0} -> {gen.Fuel:0.0})");

            // The ring shield: the wall of light, and the edge an arrow dies at
            var ring = RingShape.Of(d);
            Check(ring.Valid && !ring.FromAdapters && Mathf.Abs(Vector2.Distance(ring.Center, new Vector2(c.x, c.z))) < 1, $"SHIELDS a round arena gives its ring shield its circle ({ring.Points.Count} points, centre off {Vector2.Distance(ring.Center, new Vector2(c.x, c.z)):0.0} m)");
            Spawn("Wolf", red.transform.position, true);
            Spawn("Boar", blue.transform.position, true, 2);
            Stand(p, d.transform.position + new Vector3(0, 0, -2));
            yield return new WaitForSecondsRealtime(2);
            d.PullLever(p);
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Countdown, 3));
            // The ring shield must be up as soon as the countdown starts. Half a second later the
            // wall mesh must be active and hold vertices.
            Check(ShieldNet.RingUp(d), "SHIELDS the ring shield stands from the horn on");
            yield return new WaitForSecondsRealtime(0.5f);
            var wallMesh = BattleArena.Visual.RingLook.Wall;
            var vertices = wallMesh != null && wallMesh.activeInHierarchy ? wallMesh.GetComponent<MeshFilter>().sharedMesh.vertexCount : 0;
            Check(vertices > 0, $"SHIELDS the ring wall of light is drawn ({vertices} vertices, bounds {wallMesh?.GetComponent<MeshRenderer>()?.bounds.size})");
            yield return StartCoroutine(LookAtStage("shield_ring", 160, 30, 14, c + Vector3.up * 3));
            // A closer look from just outside the ring.
            yield return StartCoroutine(LookAtStage("shield_ring_near", 200, 9, 2.5f, c + new Vector3(0, 2, -12)));

            // An arrow projectile from the ArrowWood item is set off 16 m south of the centre, 1.5
            // m above ground, at 40 m/s toward +z into the ring, with 30 pierce damage and the
            // player as owner. The stop counter must rise within 3 s and the ring's charge must
            // drop.
            var before2 = ShieldPatches.Stopped;
            var ch = ShieldNet.RingCharge(d);
            var proj = ObjectDB.instance.GetItemPrefab("ArrowWood")?.GetComponent<ItemDrop>();
            var arrow = proj?.m_itemData.m_shared.m_attack.m_attackProjectile;
            if (arrow != null)
            {
                var at = c + new Vector3(0, 1.5f, -16);
                at.y = ZoneSystem.instance.GetGroundHeight(at) + 1.5f;
                var go = Instantiate(arrow, at, Quaternion.LookRotation(Vector3.forward));
                var pr = go.GetComponent<Projectile>();
                var dmg = new HitData(); dmg.m_damage.m_pierce = 30;
                pr.Setup(p, Vector3.forward * 40, 10, dmg, null, proj.m_itemData);
            }
            yield return StartCoroutine(WaitFor(() => ShieldPatches.Stopped > before2, 3));
            Check(ShieldPatches.Stopped > before2 && ShieldNet.RingCharge(d) < ch, $"SHIELDS an arrow from outside is stopped by the ring (stopped {ShieldPatches.Stopped - before2}, charge {ch:0} -> {ShieldNet.RingCharge(d):0.0})");

            // The onlooker: a player inside the ring during the fight is pushed
            // to its edge.
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Fight, 15));
            // The player is stood 9 m south of the centre, inside the 12 m ring. Up to 6 s are
            // allowed for him to leave that circle, and 11.5 m or more from the middle counts as
            // pushed out.
            Stand(p, c + new Vector3(0, 0, -9));
            var end = Time.realtimeSinceStartup + 6;
            while (Time.realtimeSinceStartup < end && Utils.DistanceXZ(p.transform.position, c) < 12)
                yield return null;
            Check(Utils.DistanceXZ(p.transform.position, c) >= 11.5f, $"SHIELDS an onlooker inside the ring is pushed out ({Utils.DistanceXZ(p.transform.position, c):0.0} m from the middle)");
            yield return StartCoroutine(LookAtStage("shield_dome", 225, 75, 45, c + new Vector3(20, 4, 20)));

            // The lever aborts the fight, and once the arena is idle the ring shield must be down.
            d.PullLever(p);
            yield return StartCoroutine(WaitFor(() => d.Phase == Phase.Idle, 80));
            Check(!ShieldNet.RingUp(d), "SHIELDS the ring shield falls when the fight is over");

            // Four adapters on the ring give it a square shape.
            foreach (var i in new[] { 0, 4, 8, 12 })
            {
                // Adapters go on pieces 0, 4, 8 and 12, on the +z, +x, −z and −x sides, 1.5 m up
                // and in each piece's rotation. The shape must then come from the adapters, with
                // exactly four points.
                var t = posts[i].transform;
                PlaceAt("ba_ring_adapter", t.position + Vector3.up * 1.5f, t.rotation, false);
            }
            yield return new WaitForSecondsRealtime(2.5f);
            var shape = RingShape.Of(d);
            Check(shape.Valid && shape.FromAdapters && shape.Points.Count == 4, $"SHIELDS four adapters give the ring its shape ({shape.Points.Count} points, adapters {shape.FromAdapters})");
            Clean(45);
            yield return new WaitForSecondsRealtime(1);
        }
    }
}
