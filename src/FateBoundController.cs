/*
 * Ties players together with a chain. Each frame it gathers the live teammates. It passes on rises
 * in injury, hunger and poison, and poisons the local player who strays too far from the nearest
 * teammate. It lets the local player reel a chained partner by holding a pull key, and draws the
 * chains as lines or solid ring meshes. Update runs the gameplay gates and queues forces, and
 * FixedUpdate turns queued pull forces, tug and tether moves into physics impulses. Pull forces go
 * over Photon RPCs: the puller queues and flushes a force, and the victim's own client collects it
 * and applies it. The pairs that BuildPairs writes once per frame into pairBuf are shared by
 * drawing, pulling and tug.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace FateBound
{
    public class FateBoundController : MonoBehaviour
    {
        /// <summary>
        /// Indices into CharacterAfflictions.currentStatuses, read by TeamMax only when
        /// ShareStatuses first records its baselines; CatchUp indexes with the STATUSTYPE integer
        /// value instead.
        /// </summary>
        private const int IDX_INJURY = 0;
        private const int IDX_HUNGER = 1;
        private const int IDX_POISON = 3;
        /// <summary>
        /// Distance poison builds up in poisonAccum and is applied only once it reaches this
        /// amount, so AddStatus is not called with tiny values every frame; at the default 0.035
        /// per second that is one application about every 0.57 s.
        /// </summary>
        private const float POISON_FLUSH = 0.02f;
        /// <summary>
        /// Shared injury is multiplied by this before AddStatus, so a teammate's rise of 0.4 at
        /// ratio 1 adds only 0.05 injury here, while NotifyShared still reports the unscaled 40%.
        /// </summary>
        private const float INJURY_ADD_SCALE = 0.125f;

        private Character ch;
        private CharacterAfflictions aff;

        /// <summary>
        /// MaxChainCount caps how many pairs BuildPairs emits (pairBuf holds two entries per chain,
        /// hence the "* 2" checks there); ChainPointHardCap is passed through Mathf.Max as the
        /// lowest allowed maximum point count of a PhysicsChain.
        /// </summary>
        private const int MaxChainCount = 16;
        private const int ChainPointHardCap = 400;

        /// <summary>
        /// cam is found lazily by CameraPosition; nearest is the closest teammate picked by
        /// DistancePoison; pullTarget is the partner the pull key is acting on; aimHint is the
        /// partner whose chain Draw highlights.
        /// </summary>
        private Camera cam;
        private Character nearest;
        private Character pullTarget;
        private Character aimHint;

        /// <summary>
        /// A zero shuffleSeed makes BuildRingOrder walk nearest neighbours; CheckCampfireAdvance
        /// sets it nonzero when the map segment changes. segmentProp and segmentPropTried are
        /// static, so the reflection search runs once per session for all controllers.
        /// </summary>
        private int shuffleSeed;
        private object lastSegment;
        private bool segmentKnown;
        private static PropertyInfo segmentProp;
        private static bool segmentPropTried;
        private float nextSegmentCheck;

        /// <summary>
        /// pullNoticeAt is a countdown in seconds that throttles refusal notices to the puller;
        /// pullNoticeAgainAt is an absolute time that throttles the notice RPC sent to the victim.
        /// </summary>
        private float pullNoticeAt;
        private float pullNoticeAgainAt;
        private bool pullWarnedOut;
        private float nearestDist;

        /// <summary>
        /// Reel state. ropeLength belongs to reelOwner, and a new target resets the rope, stuck,
        /// mantle and ledge timers. heldUntil is set 4.5 s ahead by incoming pull RPCs, and
        /// RescueTick and BraceScale treat this player as being hauled until then.
        /// </summary>
        private Character reelOwner;
        private float ropeLength;
        private float pullHoldLeft;
        private float victimStuckFor;
        private float pullStalledFor;
        private float stalledNoticeAt;
        private bool mantleActive;
        private float mantleFor;
        private Vector3 mantleTarget;
        private float ledgeFor;
        private float heldUntil;
        private float rescueCd;
        private float unfallCd;

        /// <summary>
        /// pullForceAccum/pullForceAt/pullForceAny collect forces this client receives as a victim;
        /// pendingPullForce/pendingPullTarget hold the force this client sends as a puller.
        /// FixedUpdate uses both each physics step.
        /// </summary>
        private Vector3 pullForceAccum;
        private Vector3 pullForceAt;
        private bool pullForceAny;
        private Vector3 pendingPullForce;
        private Character pendingPullTarget;
        private bool flatDrag;

        /// <summary>
        /// Turns a per-second force into a per-step impulse as force * fixedDeltaTime * 60; with a
        /// 0.02 s fixed step a force of 100 becomes an impulse of 120.
        /// </summary>
        private const float ImpulsePerSecond = 60f;

        /// <summary>
        /// graceTimer counts time spent beyond MaxDistance before poison starts; prevTeamMax* are
        /// the baselines that rises are measured against. announcedThisSession is static, so the
        /// activation notice shows once per process, whichever controller reaches it first.
        /// </summary>
        private float graceTimer;
        private float poisonAccum;
        private float prevTeamMaxInjury;
        private float prevTeamMaxHunger;
        private float prevTeamMaxPoison;
        private bool sharePrimed;
        private static bool announcedThisSession;
        private bool shareFlagsInit;
        private bool lastShareInjury;
        private bool lastShareHunger;
        private bool lastSharePoison;

        /// <summary>
        /// velBuf and lastPosBuf run parallel to players by index; lastCenter is the local centre
        /// at the previous physics step, used to measure movement per FixedUpdate.
        /// </summary>
        private bool velPrimed;
        private float dragAccum;
        private Vector3 lastCenter;
        private bool lastCenterReady;

        /// <summary>
        /// tetherMove collects yank steps from every over-range partner during one FixedUpdate and
        /// is consumed by ApplyTetherMove; tetherBlockedFor measures how long terrain has kept
        /// cutting those steps.
        /// </summary>
        private float tetherHoldFor;
        private float tetherLastStep;
        private float tetherWarnAt;
        private float tetherBlockedFor;
        private bool tetherBlockedNow;
        private Vector3 tetherMove;
        private bool hardWarned;
        private float hardWarnedAt;

        /// <summary>
        /// The last* counts feed the self-check panel. soloPullLatch keeps the previous pull-key
        /// state for edge detection. active is true only when UpdateInner got past every gate this
        /// frame.
        /// </summary>
        private int lastRawCount;
        private int lastBotCount;
        private int lastGhostCount;
        private int lastInactiveCount;
        private bool soloPullLatch;
        private bool active;

        /// <summary>
        /// Procedural chain-link texture built once by ChainLinkTexture and shared by every line
        /// material.
        /// </summary>
        private static Texture2D chainLinkTex;
        private float syncTimer;
        private Character aimedCache;

        /// <summary>
        /// Times of the last shared-status notification per status type; NotifyShared drops
        /// messages within 1.2 s of these.
        /// </summary>
        private float notifyInjuryAt;
        private float notifyHungerAt;
        private float notifyPoisonAt;
        private static UI_Notifications uiNotify;
        private bool tautNotified;
        private float tautNotifyAt;
        private static GUIStyle sigStyle;

        /// <summary>
        /// Diagnostic counters shown by DiagTick. The update, draw and mesh counts are reset every
        /// 2 s; the error counts and diagErrLogged only grow, which limits full stack logging to
        /// three times per controller.
        /// </summary>
        private int diagUpd;
        private int diagDrawEnter;
        private int diagDrawDone;
        private int diagMeshBuilds;
        private int diagErrCount;
        private int diagErrLogged;
        private int diagLinkErr;
        private float diagT;
        private int diagConsoleSkip;
        private string diagFilePath;

        /// <summary>
        /// Each ring is a torus of 10 × 6 = 60 vertices, and at most 220 rings make 13,200 vertices
        /// per chain mesh. That fits the 16384 capacity of linkVerts and the 65535-vertex limit of
        /// a 16-bit index buffer. Ring centres are spaced diameter * 1.12 apart.
        /// </summary>
        private const int LinkMajorSegs = 10;
        private const int LinkMinorSegs = 6;
        private const int MaxLinkMeshes = 220;
        private const float LinkPitchScale = 1.12f;

        /// <summary>
        /// Materials and colour property ids are static, shared by every controller. A colour id
        /// stays 0 when the probed material lacks that property, and ApplyChainColor skips zero
        /// ids.
        /// </summary>
        private static Material sharedLinkMat;
        private static int linkColorBaseId;
        private static int linkColorId;
        private static bool linkColorProbed;
        private static Material sharedLineMat;
        private static bool sharedLineTextured;

        /// <summary>
        /// links[i] renders pair i of pairBuf (entries 2i and 2i+1). lastPairsBuf holds the
        /// previous frame's pairs, and avoidBuf holds the pairs in place when the last segment
        /// change was seen. meshCd is indexed by position in links, so links past 64 rebuild their
        /// mesh every frame.
        /// </summary>
        private readonly List<ChainLink> links = new List<ChainLink>();
        private readonly List<Character> pairBuf = new List<Character>();
        private readonly List<Character> ringOrder = new List<Character>();
        private bool[] ringUsed = new bool[0];
        private readonly List<Character> players = new List<Character>();
        private readonly List<Character> avoidBuf = new List<Character>();
        private readonly List<Character> lastPairsBuf = new List<Character>();
        private Vector3[] velBuf = new Vector3[8];
        private Vector3[] lastPosBuf = new Vector3[8];
        private readonly RaycastHit[] tetherHitBuf = new RaycastHit[8];
        private readonly int[] meshCd = new int[64];
        /// <summary>
        /// Frame stamps so PreparePairs and AimedPartnerCached do their work at most once per
        /// rendered frame.
        /// </summary>
        private int pairsFrame = -1;
        private int aimedFrame = -1;
        private string diagLastError = "无 / none";
        private string diagPanelText = "（进关卡后开始采集 / collecting once you are in a run）";

        /// <summary>
        /// The panel text is static and rebuilt at most every 0.1 s, so OnGUI repaints reuse one
        /// string instead of rebuilding it on every call.
        /// </summary>
        private static string selfCheckText = null;
        private static float selfCheckAt = -99f;
        private static GUIStyle selfCheckStyle = null;
        private static GUIStyle selfCheckTitle = null;

        /// <summary>
        /// Static scratch lists that BuildLinkMesh fills through AppendLinkTorus; each build clears
        /// them first and copies them into the mesh before returning. sharedLineScale starts at -1
        /// so the first SharedLineMaterial call always configures the material.
        /// </summary>
        private static readonly List<Vector3> linkVerts = new List<Vector3>(16384);
        private static readonly List<Vector3> linkNorms = new List<Vector3>(16384);
        private static readonly List<int> linkTris = new List<int>(32768);
        private static float sharedLineScale = -1f;

        /// <summary>
        /// Render and simulation state for one drawn chain. a and b are the endpoints the
        /// PhysicsChain was last reset for, and HideLink clears them so the next draw resets the
        /// chain. lastA and lastB are compared too but never cleared.
        /// </summary>
        private class ChainLink
        {
            public LineRenderer line;
            public Character lastA;
            public Character lastB;
            public PhysicsChain chain;
            public Character a;
            public Character b;
            public MeshFilter linkFilter;
            public MeshRenderer linkRend;
            public Mesh linkMesh;
            public Material linkMat;
            public bool solidDemoted;
            public MaterialPropertyBlock mpb;
            /// <summary>
            /// Distance from the local player to the chain midpoint; it drives ring-count,
            /// line-width and solid/line level of detail.
            /// </summary>
            public float playerDist = float.MaxValue;
            /// <summary>
            /// Starts with impossible negative channels so the first ApplyChainColor call always
            /// writes the colour.
            /// </summary>
            public Color lastColor = new Color(-1f, -1f, -1f, -1f);
        }

        private void Awake()
        {
            // Cached once here; UpdateInner fetches it again if it is still null.
            ch = base.GetComponent<Character>();
        }

        private void SyncTick()
        {
            // Only the local player's controller with host sync enabled takes part; the interval
            // is at least 1 s, or 5 s when the setting is missing.
            if (Plugin.SyncFromHost == null || !Plugin.SyncFromHost.Value) return;
            if (ch == null || !ch.IsLocal) return;
            float interval = Plugin.SyncIntervalSeconds != null
                ? Mathf.Max(1f, Plugin.SyncIntervalSeconds.Value)
                : 5f;

            syncTimer -= Time.deltaTime;
            // A forced sync zeroes the timer so the next check sends at once and the flag is
            // consumed.
            if (Plugin.ForceSyncNow) { Plugin.ForceSyncNow = false; syncTimer = 0f; }
            if (syncTimer > 0f) return;
            // The timer is re-armed before the host check, so a non-master client idles through
            // the same cadence and sends nothing.
            syncTimer = interval;

            try
            {
                // Only the master client sends, to everyone else through this character's
                // PhotonView; any exception drops this round and the next try is one interval
                // later.
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
                PhotonView pv = GetComponent<PhotonView>();
                if (pv == null) return;
                pv.RPC(
                    "RPCA_FateBoundSync",
                    RpcTarget.Others,
                    Plugin.BuildSyncBlob());
            }
            catch { }
        }

        [PunRPC]
        public void RPCA_FateBoundSync(byte[] blob)
        {
            // A receiving client applies the host's blob only if it has opted into host sync
            // itself.
            if (Plugin.SyncFromHost == null || !Plugin.SyncFromHost.Value) return;
            Plugin.ApplySyncBlob(blob);
        }

        // ---------------------------------------------------------------- 每帧
        private void Update()
        {
            // Counts every Update for the diagnostics. An exception from UpdateInner is counted
            // and summarised, the first three are logged with full stacks, and every chain is
            // hidden so no frozen chain stays on screen.
            diagUpd++;
            try { UpdateInner(); }
            catch (Exception ex)
            {
                diagErrCount++;
                diagLastError = ex.GetType().Name + "：" + ex.Message + "  @" + FirstStackLine(ex);
                if (diagErrLogged < 3)
                {
                    diagErrLogged++;
                    Warn("[命运绑定/诊断] 每帧流程抛异常（第 " + diagErrLogged + " 次记录，之后同类只计数）：\n" + ex);
                }
                Hide();
            }
            // 读数放在 UpdateInner 之后，「本机生效」才是这一帧的结果。
            HandleDebugKey();
            // 再跑诊断：即便 UpdateInner 半路炸了，绘制 / 计数　照样记，定位才有东西看。
            DiagTick();
        }

        /// <summary>每帧主流程，挂在 Update 的 try 里</summary>
        private void UpdateInner()
        {
            // Cleared first so any early return below leaves it false; FixedUpdate skips tug and
            // tether work when it is false.
            active = false;
            // 房主关掉锁链后也要广播，客机才会跟着一起关。
            SyncTick();

            // Deactivate clears poison progress and sharePrimed, so turning the feature back on
            // re-records baselines instead of passing on rises that built up while it was off.
            if (Plugin.Enabled == null || !Plugin.Enabled.Value)
            {
                Deactivate();
                Hide();
                return;
            }

            // Retried here because Awake may have run before the Character component was present.
            if (ch == null) ch = base.GetComponent<Character>();
            // 机器人或灵魂身上不挂绳。
            if (ch == null || ch.isBot || ch.Ghost != null) { Deactivate(); Hide(); return; }

            if (Plugin.DisableInAirport != null && Plugin.DisableInAirport.Value && ch.inAirport)
            {
                Deactivate();
                Hide();
                return;
            }

            // Must run before ProbePullKey and the two-player gate, which both read players.Count.
            CollectPlayers();

            // 按下拉人键时若人数不足，提示原因。
            if (ch.IsLocal) ProbePullKey();

            // When the setting is missing the two-player rule still applies.
            if ((Plugin.RequireTwoPlayers == null || Plugin.RequireTwoPlayers.Value) && players.Count < 2)
            {
                // 单人局完全旁观。
                Deactivate();
                Hide();
                return;
            }

            EnsureAfflictions();
            if (aff == null)
            {
                Deactivate();
                Hide();
                return;
            }

            // Set only after every gate has passed, so the self-check panel shows "active" exactly
            // when gameplay ran.
            active = true;
            if (ch.IsLocal && !announcedThisSession)
            {
                announcedThisSession = true;
                FateNotify(Loc.T("命运绑定 v" + Plugin.PluginVersion + " 已生效　F9 开关　F10 读数", "FateBound v" + Plugin.PluginVersion + " is active   F9 toggle   F10 readout"));
                Plugin.LogLine("命运绑定 v" + Plugin.PluginVersion + " 已在关卡内生效");
            }

            if (ch.IsLocal) ShareStatuses();      // 把新增的负面状态分摊走

            // HandlePull picks its target from links and pairBuf as they stood after the previous
            // frame's PreparePairs and Draw, because this frame's pairs are built only after it.
            if (ch.IsLocal) HandlePull();
            if (ch.IsLocal) RescueTick();
            // Runs on every controller instance, not only the local one; it also refreshes the
            // velocity samples that TugPair and the pull code read.
            DistancePoison();

            // Non-local controllers skip pairing, and Draw hides their chains.
            if (ch.IsLocal) PreparePairs();           // 先算好链对

            if (Plugin.DrawChain != null && Plugin.DrawChain.Value) Draw();
            else Hide();
        }

        /// <summary>绘制与拉扯共用同一份配对，每帧只算一次</summary>
        private void PreparePairs()
        {
            // Draw calls this again in the same frame; the frame stamp makes the second call
            // return without work.
            if (pairsFrame == Time.frameCount) return;
            pairsFrame = Time.frameCount;
            // 先检查「篝火换段」：应有不同打散、而不是沿用上一段已固定的顺序
            CheckCampfireAdvance();
            // BuildPairs copies the current pairs into lastPairsBuf before rebuilding, which
            // NearestWeb uses to keep partners steady.
            BuildPairs();
        }

        // ----------------------------------------------------------------- 读队友
        // 宽松采集时收下所有非空角色；否则剔掉机器人、灵魂和未激活的角色。
        private void CollectPlayers()
        {
            players.Clear();
            // Counts reset on every call, so the panel always shows the latest frame. A null entry
            // is counted as inactive even in loose mode.
            lastRawCount = lastBotCount = lastGhostCount = lastInactiveCount = 0;
            List<Character> all = Character.AllCharacters;
            if (all == null) return;
            lastRawCount = all.Count;
            // Loose mode keeps bots, ghosts and inactive characters, and adds only non-null
            // entries.
            bool loose = Plugin.LooseCollect != null && Plugin.LooseCollect.Value;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null) lastInactiveCount++;
                else if (loose) players.Add(c);
                else if (c.isBot) lastBotCount++;
                else if (c.Ghost != null) lastGhostCount++;
                else if (!c.gameObject.activeInHierarchy) lastInactiveCount++;
                else players.Add(c);
            }
        }

        private void ProbePullKey()
        {
            // A failing input read counts as "not held".
            bool down = false;
            try
            {
                down = Plugin.PullKey != null && SafeInput.GetKey(Plugin.PullKey.Value);
            }
            catch { }
            // Acts only on the press edge, so holding the key warns once per press, and only when
            // fewer than two players were collected.
            bool pressed = down && !soloPullLatch;
            soloPullLatch = down;
            if (!pressed) return;
            if (players.Count < 2)
            {
                FateNotify(Loc.T("命运绑定：现在只采集到 " + players.Count + " 人，拉人需要至少 2 人（链条也没画）。按 F10 看自检面板。",
                    "FateBound: only " + players.Count + " player(s) — pulling needs 2+. Press F10 for details."));
            }
        }

        private void EnsureAfflictions()
        {
            // Fetched lazily and kept once found; UpdateInner stops at its gate while it is still
            // null.
            if (aff == null) aff = ch.GetComponent<CharacterAfflictions>();
        }

        // ----------------------------------------------------------------- 状态分摊
        private void ShareStatuses()
        {
            // The first primed call only records the team maxima, so statuses players already had
            // when sharing began are never passed on.
            if (!sharePrimed)
            {
                prevTeamMaxInjury = TeamMax(IDX_INJURY);
                prevTeamMaxHunger = TeamMax(IDX_HUNGER);
                prevTeamMaxPoison = TeamMax(IDX_POISON);
                sharePrimed = true;
                return;
            }

            bool shareInjury = Plugin.ShareInjury != null && Plugin.ShareInjury.Value;
            bool shareHunger = Plugin.ShareHunger != null && Plugin.ShareHunger.Value;
            bool sharePoison = Plugin.SharePoison != null && Plugin.SharePoison.Value;

            // The first pass only remembers the toggle states. Later, turning a toggle on or off
            // re-records that status's baseline, so a rise that happened while sharing was off is
            // not applied when it comes back on.
            if (!shareFlagsInit)
            {
                shareFlagsInit = true;
                lastShareInjury = shareInjury;
                lastShareHunger = shareHunger;
                lastSharePoison = sharePoison;
            }
            else
            {
                if (shareInjury != lastShareInjury) { prevTeamMaxInjury = TeamMax(IDX_INJURY); lastShareInjury = shareInjury; }
                if (shareHunger != lastShareHunger) { prevTeamMaxHunger = TeamMax(IDX_HUNGER); lastShareHunger = shareHunger; }
                if (sharePoison != lastSharePoison) { prevTeamMaxPoison = TeamMax(IDX_POISON); lastSharePoison = sharePoison; }
            }

            // Each CatchUp compares the current team maximum with its baseline and moves the
            // baseline forward.
            if (shareInjury) CatchUp(CharacterAfflictions.STATUSTYPE.Injury, ref prevTeamMaxInjury);
            if (shareHunger) CatchUp(CharacterAfflictions.STATUSTYPE.Hunger, ref prevTeamMaxHunger);
            if (sharePoison) CatchUp(CharacterAfflictions.STATUSTYPE.Poison, ref prevTeamMaxPoison);
        }

        private float TeamMax(int idx)
        {
            // Includes the local player; characters with no readable status array are skipped, and
            // an empty team gives 0.
            float max = 0f;
            for (int i = 0; i < players.Count; i++)
            {
                CharacterAfflictions a = players[i].GetComponent<CharacterAfflictions>();
                if (a == null || a.currentStatuses == null || idx >= a.currentStatuses.Length) continue;
                float v = a.currentStatuses[idx];
                if (v > max) max = v;
            }
            return max;
        }

        private void CatchUp(CharacterAfflictions.STATUSTYPE type, ref float prevMax)
        {
            // Worked case: baseline 0.3, team max now 0.5, rise 0.2; with own value 0.4 the add is
            // min(0.2, 0.5 - 0.4) * ratio = 0.1 at ratio 1.
            int idx = (int)type;
            float teamMax = TeamMax(idx);
            float rise = teamMax - prevMax;
            // The baseline moves before any early return, so each rise is counted once even when
            // nothing is added.
            prevMax = teamMax;
            if (rise <= 0.0001f) return;

            float mine = aff.GetCurrentStatus(type);
            // When this player already holds the maximum, for example because the rise was their
            // own, nothing is added.
            if (mine >= teamMax) return;

            // Ratio is clamped to 0..1 and defaults to a full share.
            float ratio = Mathf.Clamp01(Plugin.ShareRatio != null ? Plugin.ShareRatio.Value : 1f);
            float add = Mathf.Min(rise, teamMax - mine) * ratio;
            if (add <= 0.0001f) return;

            float scale = type == CharacterAfflictions.STATUSTYPE.Injury ? INJURY_ADD_SCALE : 1f;
            aff.AddStatus(type, add * scale, false, false, false, false, false);
            // The notice reports the unscaled amount, before the injury scaling.
            NotifyShared(type, add);
        }

        // ----------------------------------------------------------------- 距离毒
        private void DistancePoison()
        {
            // Nearest teammate with 2 m of stickiness: the previous nearest is compared as if 2 m
            // closer, so with the previous one at 10 m and another at 9 m (8 vs 9) the previous
            // stays. nearestDist is then recomputed without the bonus.
            Character previous = nearest;
            Character best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < players.Count; i++)
            {
                Character p = players[i];
                if (p == ch) continue;
                float d = Vector3.Distance(ch.Center, p.Center);
                if (p == previous) d -= 2f;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = p;
                }
            }
            nearest = best;
            nearestDist = nearest != null ? Vector3.Distance(ch.Center, nearest.Center) : float.MaxValue;

            // With no teammate there is no penalty, and grace and accumulated poison are cleared.
            if (nearest == null)
            {
                ResetPenalty();
                return;
            }

            SampleSpeeds();

            float maxDist = Plugin.MaxDistance != null ? Plugin.MaxDistance.Value : 30f;
            // Coming back within MaxDistance (default 30 m) resets the grace timer, so leaving
            // again starts the full grace period over.
            if (nearestDist <= maxDist)
            {
                ResetPenalty();
                return;
            }

            float grace = Plugin.GraceSeconds != null ? Plugin.GraceSeconds.Value : 5f;
            graceTimer += Time.deltaTime;
            // Poison starts only after GraceSeconds (default 5 s) continuously out of range.
            if (graceTimer < grace) return;

            float perSecond = Plugin.PoisonPerSecond != null ? Plugin.PoisonPerSecond.Value : 0.035f;
            // poisonAccum is emptied into ApplyPoison each time it crosses POISON_FLUSH.
            poisonAccum += perSecond * Time.deltaTime;
            if (poisonAccum >= POISON_FLUSH)
            {
                ApplyPoison(poisonAccum);
                poisonAccum = 0f;
            }
        }

        // ----------------------------------------------------------------- 过距回拽
        private void TetherYank(Character other, float over, float away)
        {
            // Plans one physics step of positional reel-in toward other for the local player only.
            // over is metres beyond the limit; more than 100 m over is ignored, so teleports and
            // respawns are not dragged back.
            if (ch == null || other == null) return;
            if (!ch.IsLocal) return;
            if (over <= 0f) return;
            if (over > 100f) return;

            Vector3 delta = other.Center - ch.Center;
            float dist = delta.magnitude;
            if (dist < 0.1f) return;

            float baseSpeed = Plugin.TetherPullSpeed != null ? Mathf.Max(0f, Plugin.TetherPullSpeed.Value) : 1.4f;
            if (baseSpeed <= 0f) return;
            float maxSpeed = Plugin.TetherMaxSpeed != null ? Mathf.Max(0.5f, Plugin.TetherMaxSpeed.Value) : 14f;

            // Speed grows with the overshoot and is clamped between half the base and
            // TetherMaxSpeed: base 1.4 and over 2 give 4.2 m/s.
            float speed = baseSpeed * (1f + over);
            speed = Mathf.Clamp(speed, baseSpeed * 0.5f, maxSpeed);

            bool runningAway = away > 0.3f;
            bool farOver = over > 8f;
            bool belowOther = ch.Center.y < other.Center.y - 1.5f;
            // A player who is not running away (0.3 m/s or less), not more than 8 m over and not
            // 1.5 m below the other is reeled at a quarter speed: 4.2 becomes 1.05 m/s, or 0.021 m
            // per 0.02 s step.
            if (!runningAway && !farOver && !belowOther) speed *= 0.25f;

            float step = speed * Time.fixedDeltaTime;
            // Capped at the overshoot so one step never pulls the player inside the limit.
            if (step > over) step = over;
            if (step < 0.0005f) return;

            Vector3 dir = delta / dist;
            Vector3 origin = ch.Center + Vector3.up * 0.35f;
            int hits = 0;
            try
            {
                // A 0.3 m sphere cast from 0.35 m above the centre, reaching 0.3 m past the step,
                // checks for terrain in the path.
                hits = Physics.SphereCastNonAlloc(origin, 0.3f, dir, tetherHitBuf, step + 0.3f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            }
            catch { hits = 0; }

            for (int i = 0; i < hits; i++)
            {
                Collider col = tetherHitBuf[i].collider;
                // Hits on the player's own colliders or the partner's are ignored; the first other
                // collider cuts the step to 35% and marks the step as blocked for ApplyTetherMove.
                if (col == null || col.transform.IsChildOf(ch.transform)) continue;
                if (other != null && col.transform.IsChildOf(other.transform)) continue;
                step *= 0.35f;
                tetherBlockedNow = true;
                break;
            }

            // Steps from several over-range partners add up here and are limited together in
            // ApplyTetherMove.
            tetherMove += dir * step;
        }

        private void ApplyTetherMove()
        {
            // Blocked time builds only over consecutive blocked physics steps; one clear step
            // resets it.
            if (tetherBlockedNow) tetherBlockedFor += Time.fixedDeltaTime;
            else tetherBlockedFor = 0f;

            // After 1.5 s of continuous blocking, at most one notice per 8 s suggests going around
            // or loosening; the counter restarts after each notice.
            if (tetherBlockedFor >= 1.5f && Time.time - tetherWarnAt > 8f)
            {
                tetherWarnAt = Time.time;
                tetherBlockedFor = 0f;
                FateNotify(Loc.T("链子被地形挡住了 —— 绕开这块石头/墙，或者先按 F9 松一下", "The chain is blocked by terrain — step around the rock/wall, or press F9 to loosen it"));
            }

            // The blocked bookkeeping above runs even on steps with no movement.
            if (tetherMove.sqrMagnitude <= 1e-08f) return;
            if (ch == null)
            {
                tetherMove = Vector3.zero;
                return;
            }

            // The summed move is limited to TetherMaxSpeed * fixedDeltaTime; at 14 m/s and a 0.02
            // s step that is 0.28 m.
            float maxStep = (Plugin.TetherMaxSpeed != null ? Mathf.Max(0.5f, Plugin.TetherMaxSpeed.Value) : 14f) * Time.fixedDeltaTime;
            Vector3 move = tetherMove;
            float len = move.magnitude;
            if (len > maxStep)
            {
                move *= maxStep / len;
                len = maxStep;
            }
            tetherMove = Vector3.zero;
            if (len < 0.0005f) return;

            try
            {
                if (ch.refs != null && ch.refs.ragdoll != null)
                {
                    // Moves every ragdoll rig directly rather than adding a force; tetherHoldFor
                    // and tetherLastStep record the time and size of the last move for the panel.
                    ch.refs.ragdoll.MoveAllRigsInDirection(move);
                    tetherHoldFor = Time.time;
                    tetherLastStep = len;
                }
            }
            catch { }
        }

        // ----------------------------------------------------------------- 速度采样
        private void SampleSpeeds()
        {
            // Smoothed velocities per collected player, measured between Update calls. The buffers
            // only grow, and the first call just records positions with zero velocity.
            int n = players.Count;
            if (n == 0) return;
            if (velBuf.Length < n)
            {
                velBuf = new Vector3[n];
                lastPosBuf = new Vector3[n];
            }
            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            bool first = !velPrimed;
            velPrimed = true;
            for (int i = 0; i < n; i++)
            {
                Character p = players[i];
                if (p == null)
                {
                    velBuf[i] = Vector3.zero;
                    continue;
                }
                Vector3 pos = p.Center;
                if (first)
                {
                    lastPosBuf[i] = pos;
                    velBuf[i] = Vector3.zero;
                    continue;
                }
                Vector3 v = (pos - lastPosBuf[i]) / dt;
                // Jumps faster than 20 m/s (squared magnitude 400), such as teleports, count as
                // zero.
                if (v.sqrMagnitude > 400f) v = Vector3.zero;
                // Exponential smoothing with weight 0.35 on the new sample damps frame-to-frame
                // jitter.
                velBuf[i] = Vector3.Lerp(velBuf[i], v, 0.35f);
                lastPosBuf[i] = pos;
            }
        }

        private Vector3 VelOf(Character who)
        {
            if (who == null) return Vector3.zero;
            // Looks up by index in players; a character not collected reads as standing still.
            int idx = players.IndexOf(who);
            if (idx < 0 || idx >= velBuf.Length) return Vector3.zero;
            return velBuf[idx];
        }

        private static float PullCurve(float taut)
        {
            // Squares tautness unless spring pull is explicitly off, so 0.5 tautness gives a
            // quarter of the force.
            if (Plugin.SpringPull != null && !Plugin.SpringPull.Value) return taut;
            return taut * taut;
        }

        private static float DampGain()
        {
            // Clamped to 0..2, default 0.35; TugPair multiplies the drag force by it.
            return Mathf.Clamp(Plugin.PullDamping != null ? Plugin.PullDamping.Value : 0.35f, 0f, 2f);
        }

        private Vector3 TugPair(Character other, out float gap)
        {
            // Returns a force on the local player toward other and sets gap to this player's speed
            // away from other minus other's velocity along the same direction (positive when other
            // moves further away too).
            gap = 0f;
            if (other == null || other == ch) return Vector3.zero;

            float start = Plugin.TugStartDistance != null ? Plugin.TugStartDistance.Value : 6f;
            Vector3 delta = other.Center - ch.Center;
            float dist = delta.magnitude;
            // Inside TugStartDistance (default 6 m) the chain is slack and gives no force.
            if (dist <= start || dist < 0.001f) return Vector3.zero;

            Vector3 dir = delta / dist;
            float taut = Tautness(ch.Center, other.Center);
            float myAway = -Vector3.Dot(VelOf(ch), dir);
            float otherToward = Vector3.Dot(VelOf(other), dir);
            gap = myAway - otherToward;

            float threshold = Plugin.DragSpeedDiff != null ? Plugin.DragSpeedDiff.Value : 0.5f;
            // This player is pulling away faster than other. Force = MaxDragForce *
            // PullCurve(taut) plus damping, ramped in over DragRampSeconds: taut 0.5 gives 40, gap
            // 2.5 adds 40 * 0.35 * 0.5 = 7, and at dragAccum 2 s of 4 the result is 47 * 0.5 =
            // 23.5.
            if (gap > threshold)
            {
                float ramp = Mathf.Max(0.1f, Plugin.DragRampSeconds != null ? Plugin.DragRampSeconds.Value : 4f);
                float rampK = Mathf.Clamp01(dragAccum / ramp);
                float force = (Plugin.MaxDragForce != null ? Plugin.MaxDragForce.Value : 160f) * PullCurve(taut);
                float damp = force * DampGain() * Mathf.Clamp01(gap / 5f);
                return dir * ((force + damp) * rampK);
            }
            // Other is pulling away faster: this player is drawn after them, at full strength once
            // the gap reaches 3 m/s.
            if (-gap > threshold)
            {
                float maxPull = Plugin.MaxPullForce != null ? Plugin.MaxPullForce.Value : 160f;
                return dir * (maxPull * PullCurve(taut) * Mathf.Clamp01(-gap / 3f));
            }
            return Vector3.zero;
        }

        // ----------------------------------------------------------------- 拉人
        private void HandlePull()
        {
            // Turning pull off or unbinding the key drops the whole pull state, including any
            // pending force.
            if (Plugin.EnablePull == null || !Plugin.EnablePull.Value)
            {
                ResetPullState();
                return;
            }
            if (Plugin.PullKey == null || Plugin.PullKey.Value == KeyCode.None)
            {
                ResetPullState();
                return;
            }

            float dt = Time.deltaTime;
            // Refusal notices share this countdown, so at most one refusal shows per 2.5–3 s.
            if (pullNoticeAt > 0f) pullNoticeAt -= dt;

            bool held = false;
            try
            {
                held = SafeInput.GetKey(Plugin.PullKey.Value);
            }
            catch { }

            bool useReel = Plugin.PullUseReel == null || Plugin.PullUseReel.Value;

            // After release in reel mode the rope keeps holding at its current length for
            // pullHoldLeft seconds, so the partner is not dropped at once; then everything resets.
            if (!held)
            {
                if (useReel && pullTarget != null && pullHoldLeft > 0f && IsPullable(pullTarget))
                {
                    pullHoldLeft -= dt;
                    ReelTick(dt, false);
                    if (pullHoldLeft > 0f) return;
                }
                ResetPullState();
                return;
            }

            // With no aimed partner the target is dropped, but the rope state stays with reelOwner
            // until another target is chosen.
            Character target = AimedPartnerCached();
            if (target == null)
            {
                pullTarget = null;
                return;
            }
            if (target != pullTarget)
            {
                pullTarget = target;
                pullNoticeAgainAt = 0f;
                pullWarnedOut = false;
            }
            // A new partner starts a new rope; ReelTick sets ropeLength from the current distance
            // on its first tick.
            if (reelOwner != pullTarget)
            {
                reelOwner = pullTarget;
                ropeLength = 0f;
                victimStuckFor = 0f;
                mantleActive = false;
                mantleFor = 0f;
                ledgeFor = 0f;
            }

            float minDrop = Plugin.PullMinDrop != null ? Plugin.PullMinDrop.Value : 1.2f;
            // The partner must be at least minDrop below: at y 10 against 9.5 the drop is 0.5 <
            // 1.2 and is refused, unless flat drag is on, which pulls only horizontally.
            if (ch.Center.y - pullTarget.Center.y < minDrop)
            {
                if (Plugin.PullFlatDrag == null || !Plugin.PullFlatDrag.Value)
                {
                    flatDrag = false;
                    if (pullNoticeAt <= 0f)
                    {
                        pullNoticeAt = 2.5f;
                        FateNotify(Loc.T("这条链另一头不比你低 " + minDrop.ToString("F1") + " 米，拉不上来（拉人只会往上提；想平拖去开「高度差不够也平拉」）",
                            "The other end is not " + minDrop.ToString("F1") + " m below you — nothing to lift (enable \"flat drag\" to pull sideways)"));
                    }
                    return;
                }
                flatDrag = true;
                if (pullNoticeAt <= 0f)
                {
                    pullNoticeAt = 3f;
                    FateNotify(Loc.T("他不在你下面 —— 只能平着往你这边拖，提不起来", "They aren't below you — dragging them sideways only, no lift"));
                }
            }
            else
            {
                flatDrag = false;
            }

            float maxDist = Plugin.PullMaxDistance != null ? Plugin.PullMaxDistance.Value : 18f;
            if (Vector3.Distance(ch.Center, pullTarget.Center) > maxDist)
            {
                if (pullNoticeAt <= 0f)
                {
                    pullNoticeAt = 2.5f;
                    FateNotify(Loc.T("离得太远，拉不动（上限 " + maxDist.ToString("F0") + " 米）", "Too far to pull (limit " + maxDist.ToString("F0") + " m)"));
                }
                return;
            }

            float minStamina = Plugin.PullMinStamina != null ? Plugin.PullMinStamina.Value : 0.1f;
            // At or below the stamina threshold the pull stops, warning once until stamina
            // recovers above it.
            if (ch.GetTotalStamina() <= minStamina)
            {
                if (!pullWarnedOut)
                {
                    pullWarnedOut = true;
                    FateNotify(Loc.T("体力见底，拉不动了 —— 松手歇一会儿会自动回", "Out of stamina — let go for a moment and it regenerates"));
                }
                return;
            }
            pullWarnedOut = false;

            // Refreshed on every held frame, so the after-release hold always lasts the full
            // setting.
            pullHoldLeft = Plugin.PullHoldAfterRelease != null ? Mathf.Max(0f, Plugin.PullHoldAfterRelease.Value) : 1.5f;

            if (useReel)
            {
                ReelTick(dt, true);
                return;
            }
            LegacyPull(dt);
        }

        private void ReelTick(float dt, bool reeling)
        {
            if (pullTarget == null || ch == null) return;
            if (dt <= 0f) return;

            // Rope model: the rope only pulls when the distance exceeds ropeLength, like a spring
            // with a one-sided stop.
            Vector3 delta = ch.Center - pullTarget.Center;
            float dist = delta.magnitude;
            if (dist < 0.05f) return;

            float minLength = Plugin.PullReelMinLength != null ? Mathf.Max(0.3f, Plugin.PullReelMinLength.Value) : 1.5f;
            if (ropeLength <= 0f) ropeLength = dist;

            float reeledIn = 0f;
            if (reeling)
            {
                float reelSpeed = Plugin.PullReelSpeed != null ? Mathf.Max(0.2f, Plugin.PullReelSpeed.Value) : 3.5f;
                float before = ropeLength;
                // Reeling shortens the rope by PullReelSpeed * dt but never below minLength;
                // reeledIn is the length actually taken in, which costs stamina below.
                ropeLength = Mathf.Max(minLength, ropeLength - reelSpeed * dt);
                reeledIn = Mathf.Max(0f, before - ropeLength);
            }

            float stretch = Mathf.Max(0f, dist - ropeLength);
            Vector3 dir = PullDirection(pullTarget);
            float fallingAway = Mathf.Max(0f, Vector3.Dot(VelOf(pullTarget), -dir));

            float stiffness = reeling
                ? (Plugin.PullHaulStiffness != null ? Mathf.Max(0f, Plugin.PullHaulStiffness.Value) : 150f)
                : (Plugin.PullRopeStiffness != null ? Mathf.Max(0f, Plugin.PullRopeStiffness.Value) : 70f);
            float damping = Plugin.PullRopeDamping != null ? Mathf.Max(0f, Plugin.PullRopeDamping.Value) : 6f;
            float maxForce = Plugin.PullReelMaxForce != null ? Mathf.Max(1f, Plugin.PullReelMaxForce.Value) : 190f;
            // Stiffness times stretch plus damping times the partner's speed away along the pull
            // direction, capped: stretch 1 m while reeling is 150, plus 6 * 2 m/s = 162, under the
            // 190 cap.
            float magnitude = Mathf.Min(stiffness * stretch + damping * fallingAway, maxForce);
            Vector3 force = dir * magnitude;

            // Flat drag keeps the magnitude but points it horizontally at the puller and skips
            // ledge, mantle and climb help.
            if (flatDrag)
            {
                Vector3 flat = ch.Center - pullTarget.Center;
                flat.y = 0f;
                force = flat.sqrMagnitude > 0.01f ? flat.normalized * magnitude : Vector3.zero;
            }
            else
            {
                force = LedgeAdjust(pullTarget, force, dir, dt);
                force += MantleKick(pullTarget, dir, dt);
                float climbHaul = Plugin.PullClimbHaul != null ? Mathf.Max(0f, Plugin.PullClimbHaul.Value) : 70f;
                // A climbing partner gets an extra constant haul while the rope is stretched.
                if (climbHaul > 0f && stretch > 0f && IsClimbing(pullTarget))
                    force += dir * climbHaul;
            }

            if (reeledIn > 0f)
            {
                float perMeter = Plugin.PullStaminaPerMeter != null ? Mathf.Max(0f, Plugin.PullStaminaPerMeter.Value) : 0.1f;
                // Stamina cost is per metre reeled in: 0.1 per metre at 0.07 m this frame costs
                // 0.007.
                if (perMeter > 0f) ch.AddStamina(-perMeter * reeledIn);
            }

            // A stretched rope on a partner moving slower than 0.35 m/s for over 1.5 s suggests
            // they are stuck; the notice repeats at most every 6 s.
            if (reeling && stretch > 0.4f)
            {
                if (VelOf(pullTarget).magnitude < 0.35f)
                {
                    pullStalledFor += dt;
                    if (pullStalledFor > 1.5f && Time.time >= stalledNoticeAt)
                    {
                        stalledNoticeAt = Time.time + 6f;
                        FateNotify(Loc.T("拉不动 —— 他可能卡在地形里了（石缝 / 网 / 躺地）。换一下站位，或者让他自己先挣脱一下",
                            "Not moving — they may be wedged in terrain (crack / web / ragdoll). Reposition, or let them free themselves first"));
                    }
                }
                else
                {
                    pullStalledFor = 0f;
                }
            }
            else
            {
                pullStalledFor = 0f;
            }

            // The force is only queued here; FixedUpdate sends it.
            PushPull(force);
        }

        private void LegacyPull(float dt)
        {
            // Older pull mode: fixed stamina drain per second and a straight-line force that
            // reaches full strength once the partner is 3 m away or more.
            if (pullTarget == null || ch == null) return;
            float perSecond = Plugin.PullStaminaPerSecond != null ? Plugin.PullStaminaPerSecond.Value : 0.2f;
            ch.AddStamina(-perSecond * dt);

            Vector3 delta = ch.Center - pullTarget.Center;
            float dist = delta.magnitude;
            if (dist < 0.05f) return;
            float force = Plugin.PullForce != null ? Plugin.PullForce.Value : 190f;
            float scale = Mathf.Clamp01(dist / 3f);
            PushPull(delta / dist * (force * scale));
        }

        private void PushPull(Vector3 force)
        {
            if (pullTarget == null) return;
            // Records the force for FlushPendingPull to send in the next physics step; a near-zero
            // force still replaces the pending one.
            pendingPullTarget = pullTarget;
            pendingPullForce = force;
            if (force.sqrMagnitude < 0.0001f) return;

            // The victim is told at most every 3 s; the RPC goes to all clients and only the
            // victim's own one reacts.
            if (Plugin.PullNotify != null && Plugin.PullNotify.Value && Time.time >= pullNoticeAgainAt)
            {
                pullNoticeAgainAt = Time.time + 3f;
                try
                {
                    pullTarget.photonView.RPC("RPCA_FateBoundPullNotice", RpcTarget.All);
                }
                catch { }
            }
        }

        private void FlushPendingPull()
        {
            // Runs every physics step; each queued force is sent once and then cleared, so an
            // Update that queues nothing sends nothing further.
            if (pendingPullTarget == null)
            {
                pendingPullForce = Vector3.zero;
                return;
            }
            Vector3 force = pendingPullForce;
            pendingPullForce = Vector3.zero;
            if (force.sqrMagnitude < 0.0001f) return;

            float cap = Plugin.PullForceCap != null ? Mathf.Max(1f, Plugin.PullForceCap.Value) : 260f;
            float mag = force.magnitude;
            // Limited to PullForceCap (default 260) before sending.
            if (mag > cap) force *= cap / mag;

            try
            {
                // Carries the victim's current centre as the point of application; RpcTarget.All
                // reaches every copy, and the handler ignores non-local characters.
                pendingPullTarget.photonView.RPC("RPCA_FateBoundPullForce", RpcTarget.All, force, pendingPullTarget.Center);
            }
            catch
            {
                return;
            }

            // Recoil pushes the puller the opposite way as a fraction of the sent force (default
            // 0.15); it is skipped when the send throws.
            float recoil = Plugin.PullRecoil != null ? Mathf.Clamp01(Plugin.PullRecoil.Value) : 0.15f;
            if (recoil > 0.001f && ch != null)
            {
                try
                {
                    ch.RPCA_AddForceAtPosition(-force * (recoil * Time.fixedDeltaTime * ImpulsePerSecond), ch.Center, 8f);
                }
                catch { }
            }
        }

        private void ApplyIncomingPull()
        {
            // Victim side: whatever the RPCs collected since the last physics step is applied once
            // as an impulse and cleared.
            if (ch == null)
            {
                pullForceAccum = Vector3.zero;
                pullForceAny = false;
                return;
            }
            if (pullForceAccum.sqrMagnitude <= 0.0001f)
            {
                pullForceAny = false;
                return;
            }
            Vector3 force = pullForceAccum;
            Vector3 at = pullForceAt;
            pullForceAccum = Vector3.zero;
            pullForceAny = false;
            // Same per-second to per-step conversion as the puller uses.
            Vector3 impulse = force * (Time.fixedDeltaTime * ImpulsePerSecond);
            try
            {
                ch.RPCA_AddForceAtPosition(impulse, at, 6f);
            }
            catch { }
        }

        private void RescueTick()
        {
            // Runs only while being hauled (heldUntil, set by incoming pull RPCs).
            if (Time.time > heldUntil) return;
            if (ch == null || !ch.IsLocal) return;

            // Every 0.25 s while held: frees a stuck character and strips web status, each behind
            // its own setting.
            if (rescueCd <= Time.time)
            {
                rescueCd = Time.time + 0.25f;
                if (Plugin.PullRescue == null || Plugin.PullRescue.Value)
                {
                    try
                    {
                        if (ch.IsStuck())
                            ch.photonView.RPC("RPCA_Unstick", RpcTarget.All);
                    }
                    catch { }
                }
                if ((Plugin.PullRescueWeb == null || Plugin.PullRescueWeb.Value) && aff != null)
                {
                    try
                    {
                        if (aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Web) > 0f)
                            aff.SubtractStatus(CharacterAfflictions.STATUSTYPE.Web, 1f, false, false);
                    }
                    catch { }
                }
            }

            // Fall recovery is opt-in and at most every 1.5 s; it also sets ragdoll control back
            // to its target value.
            if (Plugin.PullRecoverFall != null && Plugin.PullRecoverFall.Value && Time.time >= unfallCd)
            {
                try
                {
                    if (ch.data.fallSeconds > 0f)
                    {
                        unfallCd = Time.time + 1.5f;
                        ch.photonView.RPC("RPCA_UnFall", RpcTarget.All);
                        ch.data.currentRagdollControll = ch.data.GetTargetRagdollControll();
                    }
                }
                catch { }
            }
        }

        private float BraceScale()
        {
            // A grounded, slow player resists tug. Resist 0.55 at 1 m/s gives still = 0.667, ×1.3
            // while pulling or held = 0.867, scale = 1 - 0.55 * 0.867 ≈ 0.52; at 3 m/s or faster
            // the scale is 1.
            float resist = Plugin.BraceResist != null ? Mathf.Clamp01(Plugin.BraceResist.Value) : 0.55f;
            if (resist <= 0.001f || ch == null) return 1f;

            bool grounded = false;
            float speed = 0f;
            try
            {
                grounded = ch.data.isGrounded;
                speed = ch.data.avarageVelocity.magnitude;
            }
            catch { }
            if (!grounded) return 1f;

            float still = Mathf.Clamp01(1f - speed / 3f);
            if (still <= 0f) return 1f;
            if (pullTarget != null || Time.time < heldUntil) still = Mathf.Min(1f, still * 1.3f);
            return 1f - resist * still;
        }

        private Vector3 PullDirection(Character other)
        {
            // Straight line from victim to puller, or straight up when they coincide.
            Vector3 straight = ch.Center - other.Center;
            if (straight.sqrMagnitude < 0.0001f) return Vector3.up;

            // With a simulated chain, the force follows the rope's segment at the victim's end:
            // find the point nearest the victim and head toward its lower-index neighbour (index 1
            // when that point is first), so the pull bends around edges the rope drapes over.
            ChainLink link = LinkTo(other);
            if (link != null && link.chain != null)
            {
                Vector3[] pts = link.chain.Points;
                int count = pts == null ? 0 : Mathf.Min(link.chain.Count, pts.Length);
                if (count >= 3)
                {
                    int closest = 0;
                    float best = float.MaxValue;
                    for (int i = 0; i < count; i++)
                    {
                        float d = (pts[i] - other.Center).sqrMagnitude;
                        if (d < best)
                        {
                            best = d;
                            closest = i;
                        }
                    }
                    int neighbour = closest == 0 ? 1 : closest - 1;
                    Vector3 along = pts[neighbour] - pts[closest];
                    if (along.sqrMagnitude > 0.0001f) return along.normalized;
                }
            }
            return straight.normalized;
        }

        private ChainLink LinkTo(Character other)
        {
            if (other == null) return null;
            // Finds the drawn link joining this player and other, in either endpoint order.
            for (int i = 0; i < links.Count; i++)
            {
                ChainLink link = links[i];
                if (link == null) continue;
                if ((link.a == other && link.b == ch) || (link.b == other && link.a == ch)) return link;
            }
            return null;
        }

        private Vector3 LedgeAdjust(Character victim, Vector3 force, Vector3 dir, float dt)
        {
            // After the victim has barely moved (0.3 m/s or less) for 0.3 s, a 0.6 m ray along the
            // pull looks for a face in the way.
            float push = Plugin.PullLedgePush != null ? Mathf.Max(0f, Plugin.PullLedgePush.Value) : 10f;
            if (push <= 0f || force.sqrMagnitude < 0.0001f)
            {
                ledgeFor = 0f;
                return force;
            }
            if (VelOf(victim).magnitude > 0.3f)
            {
                ledgeFor = 0f;
                return force;
            }
            ledgeFor += dt;
            if (ledgeFor < 0.3f) return force;

            RaycastHit hit;
            if (!Physics.Raycast(victim.Center, dir, out hit, 0.6f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return force;
            float into = Vector3.Dot(force, hit.normal);
            if (into >= 0f) return force;
            // If the force presses into the face, its into-face part is removed and a push outward
            // along the normal is added: force (0, -5, 0) on a floor normal (0, 1, 0) with push 10
            // becomes (0, 10, 0).
            return force - hit.normal * into + hit.normal * push;
        }

        private Vector3 MantleKick(Character victim, Vector3 dir, float dt)
        {
            float push = Plugin.PullMantlePush != null ? Mathf.Max(0f, Plugin.PullMantlePush.Value) : 25f;
            float stepAhead = Plugin.PullMantleStep != null ? Mathf.Max(0.2f, Plugin.PullMantleStep.Value) : 0.8f;
            if (push <= 0f)
            {
                mantleActive = false;
                mantleFor = 0f;
                return Vector3.zero;
            }

            // A running mantle keeps pushing toward its target until it is within 0.3 m or 2 s
            // have passed.
            if (mantleActive)
            {
                mantleFor += dt;
                Vector3 toTarget = mantleTarget - victim.Center;
                if (mantleFor > 2f || toTarget.magnitude < 0.3f)
                {
                    mantleActive = false;
                    mantleFor = 0f;
                    return Vector3.zero;
                }
                return toTarget.normalized * push;
            }

            // Only a victim slower than 0.5 m/s for 0.4 s starts a mantle.
            if (VelOf(victim).magnitude > 0.5f)
            {
                victimStuckFor = 0f;
                return Vector3.zero;
            }
            victimStuckFor += dt;
            if (victimStuckFor < 0.4f) return Vector3.zero;

            Vector3 flat = dir;
            flat.y = 0f;
            if (flat.sqrMagnitude < 0.0001f) return Vector3.zero;
            flat.Normalize();

            RaycastHit hit;
            // Looks down from 1.5 m up and stepAhead metres forward along the level pull
            // direction, 3 m deep, for a landing spot.
            if (!Physics.Raycast(victim.Center + flat * stepAhead + Vector3.up * 1.5f, Vector3.down, out hit, 3f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                return Vector3.zero;
            // The spot must be walkable (normal.y 0.7 or more) and between 0.5 m below and 1.5 m
            // above the victim's centre; the target is 1 m above it.
            if (hit.normal.y < 0.7f) return Vector3.zero;
            float rise = hit.point.y - victim.Center.y;
            if (rise < -0.5f || rise > 1.5f) return Vector3.zero;

            mantleTarget = hit.point + Vector3.up * 1f;
            mantleActive = true;
            mantleFor = 0f;
            victimStuckFor = 0f;
            return (mantleTarget - victim.Center).normalized * push;
        }

        private static bool IsClimbing(Character c)
        {
            try
            {
                return c != null && c.data != null && c.data.isClimbing;
            }
            catch
            {
                return false;
            }
        }

        private void ResetPullState()
        {
            // Clears target, rope, timers and any pending outgoing force; incoming forces are
            // untouched.
            pullTarget = null;
            reelOwner = null;
            ropeLength = 0f;
            pullHoldLeft = 0f;
            pullWarnedOut = false;
            pullNoticeAgainAt = 0f;
            victimStuckFor = 0f;
            mantleActive = false;
            mantleFor = 0f;
            ledgeFor = 0f;
            pendingPullTarget = null;
            pendingPullForce = Vector3.zero;
            flatDrag = false;
            pullStalledFor = 0f;
        }

        [PunRPC]
        public void RPCA_FateBoundPullNotice()
        {
            // Only the victim's own client reacts. heldUntil is set even when notices are turned
            // off, so rescue help still runs.
            if (ch == null || !ch.IsLocal) return;
            heldUntil = Time.time + 4.5f;
            if (Plugin.PullNotify != null && !Plugin.PullNotify.Value) return;
            FateNotify(Loc.T("有人在拉你上来 —— 对方正在消耗体力", "Someone is hauling you up — they're spending stamina"));
        }

        [PunRPC]
        public void RPCA_FateBoundPullForce(Vector3 force, Vector3 at)
        {
            // The victim applies nothing while the feature is disabled locally.
            if (ch == null || !ch.IsLocal) return;
            if (Plugin.Enabled != null && !Plugin.Enabled.Value) return;
            heldUntil = Time.time + 4.5f;

            Vector3 add = force;
            // The first force in a physics step counts fully; more pullers in the same step are
            // scaled by PullHelperFalloff, because ApplyIncomingPull clears pullForceAny each
            // step.
            if (pullForceAny)
            {
                float falloff = Plugin.PullHelperFalloff != null ? Mathf.Clamp(Plugin.PullHelperFalloff.Value, 0.1f, 1f) : 0.6f;
                add *= falloff;
            }
            Vector3 sum = pullForceAccum + add;
            float cap = Plugin.PullForceCap != null ? Mathf.Max(1f, Plugin.PullForceCap.Value) : 260f;
            float mag = sum.magnitude;
            // The running sum is capped too, and the latest sender's point of application wins.
            if (mag > cap) sum *= cap / mag;
            pullForceAccum = sum;
            pullForceAt = at;
            pullForceAny = true;
        }

        private Character AimedPartnerCached()
        {
            // One pick per frame; HandlePull and Draw share it.
            if (aimedFrame == Time.frameCount) return aimedCache;
            aimedFrame = Time.frameCount;
            aimedCache = PickAimedPartner();
            return aimedCache;
        }

        private Character PickAimedPartner()
        {
            // With aiming not required, or no usable view direction, the nearest chained partner
            // is used.
            if (Plugin.PullAimRequired != null && !Plugin.PullAimRequired.Value) return PickNearestPartner();

            Vector3 camPos = CameraPosition();
            Vector3 forward = CameraForward();
            if (forward.sqrMagnitude < 0.001f) return PickNearestPartner();

            // Cone half-angle clamped to 5–90°, default 35° (cos ≈ 0.819); a chain point counts
            // only inside it.
            float minDot = Mathf.Cos(Mathf.Clamp(Plugin.PullAimAngle != null ? Plugin.PullAimAngle.Value : 35f, 5f, 90f) * Mathf.Deg2Rad);
            Character best = null;
            float bestAngle = float.MaxValue;
            for (int i = 0; i < links.Count; i++)
            {
                ChainLink link = links[i];
                // Reads links from the last Draw; links without a PhysicsChain (physics off) or
                // hidden by HideLink (endpoints cleared) are skipped.
                if (link == null || link.chain == null) continue;
                Character other = link.a == ch ? link.b : (link.b == ch ? link.a : null);
                if (!IsPullable(other)) continue;
                Vector3[] pts = link.chain.Points;
                if (pts == null) continue;
                // Every second chain point is tested; one within 0.2 m of the camera counts as
                // dead centre.
                for (int j = 0; j < pts.Length; j += 2)
                {
                    Vector3 toPoint = pts[j] - camPos;
                    float angle;
                    if (toPoint.sqrMagnitude < 0.04f)
                    {
                        angle = 0f;
                    }
                    else
                    {
                        float dot = Vector3.Dot(forward, toPoint.normalized);
                        if (dot < minDot) continue;
                        angle = Mathf.Acos(Mathf.Clamp(dot, -1f, 1f));
                    }
                    if (angle < bestAngle)
                    {
                        bestAngle = angle;
                        best = other;
                    }
                }
            }
            return best;
        }

        private Character PickNearestPartner()
        {
            Character best = null;
            float bestDist = float.MaxValue;
            // Nearest partner among this frame's pairs that include the local player; falls back
            // to the DistancePoison nearest when no pair qualifies.
            for (int i = 0; i + 1 < pairBuf.Count; i += 2)
            {
                Character pa = pairBuf[i];
                Character pb = pairBuf[i + 1];
                Character other = pa == ch ? pb : (pb == ch ? pa : null);
                if (!IsPullable(other)) continue;
                float d = Vector3.Distance(ch.Center, other.Center);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = other;
                }
            }
            if (best == null && IsPullable(nearest)) best = nearest;
            return best;
        }

        private Vector3 CameraForward()
        {
            // Without a camera, the head-minus-centre vector stands in for the view direction.
            if (cam != null) return cam.transform.forward;
            Vector3 look = ch.Head - ch.Center;
            if (!(look.sqrMagnitude > 0.0001f)) return Vector3.zero;
            return look.normalized;
        }

        private bool IsPullable(Character c)
        {
            // Ghosts and self are excluded; with no collected players the membership test is
            // skipped.
            if (c == null || c == ch) return false;
            if (c.Ghost != null) return false;
            if (players.Count > 0 && !players.Contains(c)) return false;
            return true;
        }

        private void ApplyPoison(float amount)
        {
            if (amount <= 0f) return;
            Character.CharacterRefs refs = ch.refs;
            if (refs == null || refs.afflictions == null) return;
            // Adds poison through the character's own afflictions reference.
            refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, amount, false, false, true, false, false);
        }

        // ----------------------------------------------------------------- 提示
        internal static void FateNotify(string msg)
        {
            // The notification UI is found once with FindObjectsOfTypeAll and cached in a static
            // field; failures drop the message silently.
            try
            {
                if (uiNotify == null)
                {
                    UI_Notifications[] found = Resources.FindObjectsOfTypeAll<UI_Notifications>();
                    if (found != null && found.Length != 0) uiNotify = found[0];
                }
                if (uiNotify != null) uiNotify.AddNotification(msg);
            }
            catch { }
        }

        private void NotifyShared(CharacterAfflictions.STATUSTYPE type, float amount)
        {
            // The percent uses the unscaled amount; each status type is throttled to one message
            // per 1.2 s, and every type other than injury and hunger uses the poison text.
            if (Plugin.NotifyShared == null || !Plugin.NotifyShared.Value) return;
            float now = Time.time;
            int pct = Mathf.RoundToInt(amount * 100f);
            string msg;
            if (type == CharacterAfflictions.STATUSTYPE.Injury)
            {
                if (now - notifyInjuryAt < 1.2f) return;
                notifyInjuryAt = now;
                msg = Loc.T("命运锁链：队友受伤，你被分摊 -" + pct + "%", "Fate Chain: a teammate was hurt — you share -" + pct + "%");
            }
            else if (type == CharacterAfflictions.STATUSTYPE.Hunger)
            {
                if (now - notifyHungerAt < 1.2f) return;
                notifyHungerAt = now;
                msg = Loc.T("命运锁链：队友饿了，你的饥饿也上来了 +" + pct + "%", "Fate Chain: a teammate is starving — your hunger rises +" + pct + "%");
            }
            else
            {
                if (now - notifyPoisonAt < 1.2f) return;
                notifyPoisonAt = now;
                msg = Loc.T("命运锁链：队友中毒，毒素传给你了 +" + pct + "%", "Fate Chain: a teammate was poisoned — it spreads to you +" + pct + "%");
            }
            FateNotify(msg);
        }

        // ----------------------------------------------------------------- 调试
        private void HandleDebugKey()
        {
            // The request flag is consumed only by the local player's controller, which toggles
            // the self-check panel and writes a readout.
            if (!Plugin.DebugRequested) return;
            if (ch == null || !ch.IsLocal) return;
            Plugin.DebugRequested = false;
            try
            {
                if (Plugin.SelfCheckPanel != null) Plugin.SelfCheckPanel.Value = !Plugin.SelfCheckPanel.Value;
            }
            catch { }
            try
            {
                DumpDebug();
            }
            catch (Exception ex)
            {
                Warn("调试读数失败 - " + ex.Message);
            }
        }

        private static void Warn(string msg)
        {
            Plugin.LogWarn(msg);
        }

        private void DumpDebug()
        {
            // Collects on demand so a readout outside an active run still lists characters.
            if (players.Count == 0) CollectPlayers();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Loc.T("===== 命运绑定 v", "===== FateBound v") + Plugin.PluginVersion + Loc.T(" 调试读数 ", " debug readout ") + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " =====");
            sb.AppendLine(Loc.T("本机生效=", "active here=") + active + Loc.T("  场上玩家=", "  players=") + players.Count
                + Loc.T("  最近队友距离=", "  nearest teammate=") + (nearest != null ? nearestDist.ToString("F1") + "m" : Loc.T("无", "none")));
            sb.AppendLine(Loc.T("拖拽开关=", "tug=") + (Plugin.EnableTug != null && Plugin.EnableTug.Value)
                + Loc.T("  绷紧度=", "  tautness=") + (nearest != null ? Tautness(ch.Center, nearest.Center).ToString("F2") : "-")
                + Loc.T("  （0.00 松 / 1.00 满；≥0.5 就会弹绷紧提示）", "  (0.00 slack / 1.00 taut; 0.5 or more shows the taut warning)"));

            // The summary and each player line also go out as in-game notifications.
            FateNotify(Loc.T("命运绑定 v", "FateBound v") + Plugin.PluginVersion + Loc.T("\u3000生效=", "   active=") + active + Loc.T("\u3000读到玩家=", "   players read=") + players.Count);
            if (players.Count == 0)
                FateNotify(Loc.T("没读到玩家：大厅内不生效，请进关卡、两人以上再按 F10", "No players found — the mod is off in the lobby. Start a run with 2+ players"));

            for (int i = 0; i < players.Count; i++)
            {
                Character p = players[i];
                if (p == null) continue;
                CharacterAfflictions a = p.GetComponent<CharacterAfflictions>();
                string line;
                if (a != null && a.currentStatuses != null)
                {
                    line = (p == ch ? Loc.T("★我   ", "★me   ") : Loc.T("  队友 ", "  mate "))
                        + Loc.T("受伤 ", "injury ") + St(a, CharacterAfflictions.STATUSTYPE.Injury)
                        + Loc.T("  饥饿 ", "  hunger ") + St(a, CharacterAfflictions.STATUSTYPE.Hunger)
                        + Loc.T("  中毒 ", "  poison ") + St(a, CharacterAfflictions.STATUSTYPE.Poison)
                        + Loc.T("  距离 ", "  dist ") + Vector3.Distance(ch.Center, p.Center).ToString("F1") + "m";
                }
                else
                {
                    line = Loc.T("  玩家 ", "  player ") + i + Loc.T("：状态不可读", ": status unreadable");
                }
                sb.AppendLine(line);
                FateNotify(line);
            }

            string text = sb.ToString();
            Plugin.LogLine(text);
            try
            {
                // Uses BepInEx's root path, falling back to a BepInEx folder under the working
                // directory; the readout is appended to fatebound-debug.txt.
                string root = null;
                try { root = Paths.BepInExRootPath; } catch { }
                if (string.IsNullOrEmpty(root)) root = Path.Combine(Environment.CurrentDirectory, "BepInEx");
                Directory.CreateDirectory(root);
                File.AppendAllText(Path.Combine(root, "fatebound-debug.txt"), text + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Warn(Loc.T("写调试文件失败 - ", "Failed to write the debug file - ") + ex.Message);
            }
        }

        private static string St(CharacterAfflictions a, CharacterAfflictions.STATUSTYPE t)
        {
            return a.GetCurrentStatus(t).ToString("F3");
        }

        // ----------------------------------------------------------------- 物理帧
        private void FixedUpdate()
        {
            // Pull forces are exchanged before the active check, so a puller's queued force and a
            // victim's incoming force are still handled when tug is off.
            ApplyIncomingPull();
            FlushPendingPull();

            if (!active || ch == null)
            {
                dragAccum = 0f;
                tetherHoldFor = 0f;
                tetherLastStep = 0f;
                return;
            }
            if (Plugin.EnableTug == null || !Plugin.EnableTug.Value)
            {
                dragAccum = 0f;
                return;
            }

            // Movement since the last physics step; a first sample or a jump over 60 m, such as a
            // teleport, resets the drag ramp and skips this step.
            bool hadLast = lastCenterReady;
            Vector3 prevCenter = lastCenter;
            float moved = hadLast ? Vector3.Distance(prevCenter, ch.Center) : 0f;
            lastCenter = ch.Center;
            lastCenterReady = true;
            if (!hadLast || moved > 60f)
            {
                dragAccum = 0f;
                return;
            }

            Vector3 tug = Vector3.zero;
            Vector3 hard = Vector3.zero;
            float maxGap = 0f;
            // Tether accumulators are cleared each step before the partner loop fills them.
            tetherMove = Vector3.zero;
            tetherLastStep = 0f;
            tetherBlockedNow = false;
            int partners = 0;

            // Each pair that includes the local player adds tug and may add hard tether force or a
            // yank.
            for (int i = 0; i + 1 < pairBuf.Count; i += 2)
            {
                Character pa = pairBuf[i];
                Character pb = pairBuf[i + 1];
                Character other = pa == ch ? pb : (pb == ch ? pa : null);
                if (other == null || other == ch) continue;
                partners++;

                float gap;
                tug += TugPair(other, out gap);
                if (gap > maxGap) maxGap = gap;

                // Hard tether adds force only beyond MaxDistance * HardLimitScale while moving
                // away faster than 0.4 m/s. It grows from HardPullForce to 4× at 8 m over: 520 at
                // 4 m over gives 520 * 2.5 = 1300.
                if (Plugin.HardTether != null && Plugin.HardTether.Value)
                {
                    float dist = Vector3.Distance(ch.Center, other.Center);
                    float limit = (Plugin.MaxDistance != null ? Plugin.MaxDistance.Value : 30f)
                        * (Plugin.HardLimitScale != null ? Mathf.Max(0.2f, Plugin.HardLimitScale.Value) : 1f);
                    if (dist > limit)
                    {
                        Vector3 away = ch.Center - other.Center;
                        if (away.sqrMagnitude > 0.01f)
                        {
                            away.Normalize();
                            if (Vector3.Dot((ch.Center - prevCenter) / Mathf.Max(0.0001f, Time.fixedDeltaTime), away) > 0.4f)
                            {
                                float over = dist - limit;
                                float hardForce = Plugin.HardPullForce != null ? Plugin.HardPullForce.Value : 520f;
                                hard += (other.Center - ch.Center).normalized * (hardForce * (1f + Mathf.Clamp01(over / 8f) * 3f));
                                // The notice shows once, then again only after a step with hard
                                // force and 6 s since the last one.
                                if (!hardWarned && Time.time - hardWarnedAt > 6f)
                                {
                                    hardWarned = true;
                                    hardWarnedAt = Time.time;
                                    FateNotify(Loc.T("命运锁链绷到底了 —— 跑不出 " + limit.ToString("F0") + " 米", "The chain is fully taut — you can't get past " + limit.ToString("F0") + " m"));
                                }
                            }
                        }
                    }
                }

                // The positional reel-in defaults to on and applies past the same limit whether or
                // not the player is running.
                if (Plugin.TetherHardPull == null || Plugin.TetherHardPull.Value)
                {
                    float dist = Vector3.Distance(ch.Center, other.Center);
                    float limit = (Plugin.MaxDistance != null ? Plugin.MaxDistance.Value : 30f)
                        * (Plugin.HardLimitScale != null ? Mathf.Max(0.2f, Plugin.HardLimitScale.Value) : 1f);
                    if (dist > limit)
                    {
                        Vector3 away = ch.Center - other.Center;
                        float awaySpeed = 0f;
                        if (away.sqrMagnitude > 0.01f)
                        {
                            away.Normalize();
                            awaySpeed = Vector3.Dot((ch.Center - prevCenter) / Mathf.Max(0.0001f, Time.fixedDeltaTime), away);
                        }
                        TetherYank(other, dist - limit, awaySpeed);
                    }
                }
            }

            // A player in no pair still feels tug from the nearest teammate.
            if (partners == 0 && nearest != null)
            {
                float gap;
                tug += TugPair(nearest, out gap);
                if (gap > maxGap) maxGap = gap;
            }

            // The drag ramp builds while any partner's gap is positive and resets as soon as none
            // is.
            if (maxGap > 0f) dragAccum += Time.fixedDeltaTime;
            else dragAccum = 0f;

            float vertical = Plugin.VerticalPullScale != null ? Mathf.Clamp01(Plugin.VerticalPullScale.Value) : 0.35f;
            // Vertical tug is scaled down (default 0.35) and the result is reduced by bracing; the
            // hard force is added afterwards, so bracing does not weaken it.
            tug.y *= vertical;
            tug *= BraceScale();

            if (hard.sqrMagnitude > 0.0001f)
            {
                tug += hard;
                hardWarned = false;
            }

            // Applies the summed tether move even when no force follows.
            ApplyTetherMove();

            if (tug.sqrMagnitude <= 0.0001f) return;
            ch.RPCA_AddForceAtPosition(tug, ch.Center, 8f);
        }

        private void Deactivate()
        {
            // Clears poison progress and drops the share baselines so they are recorded again on
            // reactivation.
            ResetPenalty();
            sharePrimed = false;
        }

        private void ResetPenalty()
        {
            graceTimer = 0f;
            poisonAccum = 0f;
        }

        // ----------------------------------------------------------------- 绘制
        private void Draw()
        {
            // Only the local player draws; other controllers keep their chains hidden.
            if (!ch.IsLocal)
            {
                Hide();
                return;
            }
            diagDrawEnter++;
            PreparePairs();

            bool aimRequired = Plugin.PullAimRequired == null || Plugin.PullAimRequired.Value;
            bool highlight = Plugin.AimHighlight == null || Plugin.AimHighlight.Value;
            aimHint = aimRequired && highlight ? AimedPartnerCached() : null;

            // Links are reused by index and never removed; extra ones are hidden and their
            // endpoints cleared.
            int count = pairBuf.Count / 2;
            while (links.Count < count) links.Add(new ChainLink());
            for (int i = count; i < links.Count; i++) HideLink(links[i]);

            bool usePhysics = Plugin.ChainPhysics == null || Plugin.ChainPhysics.Value;
            // A failure on one chain hides just that chain and is recorded in the diagnostics.
            for (int i = 0; i < count; i++)
            {
                try
                {
                    DrawOne(links[i], pairBuf[i * 2], pairBuf[i * 2 + 1], usePhysics);
                }
                catch (Exception ex)
                {
                    diagLinkErr++;
                    diagLastError = "链" + i + " 绘制 " + ex.GetType().Name + "：" + ex.Message + "  @" + FirstStackLine(ex);
                    if (diagErrLogged < 3)
                    {
                        diagErrLogged++;
                        Warn("[命运绑定/诊断] 第 " + i + " 条链绘制抛异常：\n" + ex);
                    }
                    HideLink(links[i]);
                }
            }
            diagDrawDone++;
        }

        private void CheckCampfireAdvance()
        {
            // At most every 0.5 s of unscaled time, and only in a Photon room.
            if (Plugin.CampfireShuffle == null || !Plugin.CampfireShuffle.Value) return;
            if (!PhotonNetwork.InRoom) return;
            if (Time.unscaledTime < nextSegmentCheck) return;
            nextSegmentCheck = Time.unscaledTime + 0.5f;

            if (!segmentPropTried)
            {
                segmentPropTried = true;
                // MapHandler's static CurrentSegmentNumber is looked up by reflection once; if no
                // type or property is found, shuffling on segment change stays off.
                Type mapHandler = Type.GetType("MapHandler, Assembly-CSharp");
                if (mapHandler == null)
                {
                    Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                    for (int i = 0; i < assemblies.Length && mapHandler == null; i++)
                    {
                        try { mapHandler = assemblies[i].GetType("MapHandler", false); } catch { }
                    }
                }
                if (mapHandler != null)
                    segmentProp = mapHandler.GetProperty("CurrentSegmentNumber", BindingFlags.Public | BindingFlags.Static);
            }
            if (segmentProp == null) return;

            object segment;
            try
            {
                segment = segmentProp.GetValue(null, null);
            }
            catch
            {
                // A getter failure nulls the shared property, and because the search is not
                // repeated, shuffling stays off for the session.
                segmentProp = null;
                return;
            }
            if (segment == null) return;

            if (!segmentKnown)
            {
                // The first value is only remembered, so joining mid-run does not reshuffle.
                segmentKnown = true;
                lastSegment = segment;
                return;
            }
            if (segment.Equals(lastSegment)) return;
            lastSegment = segment;

            // The pairs in place before the change are kept in avoidBuf, so NearestWeb prefers new
            // partners until the next change.
            avoidBuf.Clear();
            for (int i = 0; i < pairBuf.Count; i++) avoidBuf.Add(pairBuf[i]);

            // The seed is the segment's hash made non-negative; 0 is mapped to 1 because 0 means
            // "no shuffle" to BuildRingOrder.
            shuffleSeed = segment.GetHashCode() & int.MaxValue;
            if (shuffleSeed == 0) shuffleSeed = 1;
            FateNotify(Loc.T("命运锁链顺序重排 —— 这一段路重新连过了", "Chain order reshuffled — everyone is re-linked for this stretch"));
        }

        private bool WasPaired(Character x, Character y)
        {
            // Order-independent test against the previous frame's pairs.
            for (int i = 0; i + 1 < lastPairsBuf.Count; i += 2)
            {
                if ((lastPairsBuf[i] == x && lastPairsBuf[i + 1] == y) || (lastPairsBuf[i] == y && lastPairsBuf[i + 1] == x)) return true;
            }
            return false;
        }

        private bool Avoids(Character x, Character y)
        {
            // Order-independent test against the pairs saved at the last segment change.
            for (int i = 0; i + 1 < avoidBuf.Count; i += 2)
            {
                if ((avoidBuf[i] == x && avoidBuf[i + 1] == y) || (avoidBuf[i] == y && avoidBuf[i + 1] == x)) return true;
            }
            return false;
        }

        private void BuildPairs()
        {
            lastPairsBuf.Clear();
            for (int i = 0; i < pairBuf.Count; i++) lastPairsBuf.Add(pairBuf[i]);
            pairBuf.Clear();

            bool selfIncluded = false;
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i] == ch)
                {
                    selfIncluded = true;
                    break;
                }
            }
            // Without the local player among the collected players no chains are built, and
            // pairBuf stays empty.
            if (!selfIncluded) return;

            FateChainTopology topology = Plugin.ChainTopology != null ? Plugin.ChainTopology.Value : FateChainTopology.Ring;

            // Every player to every other, stopping at 16 chains: 6 players give 15, 7 players
            // would give 21 and are cut to 16.
            if (topology == FateChainTopology.AllPairs)
            {
                for (int i = 0; i < players.Count && pairBuf.Count < MaxChainCount * 2; i++)
                {
                    for (int j = i + 1; j < players.Count && pairBuf.Count < MaxChainCount * 2; j++)
                    {
                        pairBuf.Add(players[i]);
                        pairBuf.Add(players[j]);
                    }
                }
                return;
            }

            // Each player gets one partner: the nearest, or a previous partner less than 15%
            // farther (nearest 10 m, previous 11 m < 11.5 stays), while a saved avoid list, when
            // present, overrides both with the nearest player not on it.
            if (topology == FateChainTopology.NearestWeb)
            {
                for (int i = 0; i < players.Count && pairBuf.Count < MaxChainCount * 2; i++)
                {
                    int nearestIdx = -1;
                    float nearestD = float.MaxValue;
                    int freshIdx = -1;
                    float freshD = float.MaxValue;
                    for (int j = 0; j < players.Count; j++)
                    {
                        if (j == i) continue;
                        float d = Vector3.Distance(players[i].Center, players[j].Center);
                        if (d < nearestD)
                        {
                            nearestD = d;
                            nearestIdx = j;
                        }
                        if (avoidBuf.Count > 0 && !Avoids(players[i], players[j]) && d < freshD)
                        {
                            freshD = d;
                            freshIdx = j;
                        }
                    }

                    int previousIdx = -1;
                    for (int j = 0; j < players.Count; j++)
                    {
                        if (j != i && j != nearestIdx && WasPaired(players[i], players[j]))
                        {
                            previousIdx = j;
                            break;
                        }
                    }
                    if (previousIdx >= 0 && Vector3.Distance(players[i].Center, players[previousIdx].Center) < nearestD * 1.15f)
                        nearestIdx = previousIdx;
                    if (freshIdx >= 0) nearestIdx = freshIdx;

                    if (nearestIdx >= 0)
                    {
                        // Pairs are stored low index first and skipped if already present, so
                        // mutual nearest players make one chain.
                        int lo = i < nearestIdx ? i : nearestIdx;
                        int hi = i < nearestIdx ? nearestIdx : i;
                        if (!PairExists(lo, hi))
                        {
                            pairBuf.Add(players[lo]);
                            pairBuf.Add(players[hi]);
                        }
                    }
                }
                return;
            }

            BuildRingOrder();
            int count = ringOrder.Count;
            // Ring: two players share one chain; otherwise the last player links back to the
            // first, e.g. 4 players give 0-1, 1-2, 2-3, 3-0.
            int edges = count == 2 ? 1 : count;
            for (int i = 0; i < edges && pairBuf.Count < MaxChainCount * 2; i++)
            {
                pairBuf.Add(ringOrder[i]);
                pairBuf.Add(ringOrder[(i + 1) % count]);
            }
        }

        private bool PairExists(int a, int b)
        {
            for (int i = 0; i + 1 < pairBuf.Count; i += 2)
            {
                // Compares by index in players, so the stored characters must still be in players.
                int x = players.IndexOf(pairBuf[i]);
                int y = players.IndexOf(pairBuf[i + 1]);
                if ((x == a && y == b) || (x == b && y == a)) return true;
            }
            return false;
        }

        private void BuildRingOrder()
        {
            ringOrder.Clear();
            int n = players.Count;
            if (n == 0) return;

            // Seeded order: players are sorted by x then z using current positions on every call,
            // then each adjacent pair is swapped with 65% chance by a random generator seeded from
            // the segment, moving forward so one player can be carried several places.
            if (shuffleSeed != 0)
            {
                for (int i = 0; i < n; i++) ringOrder.Add(players[i]);
                ringOrder.Sort((p, q) =>
                {
                    if (Mathf.Abs(p.Center.x - q.Center.x) > 0.001f) return p.Center.x.CompareTo(q.Center.x);
                    return p.Center.z.CompareTo(q.Center.z);
                });
                System.Random rng = new System.Random(shuffleSeed);
                for (int i = 0; i + 1 < n; i++)
                {
                    if (rng.NextDouble() < 0.65)
                    {
                        Character tmp = ringOrder[i];
                        ringOrder[i] = ringOrder[i + 1];
                        ringOrder[i + 1] = tmp;
                    }
                }
                return;
            }

            // Unseeded order starts from the lowest instance id and walks to the nearest unused
            // player each step.
            int start = 0;
            for (int i = 1; i < n; i++)
            {
                if (players[i].GetInstanceID() < players[start].GetInstanceID()) start = i;
            }
            if (ringUsed.Length < n) ringUsed = new bool[n];
            for (int i = 0; i < n; i++) ringUsed[i] = false;

            int current = start;
            for (int step = 0; step < n; step++)
            {
                ringOrder.Add(players[current]);
                ringUsed[current] = true;
                int next = -1;
                float bestD = float.MaxValue;
                for (int j = 0; j < n; j++)
                {
                    if (ringUsed[j]) continue;
                    float d = Vector3.Distance(players[current].Center, players[j].Center);
                    if (d < bestD)
                    {
                        bestD = d;
                        next = j;
                    }
                }
                if (next < 0) break;
                current = next;
            }
        }

        private void DrawOne(ChainLink L, Character a, Character b, bool usePhysics)
        {
            Vector3 from = a.Center;
            Vector3 to = b.Center;
            EnsureLine(L);
            // Chain changing endpoints restarts its simulation from a straight line between them.
            if (L.chain != null && (L.lastA != a || L.lastB != b)) L.chain.Reset(from, to);
            L.lastA = a;
            L.lastB = b;

            bool involvesMe = a == ch || b == ch;
            bool aimed = aimHint != null && (a == aimHint || b == aimHint);

            // Without physics a straight two-point line is drawn, its start pulled up to half the
            // length away from the camera when inside the hide radius.
            if (!usePhysics)
            {
                L.line.enabled = true;
                L.line.positionCount = 2;
                L.line.SetPosition(0, NearCameraTrim(from, to, Vector3.Distance(from, to) * 0.5f));
                L.line.SetPosition(1, to);
                if (L.linkRend != null) L.linkRend.enabled = false;
                ApplyChainColor(L, from, to, involvesMe, aimed);
                return;
            }

            if (L.chain == null)
            {
                int maxPoints = Plugin.ChainMaxPoints != null ? Plugin.ChainMaxPoints.Value : 56;
                // Created on first use with the spacing, thickness, slack and sag settings; the
                // point limit is at least ChainPointHardCap.
                L.chain = new PhysicsChain(
                    Plugin.ChainSpacing != null ? Plugin.ChainSpacing.Value : 0.55f,
                    Plugin.ChainThickness != null ? Plugin.ChainThickness.Value : 0.15f,
                    Mathf.Max(maxPoints, ChainPointHardCap),
                    Plugin.ChainSlack != null ? Plugin.ChainSlack.Value : 0.01f,
                    0.65f,
                    0.15f,
                    Plugin.ChainMaxSag != null ? Plugin.ChainMaxSag.Value : 0.6f);
            }
            if (L.a != a || L.b != b)
            {
                L.chain.Reset(from, to);
                L.a = a;
                L.b = b;
            }

            // Chains involving the local player step every frame; others step every N frames
            // (1–10, default 3) with N frames' worth of time, and the hash offset spreads those
            // steps across frames.
            int interval = involvesMe ? 1 : (Plugin.FarChainInterval != null ? Mathf.Clamp(Plugin.FarChainInterval.Value, 1, 10) : 3);
            L.playerDist = Vector3.Distance(ch.Center, (from + to) * 0.5f);
            if (interval <= 1 || (Time.frameCount + L.GetHashCode()) % interval == 0)
                L.chain.Step(from, to, Time.deltaTime * interval, SliceCount(interval), IsFarPhysics(L.playerDist));

            Vector3[] pts = L.chain.Points;
            int first = 0;
            int last = pts.Length - 1;
            float hideRadius = Plugin.ChainHideRadius != null ? Plugin.ChainHideRadius.Value : 0.85f;
            // Points within the hide radius of the camera are dropped from both ends, always
            // keeping at least two, so the chain does not fill the view when it starts at the
            // local player.
            if (hideRadius > 0f)
            {
                Vector3 camPos = CameraPosition();
                while (first < last - 1 && Vector3.Distance(pts[first], camPos) <= hideRadius) first++;
                while (last > first + 1 && Vector3.Distance(pts[last], camPos) <= hideRadius) last--;
            }
            int visible = last - first + 1;
            if (visible < 2)
            {
                HideLink(L);
                return;
            }

            bool solid = (Plugin.SolidChainLinks == null || Plugin.SolidChainLinks.Value) && L.linkRend != null && L.linkMat != null;
            if (solid)
            {
                // Solid rings switch to a line beyond FarSolidDistance and back under 75% of it
                // (18 m and 13.5 m by default), so a chain near the boundary does not flicker.
                float farSolid = Plugin.FarSolidDistance != null ? Plugin.FarSolidDistance.Value : 18f;
                if (farSolid <= 0f)
                {
                    L.solidDemoted = false;
                }
                else
                {
                    if (!L.solidDemoted && L.playerDist > farSolid) L.solidDemoted = true;
                    else if (L.solidDemoted && L.playerDist < farSolid * 0.75f) L.solidDemoted = false;
                    if (L.solidDemoted)
                    {
                        solid = false;
                        if (L.linkRend != null) L.linkRend.enabled = false;
                    }
                }
            }

            L.line.enabled = !solid;
            if (!solid)
            {
                float width = Plugin.ChainWidth != null ? Plugin.ChainWidth.Value : 0.13f;
                float widen = 1f;
                // Lines widen with distance from 12 m to 40 m, up to double: at 26 m the factor is
                // 1.5.
                if (L.playerDist > 12f) widen = Mathf.Lerp(1f, 2f, Mathf.Clamp01((L.playerDist - 12f) / 28f));
                if (Mathf.Abs(L.line.widthMultiplier - width * widen) > 0.0005f) L.line.widthMultiplier = width * widen;
                L.line.positionCount = visible;
                for (int i = 0; i < visible; i++) L.line.SetPosition(i, pts[first + i]);
            }
            else
            {
                if (L.linkRend != null) L.linkRend.enabled = true;
                // Ring meshes rebuild every meshInterval frames (1–6, default 2) per link, counted
                // down in meshCd.
                int meshInterval = Plugin.MeshInterval != null ? Mathf.Clamp(Plugin.MeshInterval.Value, 1, 6) : 2;
                int idx = links.IndexOf(L);
                if (idx >= 0 && idx < meshCd.Length)
                {
                    if (meshCd[idx] <= 0)
                    {
                        BuildLinkMesh(L, pts, first, last);
                        meshCd[idx] = meshInterval - 1;
                    }
                    else
                    {
                        meshCd[idx]--;
                    }
                }
                else
                {
                    BuildLinkMesh(L, pts, first, last);
                }
            }

            ApplyChainColor(L, from, to, involvesMe, aimed);
        }

        private int SliceCount(int stepInterval)
        {
            // Chains stepped every few frames get one slice; otherwise a forced setting (1–4)
            // wins, else more chains mean more slices, e.g. 5 chains give 3.
            if (stepInterval > 1) return 1;
            int forced = Plugin.PhysicsSlice != null ? Plugin.PhysicsSlice.Value : 0;
            if (forced >= 1) return Mathf.Clamp(forced, 1, 4);
            int chains = pairBuf.Count / 2;
            if (chains <= 2) return 1;
            if (chains <= 4) return 2;
            if (chains <= 6) return 3;
            return 4;
        }

        private bool IsFarPhysics(float dist)
        {
            // Beyond FarPhysicsDistance (default 14 m) a chain is stepped in far mode; 0 or less
            // turns this off.
            float far = Plugin.FarPhysicsDistance != null ? Plugin.FarPhysicsDistance.Value : 14f;
            return far > 0f && dist > far;
        }

        private Vector3 NearCameraTrim(Vector3 from, Vector3 to, float maxAdvance)
        {
            float radius = Plugin.ChainHideRadius != null ? Plugin.ChainHideRadius.Value : 0.85f;
            // Returns the start unchanged unless it lies inside the hide radius, then moves it
            // toward the end by at most the radius.
            if (radius <= 0f) return from;
            Vector3 camPos = CameraPosition();
            if (Vector3.Distance(from, camPos) > radius) return from;
            float advance = Mathf.Min(radius, Mathf.Max(0f, maxAdvance));
            return Vector3.MoveTowards(from, to, advance);
        }

        private Vector3 CameraPosition()
        {
            // Prefers Camera.main, then the first enabled camera, cached; without one, a point 0.6
            // m above the centre stands in.
            if (cam == null)
            {
                cam = Camera.main;
                if (cam == null)
                {
                    Camera[] all = Camera.allCameras;
                    for (int i = 0; i < all.Length; i++)
                    {
                        if (all[i] != null && all[i].enabled)
                        {
                            cam = all[i];
                            break;
                        }
                    }
                }
            }
            if (cam != null) return cam.transform.position;
            return ch.Center + Vector3.up * 0.6f;
        }

        private void ApplyChainColor(ChainLink L, Vector3 a, Vector3 b, bool involvesMe, bool aimed)
        {
            float taut = Tautness(a, b);
            // The colour moves from the base colour toward red-orange and is fully red-orange at
            // tautness 0.85; the aimed chain is lightened 38% toward cream.
            Color color = Color.Lerp(Plugin.ChainBaseColor(), new Color(1f, 0.25f, 0.08f), Mathf.Clamp01(taut / 0.85f));
            if (aimed) color = Color.Lerp(color, new Color(1f, 0.96f, 0.82f), 0.38f);

            // Written to the line and the ring property block only when a channel changes by more
            // than 0.004.
            if (Mathf.Abs(L.lastColor.r - color.r) > 0.004f || Mathf.Abs(L.lastColor.g - color.g) > 0.004f || Mathf.Abs(L.lastColor.b - color.b) > 0.004f)
            {
                L.lastColor = color;
                L.line.startColor = color;
                L.line.endColor = color;
                if (L.linkMat != null && L.mpb != null && L.linkRend != null)
                {
                    if (linkColorBaseId != 0) L.mpb.SetColor(linkColorBaseId, color);
                    if (linkColorId != 0) L.mpb.SetColor(linkColorId, color);
                    L.linkRend.SetPropertyBlock(L.mpb);
                }
            }

            if (involvesMe && Plugin.ChainTautFeedback != null && Plugin.ChainTautFeedback.Value) CheckTautNotify(taut);
        }

        private float Tautness(Vector3 a, Vector3 b)
        {
            float start = Plugin.TugStartDistance != null ? Plugin.TugStartDistance.Value : 6f;
            float max = Plugin.MaxDistance != null ? Plugin.MaxDistance.Value : 30f;
            // Tautness is the square root of the distance's position between TugStartDistance and
            // MaxDistance: with 6 and 30, 12 m gives sqrt(0.25) = 0.5.
            return Mathf.Sqrt(Mathf.Clamp01((Vector3.Distance(a, b) - start) / Mathf.Max(0.01f, max - start)));
        }

        private void CheckTautNotify(float taut)
        {
            // Latches at 0.5 and re-arms below 0.3, with at least 3 s between notices; a latch set
            // inside that 3 s window shows nothing until re-armed.
            if (taut >= 0.5f)
            {
                if (tautNotified) return;
                tautNotified = true;
                float now = Time.time;
                if (now - tautNotifyAt < 3f) return;
                tautNotifyAt = now;
                FateNotify(Loc.T("命运锁链绷紧了：有人在硬拽", "The chain is pulled tight — someone is yanking"));
                return;
            }
            if (taut < 0.3f) tautNotified = false;
        }

        private void EnsureLine(ChainLink L)
        {
            if (L.line == null)
            {
                // The line object is parented to the character, so it is destroyed with it, and is
                // named by instance id and link index.
                GameObject go = new GameObject("FateChainLine_" + ch.GetInstanceID() + "_" + links.IndexOf(L));
                go.transform.SetParent(ch.transform, false);
                L.line = go.AddComponent<LineRenderer>();
                L.line.useWorldSpace = true;
                L.line.positionCount = 2;
                L.line.numCapVertices = 4;
                L.line.numCornerVertices = 4;
                bool textured = Plugin.ChainLinkTexture == null || Plugin.ChainLinkTexture.Value;
                L.line.textureMode = textured ? LineTextureMode.Tile : LineTextureMode.Stretch;
                L.line.widthMultiplier = Plugin.ChainWidth != null ? Plugin.ChainWidth.Value : 0.13f;
                Material mat = SharedLineMaterial(textured);
                if (mat != null) L.line.sharedMaterial = mat;
                L.line.shadowCastingMode = ShadowCastingMode.Off;
                L.line.receiveShadows = false;
            }
            EnsureLinkMesh(L);
        }

        private void EnsureLinkMesh(ChainLink L)
        {
            if (L.linkRend != null) return;
            // The ring object sits at the world origin with identity transform because
            // BuildLinkMesh writes world-space vertices.
            GameObject go = new GameObject("FateChainLinks_" + ch.GetInstanceID() + "_" + links.IndexOf(L));
            go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            go.transform.localScale = Vector3.one;
            L.linkFilter = go.AddComponent<MeshFilter>();
            L.linkRend = go.AddComponent<MeshRenderer>();
            L.linkMesh = new Mesh { name = "FateBound_ChainLinks" };
            L.linkMesh.MarkDynamic();
            L.linkFilter.sharedMesh = L.linkMesh;
            L.linkMat = SharedLinkMaterial();
            if (L.linkMat != null)
            {
                ProbeLinkColorProps(L.linkMat);
                L.linkRend.sharedMaterial = L.linkMat;
            }
            // Each link gets its own property block so colours differ while the material stays
            // shared.
            if (L.mpb == null) L.mpb = new MaterialPropertyBlock();
            L.linkRend.shadowCastingMode = ShadowCastingMode.Off;
            L.linkRend.receiveShadows = false;
            L.linkRend.enabled = false;
        }

        // ----------------------------------------------------------------- 自检面板
        private void OnGUI()
        {
            // Works only on Repaint events. Every controller instance draws the signature label;
            // the panel is drawn only for the local player.
            if (Event.current != null && Event.current.type != EventType.Repaint) return;
            DrawSignature();
            if (Plugin.SelfCheckPanel == null || !Plugin.SelfCheckPanel.Value) return;
            if (ch == null || !ch.IsLocal) return;
            try
            {
                float now = Time.realtimeSinceStartup;
                if (selfCheckText == null || now - selfCheckAt > 0.1f)
                {
                    selfCheckText = BuildSelfCheckText();
                    selfCheckAt = now;
                }
                if (string.IsNullOrEmpty(selfCheckText)) return;

                if (selfCheckStyle == null)
                {
                    selfCheckStyle = new GUIStyle(GUI.skin.label);
                    selfCheckStyle.fontSize = 13;
                    selfCheckStyle.wordWrap = false;
                    selfCheckStyle.richText = false;
                    selfCheckStyle.normal.textColor = Color.white;
                    selfCheckTitle = new GUIStyle(selfCheckStyle);
                    selfCheckTitle.fontSize = 15;
                    selfCheckTitle.fontStyle = FontStyle.Bold;
                }

                // The panel is wider for English and shrinks to the screen width minus 12, but not
                // below 320 px.
                float width = Loc.EN ? 900f : 660f;
                float height = Loc.EN ? 470f : 430f;
                if (width > Screen.width - 12f) width = Mathf.Max(320f, Screen.width - 12f);

                GUI.Box(new Rect(10f, 30f, width, height), "");
                GUI.Label(new Rect(20f, 36f, width - 20f, 24f),
                    Loc.T("命运绑定 v", "FateBound v") + Plugin.PluginVersion + Loc.T(" 自检／诊断\u3000（F10 关闭）", " self-check / diagnostics   (F10 to close)"),
                    selfCheckTitle);
                GUI.Label(new Rect(20f, 62f, width - 20f, height - 38f), selfCheckText, selfCheckStyle);
            }
            catch { }
        }

        private void DrawSignature()
        {
            try
            {
                // A fixed label is drawn twice: a dark copy offset by one pixel as a shadow, then
                // a translucent white copy on top.
                if (sigStyle == null)
                {
                    sigStyle = new GUIStyle(GUI.skin.label);
                    sigStyle.fontSize = 14;
                    sigStyle.fontStyle = FontStyle.Bold;
                    sigStyle.alignment = TextAnchor.UpperLeft;
                    sigStyle.richText = false;
                }
                Rect rect = new Rect(8f, 4f, 240f, 22f);
                Color prev = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.45f);
                GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), "DORREMEX", sigStyle);
                GUI.color = new Color(1f, 1f, 1f, 0.62f);
                GUI.Label(rect, "DORREMEX", sigStyle);
                GUI.color = prev;
            }
            catch { }
        }

        private string BuildSelfCheckText()
        {
            StringBuilder sb = new StringBuilder();
            bool keyDown = false;
            // Reads the pull key directly so the panel shows its live state even when pulling is
            // off.
            try
            {
                keyDown = Plugin.PullKey != null && SafeInput.GetKey(Plugin.PullKey.Value);
            }
            catch { }

            sb.AppendLine(Loc.T("按键通道：", "Input: ") + SafeInput.Status
                + Loc.T("\u3000右键：", "   RMB: ") + (keyDown ? Loc.T("已按下", "down") : Loc.T("未按", "up"))
                + Loc.T("\u3000F9：", "   F9: ") + (Plugin.Enabled != null && Plugin.Enabled.Value ? Loc.T("开", "on") : Loc.T("关", "off")));
            sb.AppendLine(Loc.T("本机生效：", "Active here: ") + (active ? Loc.T("是", "yes") : Loc.T("否", "no"))
                + Loc.T("\u3000大厅：", "   Lobby: ") + (ch.inAirport ? Loc.T("是(大厅内不生效)", "yes (inactive in lobby)") : Loc.T("否", "no"))
                + Loc.T("\u3000可连角色：", "   linkable players: ") + players.Count);
            sb.AppendLine(Loc.T("链条开关：", "Chain drawn: ") + (Plugin.DrawChain != null && Plugin.DrawChain.Value ? Loc.T("开", "on") : Loc.T("关", "off"))
                + Loc.T("\u3000物理链条：", "   physics: ") + (Plugin.ChainPhysics != null && Plugin.ChainPhysics.Value ? Loc.T("开", "on") : Loc.T("关", "off"))
                + Loc.T("\u3000拓扑：", "   topology: ") + (Plugin.ChainTopology != null ? Plugin.ChainTopology.Value.ToString() : "-"));
            sb.AppendLine(Loc.T("本帧画面里的链：", "Chains this frame: ") + (pairBuf.Count / 2) + Loc.T(" 条", "")
                + Loc.T("\u3000我的链对象：", "   nearest mate: ") + (nearest != null ? nearestDist.ToString("F1") + Loc.T(" 米", " m") : Loc.T("无", "none")));
            sb.AppendLine(Loc.T("采集明细：游戏内角色 ", "Collection: characters in game ") + lastRawCount
                + Loc.T(" 个 → 剔掉 机器人", " -> dropped bots ") + lastBotCount
                + Loc.T(" / 灵魂", " / ghosts ") + lastGhostCount
                + Loc.T(" / 未激活", " / inactive ") + lastInactiveCount
                + Loc.T(" → 可连 ", " -> linkable ") + players.Count
                + Loc.T("\u3000宽松采集：", "   loose collection: ") + (Plugin.LooseCollect != null && Plugin.LooseCollect.Value ? Loc.T("开", "on") : Loc.T("关", "off")));

            // Points out when filtering, not the game, left fewer than two players.
            if (players.Count < 2)
            {
                sb.AppendLine(Loc.T("→ 少于 2 人：锁链整体不生效（含大厅）。这是设计如此。", "-> Fewer than 2 players: the whole mod stays off (lobby included). By design."));
                if (lastRawCount >= 2)
                {
                    sb.AppendLine(Loc.T("  注意：游戏里明明有 " + lastRawCount + " 个角色，却被剔到只剩 " + players.Count + " 个 —— 把「宽松采集队友」打开就能绕过剔除。",
                        "  Note: the game has " + lastRawCount + " characters but only " + players.Count + " survived filtering — turn on \"loose collection\" to bypass it."));
                }
            }

            string aimText = aimHint != null ? Loc.T("已对准(", "aimed at (") + Name(aimHint) + ")" : Loc.T("没指着链", "not pointing at a chain");
            sb.AppendLine(Loc.T("拉人开关：", "Pull enabled: ") + (Plugin.EnablePull != null && Plugin.EnablePull.Value ? Loc.T("开", "on") : Loc.T("关", "off"))
                + Loc.T("\u3000拉人键：", "   pull key: ") + (Plugin.PullKey != null ? Plugin.PullKey.Value.ToString() : "-")
                + Loc.T("\u3000对准：", "   aim: ") + aimText);

            // Repeats HandlePull's height, distance and stamina gates for the aimed partner, with
            // the same comparisons.
            if (aimHint != null && ch != null)
            {
                float drop = ch.Center.y - aimHint.Center.y;
                float minDrop = Plugin.PullMinDrop != null ? Plugin.PullMinDrop.Value : 1.2f;
                float dist = Vector3.Distance(ch.Center, aimHint.Center);
                float maxDist = Plugin.PullMaxDistance != null ? Plugin.PullMaxDistance.Value : 18f;
                float stamina = ch.GetTotalStamina();
                float minStamina = Plugin.PullMinStamina != null ? Plugin.PullMinStamina.Value : 0.1f;
                sb.AppendLine(Loc.T("  高度差 ", "  height diff ") + drop.ToString("F1") + Loc.T(" / 需 ", " / need ") + minDrop.ToString("F1") + Loc.T(" 米", " m")
                    + (drop >= minDrop ? Loc.T(" 过", " OK") : Loc.T(" 没过(他得比你低)", " FAIL (they must be below you)")));
                sb.AppendLine(Loc.T("  距离 ", "  distance ") + dist.ToString("F1") + Loc.T(" / 上限 ", " / limit ") + maxDist.ToString("F0") + Loc.T(" 米", " m")
                    + (dist <= maxDist ? Loc.T(" 过", " OK") : Loc.T(" 没过", " FAIL")));
                sb.AppendLine(Loc.T("  体力 ", "  stamina ") + (stamina * 100f).ToString("F0") + "%" + Loc.T(" / 门槛 ", " / threshold ") + (minStamina * 100f).ToString("F0") + "%"
                    + (stamina > minStamina ? Loc.T(" 过", " OK") : Loc.T(" 没过(歇一会儿会回)", " FAIL (regenerates when you rest)")));
            }
            else
            {
                sb.AppendLine(Loc.T("  按住右键并把准星对着某条链，这里就会逐项报出过没过。", "  Hold RMB with the crosshair on a chain and each gate above is reported."));
            }

            // Limit shown to the player: MaxDistance times HardLimitScale.
            float hardLimit = (Plugin.MaxDistance != null ? Plugin.MaxDistance.Value : 30f) * (Plugin.HardLimitScale != null ? Plugin.HardLimitScale.Value : 1f);
            sb.AppendLine(Loc.T("硬性拉回：", "Hard tether: ") + (Plugin.HardTether != null && Plugin.HardTether.Value ? Loc.T("开", "on") : Loc.T("关", "off"))
                + Loc.T("\u3000硬限 ", "   limit ") + hardLimit.ToString("F0") + Loc.T(" 米", " m")
                + Loc.T("\u3000最近距离 ", "   nearest ") + (nearest != null ? nearestDist.ToString("F1") + Loc.T(" 米", " m") : "-"));

            sb.AppendLine(Loc.T("⑤ 诊断（每 2 秒刷新，专门查「链条定格」）", "5) Diagnostics (refreshed every 2 s — for frozen chains)"));
            sb.AppendLine(diagPanelText);

            int chains = pairBuf.Count / 2;
            int slice = SliceCount(1);
            int solidCount = 0;
            int demotedCount = 0;
            // Links not demoted to lines count as solid in this readout.
            for (int i = 0; i < chains && i < links.Count; i++)
            {
                if (links[i] != null && links[i].solidDemoted) demotedCount++;
                else solidCount++;
            }
            sb.AppendLine(Loc.T("⑥ 性能档（人多时看这里）", "6) Performance (check this in big lobbies)"));
            sb.AppendLine(Loc.T("  本帧链数 ", "  chains this frame: ") + chains
                + Loc.T("\u3000碰撞分摊 1/", "   physics slicing 1/") + slice + Loc.T(" 帧", " frames")
                + Loc.T("\u3000远链简化 ", "   far-chain simplification ") + (Plugin.FarPhysicsDistance != null ? Plugin.FarPhysicsDistance.Value.ToString("F0") : "-") + Loc.T(" 米", " m")
                + Loc.T("\u3000立体环 ", "   solid rings ") + solidCount + Loc.T(" 条 / 降级为线 ", " / demoted to lines ") + demotedCount);
            sb.AppendLine(Loc.T("  分摊 1/1 = 每帧全量（最费）；分摊越大，每帧射线越少、帧数越高。", "  Slicing 1/1 = full solve every frame (most expensive); higher values = fewer raycasts, higher FPS."));

            float tetherSpeed = Plugin.TetherPullSpeed != null ? Plugin.TetherPullSpeed.Value : 1.4f;
            float tetherMax = Plugin.TetherMaxSpeed != null ? Plugin.TetherMaxSpeed.Value : 14f;
            bool tetherOn = Plugin.TetherHardPull == null || Plugin.TetherHardPull.Value;
            sb.AppendLine(Loc.T("  过距回拽：", "  over-range reel-in: ") + (tetherOn ? Loc.T("开", "on") : Loc.T("关", "off"))
                + Loc.T("\u3000基础 ", "   base ") + tetherSpeed.ToString("F1") + " m/s"
                + Loc.T("\u3000上限 ", "   max ") + tetherMax.ToString("F1") + " m/s"
                + Loc.T("\u3000本帧回拽 ", "   this frame ") + (tetherLastStep > 0f ? (tetherLastStep / Mathf.Max(0.0001f, Time.fixedDeltaTime)).ToString("F1") + " m/s" : Loc.T("无", "none")));
            // Warns when the nearest teammate is over the limit by half a metre but no tether move
            // happened in the last physics step.
            if (tetherLastStep <= 0f && nearest != null && nearestDist > hardLimit + 0.5f)
            {
                sb.AppendLine(Loc.T("  ⚠ 已经超距但这一帧没在回拽 —— 检查上面「距离硬回拽」是否被关掉，或队友是否正处于传送/重生帧。",
                    "  ! Over the limit but not reeling this frame — check whether hard tether is off, or whether the teammate is mid-teleport/respawn."));
            }

            sb.AppendLine(Loc.T("判读：更新在涨、进绘制/绘制完成不涨 = 绘制那一步被异常或提前 return 掐掉了；",
                "How to read: update ticks but draw/draw-done stays flat = drawing is being cut off by an exception or an early return;"));
            sb.AppendLine(Loc.T("\u3000\u3000\u3000三者都在涨但链端点坐标不变 = 链条挂在了不动的角色上（配错人）。",
                "             all three tick but endpoints never move = chains are attached to a frozen character (bad pairing)."));
            sb.AppendLine(Loc.T("调试读数文件：BepInEx\\fatebound-debug.txt\u3000诊断：BepInEx\\fatebound-diag.txt",
                "Debug readout: BepInEx\\fatebound-debug.txt   Diagnostics: BepInEx\\fatebound-diag.txt"));
            return sb.ToString();
        }

        private static string Name(Character c)
        {
            try
            {
                // Labels a teammate by Photon actor number, or a generic label when unavailable.
                if (c != null && c.photonView != null)
                    return Loc.T("队友 #", "teammate #") + c.photonView.OwnerActorNr;
            }
            catch { }
            return Loc.T("队友", "teammate");
        }

        private static string P3(Vector3 v)
        {
            return "(" + v.x.ToString("F1") + "," + v.y.ToString("F1") + "," + v.z.ToString("F1") + ")";
        }

        private static string FirstStackLine(Exception e)
        {
            try
            {
                string stack = e.StackTrace;
                if (string.IsNullOrEmpty(stack)) return "-";
                int nl = stack.IndexOf('\n');
                // First stack-trace line, trimmed and cut to 160 characters for the panel.
                string line = (nl > 0 ? stack.Substring(0, nl) : stack).Trim();
                return line.Length > 160 ? line.Substring(0, 160) : line;
            }
            catch
            {
                return "-";
            }
        }

        private void DiagTick()
        {
            try
            {
                // Every 2 s of unscaled time it summarises and resets the counters; error counts
                // keep growing.
                diagT += Time.unscaledDeltaTime;
                if (diagT < 2f) return;
                diagT = 0f;

                StringBuilder sb = new StringBuilder();
                sb.Append(Loc.T("【诊断 ", "[diag ")).Append(DateTime.Now.ToString("HH:mm:ss"))
                    .Append(Loc.T("】每 2 秒：更新 ", "] last 2 s: update ")).Append(diagUpd)
                    .Append(Loc.T(" 帧 / 进绘制 ", " / draw-in ")).Append(diagDrawEnter)
                    .Append(Loc.T(" / 绘制完成 ", " / draw-done ")).Append(diagDrawDone)
                    .Append(Loc.T(" / 网格重建 ", " / mesh rebuild ")).Append(diagMeshBuilds)
                    .Append(Loc.T(" / 逐链异常 ", " / per-chain errors ")).Append(diagLinkErr);
                diagUpd = diagDrawEnter = diagDrawDone = diagMeshBuilds = 0;

                sb.Append(Loc.T("\n采集 ", "\nCollected ")).Append(players.Count)
                    .Append(Loc.T(" 人（原始 ", " players (raw ")).Append(lastRawCount)
                    .Append(Loc.T("，剔掉 未激活 ", ", dropped inactive ")).Append(lastInactiveCount)
                    .Append(Loc.T(" / 灵魂 ", " / ghosts ")).Append(lastGhostCount)
                    .Append(Loc.T(" / 机器人 ", " / bots ")).Append(lastBotCount)
                    .Append(Loc.T("）本帧链 ", ") chains this frame ")).Append(pairBuf.Count / 2);

                // Lists each pair with endpoint positions and, for the matching link, the
                // simulated chain's end points and how it is shown.
                for (int i = 0; i + 1 < pairBuf.Count; i += 2)
                {
                    Character pa = pairBuf[i];
                    Character pb = pairBuf[i + 1];
                    sb.Append(Loc.T("\n链", "\nchain ")).Append(i / 2).Append(Loc.T("：", ": "));
                    if (pa == null || pb == null)
                    {
                        sb.Append(Loc.T("端点空引用", "null endpoint"));
                        continue;
                    }
                    Vector3 posA = pa.Center;
                    Vector3 posB = pb.Center;
                    sb.Append(pa == ch ? Loc.T("我", "me") : Name(pa)).Append(P3(posA)).Append(" ↔ ")
                        .Append(pb == ch ? Loc.T("我", "me") : Name(pb)).Append(P3(posB));

                    int idx = i / 2;
                    if (idx < links.Count && links[idx] != null)
                    {
                        ChainLink link = links[idx];
                        string ends = Loc.T("无解", "no solution");
                        if (link.chain != null)
                        {
                            Vector3[] pts = link.chain.Points;
                            if (pts != null && pts.Length >= 2) ends = P3(pts[0]) + "→" + P3(pts[pts.Length - 1]);
                        }
                        string shown = link.linkRend != null && link.linkRend.enabled ? Loc.T("环", "rings")
                            : (link.line != null && link.line.enabled ? Loc.T("线", "line") : Loc.T("没画", "hidden"));
                        sb.Append(Loc.T("\u3000渲染 ", "   render ")).Append(ends).Append(Loc.T("\u3000显示=", "   shown=")).Append(shown);
                    }
                }

                sb.Append(Loc.T("\n最近异常：", "\nLast error: ")).Append(diagLastError)
                    .Append(Loc.T("\u3000异常帧累计 ", "   error frames ")).Append(diagErrCount);
                diagPanelText = sb.ToString();

                // The summary goes to the log every third cycle, about every 6 s.
                diagConsoleSkip++;
                if (diagConsoleSkip >= 3)
                {
                    diagConsoleSkip = 0;
                    Plugin.LogLine(diagPanelText);
                }

                // When enabled, each summary is appended to fatebound-diag.txt; the path is
                // resolved once and kept.
                if (Plugin.DiagToFile != null && Plugin.DiagToFile.Value)
                {
                    if (string.IsNullOrEmpty(diagFilePath))
                    {
                        string root = null;
                        try { root = Paths.BepInExRootPath; } catch { }
                        if (string.IsNullOrEmpty(root)) root = Path.Combine(Environment.CurrentDirectory, "BepInEx");
                        try { Directory.CreateDirectory(root); } catch { }
                        diagFilePath = Path.Combine(root, "fatebound-diag.txt");
                    }
                    File.AppendAllText(diagFilePath, diagPanelText + Environment.NewLine + Environment.NewLine);
                }
            }
            catch { }
        }

        private void Hide()
        {
            // Hides every link and clears its endpoints.
            for (int i = 0; i < links.Count; i++) HideLink(links[i]);
        }

        private void HideLink(ChainLink L)
        {
            if (L.line != null) L.line.enabled = false;
            if (L.linkRend != null) L.linkRend.enabled = false;
            // Clearing the endpoints makes DrawOne reset the chain simulation when the link is
            // shown again.
            L.a = null;
            L.b = null;
        }

        // ----------------------------------------------------------------- 链环网格与材质
        private static Texture2D ChainLinkTexture()
        {
            // Builds a 64×64 repeating texture once. Alpha peaks on an ellipse (radii 0.46 and 0.5
            // in UV) with a squared falloff over 0.34, combined with a bar strongest at v = 0.5;
            // colour is a grey brightened by a cosine shade along u.
            if (chainLinkTex != null) return chainLinkTex;
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = "FateBound_ChainLink";
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float u = (x + 0.5f) / 64f;
                    float v = (y + 0.5f) / 64f;
                    float dx = (u - 0.5f) / 0.46f;
                    float dy = (v - 0.5f) / 0.5f;
                    float ringDist = Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - 1f);
                    float alpha = Mathf.Clamp01(1f - ringDist / 0.34f);
                    alpha *= alpha;
                    float bar = Mathf.Clamp01(1f - Mathf.Abs(v - 0.5f) / 0.5f);
                    alpha = Mathf.Max(alpha, bar * bar * 0.85f);
                    float shade = Mathf.Clamp01(0.35f + Mathf.Cos((u - 0.35f) * Mathf.PI) * 0.5f + 0.25f);
                    tex.SetPixel(x, y, new Color(0.62f + 0.3f * shade, 0.63f + 0.3f * shade, 0.66f + 0.3f * shade, alpha));
                }
            }
            tex.Apply();
            chainLinkTex = tex;
            return tex;
        }

        private void BuildLinkMesh(ChainLink L, Vector3[] pts, int from, int to)
        {
            diagMeshBuilds++;
            // Bumps the diagnostic count even when it returns early.
            if (L.linkRend == null || L.linkMesh == null) return;

            float diameter = Plugin.LinkDiameter != null ? Plugin.LinkDiameter.Value : 0.14f;
            float wire = Plugin.LinkWire != null ? Plugin.LinkWire.Value : 0.035f;
            // Diameter is clamped to 0.02–0.6 m and wire to 0.005 m–45% of diameter; major radius
            // = diameter/2 − wire/2, e.g. 0.07 − 0.0175 = 0.0525.
            diameter = Mathf.Clamp(diameter, 0.02f, 0.6f);
            wire = Mathf.Clamp(wire, 0.005f, diameter * 0.45f);
            float major = diameter * 0.5f - wire * 0.5f;
            if (major < 0.005f)
            {
                L.linkRend.enabled = false;
                return;
            }

            float total = 0f;
            for (int i = from + 1; i <= to; i++) total += Vector3.Distance(pts[i], pts[i - 1]);
            if (total < 0.001f)
            {
                L.linkRend.enabled = false;
                return;
            }

            // Ring count is path length over pitch: 5 m at pitch 0.14 * 1.12 = 0.1568 gives 31
            // rings spaced 0.161 m apart. Beyond 8 m the cap falls linearly from 220 to 73 at 22
            // m.
            float pitch = diameter * LinkPitchScale;
            int maxLinks = MaxLinkMeshes;
            float dist = L.playerDist;
            if (dist > 8f)
            {
                float k = Mathf.Clamp01((dist - 8f) / 14f);
                maxLinks = Mathf.RoundToInt(Mathf.Lerp(MaxLinkMeshes, MaxLinkMeshes / 3f, k));
            }
            int linkCount = Mathf.Clamp(Mathf.Max(1, Mathf.FloorToInt(total / pitch)), 1, maxLinks);
            float spacing = total / linkCount;

            linkVerts.Clear();
            linkNorms.Clear();
            linkTris.Clear();

            int seg = from + 1;
            float walked = 0f;
            float segLen = Vector3.Distance(pts[from], pts[from + 1]);
            for (int i = 0; i < linkCount; i++)
            {
                // Ring i sits at (i + 0.5) * spacing along the polyline; the walk moves forward
                // segment by segment, so rings are placed in one pass.
                float target = spacing * (i + 0.5f);
                while (seg < to && walked + segLen < target)
                {
                    walked += segLen;
                    seg++;
                    segLen = Vector3.Distance(pts[seg], pts[seg - 1]);
                }
                float t = segLen > 0.0001f ? Mathf.Clamp01((target - walked) / segLen) : 0f;
                Vector3 center = Vector3.Lerp(pts[seg - 1], pts[seg], t);
                // The ring axis is the segment it sits on; zero-length segments skip that ring.
                Vector3 axis = seg < to ? pts[seg] - pts[seg - 1] : pts[to] - pts[to - 1];
                if (axis.sqrMagnitude < 1e-07f) continue;
                // Every other ring is rolled 90° about the chain axis, and the tube radius is half
                // the wire thickness.
                AppendLinkTorus(center, axis.normalized, major, wire * 0.5f, (i & 1) == 1 ? 90f : 0f);
            }

            if (linkTris.Count == 0)
            {
                L.linkRend.enabled = false;
                return;
            }

            // The mesh is replaced in one go and its bounds recalculated so culling follows the
            // moving chain.
            L.linkMesh.Clear();
            L.linkMesh.SetVertices(linkVerts);
            L.linkMesh.SetNormals(linkNorms);
            L.linkMesh.SetTriangles(linkTris, 0);
            L.linkMesh.RecalculateBounds();
            L.linkRend.enabled = true;
        }

        private static void AppendLinkTorus(Vector3 center, Vector3 axis, float major, float minor, float rollDeg)
        {
            // Picks a helper axis not parallel to the chain so the cross products give a valid
            // frame when the chain runs nearly vertical.
            Vector3 helper = Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.95f ? Vector3.right : Vector3.up;
            Vector3 side = Vector3.Cross(axis, helper).normalized;
            if (side.sqrMagnitude < 0.0001f) side = Vector3.right;
            Vector3 up = Vector3.Cross(axis, side).normalized;

            float roll = rollDeg * Mathf.Deg2Rad;
            float cosR = Mathf.Cos(roll);
            float sinR = Mathf.Sin(roll);
            Vector3 ringX = side * cosR + up * sinR;
            Vector3 ringY = up * cosR - side * sinR;

            int baseIndex = linkVerts.Count;
            // Vertices go in rings around the axis with a tube circle at each, normals pointing
            // out from the tube centre.
            for (int i = 0; i < LinkMajorSegs; i++)
            {
                float phi = Mathf.PI * 2f * i / LinkMajorSegs;
                Vector3 radial = ringX * Mathf.Cos(phi) + ringY * Mathf.Sin(phi);
                for (int j = 0; j < LinkMinorSegs; j++)
                {
                    float theta = Mathf.PI * 2f * j / LinkMinorSegs;
                    float cosT = Mathf.Cos(theta);
                    float sinT = Mathf.Sin(theta);
                    linkVerts.Add(center + radial * (major + minor * cosT) + axis * (minor * sinT));
                    linkNorms.Add(radial * cosT + axis * sinT);
                }
            }

            // Each quad between neighbouring ring and tube indices becomes two triangles, wrapping
            // around in both directions.
            for (int i = 0; i < LinkMajorSegs; i++)
            {
                int nextI = (i + 1) % LinkMajorSegs;
                for (int j = 0; j < LinkMinorSegs; j++)
                {
                    int nextJ = (j + 1) % LinkMinorSegs;
                    int v00 = baseIndex + i * LinkMinorSegs + j;
                    int v01 = baseIndex + i * LinkMinorSegs + nextJ;
                    int v11 = baseIndex + nextI * LinkMinorSegs + nextJ;
                    int v10 = baseIndex + nextI * LinkMinorSegs + j;
                    linkTris.Add(v00);
                    linkTris.Add(v11);
                    linkTris.Add(v01);
                    linkTris.Add(v00);
                    linkTris.Add(v10);
                    linkTris.Add(v11);
                }
            }
        }

        private static Material SharedLineMaterial(bool textured)
        {
            // One static Sprites/Default material serves every line; it is reconfigured when the
            // texture setting or scale changes, which affects all existing lines at once.
            float scale = textured ? (Plugin.ChainTextureScale != null ? Plugin.ChainTextureScale.Value : 0.5f) : 0f;
            if (sharedLineMat != null && sharedLineTextured == textured && Mathf.Abs(sharedLineScale - scale) < 0.0001f)
                return sharedLineMat;

            if (sharedLineMat == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null) return null;
                try
                {
                    sharedLineMat = new Material(shader);
                }
                catch
                {
                    return null;
                }
            }
            sharedLineTextured = textured;
            sharedLineScale = scale;
            if (textured)
            {
                sharedLineMat.mainTexture = ChainLinkTexture();
                sharedLineMat.mainTextureScale = new Vector2(1f, Mathf.Max(0.02f, scale));
            }
            return sharedLineMat;
        }

        private static Material SharedLinkMaterial()
        {
            // One ring material shared by every link of every controller.
            if (sharedLinkMat != null) return sharedLinkMat;
            sharedLinkMat = CreateLinkMaterial();
            return sharedLinkMat;
        }

        private static void ProbeLinkColorProps(Material m)
        {
            // Probed once on the first material, which is then shared by every link.
            if (linkColorProbed || m == null) return;
            linkColorProbed = true;
            try
            {
                if (m.HasProperty("_BaseColor")) linkColorBaseId = Shader.PropertyToID("_BaseColor");
                if (m.HasProperty("_Color")) linkColorId = Shader.PropertyToID("_Color");
            }
            catch { }
        }

        private static Material CreateLinkMaterial()
        {
            // Tries shaders in order and uses the first that is found and builds a material;
            // returns null when none works, and ring meshes are then never drawn.
            foreach (string shaderName in new string[] { "Universal Render Pipeline/Lit", "Standard", "Legacy Shaders/Diffuse", "Sprites/Default" })
            {
                Shader shader = Shader.Find(shaderName);
                if (shader == null) continue;
                try
                {
                    return new Material(shader);
                }
                catch { }
            }
            return null;
        }

        private void OnDestroy()
        {
            // Disposes each chain simulation and destroys its line and ring objects and mesh;
            // static materials and the texture stay, as other controllers share them.
            for (int i = 0; i < links.Count; i++)
            {
                ChainLink link = links[i];
                if (link.chain != null)
                {
                    link.chain.Dispose();
                    link.chain = null;
                }
                if (link.line != null && link.line.gameObject != null) Destroy(link.line.gameObject);
                if (link.linkRend != null && link.linkRend.gameObject != null) Destroy(link.linkRend.gameObject);
                if (link.linkMesh != null) Destroy(link.linkMesh);
                link.linkMesh = null;
                link.linkMat = null;
            }
            links.Clear();
        }
    }
}
