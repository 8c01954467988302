/*
 * Runs the mod end to end in a simulated game under xUnit: each test calls World.Start, often with
 * cfg text, spawns characters, advances frames (some with a step run every frame) and presses
 * keys. The checks read the cfg file and Plugin's values, notices via World.Said, HUD and
 * debug-file text, RPCs queued in PhotonNetwork.Outbox, forces recorded on characters, and what
 * the rendering stubs kept. Some tests restart midway, and the sync and rescue tests switch the
 * master or local roles before delivering the queued RPCs.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using static CharacterAfflictions;

namespace FateBound.Tests
{
    public class FateBoundTests
    {
        private static float Status(Character c, STATUSTYPE t) => c.GetComponent<CharacterAfflictions>().GetCurrentStatus(t);

        /// <summary>
        /// Puts the camera at me's head facing other's centre, so a pull aimed through the camera
        /// goes at other.
        /// </summary>
        private static void AimAt(Character me, Character other)
        {
            World.Cam.transform.position = me.Head;
            World.Cam.transform.forward = other.Center - me.Head;
        }

        /// <summary>
        /// Holds the right mouse button, the pull key in these tests, for the given number of
        /// frames.
        /// </summary>
        private static void HoldPull(int frames)
        {
            Input.Press(KeyCode.Mouse1);
            World.Frames(frames);
            Input.Release(KeyCode.Mouse1);
        }

        private static SentRpc[] Sent(string method) => PhotonNetwork.Outbox.Where(r => r.Method == method).ToArray();

        [Fact]
        public void Load_WritesChineseKeys_MigratesOldEnglishKeys_ConvertsStamina_OneControllerEach()
        {
            // An old English section and keys plus a stamina floor of 10 go in; the file must come
            // back with Chinese keys only, 10 rewritten as 0.1, and 启用 = true added.
            World.Start("[FateBound]\nDifficulty = Custom\nMaxDistance = 44\n\n[命运绑定.拉人]\n拉人最低体力 = 10\n");
            string cfg = File.ReadAllText(World.CfgPath);
            Assert.Contains("难度 = Custom", cfg);
            Assert.Contains("最大锁链距离 = 44", cfg);
            Assert.Contains("拉人最低体力 = 0.1", cfg);
            Assert.Contains("启用 = true", cfg);
            Assert.DoesNotContain("MaxDistance", cfg);
            // The newline rules out only a line that starts with the old key, so the word may
            // still appear elsewhere in the file.
            Assert.DoesNotContain("\nDifficulty", cfg);
            Assert.Equal(44f, Plugin.MaxDistance.Value);

            // Spawn's numbers are the position, x first; local: true marks the local character.
            Character[] all = { World.Spawn(0, local: true), World.Spawn(3), World.Spawn(6) };
            World.Frames(2);
            foreach (Character c in all)
                Assert.Single(Resources.FindObjectsOfTypeAll<FateBoundController>(), x => x.gameObject == c.gameObject);
        }

        [Fact]
        public void Tiers_EditingTheTierWhileRunningReappliesIt_CustomKeepsHandTypedValues()
        {
            World.Start();
            World.Frames(100);
            Assert.False(World.Said("Difficulty changed"));

            // EditCfg swaps text in the cfg while the game runs; within 60 frames the Easy preset
            // must give 50, 0.02 and 0.6.
            World.EditCfg("难度 = Normal", "难度 = Easy");
            World.Frames(60);
            Assert.Equal(50f, Plugin.MaxDistance.Value);
            Assert.Equal(0.02f, Plugin.PoisonPerSecond.Value);
            Assert.Equal(0.6f, Plugin.ShareRatio.Value);
            Assert.True(World.Said("Config reloaded — difficulty: Easy"));

            // Custom is set first, so the hand-typed 42 stands instead of a preset's value.
            World.EditCfg("难度 = Easy", "难度 = Custom");
            World.EditCfg("最大锁链距离 = 50", "最大锁链距离 = 42");
            World.Frames(60);
            Assert.Equal(42f, Plugin.MaxDistance.Value);
        }

        [Fact]
        public void Language_ChineseInTheCfgTurnsNoticesChineseWithinASecond()
        {
            World.Start();
            World.Frames(60);
            World.EditCfg("Language = English", "Language = Chinese");
            // After 52 frames F8 must name the first preset in Chinese, 钢银, which the F8 test
            // reads as Steel Silver.
            World.Frames(52);
            World.Press(KeyCode.F8);
            Assert.StartsWith("链条颜色：钢银", World.Hud.Lines.Last());
        }

        [Fact]
        public void F9_TogglesEnabled_ButNotForAClientUnderHostControl()
        {
            World.Start();
            World.Press(KeyCode.F9);
            Assert.False(Plugin.Enabled.Value);
            Assert.Contains("启用 = false", File.ReadAllText(World.CfgPath));

            // A fresh run as a client: F9 leaves Enabled as it was and only gives a notice.
            World.Start(host: false);
            World.Press(KeyCode.F9);
            Assert.True(Plugin.Enabled.Value);
            Assert.True(World.Said("F9 does nothing for clients"));
        }

        [Fact]
        public void ChainColour_F8CyclesThePresetsAndSaves_BadHexDrawsBronze()
        {
            World.Start();
            World.Press(KeyCode.F8);
            Assert.Equal("#9AA3AD", Plugin.ChainColor.Value);
            Assert.Contains("链条颜色 = #9AA3AD", File.ReadAllText(World.CfgPath));
            Assert.True(World.Said("Chain colour: Steel Silver"));
            // Eight presses in all from the default end on #C08A4A.
            for (int i = 0; i < 7; i++) World.Press(KeyCode.F8);
            Assert.Equal("#C08A4A", Plugin.ChainColor.Value);

            // An unparseable colour is still drawn: the one chain between the two characters gets
            // the bronze fallback.
            World.Start("[命运绑定.链条]\n链条颜色 = not-a-colour\n");
            World.Spawn(0, local: true);
            World.Spawn(3);
            World.Frames(3);
            Color c = Resources.FindObjectsOfTypeAll<LineRenderer>().Single().startColor;
            Assert.Equal(new[] { 0.753f, 0.541f, 0.290f }, new[] { c.r, c.g, c.b });
        }

        [Fact]
        public void HostSync_TheHostsBlobOverwritesAClient_BadBlobsChangeNothing_ClientEditsArePutBack()
        {
            World.Start("[命运绑定.拖拽]\n拖拽起始距离 = 9\n");
            World.Spawn(0, local: true);
            World.Spawn(3);
            World.Frames(2);
            // F9 turns the host off and sends the sync to RpcTarget.Others; the last blob carries
            // both the 9 and the OFF.
            World.Press(KeyCode.F9);
            SentRpc[] syncs = Sent("RPCA_FateBoundSync");
            Assert.Equal(RpcTarget.Others, syncs.Last().Target);
            byte[] blob = (byte[])syncs.Last().Args[0];

            // This machine now plays a client with settings of its own.
            PhotonNetwork.IsMasterClient = false;
            Plugin.Enabled.Value = true;
            Plugin.TugStartDistance.Value = 4f;
            // badMagic flips the low bit of the magic number at offset 0; badCount raises the
            // float count at offset 4 from 33 to 34, so the fields no longer line up with the
            // bytes.
            byte[] badMagic = (byte[])blob.Clone();
            badMagic[0] ^= 1;
            byte[] badCount = (byte[])blob.Clone();
            badCount[4]++;
            foreach (byte[] bad in new[] { badMagic, badCount }) syncs[0].View.Receive("RPCA_FateBoundSync", new object[] { bad });
            Assert.Equal(4f, Plugin.TugStartDistance.Value);
            Assert.True(Plugin.Enabled.Value);

            // A client with 跟随房主参数 = false keeps its own values.
            Plugin.SyncFromHost.Value = false;
            syncs[0].View.Receive("RPCA_FateBoundSync", new object[] { blob });
            Assert.Equal(4f, Plugin.TugStartDistance.Value);
            Plugin.SyncFromHost.Value = true;

            // The queued host blob now arrives with 跟随房主参数 back on: the client takes 9 and OFF and
            // is told so.
            PhotonNetwork.DeliverOutbox();
            Assert.Equal(9f, Plugin.TugStartDistance.Value);
            Assert.False(Plugin.Enabled.Value);
            Assert.True(World.Said("The Fate Chain was disabled by the host"));

            // Client edits to host-held settings are put back within one frame, with a notice
            // naming the restored state.
            Plugin.Enabled.Value = true;
            Plugin.DrawChain.Value = false;
            World.Frames(1);
            Assert.False(Plugin.Enabled.Value);
            Assert.True(Plugin.DrawChain.Value);
            Assert.True(World.Said("clients can't override it (restored: OFF)"));

            // Under a host with 启停由房主统一控制 off, the client's own F9 holds, past the next
            // frame and the host's next blob.
            Plugin.ToggleByHost.Value = false;
            // BuildSyncBlob reads the current settings, so 启停由房主统一控制 is off only inside this blob.
            byte[] free = Plugin.BuildSyncBlob();
            Plugin.ToggleByHost.Value = true;
            syncs[0].View.Receive("RPCA_FateBoundSync", new object[] { free });
            // The client's F9 then turns it back on from the host's OFF, and that holds past a
            // frame and a second copy of the same blob.
            World.Press(KeyCode.F9);
            World.Frames(1);
            Assert.True(Plugin.Enabled.Value);
            syncs[0].View.Receive("RPCA_FateBoundSync", new object[] { free });
            Assert.True(Plugin.Enabled.Value);
        }

        [Fact]
        public void SharedStatuses_ATeammatesInjuryAndHungerReachMeAtTheShareRatio()
        {
            World.Start("[命运绑定]\n难度 = Easy\n");
            Character me = World.Spawn(0, local: true);
            Character mate = World.Spawn(3);
            World.Frames(3);
            // Easy's ShareRatio is 0.6, so injury 0.4 must reach me as 0.4 × 0.6 × 0.125 = 0.03
            // and hunger 0.3 as 0.18; the notice quotes 0.4 × 0.6 = 24%.
            mate.GetComponent<CharacterAfflictions>().AddStatus(STATUSTYPE.Injury, 0.4f);
            mate.GetComponent<CharacterAfflictions>().AddStatus(STATUSTYPE.Hunger, 0.3f);
            World.Frames(2);
            Assert.Equal(0.4f * 0.6f * 0.125f, Status(me, STATUSTYPE.Injury), 4);
            Assert.Equal(0.3f * 0.6f, Status(me, STATUSTYPE.Hunger), 4);
            Assert.True(World.Said("a teammate was hurt — you share -24%"));
        }

        [Fact]
        public void DistancePoison_RisesOnlyAfterTheGraceTimePastTheMaxDistance()
        {
            // With 距离硬回拽 off the teammate stays 35 m away: no poison through 240 frames of grace,
            // then over 0.01 within 60 more.
            World.Start("[命运绑定.硬限制]\n距离硬回拽 = false\n");
            Character me = World.Spawn(0, local: true);
            World.Spawn(35);
            World.Frames(240);
            Assert.Equal(0f, Status(me, STATUSTYPE.Poison));
            World.Frames(60);
            Assert.True(Status(me, STATUSTYPE.Poison) > 0.01f);
        }

        [Fact]
        public void Tug_ATeammateRunningOffPullsMe_HardTether_RunningPastTheLimitIsForcedAndMovedBack()
        {
            World.Start();
            Character me = World.Spawn(0, local: true);
            Character mate = World.Spawn(7);
            // The step moves the teammate 0.1 m a frame, from 7 to 13 m away over 60 frames; some
            // force on me must exceed 1 along +x.
            World.Frames(60, () => mate.transform.position += Vector3.right * 0.1f);
            Assert.Contains(me.Forces, f => f.x > 1f);

            // Walking away from a standing teammate: the drag toward it grows over 拖拽渐满秒数.
            World.Start();
            me = World.Spawn(0, local: true);
            World.Spawn(8);
            // me walks 0.06 m a frame, from 8 to 17 m away over 150 frames; every force must pull
            // toward +x, and the last must exceed 20 times the eleventh as the drag builds.
            World.Frames(150, () => me.transform.position += Vector3.left * 0.06f);
            Assert.True(me.Forces.Count > 50 && me.Forces.All(f => f.x > 0f));
            Assert.True(me.Forces.Last().x > 20f * me.Forces[10].x, me.Forces[10].x + " -> " + me.Forces.Last().x);

            World.Start("[命运绑定]\n难度 = Hell\n");
            me = World.Spawn(0, local: true);
            World.Spawn(-10);
            float ran = 0f;
            // Under Hell the notice gives 15 m: starting 10 m apart, me passes it after about 42
            // frames (5 / 0.12), then must meet a force below −500 and end more than 0.3 m short
            // of the 7.2 m it was moved.
            World.Frames(60, () => { me.transform.position += Vector3.right * 0.12f; ran += 0.12f; });
            Assert.Contains(me.Forces, f => f.x < -500f);
            Assert.True(me.Center.x < ran - 0.3f, "moved back " + (ran - me.Center.x));
            Assert.True(World.Said("you can't get past 15 m"));
        }

        [Fact]
        public void Pull_HoldingTheKeyOnAChainToATeammateBelowReelsThemIn()
        {
            World.Start();
            // me stands 5 m above a victim that is 6 m ahead.
            Character me = World.Spawn(0, 6f, local: true);
            Character victim = World.Spawn(0, 1f, 6f);
            World.Frames(2);
            AimAt(me, victim);
            HoldPull(30);
            SentRpc[] pulls = Sent("RPCA_FateBoundPullForce");
            Assert.NotEmpty(pulls);
            Assert.All(pulls, p => Assert.Equal(victim.photonView, p.View));
            Vector3 force = (Vector3)pulls.Last().Args[0];
            // The last force must point from the victim toward me within a dot of 0.8, about 37°,
            // exceed 150, and cost the puller stamina.
            Assert.True(Vector3.Dot(force.normalized, (me.Center - victim.Center).normalized) > 0.8f && force.magnitude > 150f, force.ToString());
            Assert.True(me.GetTotalStamina() < 0.99f);
        }

        [Fact]
        public void Pull_EachGateGivesItsNoticeAndNoForce()
        {
            var gates = new[]
            {
                (at: new Vector3(0f, 6f, 6f), stamina: 1f, notice: "nothing to lift"),
                (at: new Vector3(0f, 1f, 25f), stamina: 1f, notice: "Too far to pull"),
                (at: new Vector3(0f, 1f, 6f), stamina: 0.05f, notice: "Out of stamina"),
            };
            foreach (var gate in gates)
            {
                World.Start();
                Character me = World.Spawn(0, 6f, local: true);
                Character victim = World.Spawn(gate.at.x, gate.at.y, gate.at.z);
                // Takes stamina from 1 to the gate's value, e.g. down by 0.95 for 0.05; the other
                // gates keep 1.
                me.AddStamina(gate.stamina - 1f);
                World.Frames(2);
                AimAt(me, victim);
                HoldPull(10);
                Assert.True(World.Said(gate.notice), gate.notice);
                Assert.Empty(Sent("RPCA_FateBoundPullForce"));
            }
        }

        [Fact]
        public void Rescue_AStuckWebbedCharacterBeingPulledIsUnstuckAndUnwebbed()
        {
            World.Start();
            Character me = World.Spawn(0, 6f, local: true);
            Character victim = World.Spawn(0, 1f, 6f);
            victim.stuck = true;
            victim.GetComponent<CharacterAfflictions>().AddStatus(STATUSTYPE.Web, 0.5f);
            World.Frames(2);
            AimAt(me, victim);
            HoldPull(20);
            // On the puller's side the victim stays stuck; unsticking is left to the victim's own
            // client.
            Assert.True(victim.IsStuck());

            // The victim's own client receives what the puller sent.
            me.IsLocal = false;
            victim.IsLocal = true;
            PhotonNetwork.DeliverOutbox();
            World.Frames(2);
            Assert.False(victim.IsStuck());
            Assert.Equal(0f, Status(victim, STATUSTYPE.Web));
            Assert.Contains(victim.Forces, f => f.y > 0f);
            Assert.True(World.Said("Someone is hauling you up"));
        }

        [Fact]
        public void Chains_PairCountsForEachTopology()
        {
            // Expected pairs for 3 and 4 players: Ring gives n, NearestWeb n − 1, AllPairs n(n −
            // 1)/2, so 6 for 4.
            foreach (var (topology, three, four) in new[] { ("Ring", 3, 4), ("NearestWeb", 2, 3), ("AllPairs", 3, 6) })
            {
                for (int n = 3; n <= 4; n++)
                {
                    World.Start("[命运绑定.链条]\n链条拓扑 = " + topology + "\n");
                    World.Spawn(0, local: true);
                    World.Spawn(2);
                    World.Spawn(5);
                    if (n == 4) World.Spawn(9);
                    World.Frames(3);
                    Assert.Equal(n == 3 ? three : four, World.ChainsDrawn);
                }
            }
        }

        [Fact]
        public void Chains_SolidLinksBuildAMesh_AFarChainIsALine_PhysicsOffIsAStraightTwoPointLine()
        {
            // Players at 0, 2, 40 and 43: an enabled mesh must lie within x −0.5 to 2.5, around
            // the 0–2 chain, while the 40–43 chain must be a line from one centre to the other.
            World.Start("[命运绑定.链条]\n链条拓扑 = AllPairs\n");
            Character me = World.Spawn(0, local: true);
            World.Spawn(2);
            World.Spawn(40);
            World.Spawn(43);
            World.Frames(3);
            Assert.Contains(Resources.FindObjectsOfTypeAll<MeshFilter>(), f => f.GetComponent<MeshRenderer>().enabled
                && f.sharedMesh.vertices.Length > 0 && f.sharedMesh.vertices.All(v => v.x > -0.5f && v.x < 2.5f));
            Assert.Contains(World.Lines, l => l.GetPosition(0).x == 40f && l.GetPosition(l.positionCount - 1).x == 43f);

            World.Start("[命运绑定.链条]\n物理链条 = false\n");
            me = World.Spawn(0, local: true);
            Character mate = World.Spawn(5);
            World.Frames(3);
            LineRenderer line = World.Lines.Single();
            Assert.Equal(2, line.positionCount);
            Assert.Equal(new[] { me.Center, mate.Center }, new[] { line.GetPosition(0), line.GetPosition(1) });
        }

        [Fact]
        public void Chains_ThePhysicsChainKeepsItsEndsSpacingAndSag_AndNoPointInsideABox()
        {
            // With 立体链环 off every chain is a line; 30 frames with the teammate 10 m off must give
            // ends on the centres, links 0.3–0.6 m apart, and a low point under 0.8 but none under
            // 1 − 1.2.
            World.Start("[命运绑定.链条]\n立体链环 = false\n");
            Character me = World.Spawn(0, local: true);
            Character mate = World.Spawn(10);
            World.Frames(30);
            Vector3[] pts = Points(World.Lines.Single());
            Assert.Equal(me.Center, pts[0]);
            Assert.Equal(mate.Center, pts.Last());
            for (int i = 1; i < pts.Length; i++) Assert.InRange(Vector3.Distance(pts[i - 1], pts[i]), 0.3f, 0.6f);
            Assert.All(pts, p => Assert.True(p.y >= 1f - 1.2f));
            Assert.True(pts.Min(p => p.y) < 0.8f);

            // The rock spans x 4.5–5.5, y −0.5–2.5 and z −1.5–1.5, right across the chain; 30
            // frames later no point may lie inside it.
            BoxCollider box = new GameObject("Rock").AddComponent<BoxCollider>();
            box.transform.position = new Vector3(5f, 1f, 0f);
            box.size = new Vector3(1f, 3f, 3f);
            World.Frames(30);
            pts = Points(World.Lines.Single());
            Assert.Equal(mate.Center, pts.Last());
            Assert.DoesNotContain(pts, p => Mathf.Abs(p.x - 5f) < 0.5f && Mathf.Abs(p.y - 1f) < 1.5f && Mathf.Abs(p.z) < 1.5f);
        }

        private static Vector3[] Points(LineRenderer l) => Enumerable.Range(0, l.positionCount).Select(l.GetPosition).ToArray();

        [Fact]
        public void PhysicsChain_CountIsCapped_SlackAndSagAreBounded_MemoryCarriesTheShape()
        {
            World.Start();
            Vector3 to = new Vector3(20f, 0f, 0f);
            // The third argument caps the count: one step over 20 m must leave exactly 11 points.
            PhysicsChain capped = new PhysicsChain(0.5f, 0.15f, 11, 0.01f, 0.65f, 0.15f, 1.2f);
            capped.Reset(Vector3.zero, to);
            capped.Step(Vector3.zero, to, 0.02f, 1, false);
            Assert.Equal(11, capped.Count);
            Assert.Equal(11, capped.Points.Length);

            // Slack 5 is held to 0.25 m of length (sag √(3·20·0.25/8) ≈ 1.37 m); a maxSag of 0 counts as 2 m.
            float Sag(float maxSag, bool memory, int steps)
            {
                Plugin.ChainMemory.Value = memory;
                PhysicsChain c = new PhysicsChain(0.5f, 0.15f, 400, 5f, 0.65f, 0.15f, maxSag);
                c.Reset(Vector3.zero, to);
                for (int i = 0; i < steps; i++) c.Step(Vector3.zero, to, 0.02f, 1, false);
                return -c.Points.Min(p => p.y);
            }
            // Sag(0) falls within 1.3–1.4, around the 1.37 m above, as 2 m does not bind; a maxSag
            // of 0.5 binds and holds the low point at 0.5 m.
            Assert.InRange(Sag(0f, true, 60), 1.3f, 1.4f);
            Assert.Equal(0.5f, Sag(0.5f, true, 60), 3);
            // Without memory, one step and 60 give the same sag, so nothing builds up between
            // steps.
            Assert.Equal(Sag(0f, false, 1), Sag(0f, false, 60));
            Assert.True(Sag(0f, false, 60) < 1.1f);
        }

        [Fact]
        public void Pairing_ACampfireAdvanceReshufflesNearestWebAwayFromTheLastPairs()
        {
            World.Start("[命运绑定.链条]\n立体链环 = false\n");
            World.Spawn(0, local: true);
            World.Spawn(2);
            World.Spawn(5);
            bool MeToFarthest() => World.Lines.Any(l => l.GetPosition(0).x == 0f && l.GetPosition(l.positionCount - 1).x == 5f);
            World.Frames(30);
            // Nearest pairing first gives 0–2 and 2–5; after the segment number rises, avoiding
            // both leaves only 0–5.
            Assert.False(MeToFarthest());
            MapHandler.CurrentSegmentNumber++;
            World.Frames(30);
            Assert.True(World.Said("Chain order reshuffled"));
            Assert.True(MeToFarthest());
        }

        [Fact]
        public void F10_ReadoutForEachPlayerInNoticesAndTheDebugFile_ThePanelNamesTheInputChannel()
        {
            World.Start();
            World.Spawn(0, local: true);
            World.Spawn(3);
            World.Spawn(-4);
            World.Frames(2);
            World.Press(KeyCode.F10);
            World.Frames(1);
            // F10 must read all three players, show one HUD injury line each, and write them to
            // the debug file as ★me and two mate lines.
            Assert.True(World.Said("active=True   players read=3"));
            Assert.Equal(3, World.Hud.Lines.Count(l => l.Contains("injury 0.000")));
            string debug = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "fatebound-debug.txt"));
            Assert.Contains("★me   injury 0.000", debug);
            Assert.Equal(2, debug.Split('\n').Count(l => l.StartsWith("  mate injury")));
            Assert.Contains(GUI.Drawn, s => s.StartsWith("Input: UnityEngine.Input   RMB: up   F9: on"));

            // With the engine's legacy input switched off, keys read as up and the panel says why.
            Input.Failure = new InvalidOperationException("legacy input is off");
            // F9 read as up changes nothing, and the panel must show the exception's message.
            World.Press(KeyCode.F9);
            World.Frames(6);
            Assert.True(Plugin.Enabled.Value);
            Assert.Contains(GUI.Drawn, s => s.StartsWith("Input: keys unavailable") && s.Contains("legacy input is off"));
        }

        [Fact]
        public void Diagnostics_WithDiagToFileOnTheDiagFileGetsTheText()
        {
            World.Start("[命运绑定.性能]\n诊断写日志文件 = true\n");
            World.Spawn(0, local: true);
            World.Spawn(3);
            // With 诊断写日志文件 on, the diag file must report two players and one chain.
            World.Frames(110);
            string diag = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "fatebound-diag.txt"));
            Assert.Contains("Collected 2 players", diag);
            Assert.Contains("chains this frame 1", diag);
        }

        [Fact]
        public void SyncBlob_LayoutIsMagicThenCountedFloatsBoolsInts_ShortBlobIsRefused()
        {
            World.Start();
            byte[] blob = Plugin.BuildSyncBlob();
            // Offsets worked out: magic at 0, float count 33 at 4, floats from 8 (the first is 30)
            // to 8 + 33 × 4 = 140, bool count 21 there with one byte each up to 165, then int
            // count 1 and the int 56 at 169, ending at 173.
            Assert.Equal(173, blob.Length);
            Assert.Equal(1178753841, BitConverter.ToInt32(blob, 0));
            Assert.Equal(33, BitConverter.ToInt32(blob, 4));
            Assert.Equal(30f, BitConverter.ToSingle(blob, 8));
            Assert.Equal(21, BitConverter.ToInt32(blob, 140));
            Assert.Equal(1, BitConverter.ToInt32(blob, 165));
            Assert.Equal(56, BitConverter.ToInt32(blob, 169));
            // Nineteen bytes hold the magic, the count and only 11 more, too few for 33 floats.
            Assert.False(Plugin.ApplySyncBlob(blob.Take(19).ToArray()));
            Assert.True(Plugin.ApplySyncBlob(blob));
        }

        [Fact]
        public void TryParseHex_TakesSixOrEightDigitsWithOrWithoutHash_RefusesTheRest()
        {
            Assert.True(Plugin.TryParseHex("#C08A4A", out Color c));
            Assert.Equal(192 / 255f, c.r);
            // Surrounding spaces and eight digits are accepted; the first six digits give the
            // colour.
            Assert.True(Plugin.TryParseHex(" 3cb37100 ", out c));
            Assert.Equal(new[] { 0x3c / 255f, 0xb3 / 255f, 0x71 / 255f, 1f }, new[] { c.r, c.g, c.b, c.a });
            // Null, five digits, a non-hex G and seven digits are each refused, leaving c white.
            foreach (string bad in new[] { null, "C08A4", "GG0000", "#C08A4A0" })
            {
                Assert.False(Plugin.TryParseHex(bad, out c));
                Assert.Equal(Color.white, c);
            }
        }

        [Fact]
        public void Tautness_ZeroUpToTheTugStart_HalfAt12m_OneFromTheMaxDistance_NoticeFromHalf()
        {
            World.Start();
            // At 11.9 m the chain is just under half taut, so no notice yet.
            Character me = World.Spawn(0, local: true);
            Character mate = World.Spawn(11.9f);
            World.Frames(3);
            Assert.False(World.Said("pulled tight"));
            // 4 m is within the tug start and reads 0, 12 m reads 0.5, and 40 m is past the max
            // distance and reads 1.
            foreach (var (at, shown) in new[] { (4f, "tautness=0.00"), (12f, "tautness=0.50"), (40f, "tautness=1.00") })
            {
                mate.transform.position = new Vector3(at, 1f, 0f);
                World.Frames(2);
                World.Press(KeyCode.F10);
                // Only the part after the last ===== is checked, the newest readout in the debug
                // file.
                Assert.Contains(shown, File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "fatebound-debug.txt")).Split("=====").Last());
            }
            Assert.True(World.Said("pulled tight"));
        }
    }
}
