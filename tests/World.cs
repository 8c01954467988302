// The loader's and the game's part for the tests, as example/ plays it: a fresh game with the mod
// loaded by the Bootstrap stand-in, characters spawned as the game spawns them, frames and keys.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using FateBound;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FateBound.Tests
{
    internal static class World
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "fatebound-tests-" + Environment.ProcessId, "BepInEx");
        public static string CfgPath => Path.Combine(Root, "config", Plugin.Guid + ".cfg");
        public static UI_Notifications Hud;
        public static Camera Cam;
        private static Dictionary<FieldInfo, object> fresh;

        // A new game process: nothing left from the last test, then the loader loads the mod from
        // a .cfg holding `cfg` (none: a fresh install).
        public static void Start(string cfg = null, bool host = true)
        {
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>()) UnityEngine.Object.Destroy(go);
            Character.AllCharacters.Clear();
            PhotonNetwork.Outbox.Clear();
            Input.Failure = null;
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode))) Input.Release(k);
            // The mod's static state as a new process has it, taken before the first test touches it.
            fresh ??= typeof(Plugin).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters)
                .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(f => !f.IsLiteral && !f.IsInitOnly).ToDictionary(f => f, f => f.GetValue(null));
            foreach (var field in fresh) field.Key.SetValue(null, field.Value);
            PhotonNetwork.InRoom = true;
            PhotonNetwork.IsMasterClient = host;
            Paths.BepInExRootPath = Root;
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
            if (cfg != null) File.WriteAllText(CfgPath, cfg);
            Chainloader.Load<Plugin>();
            Hud = new GameObject("HUD").AddComponent<UI_Notifications>();
            Cam = new GameObject("Main Camera").AddComponent<Camera>();
            Cam.transform.position = new Vector3(0f, 100f, 0f);
            Cam.transform.forward = Vector3.up;
        }

        public static Character Spawn(float x, float y = 1f, float z = 0f, bool local = false)
        {
            GameObject go = new GameObject("Player");
            go.transform.position = new Vector3(x, y, z);
            go.AddComponent<PhotonView>().OwnerActorNr = Character.AllCharacters.Count + 1;
            go.AddComponent<CharacterAfflictions>();
            Character c = go.AddComponent<Character>();
            c.IsLocal = local;
            return c;
        }

        public static void Frames(int n, Action each = null)
        {
            for (int i = 0; i < n; i++)
            {
                each?.Invoke();
                EngineLoop.Step(0.02f);
            }
        }

        public static void Press(KeyCode key)
        {
            Input.Press(key);
            EngineLoop.Step(0.02f);
            Input.Release(key);
        }

        public static void EditCfg(string from, string to)
        {
            string text = File.ReadAllText(CfgPath);
            Assert.Contains(from, text);
            File.WriteAllText(CfgPath, text.Replace(from, to));
        }

        public static bool Said(string text) => Hud.Lines.Any(l => l.Contains(text));

        public static LineRenderer[] Lines => Resources.FindObjectsOfTypeAll<LineRenderer>().Where(l => l.enabled).ToArray();

        public static int ChainsDrawn => Resources.FindObjectsOfTypeAll<Renderer>().Count(r => r.enabled && r.name.StartsWith("FateChain"));
    }
}
