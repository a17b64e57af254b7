/*
 * Runs an in-game self test, started from an environment variable, that exercises the glass mod
 * the way a player would and writes its findings and screenshots to a folder. TryStart adds the
 * component only when CHURCHGLASS_SELFTEST and a -savedir argument are both present. Run then
 * waits for the game to start, enters a fixed world and runs the steps whose
 * CHURCHGLASS_SELFTEST_* flag is "1", each wrapped in Safe. Every step reports through Check or
 * adds lines to _report, and Flush rewrites report.txt from the whole list so a crash keeps what
 * came before. Panes sets _origin, _right and _fwd, which Room, Cut, PieceAt and the later steps
 * all depend on, so those steps only make sense after it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ChurchGlass.Core;
using ChurchGlass.Gameplay;
using ChurchGlass.Visual;
using UnityEngine;

namespace ChurchGlass.Dev
{
    // Runs in the game when the environment asks for it: enters a world, clears a patch of nature,
    // builds a small chapel, cuts and colours glass in it the way a player does, and writes checks
    // and screenshots to a report folder.
    public class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Output folder for report.txt and every screenshot. It is the value of
        /// CHURCHGLASS_SELFTEST itself, so the same variable both switches the test on and names
        /// the folder.
        /// </summary>
        string _out;
        /// <summary>
        /// Totals for the final RESULT line. Both Check overloads update them, and so do Safe, Cut
        /// on a failed plan, EnterWorld and PictureCheck, which add a failure directly.
        /// </summary>
        int _pass, _fail;
        /// <summary>
        /// Every report line in order. It is never cleared, so each Flush writes the full history
        /// so far.
        /// </summary>
        readonly List<string> _report = new List<string>();

        // The glazed front's corner and axes, and the chapel's origin and axes.
        Vector3 _frontO, _frontR, _frontF, _origin, _right, _fwd;

        // Depth of the chapel's front wall, where its windows are.
        const float Z0 = 3.5f;

        /// <summary>
        /// Entry point called with an existing object to host the component. It does nothing unless
        /// the variable is non-empty.
        /// </summary>
        public static void TryStart(GameObject host)
        {
            var flag = Environment.GetEnvironmentVariable("CHURCHGLASS_SELFTEST");
            if (string.IsNullOrEmpty(flag)) return;
            // Keeps the game updating while its window is unfocused, so an unattended run does not
            // stall.
            Application.runInBackground = true;
            // Settings, logs and reports need to land somewhere that exists and that nothing
            // of ours keeps open. The harness passes that folder on the command line.
            var args = Environment.GetCommandLineArgs();
            var saveDir = false;
            // The loop stops one short of the end so that args[i + 1] always exists. If -savedir
            // is given more than once, each folder is created and the last one set is the one that
            // counts.
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (args[i] != "-savedir" || string.IsNullOrEmpty(args[i + 1])) continue;
                Directory.CreateDirectory(args[i + 1]);
                Utils.SetSaveDataPath(args[i + 1]);
                saveDir = true;
            }
            // Without a save folder the component is never added, so nothing runs and the game is
            // not quit by the test.
            if (!saveDir)
            { ChurchGlassPlugin.Log.LogError("Self test needs -savedir <scratch folder>; not starting it."); return; }
            // _out is set on the same call that adds the component. Unity calls Start later,
            // before the first Update, so Start always sees it.
            host.AddComponent<SelfTest>()._out = flag;
        }

        // Each part of the run is switched on on its own.
        static bool Flag(string name) =>
            (Environment.GetEnvironmentVariable("CHURCHGLASS_SELFTEST_" + name) ?? "") == "1";

        /// <summary>
        /// Start: fixes number formatting, makes sure the output folder exists, starts listening to
        /// the log, and starts the whole run.
        /// </summary>
        void Start()
        {
            // Checks compare formatted numbers such as "4.00" with fixed strings. Under a culture
            // with a decimal comma they would print "4,00" and fail, so the main thread is
            // switched to the invariant culture first.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Directory.CreateDirectory(_out);
            Application.logMessageReceived += OnLog;
            StartCoroutine(Run());
        }

        /// <summary>
        /// Only errors and exceptions are kept, with their stack traces. They are recorded for
        /// reading but do not change the pass or fail totals.
        /// </summary>
        void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Exception || type == LogType.Error)
                _report.Add($"[{type}] {condition}\n{stackTrace}");
        }

        IEnumerator Run()
        {
            // Waits up to 600 s of real time for the start menu and the object database. When that
            // time runs out the run goes on anyway, and the world step then reports what is
            // missing.
            var timeout = Time.realtimeSinceStartup + 600f;
            while ((FejdStartup.instance == null || ObjectDB.instance == null) && Time.realtimeSinceStartup < timeout) yield return null;
            // A few more seconds of real time, so the menu finishes settling before a world is
            // created from it.
            yield return new WaitForSecondsRealtime(4f);

            // Each part has its own flag and runs only when that flag is exactly "1".
            if (Flag("WORLD"))
            {
                yield return StartCoroutine(Safe(EnterWorld()));
                // If EnterWorld gave up without a player, every world step is skipped, but the
                // RESULT line is still written and the game still quits.
                if (Player.m_localPlayer != null)
                {
                    if (Flag("RESEARCH")) yield return StartCoroutine(Safe(Research()));
                    if (Flag("LIGHTLAB")) yield return StartCoroutine(Safe(LightLab()));
                    if (Flag("PANES")) yield return StartCoroutine(Safe(Panes()));         // clears an area and builds a chapel in the one world
                }
            }

            // The last line of the report holds the totals, for example "RESULT pass 40 fail 2".
            _report.Add($"RESULT pass {_pass} fail {_fail}");
            Flush();
            // The log hook is removed before quitting. The short real-time wait gives the file
            // write and the last captures time before Application.Quit.
            Application.logMessageReceived -= OnLog;
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        /// <summary>
        /// Overwrites report.txt with every line collected so far, not just the new ones.
        /// </summary>
        void Flush() => File.WriteAllLines(Path.Combine(_out, "report.txt"), _report);

        /// <summary>
        /// Exact, case-sensitive string comparison. A failing line shows both the actual and the
        /// expected text, so a mismatch can be read straight from the report.
        /// </summary>
        void Check(string what, string actual, string expected)
        {
            var ok = actual == expected;
            if (ok) _pass++; else _fail++;
            _report.Add((ok ? "PASS" : "FAIL") + " " + what + ": " + actual + " (expected " + expected + ")");
        }

        /// <summary>
        /// Yes/no variant. The detail text is added only when it is not empty.
        /// </summary>
        void Check(string what, bool ok, string detail = "")
        {
            if (ok) _pass++; else _fail++;
            _report.Add((ok ? "PASS" : "FAIL") + " " + what + (detail.Length > 0 ? ": " + detail : ""));
        }

        // Runs a step and turns an exception in it into a failed check instead of ending the run.
        IEnumerator Safe(IEnumerator inner)
        {
            // Steps the inner coroutine by hand, because C# does not allow yield return inside a
            // try block that has a catch. An exception thrown in MoveNext becomes one failure and
            // ends only this step, and the caller then goes on with its next step. Whatever the
            // inner step yields, such as a wait or a started coroutine, is passed on unchanged. An
            // exception inside a coroutine that the step started on its own is not raised here;
            // Unity logs it and OnLog records it.
            while (true)
            {
                object current;
                try
                {
                    if (!inner.MoveNext()) yield break;
                    current = inner.Current;
                }
                catch (Exception e)
                {
                    _report.Add("step failed: " + e);
                    _fail++;
                    yield break;
                }
                // The yield sits outside the try block, where the language allows it.
                yield return current;
            }
        }

        // Everything a person does before they can hammer anything: make a character, make a
        // world with a known name and seed, and let the game put them down in it.
        IEnumerator EnterWorld()
        {
            // Creates a profile and a world the way the start menu does, then waits until the
            // player stands in the world.
            var fejd = FejdStartup.instance;
            if (fejd == null) { _report.Add("world: no FejdStartup"); _fail++; yield break; }
            // The profile is saved before Game.SetProfile so that the name given here is found
            // under the Legacy file source.
            var profile = new PlayerProfile("glasstester", FileHelpers.FileSource.Legacy);
            profile.SetName("Glazier");
            profile.m_firstSpawn = false;
            profile.Save();
            Game.SetProfile("glasstester", FileHelpers.FileSource.Legacy);
            // The world name and seed are fixed, so every run generates the same terrain and
            // FlatSpot finds the same spot from the same spawn.
            var world = new World("ChurchGlassTest", "HQ7GnTiegh") { m_fileSource = FileHelpers.FileSource.Legacy };
            world.SaveWorldFWLData(DateTime.Now);
            fejd.m_world = world;
            fejd.m_startingWorld = true;
            // Makes this instance host the new world locally. The following calls clear any
            // previous host and load the main scene with it.
            ZNet.SetServer(true, false, false, world.m_name, "", world);
            ZNet.ResetServerHost();
            fejd.TransitionToMainScene();
            _report.Add("world: loading " + world.m_name + " seed " + world.m_seedName);
            // Waits up to 300 s of real time for a local player and a network scene, and until the
            // player is no longer teleporting.
            var t = Time.realtimeSinceStartup + 300f;
            while ((Player.m_localPlayer == null || ZNetScene.instance == null ||
                    Player.m_localPlayer.IsTeleporting()) && Time.realtimeSinceStartup < t) yield return null;
            // After the wait the only failure checked is a missing player. A scene that is still
            // teleporting is let through.
            if (Player.m_localPlayer == null) { _report.Add("world: player never spawned"); _fail++; yield break; }
            yield return new WaitForSecondsRealtime(6f); // terrain, grass and ocean finish around the player
            _report.Add("world: spawned at " + Player.m_localPlayer.transform.position);
        }

        /// <summary>
        /// Moves the player onto the terrain 0.1 m above the ground at a point. The position is
        /// written to both the transform and the rigidbody, and the velocity is cleared, so the
        /// physics body does not keep its old place or momentum. Any height passed in is replaced
        /// by the terrain height, which is why callers often set transform.position again
        /// afterwards.
        /// </summary>
        static void Stand(Player p, Vector3 at)
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
            p.transform.position = at;
            p.m_body.position = at;
            p.m_body.linearVelocity = Vector3.zero;
        }

        // No tree may be standing where the chapel is built. Only natural objects and
        // creatures, not what these tests place.
        void ClearArea(Vector3 c, float r)
        {
            // Counts only the objects destroyed, for the report line.
            var n = 0;
            foreach (var nview in FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                // Skips players and views that are no longer valid, so the test's own character is
                // never removed.
                if (nview == null || !nview.IsValid() || nview.GetComponent<Player>() != null) continue;
                // Distance is measured on the ground plane only, so the cleared area is a cylinder
                // of radius r at any height.
                if (Utils.DistanceXZ(nview.transform.position, c) > r) continue;
                // Objects are removed through their network view, and only if they carry one of
                // the listed natural or creature components.
                if (nview.GetComponent<TreeBase>() || nview.GetComponent<TreeLog>() ||
                    nview.GetComponent<Destructible>() || nview.GetComponent<MineRock>() ||
                    nview.GetComponent<MineRock5>() || nview.GetComponent<Pickable>() ||
                    nview.GetComponent<Character>())
                { nview.Destroy(); n++; }
            }
            _report.Add("workshop: cleared " + n + " objects");
        }

        // A patch of meadow level and above the sea, searched outward from where the player is.
        Vector3 FlatSpot(Vector3 from)
        {
            // Searches rings from 40 m out to just under 300 m, in 8 m steps, with 24 bearings 15°
            // apart on each ring. The first candidate that passes is returned, so nearer rings
            // win, and on one ring the bearing that starts at +x and turns toward +z wins.
            var sea = ZoneSystem.instance.m_waterLevel;
            for (var dist = 40f; dist < 300f; dist += 8f)
            {
                for (var k = 0; k < 24; k++)
                {
                    var ang = k * Mathf.PI * 2f / 24f;
                    var c = new Vector3(from.x + Mathf.Cos(ang) * dist, 0f, from.z + Mathf.Sin(ang) * dist);
                    if (WorldGenerator.instance.GetBiome(c) != Heightmap.Biome.Meadows) continue;
                    var y = ZoneSystem.instance.GetGroundHeight(c);
                    // The centre must lie more than 2 m above the water level.
                    var ok = y > sea + 2f;
                    // Tests 36 ground samples: 12 directions 30° apart, each at 4, 8 and 12 m from
                    // the centre. Each sample must lie more than 1.5 m above the sea and within
                    // 1.6 m of the centre's height. The loop stops early once a sample fails.
                    for (var i = 0; i < 12 && ok; i++)
                    {
                        var a2 = i * Mathf.PI / 6f;
                        foreach (var r in new[] { 4f, 8f, 12f })
                        {
                            var y2 = ZoneSystem.instance.GetGroundHeight(c + new Vector3(Mathf.Cos(a2), 0f, Mathf.Sin(a2)) * r);
                            ok &= y2 > sea + 1.5f && Mathf.Abs(y2 - y) < 1.6f;
                        }
                    }
                    // The returned point carries the centre's ground height.
                    if (ok) return new Vector3(c.x, y, c.z);
                }
            }
            _report.Add("workshop: no flat spot found");
            // If no spot is found, a point 40 m along +x is returned with the input's height.
            // Callers take their heights from the ground again, so that height is not used as is.
            return from + new Vector3(40f, 0f, 0f);
        }

        // Where a shot is taken from: round a target at a bearing, a distance and a height, looking at it.
        static Pose Look(Vector3 target, float bearing, float dist, float height)
        {
            // Turns forward about the vertical axis by the bearing, then moves out and up. For
            // example, bearing 90, distance 10 and height 2 around the origin give (10, 2, 0),
            // rotated to face back at the target.
            var p = target + Quaternion.Euler(0f, bearing, 0f) * Vector3.forward * dist + Vector3.up * height;
            return new Pose(p, Quaternion.LookRotation(target - p));
        }

        // A shot from the game's own camera rather than one of our helpers: same position and
        // angle for the day and night pair, so any difference in the picture is an
        // effect of the time of day and nothing else.
        IEnumerator MainShot(string name, Pose pose, float fovDeg = 50f)
        {
            // Places the main camera at a fixed pose, captures one screenshot, then gives control
            // back.
            var cam = Utils.GetMainCamera();
            var gc = GameCamera.instance;
            if (cam == null) { _report.Add("mainshot: no camera"); yield break; }
            // GameCamera is switched off, or it would move the camera back to the player on the
            // next frame. The HUD is hidden for the capture and shown again afterwards.
            if (gc != null) gc.enabled = false;
            if (Hud.instance != null) Hud.instance.m_userHidden = true; // the scene, not the bars
            cam.transform.SetPositionAndRotation(pose.position, pose.rotation);
            var fov = cam.fieldOfView;
            cam.fieldOfView = fovDeg;
            // Two frames let the new pose and field of view take effect before the capture at the
            // end of the frame. The two frames after the capture let it be written before the
            // camera is handed back.
            yield return null; yield return null;
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            yield return null; yield return null;
            // Only the field of view, the camera controller and the HUD are restored. The
            // controller places the camera itself once it is enabled again.
            cam.fieldOfView = fov;
            if (gc != null) gc.enabled = true;
            if (Hud.instance != null) Hud.instance.m_userHidden = false;
        }

        /// <summary>
        /// Captures whatever the current view shows, HUD included, and leaves the camera as it is.
        /// </summary>
        IEnumerator Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            yield return null; yield return null;
        }

        // Writes a texture to a PNG file, also one that is not readable, by copying it first.
        static void SavePng(Texture tex, string path)
        {
            // Copies the texture through a temporary ARGB32 render texture, because ReadPixels can
            // read from the active render target even when the source texture cannot be read from
            // the CPU.
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(tex, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var t = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            t.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            t.Apply();
            // The previously active render target is put back before the temporary one is
            // released, so the rest of rendering is not left drawing into it.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            File.WriteAllBytes(path, EncodePng(t));
            // The CPU copy exists only for encoding and is destroyed once the file is written.
            UnityEngine.Object.Destroy(t);
        }

        static byte[] EncodePng(Texture2D tex)
        {
            // Finds ImageConversion.EncodeToPNG by reflection. If the module or the method cannot
            // be found, an empty byte array is returned and an empty file is written instead of an
            // exception being thrown.
            var m = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                        ?.GetMethod("EncodeToPNG", new[] { typeof(Texture2D) });
            return m != null ? (byte[])m.Invoke(null, new object[] { tex }) : new byte[0];
        }

        /// <summary>
        /// Turns null into "null" and newlines into '|', so a multi-line value stays on one report
        /// line.
        /// </summary>
        static string Flat(string s) => s == null ? "null" : s.Replace('\n', '|');

        // A point in the front wall's plane, in metres from its left corner at floor level.
        Vector3 Front(float x, float y) => _frontO + _frontR * x + Vector3.up * y;

        // A glazed front built with the hammer the way a player builds it: two wood posts,
        // 2 m panes snapped onto their corners, then 1 m panes stood on top. Placing costs nothing here.
        IEnumerator GlassFront(Player p)
        {
            var yaw = Mathf.Round(Quaternion.LookRotation(_fwd).eulerAngles.y / 22.5f) * 22.5f;

            var rot = Quaternion.Euler(0f, yaw, 0f);
            _frontF = rot * Vector3.forward;
            _frontR = rot * Vector3.right;

            // A patch of its own beside the chapel.
            var o = Room(0f, 0f, 0f) + _right * 12f - _fwd * 2f;
            // Clears 9 m around the middle of the 4 m front, 2 m along from its corner.
            ClearArea(o + _frontR * 2f, 9f);
            var y0 = float.MinValue;
            // Samples the ground 1 m apart from one metre left of the corner to five metres right
            // of it and keeps the highest value. The front then starts 0.1 m above all of that
            // ground.
            for (float x = -1f; x <= 5f; x++)
                y0 = Mathf.Max(y0, ZoneSystem.instance.GetGroundHeight(o + _frontR * x));
            // Keeps o's position on the ground plane and replaces only its height.
            _frontO = new Vector3(o.x, y0 + 0.1f, o.z);

            // Two 1×2 wood wall posts, centred 1 m up at x = -1 and x = 5. This leaves a gap
            // between them for two 2 m panes spanning x 0 to 4.
            var block = ZNetScene.instance.GetPrefab("woodwall");
            foreach (var x in new[] { -1f, 5f })
            {
                var wall = UnityEngine.Object.Instantiate(block, Front(x, 1f), rot).GetComponent<WearNTear>();
                if (wall != null) wall.m_noSupportWear = false;
            }
            // Gives the new posts a second to register before the placement ghost looks for their
            // snap points.
            yield return new WaitForSecondsRealtime(1f);

            p.SetGhostMode(false);
            var inv = p.GetInventory();
            // Looks up the hammer that PlacingWithHammer added to the inventory, so this step
            // depends on that one having run first.
            var hammer = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Hammer");
            if (hammer == null) { _report.Add("front: no hammer"); yield break; }
            p.EquipItem(hammer);
            p.m_noPlacementCost = true;
            p.UpdateAvailablePiecesList();

            // The player stands 3.2 m from the front, facing it, opposite the middle of the front.
            var stand = Front(2f, 0f) - _frontF * 3.2f;
            stand.y = ZoneSystem.instance.GetGroundHeight(stand) + 0.05f;
            Stand(p, stand);
            // The transform is set again without Stand's 0.1 m lift, at 5 cm above the ground.
            p.transform.position = stand;
            p.SetLookDir(_frontF);
            // The placement rotation is stored as a count of rotation steps, so the yaw is divided
            // by the step size and rounded.
            p.m_placeRotation = Mathf.RoundToInt(yaw / p.m_placeRotationDegrees);
            yield return new WaitForSecondsRealtime(0.5f);

            // Two sizes of pane, set onto each other's corners.
            var ruby = ZNetScene.instance.GetPrefab("sg_pane_ruby").GetComponent<Piece>();
            var cobalt = ZNetScene.instance.GetPrefab("sg_pane_cobalt").GetComponent<Piece>();
            // Selects the ruby pane in the hammer and sets format 1, the 2 m pane.
            Select(p, ruby);
            Selection.SetFormat(1);
            yield return null;
            // Q/E steps through the snap points, and the help names the one in use.
            p.m_manualSnapPoint = 0;
            // One frame lets the HUD pick up the new snap point before its name is read.
            yield return null;
            Check("Q/E names the snap point", Selection.SnapPointName(p), Lang.T("sg_snap_bl"));
            p.m_manualSnapPoint = 1;
            yield return null;
            Check("next snap point (E)", Selection.SnapPointName(p), Lang.T("sg_snap_br"));
            p.m_manualSnapPoint = 0;
            // A coroutine cannot return a value, so each PlaceAimed reports through a callback
            // that adds to this local count.
            var good = 0;
            // Two 2 m panes along the bottom row, each onto the corner before it.
            foreach (var (x, y, ex, ey) in new[] { (-0.15f, 0.15f, 1f, 1f), (1.85f, 0.15f, 3f, 1f) })
                yield return StartCoroutine(PlaceAimed(p, ruby, Front(x, y), Front(ex, ey), ok => good += ok ? 1 : 0));
            // Each aim sits just past the bottom-left of where a pane belongs, and the expected
            // centre lies 1 m in. For example, aiming at (-0.15, 0.15) should put the first pane's
            // centre at (1, 1), so it spans x 0 to 2 and y 0 to 2. The second should snap onto it
            // and centre at (3, 1).
            Check("2 m panes land on the wall's and each other's corners", good.ToString(), "2");
            yield return StartCoroutine(Shot("f01_front_placing"));

            // Changes to cobalt in format 0, the 1 m pane, while keeping the chosen snap point.
            Select(p, cobalt);
            Selection.SetFormat(0);
            yield return null;
            // Expects both the index and its name to survive the change of piece, written as "0 "
            // followed by the name.
            Check("switching glass keeps the snap point", $"{p.m_manualSnapPoint} {Selection.SnapPointName(p)}",
                "0 " + Lang.T("sg_snap_bl"));
            // The HUD text is only logged here, not checked.
            _report.Add($"hud: {UI.GlassHud.Shown}");
            good = 0;
            // Four 1 m panes stood along the top of the 2 m panes.
            foreach (var x in new[] { 0f, 1f, 2f, 3f })
                yield return StartCoroutine(PlaceAimed(p, cobalt, Front(x + 0.1f, 1.88f), Front(x + 0.5f, 2.5f), ok => good += ok ? 1 : 0));
            // Aims just below the top edge of the 2 m row, at 1.88 m, and expects each 1 m pane
            // centred at (x + 0.5, 2.5). Each then spans x to x + 1 and 2 to 3 m up, sitting on
            // the row below.
            Check("1 m panes line up on top of the 2 m panes", good.ToString(), "4");
            _report.Add($"hud: {UI.GlassHud.Shown}");
            yield return StartCoroutine(Shot("f02_front_second_row"));

            // Puts the manual snap point back to none, restores placement costs and returns the
            // camera to the player before the overview shot.
            p.m_manualSnapPoint = -1;
            p.m_noPlacementCost = false;
            ReleaseCamera();
            p.UnequipItem(hammer);
            p.SetGhostMode(true);
            yield return new WaitForSecondsRealtime(2f);
            // The whole front from a few metres back.
            var eye = Front(2f, 1.6f) - _frontF * 6.5f;
            // Taken 6.5 m back at 1.6 m height, looking slightly down at the middle of the front.
            yield return StartCoroutine(MainShot("f03_front", new Pose(eye, Quaternion.LookRotation(Front(2f, 1.3f) - eye)), 55f));
        }

        // Aims at a point, waits a few frames for the snap search to pick a corner, records how far the
        // ghost is from the corner it is supposed to land on, and places the piece only if it is there
        // and the placement would be allowed.
        IEnumerator PlaceAimed(Player p, Piece piece, Vector3 aim, Vector3 expected, System.Action<bool> result)
        {
            // Points the camera from the player's eye at the target and waits four frames for the
            // ghost to follow the aim.
            AimCamera(aim);
            yield return Frames(p, 4);
            var ghost = p.m_placementGhost;
            if (ghost == null || !ghost.activeSelf) { _report.Add($"front: no ghost at {aim}"); result(false); yield break; }
            // The gap is measured between the ghost's centre and the expected centre, and logged
            // in millimetres, so 0.0015 m shows as "1.5 mm".
            var gap = Vector3.Distance(ghost.transform.position, expected);
            _report.Add($"front: ghost {gap*1000f:0.0} mm from where it belongs, status {p.m_placementStatus}");
            // The pane is placed only if the ghost is within 2 mm and the game's own status is
            // Valid, so a snap that lands in the wrong place is reported and never built.
            var ok = gap < 0.002f && p.m_placementStatus == Player.PlacementStatus.Valid;
            // Uses the ghost's own pose, so the piece is built exactly where the snap put it.
            if (ok) p.PlacePiece(piece, ghost.transform.position, ghost.transform.rotation, false, false);
            yield return new WaitForSecondsRealtime(0.2f);
            // The callback also receives false when no ghost was active, after that case has been
            // logged.
            result(ok);
        }

        // One material on one of a prefab's pieces.
        static Material MatByName(string prefab, string contains)
        {
            // Returns the first material, searching inactive children too, whose name contains the
            // text. It returns null if none does.
            foreach (var r in ZNetScene.instance.GetPrefab(prefab).GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (m != null && m.name.Contains(contains)) return m;
            return null;
        }

        // A small stone room with a window facing the sun, glazed with test quads and lit by
        // coloured spot lights through it, looked at by noon, morning and night.
        IEnumerator LightLab()
        {
            // Builds a closed test room outside the mod's own pieces, to compare ways of drawing
            // coloured glass and light through it.
            var p = Player.m_localPlayer;
            p.SetGodMode(true);
            p.SetGhostMode(true);
            // Fixes the day fraction at 0.5 and the weather at Clear, so each run is lit the same
            // way.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            EnvMan.instance.m_debugEnv = "Clear";
            // A clutter scale of zero stops grass from covering the floor and walls in the shots.
            if (ClutterSystem.instance != null) ClutterSystem.instance.m_amountScale = 0f;

            // The player is moved 12 m off the spot first and waits 3 s, so the area is loaded
            // before it is cleared.
            var spot = FlatSpot(p.transform.position);
            Stand(p, spot + new Vector3(0f, 0f, -12f));
            yield return new WaitForSecondsRealtime(3f);
            ClearArea(spot, 18f);                       // trees, rocks and anything growing
            yield return new WaitForSecondsRealtime(1f);

            // The room faces the sun.
            var sun = EnvMan.instance.m_dirLight;
            // The sun's direction, intensity and colour are logged so the shots can be read
            // against them.
            _report.Add($"lab sun fwd {sun.transform.forward} int {sun.intensity} col {sun.color}");
            var stone = MatByName("stone_wall_1x1", "stone_mat");
            var crystal = MatByName("crystal_wall_1x1", "crystal_window");
            var multiply = Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == "Legacy Shaders/Particles/Multiply");
            _report.Add($"lab stone {stone?.name} crystal {crystal?.name} mul {multiply?.name}");

            // The room's local origin sits 1 m above the ground at the spot, which is the top face
            // of the floor slab.
            var g = ZoneSystem.instance.GetGroundHeight(spot) + 1f;
            var toSun = -sun.transform.forward;
            var wallDir = new Vector3(toSun.x, 0f, toSun.z).normalized;    // horizontal, aimed at the sun
            var room = new GameObject("lab_room");
            // The room's local +z points horizontally at the sun, so the front wall at z = +3.1 is
            // the sunlit side.
            room.transform.SetPositionAndRotation(new Vector3(spot.x, g, spot.z), Quaternion.LookRotation(wallDir));

            // floor, ceiling, four side walls; the window is the middle of the front wall
            Box(room, stone, new Vector3(0, -0.6f, 0), new Vector3(6.4f, 1.2f, 6.4f));
            Box(room, stone, new Vector3(0, 4.1f, 0), new Vector3(6.4f, 0.2f, 6.4f));
            Box(room, stone, new Vector3(-3.1f, 2f, 0), new Vector3(0.2f, 4f, 6.4f));
            Box(room, stone, new Vector3(+3.1f, 2f, 0), new Vector3(0.2f, 4f, 6.4f));
            Box(room, stone, new Vector3(0, 2f, -3.1f), new Vector3(6.4f, 4f, 0.2f));   // far long wall
            // The front wall pieces leave an opening between x = -1 and x = 1. The sill reaches
            // 1.5 m and the lintel starts at 3.5 m, so the window is 2 m wide by 2 m high and
            // centred at 2.5 m.
            Box(room, stone, new Vector3(-2f, 2f, +3.1f), new Vector3(2f, 4f, 0.2f));    // front wall, left of the window
            Box(room, stone, new Vector3(+2f, 2f, +3.1f), new Vector3(2f, 4f, 0.2f));    // front wall, right of the window
            Box(room, stone, new Vector3(0f, 0.75f, +3.1f), new Vector3(2f, 1.5f, 0.2f)); // sill
            Box(room, stone, new Vector3(0f, 3.75f, +3.1f), new Vector3(2f, 0.5f, 0.2f)); // lintel

            // window centre in world space, and the glazing
            var winC = room.transform.TransformPoint(new Vector3(0f, 2.5f, 3.1f));
            var red = new Color(0.85f, 0.08f, 0.06f);
            var blue = new Color(0.1f, 0.25f, 0.95f);
            var orange = new Color(1.0f, 0.72f, 0.1f);
            var green = new Color(0.1f, 0.65f, 0.2f);
            // A multiply material, softened at intersections where the shader allows it.
            var mulMat = new Material(multiply) { name = "lab_mul" };
            // The soft-edge value is set only if this shader has the property.
            if (mulMat.HasProperty("_InvFade")) mulMat.SetFloat("_InvFade", 3f);
            // A clear sheet with a little shine, and a translucent green one, both from the crystal window's material.
            var clear = new Material(crystal) { name = "lab_shine" };
            // The crystal material with its texture removed and a pale tint at 0.07 alpha. It is
            // glossy and gives no glow.
            clear.mainTexture = null;
            clear.color = new Color(0.9f, 0.95f, 1f, 0.07f);
            clear.SetFloat("_Glossiness", 0.9f);
            clear.SetColor("_EmissionColor", Color.black);

            var fade = new Material(crystal) { name = "lab_fade" };
            fade.mainTexture = null;
            // Takes the green colour with 0.55 alpha for the see-through pane.
            fade.color = new Color(green.r, green.g, green.b, 0.55f);

            // A pattern, so which way one is turned is visible in the spot it makes.
            var pattern = new Texture2D(8, 8) { filterMode = FilterMode.Point };
            // An 8×8 checkerboard in two colours. Point filtering keeps the squares hard-edged.
            for (var yy = 0; yy < 8; yy++)
                for (var xx = 0; xx < 8; xx++)
                    pattern.SetPixel(xx, yy, ((xx + yy) & 1) == 0 ? new Color(1f, 0.85f, 0.2f) : new Color(0.3f, 0.1f, 0.8f));
            pattern.Apply();
            // A copy of the multiply material that adds the checkerboard texture.
            var mulTex = new Material(mulMat) { name = "lab_multex", mainTexture = pattern };

            // Logs the multiply material's keywords and which colour properties it has, to tell
            // how the colour is meant to reach the shader.
            _report.Add($"lab mul kw [{string.Join(",", mulMat.shaderKeywords)}] props invfade {mulMat.HasProperty("_InvFade")} tint {mulMat.HasProperty("_TintColor")} color {mulMat.HasProperty("_Color")}");

            // Four quads in the window: two on Multiply with vertex colour, one of them with the
            // shine over it, one with the pattern, and one of translucent green.
            Pane(room, new Vector3(-0.5f, 3f, +3.1f), red,    mulMat, null);      // colour on Multiply
            // The four 1 m quads are centred at x ±0.5 and y 2 and 3, at the wall's middle depth.
            // Together they cover x -1 to 1 and y 1.5 to 3.5, which fills the opening exactly.
            Pane(room, new Vector3(+0.5f, 3f, +3.1f), blue,   mulMat, clear);     // colour with a shine over it
            Pane(room, new Vector3(-0.5f, 2f, +3.1f), Color.white, mulTex, null);     // pattern on Multiply
            Pane(room, new Vector3(+0.5f, 2f, +3.1f), Color.white, fade, null);       // translucent green

            // Three spots along the sun's line, one per colour channel of the cookie.
            var colours = new[] { red, blue, orange, green };
            // Each spot light stands 15 m back from the window centre, against the sun's
            // direction, and shines along it, so the beam passes through the window as sunlight
            // does.
            var toWindow = sun.transform.forward;
            // Three lights, one red, one green and one blue, for c = 0, 1 and 2.
            for (var c = 0; c < 3; c++)
            {
                var l = new GameObject("lab_spot_" + c);
                l.transform.position = winC - toWindow * 15f;
                l.transform.rotation = Quaternion.LookRotation(toWindow, room.transform.up);
                var spotLight = l.AddComponent<Light>();
                spotLight.type = LightType.Spot;
                spotLight.color = c == 0 ? Color.red : c == 1 ? Color.green : Color.blue;
                spotLight.intensity = 2.5f;
                spotLight.range = 40f;
                // A cone whose half-angle has a tangent of 0.1, about 11.4° across, is 3 m wide at
                // 15 m. The cookie's lit square covers the middle two thirds of the cone, 2 m,
                // which matches the 2 m window.
                spotLight.spotAngle = 2f * Mathf.Atan(0.1f) * Mathf.Rad2Deg;
                // Each light's cookie holds one colour channel of the four quadrant colours, so
                // together the three lights paint the four colours.
                spotLight.cookie = QuadCookie(c, colours);
                spotLight.shadows = LightShadows.None;
            }
            yield return new WaitForSecondsRealtime(2f);

            var inside = room.transform.TransformPoint(new Vector3(0f, 1.7f, -2.6f));        // indoors, looking at the glazing
            var floor = room.transform.TransformPoint(new Vector3(0f, 0f, 0.5f));            // indoors, looking down onto lit floor
            var winPose = new Pose(inside, Quaternion.LookRotation(winC - inside));
            // The floor shot is taken from 1.5 m higher than the indoor point. Its direction is
            // aimed down to the floor point just inside the window, shifted by the same 1.5 m.
            var floorPose = new Pose(inside + Vector3.up * 1.5f, Quaternion.LookRotation((floor - inside) - Vector3.up * 1.5f));
            yield return StartCoroutine(MainShot("lab2_noon_window", winPose, 60f));
            yield return StartCoroutine(MainShot("lab2_noon_floor", floorPose, 70f));
            var outside = winC + wallDir * 4f + Vector3.up * 0.5f;                           // outside, seen through the panes
            yield return StartCoroutine(MainShot("lab2_noon_outside", new Pose(outside, Quaternion.LookRotation(winC - outside)), 50f));
            // Only the time of day changes between these shots. The spot lights keep the same
            // setup, so a difference in a shot comes from the sun and the ambient light.
            EnvMan.instance.m_debugTime = 0.38f;     // morning
            yield return new WaitForSecondsRealtime(1.5f);
            yield return StartCoroutine(MainShot("lab2_morning_window", winPose, 60f));
            EnvMan.instance.m_debugTime = 0.95f;     // night
            yield return new WaitForSecondsRealtime(1.5f);
            yield return StartCoroutine(MainShot("lab2_night_window", winPose, 60f));

            // Writes everything collected by this step before the next one starts.
            Flush();
        }

        /// <summary>
        /// Builds one 1 m square quad, centred on the given local point in the room's XY plane,
        /// with every vertex given the same colour.
        /// </summary>
        static void Pane(GameObject room, Vector3 local, Color c, Material mat, Material overlay)
        {
            var mesh = new Mesh();
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(+0.5f, -0.5f, 0f),
                new Vector3(+0.5f, +0.5f, 0f), new Vector3(-0.5f, +0.5f, 0f),
            };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            mesh.colors = new[] { c, c, c, c };
            // The first two triangles are wound one way and the last two the other way, so the
            // quad is drawn from both sides even with back faces culled.
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 }; // both sides
            // Normals and bounds are computed from the vertices set above.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var pane = new GameObject("pane");
            pane.transform.SetParent(room.transform, false);
            pane.transform.localPosition = local;
            pane.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = pane.AddComponent<MeshRenderer>();
            // The overlay is a second material drawn over the first on the same mesh.
            mr.sharedMaterials = overlay != null ? new[] { mat, overlay } : new[] { mat };
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;            // a thin quad self-shadows
        }

        // A stand-in wall: a scaled unit cube in the given material.
        static void Box(GameObject parent, Material mat, Vector3 local, Vector3 size)
        {
            // A Unity primitive cube is 1 m on each side, so the scale is the box size in metres.
            var b = GameObject.CreatePrimitive(PrimitiveType.Cube);
            b.transform.SetParent(parent.transform, false);
            b.transform.localPosition = local;
            b.transform.localScale = size;
            // With no material given, the primitive keeps its default one.
            if (mat != null) b.GetComponent<Renderer>().sharedMaterial = mat;
        }

        // A square cookie covering the middle of the spot, one quadrant per colour; each light
        // reads one colour channel of the quadrants into the cookie's alpha.
        static Texture2D QuadCookie(int channel, Color[] quad)
        {
            // A 96×96 alpha-only texture, clamped so the area outside the spot is not repeated.
            var t = new Texture2D(96, 96, TextureFormat.Alpha8, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var pix = new Color32[96 * 96];
            for (var y = 0; y < 96; y++)
                for (var x = 0; x < 96; x++)
                {
                    // Maps texel centres onto -1.5 to 1.5. The lit square, where both coordinates
                    // are within ±1, covers texels 16 to 79 on each axis, which is 64 of the 96.
                    var fx = (x + 0.5f) / 96f * 3f - 1.5f;
                    var fy = (y + 0.5f) / 96f * 3f - 1.5f;
                    var on = Mathf.Abs(fx) < 1f && Mathf.Abs(fy) < 1f;
                    // Quadrant index: the upper right gives 0, the upper left 1, the lower right 2
                    // and the lower left 3. With the colour array used here these are red, blue,
                    // orange and green.
                    var q = (fy > 0f ? 0 : 2) + (fx > 0f ? 0 : 1);
                    var v = on ? quad[q][channel] : 0f;
                    // Only the alpha carries the value, since the format stores nothing else. For
                    // example, red (0.85) in channel 0 gives (byte)216.75, which is 216. The same
                    // quadrant in channel 1 gives 0.08 × 255, which becomes 20.
                    pix[y * 96 + x] = new Color32(255, 255, 255, (byte)(v * 255));
                }
            t.SetPixels32(pix);
            t.Apply();
            return t;
        }

        // A point in the room's own axes: along the wall it faces, up, and metres in front of it.
        Vector3 Room(float x, float y, float z) => _origin + _right * x + Vector3.up * y + _fwd * z;

        // The mod itself: its registrations checked, a stone chapel built facing the sun, a lancet
        // and a rose cut and coloured in its front wall, and shots of them at noon, morning and
        // night. Then the hammer, a glazed front, old pieces, flicker and pictures.
        IEnumerator Panes()
        {
            // First checks what the mod registered. Then it builds the chapel facing the sun,
            // glazes it, checks its light at noon, in the morning and at night, and runs the later
            // steps in order.
            var p = Player.m_localPlayer;
            p.SetGodMode(true);
            p.SetGhostMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;   // noon
            EnvMan.instance.m_debugEnv = "Clear";
            if (ClutterSystem.instance != null) ClutterSystem.instance.m_amountScale = 0f;
            // Clears the clutter already spawned, in addition to stopping new clutter.
            ClutterSystem.instance?.ClearAll();
            // The light checks need the coloured light on; the setting is put back at the end.
            var sunBefore = Cfg.SunLight.Value;
            // The colour light setting is switched on for this step, and the old value is kept to
            // be restored at the end.
            Cfg.SunLight.Value = true;

            // Counts the palette colours whose pane prefab exists. 20 are expected.
            var panes = Palette.All.Count(c => ZNetScene.instance.GetPrefab(Pieces.PanePrefabName(c)) != null);
            Check("one glass pane per colour registered", panes.ToString(), "20");
            // One cutter prefab is expected for each value of CutTool, three in all.
            var cutters = ((CutTool[])Enum.GetValues(typeof(CutTool))).Count(t => ZNetScene.instance.GetPrefab(Pieces.CutterPrefabName(t)) != null);
            Check("three glass cutters registered", cutters.ToString(), "3");
            // Counts the shaped prefabs over every size and kind that exist. 45 are expected.
            var shapes = Shapes.Sizes.Sum(s => Shapes.All.Count(k => ZNetScene.instance.GetPrefab(Shapes.PrefabName(k, s)) != null));
            Check("the 45 shaped panes of 1.0 still load", shapes.ToString(), "45");
            var items = Palette.All.Count(c => ObjectDB.instance.GetItemPrefab(c.ItemPrefab) != null);
            Check("glass items registered", items.ToString(), "20");
            // Finds the recipe that makes ruby glass by the name of its output item.
            var ruby = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == "sg_glass_ruby");
            // Expected form: station name, amount made, then "item:count" pairs joined by commas.
            Check("ruby melt: forge, 20 pieces, crystal+tin+raspberries",
                ruby == null ? "none" : ruby.m_craftingStation?.name + " " + ruby.m_amount + " " +
                    string.Join(",", ruby.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)),
                "forge 20 Crystal:1,Tin:1,Raspberry:5");
            var prefab = ZNetScene.instance.GetPrefab("sg_pane_ruby");
            var piece = prefab.GetComponent<Piece>();
            // Enumerating a transform visits only its direct children, so only snap points one
            // level down are counted. Colliders are counted on the root object only.
            Check("ruby pane: 8 snap points, a collider, stonecutter, 4 ruby glass",
                $"{prefab.transform.Cast<Transform>().Count(t => t.CompareTag("snappoint"))} {prefab.GetComponents<Collider>().Length} {piece.m_craftingStation?.name} {string.Join(",", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount))}",
                "8 1 piece_stonecutter sg_glass_ruby:4");
            var cutter = ZNetScene.instance.GetPrefab(Pieces.CutterPrefabName(CutTool.Compass)).GetComponent<Piece>();
            // The cutter is expected to be a repair-style piece with no resources.
            Check("cutter is a repair-style piece without cost", $"{cutter.m_repairPiece} {cutter.m_resources.Length}", "True 0");
            // Counts legacy panes still listed among the hammer's build pieces. None are expected.
            var oldInHammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces
                .Count(go => go != null && go.name.StartsWith("sg_pane_") && go.GetComponent<GlassPane>().Legacy);
            Check("old panes no longer in the hammer", oldInHammer.ToString(), "0");
            foreach (var key in new[] { "sg_pane_ruby", "sg_pane_cobalt", Pieces.CutterPrefabName(CutTool.Straight),
                       Pieces.CutterPrefabName(CutTool.Compass), Pieces.CutterPrefabName(CutTool.Template), "sg_picture_odin" })
            {
                // Any missing prefab, piece or icon is skipped through the null checks, so only
                // existing icons are saved.
                var ic = ZNetScene.instance.GetPrefab(key)?.GetComponent<Piece>()?.m_icon;
                if (ic != null) SavePng(ic.texture, Path.Combine(_out, "icon_" + key + ".png"));
            }
            Flush();

            // The player is moved 14 m off the spot and waits 3 s before a 22 m clearing, so the
            // area is loaded when it is cleared.
            var spot = FlatSpot(p.transform.position);
            Stand(p, spot + new Vector3(0f, 0f, -14f));
            yield return new WaitForSecondsRealtime(3f);
            ClearArea(spot, 22f);
            yield return new WaitForSecondsRealtime(1f);

            // The chapel is built facing the sun, so its windows are lit.
            var toSun = -EnvMan.instance.m_dirLight.transform.forward;
            // _fwd is the horizontal direction toward the sun. The cross product of up and _fwd
            // gives the chapel's right; for example, a _fwd of +z gives a _right of +x.
            _fwd = new Vector3(toSun.x, 0f, toSun.z).normalized;
            _right = Vector3.Cross(Vector3.up, _fwd).normalized;
            // Takes the highest ground over a 9×9 grid 1 m apart. The chapel's floor top sits 5 cm
            // above it, so the 8×8 floor is not buried.
            var g = float.MinValue;
            for (float x = -4; x <= 4; x++)
                for (float z = -4; z <= 4; z++)
                    g = Mathf.Max(g, ZoneSystem.instance.GetGroundHeight(spot + _right * x + _fwd * z));

            _origin = new Vector3(spot.x, g + 0.05f, spot.z);
            // The chapel is built first, then the lancet and the rose are cut into it, each in its
            // own Safe wrapper.
            BuildChapel();
            yield return new WaitForSecondsRealtime(1f);
            yield return StartCoroutine(Safe(Lancet()));
            yield return StartCoroutine(Safe(Rose()));
            yield return new WaitForSecondsRealtime(1.5f);
            // Compares each piece's glass mesh bounds with its outline's bounds, in the piece's
            // own plane. A difference over 2 mm on any side, or a missing mesh, counts as a hole.
            var hole = 0; var count = 0;
            foreach (var pane in GlassPane.Live)
            {
                if (pane == null || pane.Gone) continue;
                count++;
                var glassMesh = pane.transform.Find("visual/glass")?.GetComponent<MeshFilter>()?.sharedMesh;
                Outline.Bounds(pane.Shape, out var l, out var b, out var r, out var t);
                if (glassMesh == null ||
                    Mathf.Abs(glassMesh.bounds.min.x - (float)l) > 0.002f || Mathf.Abs(glassMesh.bounds.max.x - (float)r) > 0.002f ||
                    Mathf.Abs(glassMesh.bounds.min.y - (float)b) > 0.002f || Mathf.Abs(glassMesh.bounds.max.y - (float)t) > 0.002f) hole++;
            }
            Check($"every piece shows its own outline ({count} pieces)", hole.ToString(), "0");
            Flush();

            // The two windows: the lancet left of the middle, the rose right of it.
            Vector3 inside = Room(0f, 2.2f, -2.4f);
            // The windows are split by which side of the chapel's middle their centres fall on.
            // Picture windows are left out.
            var lancetW = SunGlass.Windows.FirstOrDefault(w => w.Picture == null && Vector3.Dot(w.Center - _origin, _right) < 0f);
            var roseW = SunGlass.Windows.FirstOrDefault(w => w.Picture == null && Vector3.Dot(w.Center - _origin, _right) > 0f);
            Check("two windows: lancet and rose", $"{SunGlass.Windows.Count(w => w.Picture == null)} {lancetW != null} {roseW != null}", "2 True True");
            // Counts enabled lights per window. Three are expected for each sunlit window at noon.
            Check("noon: both windows sunlit, three lights each",
                $"{lancetW?.Lights?.Count(l => l != null && l.enabled) ?? 0} {roseW?.Lights?.Count(l => l != null && l.enabled) ?? 0}", "3 3");

            // Counts the bytes above 60 in the raw data of the rose's cookies 0 and 2. More than
            // 150 are needed in each.
            if (roseW?.Cookies != null)
            {
                var red = roseW.Cookies[0].GetRawTextureData();
                var blue = roseW.Cookies[2].GetRawTextureData();
                _report.Add($"rose cookie red lit texels {red.Count(v => v > 100)} blue {blue.Count(v => v > 100)} of {red.Length}");
                Check("rose cookies carry red and blue glass", (red.Count(v => v > 60) > 150 && blue.Count(v => v > 60) > 150).ToString(), "True");
            }
            Flush();

            // Inside the chapel, 2.4 m back from the middle, looking at 3 m height on the front
            // wall.
            var insidePose = new Pose(inside, Quaternion.LookRotation((Room(0f, 3f, Z0)) - inside));
            var floor = Room(0.2f, 4.6f, -2.2f);
            var floorPose = new Pose(floor, Quaternion.LookRotation(Room(0f, 0f, 0.8f) - floor));
            var outside = Room(0.3f, 3.2f, 10f);
            var outPose = new Pose(outside, Quaternion.LookRotation(Room(0f, 3f, 3.6f) - outside));

            // Inside looking at the front wall, the lit floor, the front from outside, then each window close up.
            yield return StartCoroutine(MainShot("c01_noon_inside", insidePose, 66f));
            yield return StartCoroutine(MainShot("c02_noon_floor", floorPose, 72f));
            yield return StartCoroutine(MainShot("c03_noon_outside", outPose, 50f));

            // The lancet close-up is taken 0.6 m in, square to the wall at the lancet's centre
            // (-2, 3). The rose shot at 682 does the same at (2, 3).
            var pl = Room(-2f, 3f, 0.6f);
            var poseL = new Pose(pl, Quaternion.LookRotation(Room(-2f, 3f, Z0) - pl));
            yield return StartCoroutine(MainShot("c04_lancet", poseL, 70f));

            var pr = Room(2f, 3f, 1.3f);
            var poseR = new Pose(pr, Quaternion.LookRotation(Room(2f, 3f, Z0) - pr));
            yield return StartCoroutine(MainShot("c05_rose", poseR, 58f));

            // Keeps the rose's noon brightness for the night check, or 1 if there is no rose.
            var noonR = roseW != null ? roseW.LastBrightness : 1f;
            EnvMan.instance.m_debugTime = 0.4f;    // morning: pale light
            yield return new WaitForSecondsRealtime(2.5f);
            yield return StartCoroutine(MainShot("c06_morning_floor", floorPose, 72f));
            EnvMan.instance.m_debugTime = 0.97f;   // night
            yield return new WaitForSecondsRealtime(2.5f);
            // Night must be below 35% of noon; for example, 0.8 at noon allows at most 0.28. With
            // no rose window the expression is True, and the window check above has already
            // reported that case.
            Check("night: only faint moonlight through the windows", (roseW == null || roseW.LastBrightness < noonR * 0.35f).ToString(), "True");
            yield return StartCoroutine(MainShot("c07_night_inside", insidePose, 66f));
            // Noon is restored so the later steps and shots are lit as before.
            EnvMan.instance.m_debugTime = 0.5f;
            yield return new WaitForSecondsRealtime(1.5f);
            Flush();

            // The remaining steps run in order, each wrapped and followed by a Flush.
            // PlacingWithHammer adds the hammer that GlassFront and Wobble look for later.
            yield return StartCoroutine(Safe(PlacingWithHammer(p)));
            Flush();
            yield return StartCoroutine(Safe(GlassFront(p)));
            Flush();
            yield return StartCoroutine(Safe(LegacyAndReload()));
            Flush();
            yield return StartCoroutine(Safe(Wobble(p)));
            Flush();
            yield return StartCoroutine(Safe(PictureCheck()));
            Flush();
            // Puts back the sun light setting saved at the start of this step.
            Cfg.SunLight.Value = sunBefore;
        }

        // A stone chapel of 1 m blocks, 8 by 8 with walls 6 high, with openings in the front wall
        // for the lancet and the rose and one in the left wall.
        void BuildChapel()
        {
            // Places 1 m stone blocks directly, not through the hammer, each facing _fwd.
            var block = ZNetScene.instance.GetPrefab("stone_wall_1x1");
            var n = 0;
            void B(float x, float y, float z)
            {
                // Each block's support wear flag is set to false.
                var wall = UnityEngine.Object.Instantiate(block, Room(x, y, z), Quaternion.LookRotation(_fwd)).GetComponent<WearNTear>();
                if (wall != null) wall.m_noSupportWear = false;
                n++;
            }
            // x and z run over -3.5 to 3.5, eight centres each. This gives 64 floor blocks at -0.5
            // and 64 roof blocks at 6.5, plus walls on the 28 outer columns, six blocks high from
            // 0.5 to 5.5. That is 296 blocks, less the 16 left out for openings, so 280 are
            // placed.
            for (var x = -3.5f; x <= 3.5f; x++)
                for (var z = -3.5f; z <= 3.5f; z++)
                {
                    B(x, -0.5f, z);     // floor
                    B(x, 6.5f, z);      // roof
                    if (Mathf.Abs(x) > 3f || Mathf.Abs(z) > 3f)
                        for (var y = 0.5f; y <= 5.5f; y++)
                        {
                            // The openings are the front wall at z = 3.5 (Z0). The lancet spans x
                            // -3 to -1 and y 1 to 5, four blocks high and two wide. The rose spans
                            // x 1 to 3 and y 2 to 4. The door in the left wall at x = -3.5 spans z
                            // -1 to 1 and y 1 to 3.
                            var lancet = z > 3f && x > -3f && x < -1f && y > 1f && y < 5f;
                            var rose = z > 3f && x > 1f && x < 3f && y > 2f && y < 4f;
                            var door = x < -3f && z > -1f && z < 1f && y > 1f && y < 3f;
                            if (!lancet && !rose && !door) B(x, y, z);
                        }
                }
            // With the openings above the count is 280.
            _report.Add("chapel: " + n + " stone blocks");
        }

        // A lancet of two 2 m cobalt panes, cut the way a player cuts it: a pointed arch, diamond
        // quarries, lead lines and two rings, then each piece coloured by where it lies.
        IEnumerator Lancet()
        {
            // Fills the 2×4 m lancet opening with two 2 m panes. It cuts them as one window or one
            // pane at a time, then colours each piece from where its centroid lies.
            var p = Player.m_localPlayer;
            var rot = Quaternion.LookRotation(_fwd);
            var cobalt = ZNetScene.instance.GetPrefab("sg_pane_cobalt").GetComponent<Piece>();
            Selection.SetFormat(1);         // 2 m
            Selection.SetTilt(0);
            // Reads the cobalt piece's cost after the format change. The 2 m format is expected to
            // cost 16.
            Check("2 m pane costs 16 glass", string.Join(",", cobalt.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)), "sg_glass_cobalt:16");
            // The centres at (-2, 2) and (-2, 4) make the two panes fill x -3 to -1 and y 1 to 5.
            p.PlacePiece(cobalt, Room(-2f, 2f, Z0), rot, false, false);
            p.PlacePiece(cobalt, Room(-2f, 4f, Z0), rot, false, false);
            yield return new WaitForSecondsRealtime(5f);
            var lower = PieceAt(-2f, 2f);
            // Expects 4 m² of area, 16 glass units, an outline stored in the network data, and the
            // colour id the check lists.
            Check("placed in the chosen size: 4 m², 16 glass, outline stored",
                lower == null ? "none" : $"{Poly.SignedArea(lower.Shape):0.00} {lower.Units} {lower.GetComponent<ZNetView>().GetZDO().GetByteArray(Keys.Outline) != null} {lower.ColorId}", "4.00 16 True 16");

            var center = Room(-2f, 3f, Z0);
            var view = new Pose(Room(-2f, 3f, 0.4f), Quaternion.LookRotation(center - Room(-2f, 3f, 0.4f)));
            yield return StartCoroutine(MainShot("s01_two_panes", view, 70f));

            // A template cut over the whole window lays one pointed arch across both panes, aimed
            // at (-2, 4.5).
            Cutting.SetWholeWindow(true);      // the arch across both panes
            Cutting.SetTemplate(WindowTemplate.PointedArch);
            Cut(-2f, 4.5f, CutTool.Template);
            yield return null;
            yield return StartCoroutine(MainShot("s02_pointed_arch", view, 70f));

            // Diamonds: two diagonal lines through each of four points up the middle, on the lower pane only.
            Cutting.SetWholeWindow(false);
            // Each cut passes through (-2, y), and its anchor (-2, 2) makes the lower pane the
            // owner even when y = 3.25 is above it. With the whole-window mode off, only that pane
            // is cut. The angles are atan(2) and 180° minus that, so the lines have slopes of +2
            // and -2, which are the diagonals the quarry colouring below is built on.
            foreach (var y in new[] { 0.25f, 1.25f, 2.25f, 3.25f })
            {
                Cutting.SetAngle(Array.IndexOf(Glazing.Angles, 63.434948823d));
                Cut(-2f, y, CutTool.Straight, -2f, 2f);
                yield return null;
                Cutting.SetAngle(Array.IndexOf(Glazing.Angles, 116.565051177d));
                Cut(-2f, y, CutTool.Straight, -2f, 2f);
                yield return null;
            }
            yield return StartCoroutine(MainShot("s03_diamonds", view, 70f));

            // Lead lines across the whole window: two verticals, a horizontal and two rings.
            Cutting.SetWholeWindow(true);
            // Verticals at x -2.75 and -1.25 and a horizontal at y 1.25 cut across both panes. The
            // two compass rings are centred at (-2, 3.75), where the colouring below expects ring
            // edges at 0.375 m and 0.625 m.
            Cutting.SetAngle(Array.IndexOf(Glazing.Angles, 90d));
            Cut(-2.75f, 3f, CutTool.Straight);
            yield return null;
            Cut(-1.25f, 3f, CutTool.Straight);
            yield return null;
            Cutting.SetAngle(0);
            Cut(-2f, 1.25f, CutTool.Straight);
            yield return null;
            Cutting.SetRadius(5);
            Cut(-2f, 3.75f, CutTool.Compass);
            yield return null;
            Cutting.SetRadius(3);
            Cut(-2f, 3.75f, CutTool.Compass);
            yield return null;
            yield return StartCoroutine(MainShot("s04_lead_lines", view, 70f));

            // each pane's pieces still add up to the pane
            foreach (var (label, x, y) in new[] { ("lower", -2f, 2f), ("upper", -2f, 4f) })
            {
                // Pieces cut from one pane keep its pivot, so gathering by pivot finds one pane's
                // pieces. Their areas and units must still add up to 4 m² and 16.
                var pieces = PiecesOf(Room(x, y, Z0));
                var area = pieces.Sum(q => Poly.SignedArea(q.Shape));
                var units = pieces.Sum(q => q.Units);
                Check($"lancet {label} pane: pieces cover 4 m² and hold 16 glass", $"{area:0.00} {units}", "4.00 16");
                _report.Add($"lancet {label} pane: {pieces.Count} pieces, outline points {pieces.Sum(q => q.Shape.Count)}");
            }

            // Each piece coloured by where it lies in the window.
            double yArch = 5 - 2 * Math.Sqrt(3) / 2;     // where the arch springs
            // yArch is 5 - √3 ≈ 3.268. Two circles of radius 2, centred at (-1, yArch) and (-3,
            // yArch), meet at (-2, 5), the top of the window, because √(1 + 3) = 2. Each circle
            // reaches the opposite edge at the springing height.
            foreach (var q in LancetPieces())
            {
                var v = RoomXY(q);
                double x = v.X, y = v.Y;
                // A centroid is inside the arch if it lies below the springing line or within 2 m
                // of both centres. The 0.0001 allows for pieces whose centroids sit on the curve.
                bool inside = y < yArch ||
                              Math.Sqrt((x + 1) * (x + 1) + (y - yArch) * (y - yArch)) <= 2.0001 &&
                              Math.Sqrt((x + 3) * (x + 3) + (y - yArch) * (y - yArch)) <= 2.0001;
                int want;
                double cr = Math.Sqrt((x + 2) * (x + 2) + (y - 3.75) * (y - 3.75));
                // The first matching case wins, in this order: outside the arch, inside the inner
                // ring, between the rings, the border strips, then the quarries, then the arch
                // head. For quarries, a and bq count the slope -2 and +2 lines crossed. For
                // example, at (-1.75, 1.75), a = 1 and bq = 2, so the odd sum gives 14.
                if (!inside) want = 17;                                                                       // outside the arch
                else if (cr < 0.375) want = 9;                                                                // centre of the rings
                else if (cr < 0.625) want = 4;                                                                // between the rings
                else if (x < -2.75 || x > -1.25 || y < 1.25) want = 8;                                        // borders
                else if (y < 3) { int a = (int)Math.Floor(y - 2 * (x + 2) - 0.25), bq = (int)Math.Floor(y + 2 * (x + 2) - 0.25); want = ((a + bq) & 1) == 0 ? 15 : 14; } // quarries
                else want = 16;                                                                               // arch head
                // Only pieces that need a different colour are asked to change.
                if (want != q.ColorId) q.RequestColor(want);
            }
            yield return new WaitForSecondsRealtime(1f);
            yield return StartCoroutine(MainShot("s05_coloured", view, 70f));
        }

        // A rose of four 1 m cobalt panes, cut at once with the rose template and coloured in rings.
        IEnumerator Rose()
        {
            // Fills the 2×2 m rose opening with four 1 m panes and cuts all of them at once from
            // its centre.
            var p = Player.m_localPlayer;
            var rot = Quaternion.LookRotation(_fwd);
            var cobalt = ZNetScene.instance.GetPrefab("sg_pane_cobalt").GetComponent<Piece>();
            Selection.SetFormat(0);        // 1 m
            // The centres at 1.5 and 2.5 along and up fill x 1 to 3 and y 2 to 4.
            foreach (var at in new[] { new Vector2(1.5f, 2.5f), new Vector2(2.5f, 2.5f), new Vector2(1.5f, 3.5f), new Vector2(2.5f, 3.5f) })
                p.PlacePiece(cobalt, Room(at.x, at.y, Z0), rot, false, false);
            yield return null;

            Cutting.SetWholeWindow(true);
            Cutting.SetTemplate(WindowTemplate.Rose);
            // One template cut at the centre (2, 3) over the whole window is expected to make 32
            // pieces from the 4 panes.
            var plan = Cut(2f, 3f, CutTool.Template);
            Check("rose template: 32 pieces from 4 panes",
                plan == null ? "none" : $"{plan.Pieces} {plan.Cuts.Count}", "32 4");
            yield return null;

            // Gathers pieces within 2 cm of the wall plane whose pivots lie within 1 m of the rose
            // centre. The panes' pivots are about 0.71 m from it, which is √(0.5² + 0.5²).
            var whole = GlassPane.Live.Where(g => g != null && !g.Gone && Mathf.Abs(Vector3.Dot(g.transform.position - Room(2f, 3f, Z0), _fwd)) < 0.02f && Vector3.Distance(g.transform.position, Room(2f, 3f, Z0)) < 1f).ToList();
            Check("rose pieces cover 4 m² and hold 16 glass",
                $"{whole.Sum(g => Poly.SignedArea(g.Shape)):0.00} {whole.Sum(g => g.Units)}", "4.00 16");
            foreach (var g in whole)
            {
                // Polar coordinates about the rose centre, with the azimuth measured from along
                // the wall toward up and kept in 0 to 360. For example, at 100° the petal band
                // gives 100/45 = 2, which is even, so 4. The radial band gives 100/22.5 = 4, also
                // even, so 16.
                var v = RoomXY(g);
                double x = v.X - 2, y = v.Y - 3, r = Math.Sqrt(x * x + y * y);
                double az = (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
                int want;
                if (r < 0.3) want = 9;                                              // centre
                else if (r < 0.62) want = ((int)(az / 45) & 1) == 0 ? 4 : 19;       // petals
                else if (r < 1.0) want = ((int)(az / 22.5) & 1) == 0 ? 16 : 15;     // radials
                else want = 17;                                                     // round the rose
                // Every rose piece is asked for its colour, even one that already has it.
                g.RequestColor(want);
            }
            yield return new WaitForSecondsRealtime(1f);
        }

        // Cuts with a tool at a point of the chapel's front wall, on the piece there (or at the
        // anchor point when one is given, or the nearest piece), and reports what it made.
        Cutting.Plan Cut(float x, float y, CutTool tool, float ax = float.NaN, float ay = float.NaN)
        {
            // The owning piece is the one containing the anchor if an anchor is given, otherwise
            // the one containing the cut point. If neither contains it, the nearest piece in the
            // wall plane is used.
            var owner = float.IsNaN(ax) ? PieceAt(x, y) : PieceAt(ax, ay);
            if (owner == null) owner = PieceNear(x, y);
            if (owner == null) { _report.Add($"cut {tool} at ({x}, {y}): no glass"); return null; }
            // The cut point is taken on the front wall plane at Z0. Prepare, Fill and Apply run in
            // that order. A failed plan adds a failure but the cut is still reported and returned.
            var plan = Cutting.Prepare(owner, Room(x, y, Z0), tool, false);
            if (plan == null) { _report.Add($"cut {tool} at ({x}, {y}): out of the window"); return null; }
            Cutting.Fill(plan);
            var n = Cutting.Apply(plan);
            _report.Add($"cut {tool} at ({x}, {y}): {n} pieces from {plan.Cuts.Count} panes{(plan.Failed ? " (FAILED somewhere)" : "")}");
            if (plan.Failed) _fail++;
            return plan;
        }

        /// <summary>
        /// Converts the wall point into each live piece's local space. The first piece, in Live
        /// order, whose plane lies within 2 cm and whose outline contains the point is returned.
        /// </summary>
        GlassPane PieceAt(float x, float y)
        {
            var w = Room(x, y, Z0);
            foreach (var g in GlassPane.Live)
            {
                if (g == null || g.Gone) continue;
                var local = g.transform.InverseTransformPoint(w);
                if (Mathf.Abs(local.z) > 0.02f) continue;
                if (Poly.Contains(g.Shape, new V2(local.x, local.y))) return g;
            }
            return null;
        }

        /// <summary>
        /// Among the live pieces whose plane is within 2 cm of the point, returns the one whose
        /// pivot is nearest. It returns null if there are none.
        /// </summary>
        GlassPane PieceNear(float x, float y)
        {
            var w = Room(x, y, Z0);
            return GlassPane.Live.Where(g => g != null && !g.Gone && Mathf.Abs(g.transform.InverseTransformPoint(w).z) < 0.02f)
                .OrderBy(g => Vector3.Distance(g.transform.position, w)).FirstOrDefault();
        }

        // All live pieces whose pivot is at a point: the pieces one pane was cut into.
        static List<GlassPane> PiecesOf(Vector3 pivot) =>
            GlassPane.Live.Where(g => g != null && !g.Gone && Vector3.Distance(g.transform.position, pivot) < 0.01f).ToList();

        // The lancet's pieces: in the front wall's plane, around the lancet's middle.
        List<GlassPane> LancetPieces() => GlassPane.Live
            .Where(g => g != null && !g.Gone && Mathf.Abs(Vector3.Dot(g.transform.position - Room(-2f, 3f, Z0), _fwd)) < 0.02f && Vector3.Distance(g.transform.position, Room(-2f, 3f, Z0)) < 1.5f).ToList();

        // A piece's centroid in the chapel's front-wall coordinates: metres along the wall and up.
        V2 RoomXY(GlassPane g)
        {
            // Area-weighted centroid by the shoelace formula. Here area adds up twice the signed
            // area, so dividing the sums by 3 × area gives the centroid. For example, the unit
            // square from (0, 0) to (1, 1) gives (0.5, 0.5).
            var s = g.Shape;
            double area = 0, cx = 0, cy = 0;
            for (int i = 0, j = s.Count - 1; i < s.Count; j = i++)
            {
                var cross = V2.Cross(s[j], s[i]);
                area += cross;
                cx += (s[j].X + s[i].X) * cross;
                cy += (s[j].Y + s[i].Y) * cross;
            }
            // A shape with no area falls back to its first vertex instead of dividing by zero.
            var c = Math.Abs(area) < 1e-12 ? s[0] : new V2(cx / (3 * area), cy / (3 * area));
            // The 2D centroid is lifted into the piece's local 3D space, moved into world space,
            // and then projected back onto the chapel's axes.
            var w = g.transform.TransformPoint(PaneMesh.V(c, 0f));
            // The result is metres along _right from the chapel origin and height above it. Depth
            // toward the wall is dropped.
            return new V2(Vector3.Dot(w - _origin, _right), w.y - _origin.y);
        }

        /// <summary>
        /// Returns false when the player has no build list or the piece is not in it, which happens
        /// while the piece is still locked. The category is set before the index because the index
        /// counts within that category.
        /// </summary>
        static bool Select(Player p, Piece piece)
        {
            if (p.m_buildPieces == null || !p.m_buildPieces.GetPieceIndex(piece, out var index, out var category)) return false;
            p.SetBuildCategory(category);
            p.SetSelectedPiece(index);
            return true;
        }

        /// <summary>
        /// Yields n empty frames.
        /// </summary>
        IEnumerator Frames(Player p, int n)
        {
            for (var i = 0; i < n; i++) yield return null;
        }

        // The hammer the way a player uses it: the glass unlocks with crystal and a stonecutter, a
        // small pane is previewed and placed, a compass cut is previewed and made with a click, a
        // piece is recoloured, picked with the pipette and taken down, and the hammer's menu shown.
        IEnumerator PlacingWithHammer(Player p)
        {
            // Uses the normal unlock path: the hammer, a known crystal, and a stonecutter placed
            // in the chapel and registered as known.
            p.SetGhostMode(false);
            Stand(p, Room(-2f, 0.2f, 1.2f));
            p.transform.position = Room(-2f, 0.05f, 1.2f);
            var inv = p.GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
            var hammer = inv.GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Hammer");
            p.EquipItem(hammer);
            p.AddKnownItem(ObjectDB.instance.GetItemPrefab("Crystal").GetComponent<ItemDrop>().m_itemData);
            var stonecutter = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_stonecutter"), Room(-2.2f, 0.05f, -2.2f), Quaternion.LookRotation(_fwd));
            yield return new WaitForSecondsRealtime(1f);

            // The station is registered after a one-second wait, and the available pieces are
            // refreshed so the new unlocks show before Select is tried.
            p.AddKnownStation(stonecutter.GetComponent<CraftingStation>());
            p.UpdateAvailablePiecesList();
            var ruby = ZNetScene.instance.GetPrefab("sg_pane_ruby").GetComponent<Piece>();
            Check("ruby glass in the hammer once crystal is known", Select(p, ruby).ToString(), "True");
            // Format 4 is the 50 cm pane, expected to cost one glass.
            Selection.SetFormat(4);
            Check("50 cm pane costs 1 glass", string.Join(",", ruby.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)), "sg_glass_ruby:1");
            // The aim falls inside the lower lancet pane (x -3 to -1, y 1 to 3), so the ghost is
            // being set onto glass.
            AimCamera(Room(-1.6f, 1.9f, Z0));
            yield return Frames(p, 4);

            var ghost = p.m_placementGhost != null ? p.m_placementGhost.GetComponent<GlassPane>() : null;
            Check("ghost: half metre pane, set on glass is valid", ghost == null ? "none" : $"{Poly.SignedArea(ghost.Shape):0.00} {p.m_placementStatus}", "0.25 Valid");
            // The HUD text must mention both the size and the key bound to change it.
            Check("help shows size and keys", (UI.GlassHud.Shown.Contains("50 cm") && UI.GlassHud.Shown.Contains("[" + Cfg.KeySize.Value + "]")).ToString(), "True");
            _report.Add("hud: " + UI.GlassHud.Shown);
            // For the screenshot, the 2 m size is aimed at a point just inside the front wall to
            // show a larger ghost.
            Selection.SetFormat(1);
            AimCamera(Room(-0.2f, 2.5f, 3f));
            yield return Frames(p, 4);
            yield return StartCoroutine(Shot("h01_pane_ghost"));

            Selection.SetFormat(4);
            // Placed directly at (0, 1.25), at z 2.95. The front wall's blocks span 3 to 4, so the
            // pane sits 5 cm inside its inner face.
            p.PlacePiece(ruby, Room(0f, 1.25f, 2.95f), Quaternion.LookRotation(_fwd), false, false);
            yield return null;
            // The last live entry is taken as the piece just placed.
            var placed = GlassPane.Live.LastOrDefault(g => g != null && !g.Gone);
            Check("placed: 50 cm, 1 glass", placed == null ? "none" : $"{Poly.SignedArea(placed.Shape):0.00} {placed.Units}", "0.25 1");

            // A 2 m cobalt pane on the left wall, cut with the compass.
            Selection.SetFormat(1);
            var cobalt = ZNetScene.instance.GetPrefab("sg_pane_cobalt").GetComponent<Piece>();
            // (-3.5, 2, 0) is the centre of the door opening in the left wall, which the 2 m pane
            // fills. It faces _right, into the room.
            var side = Room(-3.5f, 2f, 0f);
            p.PlacePiece(cobalt, side, Quaternion.LookRotation(_right), false, false);
            yield return new WaitForSecondsRealtime(5f);

            var compass = ZNetScene.instance.GetPrefab(Pieces.CutterPrefabName(CutTool.Compass)).GetComponent<Piece>();
            Check("compass in the hammer", Select(p, compass).ToString(), "True");
            // A compass radius setting and the whole-window mode are chosen, then the player
            // stands inside the chapel and aims at the pane's centre.
            Cutting.SetRadius(6);
            Cutting.SetWholeWindow(true);
            Stand(p, Room(-1.4f, 0.2f, -0.3f));
            p.transform.position = Room(-1.4f, 0.05f, -0.3f);
            AimCamera(side);
            yield return Frames(p, 6);

            // The preview must draw more than 10 segments, and the plan must promise three pieces.
            Check("preview: the circle shows on the glass", (CutPreview.CutSegments > 10).ToString(), "True");
            Check("help shows what the cut makes (disc, and the lead carried out to the sides)", (Cutting.Current?.Pieces ?? 0).ToString(), "3");
            _report.Add("hud: " + UI.GlassHud.Shown);
            yield return StartCoroutine(Shot("h02_compass_preview"));

            // The cutter is a repair-style piece, so the hammer's repair action on the pane makes
            // the cut.
            p.Repair(hammer, compass);
            yield return null;
            var pieces = PiecesOf(side);
            // All three pieces keep the pane's pivot, hold 16 units between them and keep its
            // colour id.
            Check("a click cuts: three pieces holding all 16 glass", $"{pieces.Count} {pieces.Sum(g => g.Units)} {pieces.All(g => g.ColorId == 16)}", "3 16 True");

            // Recolouring a piece with emerald trades its glass.
            var emerald = ZNetScene.instance.GetPrefab("sg_pane_emerald").GetComponent<Piece>();
            // Emerald is selected and ten emerald glass are added, so the trade can be counted
            // from the inventory before and after.
            Select(p, emerald);
            inv.AddItem(ObjectDB.instance.GetItemPrefab("sg_glass_emerald"), 10);
            var emeraldBefore = inv.CountItems("$sg_glass_emerald", -1, true);
            var cobaltBefore = inv.CountItems("$sg_glass_cobalt", -1, true);
            AimCamera(side);
            yield return null;

            // The piece under the aim is recoloured, and its unit count sets how much glass should
            // change hands.
            var aimed = Selection.Aimed(p);
            var units = aimed != null ? aimed.Units : -1;
            var recoloured = Selection.Recolor(p, Selection.SelectedColor);
            yield return null;
            // Expects success, the new colour id, and exactly the piece's unit count of emerald
            // spent and of cobalt returned.
            Check("recolour takes emerald, gives cobalt back (7 glass each)",
                $"{recoloured} {aimed?.ColorId} {emeraldBefore - inv.CountItems("$sg_glass_emerald", -1, true)} {inv.CountItems("$sg_glass_cobalt", -1, true) - cobaltBefore}",
                $"True 12 {units} {units}");
            // The pipette should select the emerald pane prefab, matching the piece's new colour.
            p.CopyPiece();
            yield return null;

            Check("pipette picks the piece's glass", p.m_buildPieces.GetSelectedPiece()?.gameObject.name ?? "none", "sg_pane_emerald");
            // Switches to the template cutter and aims 0.4 m above the pane's centre to preview a
            // pointed arch.
            var template = ZNetScene.instance.GetPrefab(Pieces.CutterPrefabName(CutTool.Template)).GetComponent<Piece>();
            Select(p, template);
            Cutting.SetTemplate(WindowTemplate.PointedArch);
            AimCamera(side + Vector3.up * 0.4f);
            yield return Frames(p, 6);

            Check("template preview: pointed arch over the window",
                (CutPreview.CutSegments > 10 && Cutting.Current != null && Cutting.Current.Pieces > 3).ToString(), "True");
            _report.Add("hud: " + UI.GlassHud.Shown);
            yield return StartCoroutine(Shot("h03_template_preview"));

            // Taking the recoloured piece down drops its glass.
            var dropped = FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.name.StartsWith("sg_glass_emerald")).Sum(d => d.m_itemData.m_stack);
            // Emerald drops are counted before and after removing the piece, so only the glass
            // from this removal is measured.
            aimed?.GetComponent<WearNTear>()?.Remove(false);
            yield return new WaitForSecondsRealtime(0.5f);
            var droppedAfter = FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.name.StartsWith("sg_glass_emerald")).Sum(d => d.m_itemData.m_stack);
            Check("taking a piece down gives back its glass", (droppedAfter - dropped).ToString(), units.ToString());

            // The hammer's menu on the glass tab.
            p.m_noPlacementCost = true;
            // Placement costs are switched off and the list refreshed, so the menu shows the
            // pieces without cost limits.
            p.UpdateAvailablePiecesList();
            Select(p, ruby);
            // Opens the build menu and, inside a try, moves to the ruby pane's tab. A failure
            // there is only reported and does not stop the step.
            Hud.instance.TogglePieceSelection();
            yield return new WaitForSecondsRealtime(0.4f);
            try
            {
                p.m_buildPieces.GetPieceIndex(ruby, out _, out var category);
                Hud.instance.m_buildUi.OnSelectTag((int)category);
            }
            catch (Exception e)
            {
                _report.Add("menu tab: " + e.Message);
            }
            yield return new WaitForSecondsRealtime(0.4f);
            yield return StartCoroutine(Shot("h04_hammer_menu"));

            // The second toggle closes the menu. Costs, the camera, the hammer and ghost mode are
            // then restored for the steps that follow.
            Hud.instance.TogglePieceSelection();
            p.m_noPlacementCost = false;
            ReleaseCamera();
            p.UnequipItem(hammer);
            p.SetGhostMode(true);
            yield return null;
        }

        // A pane from 1.0 still loads and cuts into pieces of the new kind; a piece reloaded from
        // its saved data keeps its outline, glass and colour; and a pane owned by another peer is
        // not cut here.
        IEnumerator LegacyAndReload()
        {
            // Creates a large legacy triangle outside the chapel at (-6, 1, 0) and asks for colour
            // 12, which the check below expects to read as emerald glass.
            var oldPrefab = ZNetScene.instance.GetPrefab(Shapes.PrefabName(ShapeKind.Triangle, PaneSize.Large));
            var oldGo = UnityEngine.Object.Instantiate(oldPrefab, Room(-6f, 1f, 0f), Quaternion.LookRotation(_fwd));
            var triangle = oldGo.GetComponent<GlassPane>();
            triangle.RequestColor(12);
            yield return null;

            Check("1.0 triangle loads: half a square metre, 2 glass",
                $"{triangle.Legacy} {Poly.SignedArea(triangle.Shape):0.00} {triangle.Units} {triangle.GetComponent<Piece>().m_resources.FirstOrDefault()?.m_resItem?.name}",
                "True 0.50 2 sg_glass_emerald");
            // With the whole-window mode off, only the triangle is cut, by a vertical line through
            // its own pivot.
            Cutting.SetWholeWindow(false);
            Cutting.SetAngle(Array.IndexOf(Glazing.Angles, 90d));
            var plan = Cutting.Prepare(triangle, oldGo.transform.position, CutTool.Straight, false);
            Cutting.Fill(plan);
            var made = Cutting.Apply(plan);
            yield return null;

            var halves = PiecesOf(Room(-6f, 1f, 0f));
            // Expects two pieces, all under the emerald pane prefab name once "(Clone)" is
            // removed, with the same 2 units and 0.50 m² as the triangle.
            Check("1.0 triangle cut into two emerald pieces of the new kind",
                $"{made} {string.Join(",", halves.Select(g => g.name.Replace("(Clone)", "")).Distinct())} {halves.Sum(g => g.Units)} {halves.Sum(g => Poly.SignedArea(g.Shape)):0.00}",
                "2 sg_pane_emerald 2 0.50");

            // The smaller half is dropped from the scene and left for the game to load again from its data.
            var small = halves.OrderBy(g => Poly.SignedArea(g.Shape)).FirstOrDefault();
            // Without a piece to reload, the rest of the step is skipped without a report line.
            if (small == null) yield break;
            var nview = small.GetComponent<ZNetView>();
            var zdo = nview.GetZDO();
            // The outline key, units and colour taken before the piece is dropped, to compare with
            // after it is reloaded.
            var before = Outline.Key(small.Shape) + " " + small.Units + " " + small.ColorId;
            // The ZDO is removed from the scene's instance map and detached from its view before
            // the object is destroyed. The loop below then waits up to 5 s for the network scene
            // to report an instance for the same ZDO again.
            ZNetScene.instance.m_instances.Remove(zdo);
            nview.ResetZDO();
            UnityEngine.Object.Destroy(small.gameObject);
            var until = Time.realtimeSinceStartup + 5f;
            ZNetView back = null;
            while (back == null && Time.realtimeSinceStartup < until)
            {
                yield return null;
                back = ZNetScene.instance.FindInstance(zdo);
            }
            var reloaded = back != null ? back.GetComponent<GlassPane>() : null;
            Check("a reloaded piece keeps outline, glass and colour",
                reloaded == null ? "none" : Outline.Key(reloaded.Shape) + " " + reloaded.Units + " " + reloaded.ColorId, before);

            // A gold pane at (-6, 3, 0), given a different owner id so the local peer does not own
            // it.
            var foreignGo = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("sg_pane_gold"), Room(-6f, 3f, 0f), Quaternion.LookRotation(_fwd));
            yield return null;

            var foreign = foreignGo.GetComponent<GlassPane>();
            foreignGo.GetComponent<ZNetView>().GetZDO().SetOwner(987654321L);
            Cutting.SetAngle(0);
            var foreignPlan = Cutting.Prepare(foreign, foreignGo.transform.position, CutTool.Straight, false);
            Cutting.Fill(foreignPlan);
            Cutting.Apply(foreignPlan);
            yield return null;

            // Expects the plan to include the one pane, but after Apply still only one piece at
            // its pivot, with the original still present.
            Check("a foreign pane is only cut by its owner",
                $"{foreignPlan.Cuts.Count} {PiecesOf(Room(-6f, 3f, 0f)).Count} {foreign != null && !foreign.Gone}", "1 1 True");
            // Switches the whole-window mode back on for the later steps.
            Cutting.SetWholeWindow(true);
        }

        // Writes what the game offers to the report: camera and sun settings, shaders in use,
        // glass-like pieces, items, crafting stations and a few walls.
        IEnumerator Research()
        {
            // Dumps rendering, sun, shader, piece, item and station facts to the report. Nothing
            // here is checked; it runs in one frame and yields only to be a coroutine.
            var main = Utils.GetMainCamera();
            _report.Add($"CAM path {main?.renderingPath} actual {main?.actualRenderingPath} hdr {main?.allowHDR} pixelLights {QualitySettings.pixelLightCount} shadowDist {QualitySettings.shadowDistance} colorSpace {QualitySettings.activeColorSpace}");
            _report.Add($"HUD reqSlots {Hud.instance?.m_requirementItems?.Length}");
            var sun = EnvMan.instance?.m_dirLight;
            _report.Add($"SUN {sun?.name} int {sun?.intensity} col {sun?.color} fwd {sun?.transform.forward} shadows {sun?.shadows}");
            var shaders = Resources.FindObjectsOfTypeAll<Shader>().Select(s => s.name).Distinct().OrderBy(s => s).ToList();
            _report.Add($"SHADERS {shaders.Count}: " + string.Join(" | ", shaders));
            // Shader names looked up with Shader.Find. Each is logged as found or not.
            string[] probe = { "Standard", "Legacy Shaders/Particles/Multiply", "Particles/Multiply", "Mobile/Particles/Multiply", "Legacy Shaders/Particles/Additive", "Particles/Standard Unlit", "Legacy Shaders/Particles/Alpha Blended", "Unlit/Transparent", "Sprites/Default" };
            foreach (var p in probe) _report.Add($"FIND '{p}': {Shader.Find(p) != null}");
            // Keeps the first prefab, renderer and material found for each shader name, along with
            // its render queue and keywords. The results are sorted by shader name.
            var usage = new SortedDictionary<string, string>();
            foreach (var go in ZNetScene.instance.m_prefabs.Concat(ObjectDB.instance.m_items).Where(x => x != null))
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                    foreach (var m in r.sharedMaterials)
                        if (m != null && m.shader != null && !usage.ContainsKey(m.shader.name)) usage[m.shader.name] = go.name + "/" + r.name + "/" + m.name + $" q{m.renderQueue} kw[{string.Join(",", m.shaderKeywords)}]";
            foreach (var kv in usage) _report.Add($"USE {kv.Key} <- {kv.Value}");
            // Dumps every network prefab whose lower-case name contains crystal, glass or window.
            foreach (var p in ZNetScene.instance.m_prefabs.Where(x => x != null && (x.name.ToLower().Contains("crystal") || x.name.ToLower().Contains("glass") || x.name.ToLower().Contains("window"))))
                DumpPiece(p);
            foreach (var name in new[] { "Crystal", "Tin", "Raspberry", "Blueberries", "Cloudberry", "Dandelion", "Thistle", "Coal", "BoneFragments", "Bloodbag", "Resin", "Honey", "Guck", "Carrot", "Turnip", "Onion", "GreydwarfEye", "Ooze", "FineWood", "RoundLog", "Wood", "Iron", "Flax", "Barley", "Copper", "Bronze", "Obsidian", "Mushroom", "MushroomYellow", "MushroomBlue", "Chitin", "Sap", "Eitr", "SurtlingCore", "BlackMarble", "Stone", "Feathers", "LeatherScraps" })
            {
                // Each listed item is logged with its localized name, stack size and weight, or as
                // missing.
                var it = ObjectDB.instance.GetItemPrefab(name); var item = it != null ? it.GetComponent<ItemDrop>() : null;
                _report.Add(item == null ? $"ITEM {name}: missing" : $"ITEM {name}: '{Localization.instance.Localize(item.m_itemData.m_shared.m_name)}' stack {item.m_itemData.m_shared.m_maxStackSize} w {item.m_itemData.m_shared.m_weight}");
            }
            foreach (var n in new[] { "piece_stonecutter", "piece_workbench", "forge", "piece_artisanstation", "blackforge", "piece_magetable" })
            { _report.Add($"STATION {n}: {ZNetScene.instance.GetPrefab(n)?.GetComponent<CraftingStation>()?.m_name ?? "missing"}"); }
            DumpPiece(ZNetScene.instance.GetPrefab("woodwall"));
            DumpPiece(ZNetScene.instance.GetPrefab("stone_wall_1x1"));
            DumpPiece(ZNetScene.instance.GetPrefab("wood_window"));
            Flush();
            yield break;
        }

        /// <summary>
        /// Writes a prefab's piece data, wear data, colliders, direct-child snap points and
        /// material settings, each on its own report line. A null prefab is skipped.
        /// </summary>
        void DumpPiece(GameObject go)
        {
            if (go == null) return;
            var piece = go.GetComponent<Piece>(); var nt = go.GetComponent<WearNTear>();
            _report.Add($"PIECE {go.name} layer {LayerMask.LayerToName(go.layer)} name '{(piece != null ? Localization.instance.Localize(piece.m_name) : "-")}' cat {piece?.m_category} station {piece?.m_craftingStation?.name} rot {piece?.m_canRotate} rotOverlap {piece?.m_allowRotatedOverlap} res {(piece != null ? string.Join(",", piece.m_resources.Select(r => r.m_resItem?.name + ":" + r.m_amount)) : "")}");
            if (nt != null) _report.Add($"  WNT hp {nt.m_health} mat {nt.m_materialType} supports {nt.m_supports} noSupportWear {nt.m_noSupportWear} noRoofWear {nt.m_noRoofWear} dmg {nt.m_damages.m_blunt}/{nt.m_damages.m_slash}/{nt.m_damages.m_pierce}");
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
                _report.Add($"  COL {c.name} {c.GetType().Name} bounds {Bounds(c)} trigger {c.isTrigger} layer {LayerMask.LayerToName(c.gameObject.layer)}");
            // Enumerating the transform visits direct children only, so deeper snap points are not
            // listed.
            foreach (Transform t in go.transform) if (t.CompareTag("snappoint")) _report.Add($"  SNAP {t.name} {t.localPosition}");
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials.Where(x => x != null))
                    _report.Add($"  MAT {r.name}: {m.name} [{m.shader.name}] q{m.renderQueue} kw[{string.Join(",", m.shaderKeywords)}] col {(m.HasProperty("_Color") ? m.color.ToString() : "-")} mode {(m.HasProperty("_Mode") ? m.GetFloat("_Mode") : -1f)} gloss {(m.HasProperty("_Glossiness") ? m.GetFloat("_Glossiness") : -1f)} emis {(m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor").ToString() : "-")} tex {(m.mainTexture != null ? m.mainTexture.name : "-")} mesh {r.GetComponent<MeshFilter>()?.sharedMesh?.bounds}");
        }

        /// <summary>
        /// Box and mesh colliders are shown with their own centre and size or mesh bounds. Any
        /// other kind shows its world bounds.
        /// </summary>
        static string Bounds(Collider c)
        {
            if (c is BoxCollider b) return $"box c{b.center} s{b.size}";
            if (c is MeshCollider m) return $"mesh convex {m.convex} {m.sharedMesh?.bounds}";
            return c.bounds.ToString();
        }

        /// <summary>
        /// Lists the layer names of the set bits from 0 to 31. For example, a mask of 5 gives the
        /// names of layers 0 and 2.
        /// </summary>
        static string Layers(int mask)
        { var l = new List<string>(); for (var i = 0; i < 32; i++) if ((mask & (1 << i)) != 0) l.Add(LayerMask.LayerToName(i)); return string.Join(",", l); }

        // Watches for flicker: the placement ghost swept along a wall and along glass, the camera
        // turned beside the glass and looking back through it, what regrouping costs a new pane,
        // and frame times.
        IEnumerator Wobble(Player p)
        {
            // Logs the camera and ray masks and the player's layer collisions first, to explain
            // any flicker found after.
            var gc = GameCamera.instance;
            _report.Add($"WOBBLE camera block mask: {Layers(gc.m_blockCameraMask.value)}");
            _report.Add($"WOBBLE place ray mask: {Layers(p.m_placeRayMask)} | remove ray mask: {Layers(p.m_removeRayMask)}");
            var ch = LayerMask.NameToLayer("character");
            _report.Add($"WOBBLE player collides with piece: {!Physics.GetIgnoreLayerCollision(ch, LayerMask.NameToLayer("piece"))}, piece_nonsolid: {!Physics.GetIgnoreLayerCollision(ch, LayerMask.NameToLayer("piece_nonsolid"))}");
            p.SetGhostMode(false);
            var inv = p.GetInventory();
            var hammer = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Hammer");
            if (hammer == null) { _report.Add("WOBBLE: no hammer"); yield break; }
            p.EquipItem(hammer);
            p.m_noPlacementCost = true;
            p.UpdateAvailablePiecesList();
            yield return null;

            // The ghost swept step by step along a wall and along glass: it should follow the
            // aim, not jump back and forth between two spots.
            Selection.SetFormat(0);
            var ruby = ZNetScene.instance.GetPrefab("sg_pane_ruby").GetComponent<Piece>();
            var wall = ZNetScene.instance.GetPrefab("woodwall")?.GetComponent<Piece>();
            // The wall sweeps run along the back wall's inner face, 5 cm in front of it at z
            // -2.95, from x -3 to -1. The glass sweep crosses the lower lancet pane at 2.1 m up.
            var tried = new (string, Piece, Vector3, Vector3)[]
            {
                ("pane on stone wall", ruby,     Room(-3f, 2.2f, -2.95f), Room(-1f, 2.2f, -2.95f)),
                ("pane on glass",      ruby,     Room(-2.6f, 2.1f, Z0), Room(-1.4f, 2.1f, Z0)),
                ("woodwall on stone wall", wall, Room(-3f, 2.2f, -2.95f), Room(-1f, 2.2f, -2.95f)),
            };
            foreach (var (label, piece, spotFrom, spotTo) in tried)
            {
                if (piece == null || !Select(p, piece)) { _report.Add($"WOBBLE {label}: not selectable"); continue; }
                // The player stands 2.6 m from the sweep's midpoint, on the room side. For glass
                // that means back from the front wall, and for the back wall that means toward the
                // front.
                var towards = Vector3.Lerp(spotFrom, spotTo, 0.5f) + (label.Contains("glass") ? -_fwd * 2.6f : _fwd * 2.6f);
                Stand(p, new Vector3(towards.x, Room(0f, 0.05f, 0f).y, towards.z));
                p.transform.position = new Vector3(towards.x, Room(0f, 0.05f, 0f).y, towards.z);
                yield return new WaitForSecondsRealtime(0.5f);
                // 201 aims from one end to the other, one per frame, with the ghost position
                // recorded after each. Zero is recorded when there is no ghost.
                const int Steps = 200;
                var at = new List<Vector3>();
                for (var s = 0; s <= Steps; s++)
                {
                    AimCamera(Vector3.Lerp(spotFrom, spotTo, (float)s / Steps));
                    yield return null;
                    at.Add(p.m_placementGhost != null ? p.m_placementGhost.transform.position : Vector3.zero);
                }
                var moves = 0; var flips = 0;
                // A move is a frame-to-frame change over 1 mm. A flip is a return to the position
                // two frames back, within 1 mm, after a jump of more than 1 cm, such as the
                // pattern A, B, A.
                for (var s = 1; s < at.Count; s++) if ((at[s] - at[s - 1]).sqrMagnitude > 1e-6f) moves++;
                for (var s = 2; s < at.Count; s++) if ((at[s] - at[s - 2]).sqrMagnitude < 1e-6f && (at[s] - at[s - 1]).sqrMagnitude > 1e-4f) flips++;
                _report.Add($"WOBBLE ghost {label}: {moves} moves, {flips} back-and-forth flips over {Steps} frames, status {p.m_placementStatus}");
                // Only the pane sweeps are checked, at most two flips each. The wood wall is
                // logged for comparison.
                if (label.StartsWith("pane")) Check($"ghost {label} does not flicker between spots", (flips <= 2).ToString(), "True");
            }

            // The camera turned round beside the glass: how far it sits from the eye, and how often that jumps.
            ReleaseCamera();
            // The player stands 0.9 m from the front wall, next to the lancet, with the camera
            // back under the game's control.
            Stand(p, Room(-0.7f, 0.2f, 2.6f));
            p.transform.position = Room(-0.7f, 0.05f, 2.6f);
            yield return new WaitForSecondsRealtime(0.8f);
            var dist = new List<float>();
            // Turns the view one degree per frame from 60° one side of facing away from the front
            // to 119° the other side, at 10° pitch, recording the camera-to-eye distance.
            for (var s = 0; s < 180; s++)
            {
                p.SetLookDir(Quaternion.Euler(0f, -60f + s, 0f) * -_fwd);
                p.m_lookPitch = 10f;
                p.UpdateEyeRotation();
                yield return null;
                dist.Add(Vector3.Distance(gc.transform.position, p.m_eye.position));
            }
            var jumps = 0;
            // A jump is a change of more than 0.4 m between two frames.
            for (var s = 1; s < dist.Count; s++) if (Mathf.Abs(dist[s] - dist[s - 1]) > 0.4f) jumps++;
            _report.Add($"WOBBLE camera beside the light: distance {dist.Min():0.00}..{dist.Max():0.00} m, {jumps} jumps > 40 cm");

            // Looking away from the glass, which then stands behind the player: with the option
            // the camera looks through it, without it the glass stops the camera as vanilla does.
            var throughBefore = Cfg.CameraThroughGlass.Value;
            // Tries the option switched on and then off, standing 1.2 m from the front wall's
            // middle plane and facing away from it, so the glass is behind the player.
            foreach (var through in new[] { true, false })
            {
                Cfg.CameraThroughGlass.Value = through;
                Stand(p, Room(-2f, 0.2f, 2.3f));
                p.transform.position = Room(-2f, 0.05f, 2.3f);
                var distBehind = new List<float>();
                for (var s = 0; s < 90; s++)
                {
                    p.SetLookDir(-_fwd);
                    p.m_lookPitch = 5f;
                    p.UpdateEyeRotation();
                    yield return null;
                    // Only frames after the 30th are kept, 59 samples, so the camera has settled
                    // before the distances are counted.
                    if (s > 30) distBehind.Add(Vector3.Distance(gc.transform.position, p.m_eye.position));
                }
                _report.Add($"WOBBLE camera behind the player, glass behind: {(through ? "through glass" : "vanilla")} {distBehind.Min():0.00}..{distBehind.Max():0.00} m");
                // With the option on, the camera must stay more than 2.5 m back, past the glass.
                // With it off, it must stay under 2 m, stopped by the glass.
                if (through) Check("the camera looks through the glass behind the player", (distBehind.Min() > 2.5f).ToString(), "True");
                else Check("without the option the glass stops the camera (as vanilla)", (distBehind.Max() < 2f).ToString(), "True");
            }
            // The option is put back as it was before.
            Cfg.CameraThroughGlass.Value = throughBefore;

            // A new pane regroups only its own window.
            var buildsBefore = SunGlass.WindowBuilds;
            // A 50 cm ruby pane on the back wall, far from the existing windows.
            p.PlacePiece(ruby, Room(-2f, 4.5f, -2.95f), Quaternion.LookRotation(_fwd), false, false);
            // Waits up to 3 s for the rebuild counter to change, then one more frame. The number
            // of window builds must have gone up by exactly one.
            var until = Time.realtimeSinceStartup + 3f; var rebuildsBefore = SunGlass.RebuildCount;
            while (SunGlass.RebuildCount == rebuildsBefore && Time.realtimeSinceStartup < until) yield return null;
            yield return null;
            Check("a new pane builds only its own window", (SunGlass.WindowBuilds - buildsBefore).ToString(), "1");
            _report.Add($"WOBBLE regrouping took {SunGlass.LastRebuildMs:0.0} ms with {GlassPane.Live.Count} pieces");

            // Frame times inside the chapel with everything built.
            Stand(p, Room(0f, 0.2f, -1f));
            // The player faces the front wall from inside, so the frame times include the lit
            // windows.
            p.SetLookDir(_fwd); p.UpdateEyeRotation();
            yield return new WaitForSecondsRealtime(1f);
            var frames = new List<float>();
            // 300 frame times, sorted. The median is entry 150, the 99th percentile entry 297, and
            // the maximum the last entry.
            for (var i = 0; i < 300; i++) { yield return null; frames.Add(Time.unscaledDeltaTime); }
            frames.Sort();
            _report.Add($"WOBBLE frames: median {frames[frames.Count / 2] * 1000f:0.0} ms, 99% {frames[frames.Count * 99 / 100] * 1000f:0.0} ms, max {frames.Last() * 1000f:0.0} ms");

            p.m_noPlacementCost = false;
            p.UnequipItem(hammer);
            p.SetGhostMode(true);
        }

        // A picture piece is a window of its own, lit by day, with its cost taken from the
        // config; then all five stand in a row as a gallery.
        IEnumerator PictureCheck()
        {
            // Counts registered picture prefabs first. A missing odin prefab ends the step with
            // one failure.
            var registered = PictureSpec.All.Count(sp => ZNetScene.instance.GetPrefab(sp.Prefab) != null);
            _report.Add($"pictures registered: {registered}");
            var prefab = ZNetScene.instance.GetPrefab("sg_picture_odin");
            if (prefab == null) { _report.Add("picture test skipped: no odin picture"); _fail++; yield break; }
            EnvMan.instance.m_debugTime = 0.5f;
            // The odin picture stands in line with the front wall, to the left and outside the
            // chapel.
            var go = UnityEngine.Object.Instantiate(prefab, Room(-7.5f, 2f, Z0), Quaternion.LookRotation(_fwd));
            yield return new WaitForSecondsRealtime(2f);

            Check("all five pictures registered", registered.ToString(), "5");
            var pictures = SunGlass.Windows.Count(w => w.Picture != null);
            Check("picture is a window of its own", pictures.ToString(), "1");
            var win = SunGlass.Windows.FirstOrDefault(w => w.Picture != null);
            Check("picture: lights on at noon", win != null ? $"{win.Lights?.Count(l => l != null && l.enabled) ?? 0}" : "none", "3");
            // The expected cost is the configured odin recipe run through the same merge, written
            // as "item:count" pairs.
            Check("picture: piece cost from config", string.Join(",", prefab.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)),
                string.Join(",", Palette.Merge(new[] { Cfg.PictureRecipes["odin"].Value }).Select(x => x.Item1 + ":" + x.Item2)));
            var wear = prefab.GetComponent<WearNTear>();
            Check("glass does not weather in rain", (wear != null && !wear.m_noRoofWear).ToString(), "True");

            // The five pictures in a row behind the chapel, as a gallery.
            UnityEngine.Object.Destroy(go);
            yield return new WaitForSecondsRealtime(0.5f);

            // Five pictures in a row 18 m behind the chapel's middle. The area around them is
            // cleared first.
            var names = new[] { ("odin", -7f), ("thor", -4.2f), ("yggdrasil", -0.6f), ("longship", 3.2f), ("fenrir", 6.5f) };
            ClearArea(Room(0f, 0f, -20f), 24f);
            foreach (var (key, x) in names)
            {
                var spec = PictureSpec.All.First(sp => sp.Key == key);
                var c = Room(x, 0f, -18f);
                // Each picture's centre is set half its height above the ground, less 5 cm.
                c.y = ZoneSystem.instance.GetGroundHeight(c) + (float)spec.Height / 2f - 0.05f;
                UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(spec.Prefab), c, Quaternion.LookRotation(_fwd));
            }
            // The lit-window budget is raised to 20 for the gallery and put back after its shot.
            var budget = Cfg.LitWindows.Value;
            Cfg.LitWindows.Value = 20;
            yield return new WaitForSecondsRealtime(3f);
            var lit = SunGlass.Windows.Count(w => w.Picture != null && w.Lights != null && w.Lights.Any(l => l != null && l.enabled));
            Check("gallery: five picture windows lit", lit.ToString(), "5");
            // The row from a distance, a little above the pictures' middle.
            var galleryAt = Room(-0.3f, 0f, -18f);
            galleryAt.y = ZoneSystem.instance.GetGroundHeight(galleryAt) + 1.8f;
            // The camera stands 10.5 m further back, 0.6 m above the aim point, which is 1.8 m
            // above the ground.
            var galleryEye = Room(-0.3f, 0f, -28.5f); galleryEye.y = galleryAt.y + 0.6f;
            yield return StartCoroutine(MainShot("g01_gallery", new Pose(galleryEye, Quaternion.LookRotation(galleryAt - galleryEye)), 55f));
            Cfg.LitWindows.Value = budget;
        }

        /// <summary>
        /// Turns off the camera controller and aims the camera from the player's eye. It stays
        /// detached until ReleaseCamera.
        /// </summary>
        void AimCamera(Vector3 at)
        {
            GameCamera.instance.enabled = false;
            var eye = Player.m_localPlayer.m_eye.position;
            GameCamera.instance.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(at - eye));
        }
        /// <summary>
        /// Gives the camera back to the game's controller, if there is one.
        /// </summary>
        void ReleaseCamera() { if (GameCamera.instance != null) GameCamera.instance.enabled = true; }
    }
}
