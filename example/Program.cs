// The start: plays the loader's and the game's part with the stand-ins in stubs/. Loads the mod as
// BepInEx does, spawns a local player and two teammates as the game does, and runs about 15 seconds
// of frames in which a teammate walks off until the chain is taut and past its limit.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using FateBound;
using Photon.Pun;
using UnityEngine;

Paths.BepInExRootPath = Path.Combine(Environment.CurrentDirectory, "BepInEx");
Chainloader.Load<Plugin>();

new GameObject("HUD").AddComponent<UI_Notifications>();
Camera cam = new GameObject("Main Camera").AddComponent<Camera>();
PhotonNetwork.InRoom = true;
PhotonNetwork.IsMasterClient = true;

Character Spawn(string name, Vector3 at, int actor)
{
    GameObject go = new GameObject(name);
    go.transform.position = at;
    go.AddComponent<PhotonView>().OwnerActorNr = actor;
    go.AddComponent<CharacterAfflictions>();
    return go.AddComponent<Character>();
}

Character me = Spawn("Player 1", new Vector3(0f, 1f, 0f), 1);
me.IsLocal = true;
Spawn("Player 2", new Vector3(-3f, 1f, 0f), 2);
Character walker = Spawn("Player 3", new Vector3(3f, 1f, 0f), 3);

float limit = Plugin.MaxDistance.Value;
for (int frame = 1; frame <= 750; frame++)
{
    if (Vector3.Distance(walker.Center, me.Center) < limit + 4f) walker.transform.position += Vector3.right * 0.06f;
    cam.transform.position = me.Head;
    cam.transform.forward = walker.Center - me.Head;
    if (frame == 600) Input.Press(KeyCode.F10);
    EngineLoop.Step(0.02f);
    Input.Release(KeyCode.F10);
    if (frame % 150 == 0)
    {
        int chains = Resources.FindObjectsOfTypeAll<Renderer>().Count(r => r.enabled && r.name.StartsWith("FateChain"));
        Console.WriteLine("[example] t=" + (frame * 0.02f).ToString("F0") + " s  chains drawn: " + chains
            + "  teammate 3 is " + Vector3.Distance(walker.Center, me.Center).ToString("F1") + " m away");
    }
}

Console.WriteLine("[example] settings file: " + Plugin.Instance.Config.ConfigFilePath);
Console.WriteLine("[example] debug readout: " + Path.Combine(Paths.BepInExRootPath, "fatebound-debug.txt"));
