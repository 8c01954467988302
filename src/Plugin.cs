/*
 * Binds the mod's settings through BepInEx, keeps the tunable ones in step across a Photon room,
 * and patches the game through Harmony. Awake binds every entry and collects the synced ones into
 * the SyncFloat, SyncBool and SyncInt arrays. It then migrates old English keys, rescales stamina
 * values, applies the difficulty preset and installs the patches, in that order. Each frame Update
 * polls the config file, re-imposes the host's chain visibility and on/off state on clients, and
 * handles the colour, debug and toggle keys. BuildSyncBlob packs the arrays into bytes, and
 * ApplySyncBlob writes a packet back into the same entries and records the host values that the
 * Enforce methods compare against.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FateBound
{
    /// <summary>
    /// BepInEx identifies and loads the class through this attribute. PluginName and PluginVersion
    /// also make up the load message logged at the end of Awake.
    /// </summary>
    [BepInPlugin(Guid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also passed to new Harmony in Awake as the id that owns the patches.
        /// </summary>
        public const string Guid = "com.ixnonia.fatebound";
        public const string PluginName = "命运绑定";
        public const string PluginVersion = "0.5.2";

        /// <summary>
        /// Set at the start of Awake. LogLine, LogWarn and the colour save check it for null and do
        /// nothing before then.
        /// </summary>
        public static Plugin Instance;

        /// <summary>
        /// Part of SyncBool, but ApplySyncBlob copies the host's value into it only when the
        /// packet's ToggleByHost byte is set. The toggle key in Update and EnforceHostChainToggle
        /// also write it.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Read each frame in Update. KeyCode.None turns the toggle key off.
        /// </summary>
        public static ConfigEntry<KeyCode> ToggleKey;

        // ===== 主机统一控制开关 =====
        public static ConfigEntry<bool> ToggleByHost;
        /// <summary>
        /// Raised when the host flips Enabled with the toggle key, or when MarkConfigChanged runs.
        /// Nothing in this class reads it or clears it.
        /// </summary>
        internal static bool ForceSyncNow;
        /// <summary>
        /// Kept so that the static WatchConfig can reach the file path and call Reload without an
        /// instance.
        /// </summary>
        internal static ConfigFile PluginConfig;

        /// <summary>
        /// Whole text of the config file as of the last poll. A different text on a later poll
        /// means the file was edited on disk.
        /// </summary>
        private static string cfgLastText;
        /// <summary>
        /// Next unscaled time at which WatchConfig may look at the file. Each poll moves it one
        /// second ahead.
        /// </summary>
        private static float cfgPollAt;
        /// <summary>
        /// Difficulty seen at the last poll, so that a change made to the entry in memory is
        /// noticed even when the file text has not changed.
        /// </summary>
        private static FateDifficulty cfgLastDifficulty;
        /// <summary>
        /// Stays false until the first poll finishes. That first poll only records the baseline
        /// text and difficulty, and neither reloads nor notifies.
        /// </summary>
        private static bool cfgWatched;

        // ===== 难度档位（一键把几个关键参数摆到一个合理区间）=====
        public static ConfigEntry<FateDifficulty> Difficulty;

        // ===== 锁链 =====
        public static ConfigEntry<float> MaxDistance;       // 最大锁链距离(米)
        public static ConfigEntry<float> GraceSeconds;      // 掉队后多久才开始累积中毒
        /// <summary>
        /// Together with MaxDistance and ShareRatio, this value is overwritten by ApplyDifficulty
        /// whenever Difficulty is not Custom. That happens at startup and on each hot reload.
        /// </summary>
        public static ConfigEntry<float> PoisonPerSecond;   // 每秒累积的中毒量

        public static ConfigEntry<float> ShareRatio;        // 共享比例 0~1
        public static ConfigEntry<bool> ShareHunger;        // 共享饱食度(饥饿)
        public static ConfigEntry<bool> ShareInjury;        // 共享受伤/状态
        public static ConfigEntry<bool> SharePoison;        // 共享中毒

        public static ConfigEntry<bool> DrawChain;          // 画链条线
        public static ConfigEntry<float> ChainWidth;        // 链条线宽
        public static ConfigEntry<bool> RequireTwoPlayers;  // 至少两人以上
        public static ConfigEntry<bool> DisableInAirport;   // 游戏大厅(机场)阶段不生效
        public static ConfigEntry<bool> NotifyShared;       // 共享时显示提示（本机显示偏好，不参与主机同步）
        public static ConfigEntry<KeyCode> DebugKey;        // 调试读数快捷键
        internal static ConfigEntry<bool> SelfCheckPanel;   // F10 常驻左上角自检面板（本机显示偏好）

        // ===== 性能 =====
        internal static ConfigEntry<int> FarChainInterval;  // 远处链条每几帧重算一次力学（1 = 每帧）
        internal static ConfigEntry<int> MeshInterval;      // 链环网格每几帧重建一次（1 = 每帧）
        internal static ConfigEntry<int> PhysicsSlice;      // 碰撞检测分摊帧数；0 = 按人数自动
        internal static ConfigEntry<float> FarPhysicsDistance; // 这个距离之外的链条，物理简化（不再做穿模自救）
        internal static ConfigEntry<float> FarSolidDistance;   // 这个距离之外的链条，不再画立体链环
        internal static ConfigEntry<bool> DiagToFile;       // 是否把诊断数据追加写进磁盘文件
        /// <summary>
        /// HardTether, HardLimitScale, HardPullForce, TetherHardPull, TetherPullSpeed and
        /// TetherMaxSpeed all sit in the sync arrays, so a client that applies the host's packet
        /// takes on the host's values.
        /// </summary>
        internal static ConfigEntry<bool> HardTether;
        internal static ConfigEntry<float> HardLimitScale;
        internal static ConfigEntry<float> HardPullForce;
        internal static ConfigEntry<bool> TetherHardPull;
        internal static ConfigEntry<float> TetherPullSpeed;
        internal static ConfigEntry<float> TetherMaxSpeed;
        /// <summary>
        /// Not in any sync array, so each machine keeps its own value.
        /// </summary>
        internal static ConfigEntry<bool> LooseCollect;
        // ===== 链条触感 =====
        // 绷紧之后颜色逐帧升温，接近绷断时一条提示。默认开。
        public static ConfigEntry<bool> ChainTautFeedback;
        // 链条底色（十六进制色号），解析失败退回古铜色。
        public static ConfigEntry<string> ChainColor;
        /// <summary>
        /// Checked each frame in Update, and KeyCode.None turns it off. A press saves the next
        /// preset straight to disk.
        /// </summary>
        public static ConfigEntry<KeyCode> ChainColorCycleKey;

        /// <summary>
        /// Only the debug key in Update sets this flag, and nothing in this class clears it.
        /// </summary>
        public static bool DebugRequested;
        public static ConfigEntry<bool> ChainPhysics;      // 锁链是否做地形物理（绕开障碍物）
        public static ConfigEntry<float> ChainSpacing;     // 链环间距
        public static ConfigEntry<float> ChainThickness;   // 链节碰撞球半径
        public static ConfigEntry<float> ChainSlack;       // 链条松弛量（径向）
        public static ConfigEntry<float> ChainMaxSag;      // 最大下垂(米)
        public static ConfigEntry<float> ChainHideRadius;  // 贴脸隐藏半径(米)
        public static ConfigEntry<int> ChainMaxPoints;     // 链节基础数量
        public static ConfigEntry<FateChainTopology> ChainTopology; // 连接拓扑
        public static ConfigEntry<bool> ChainLinkTexture;  // 链环金属质感贴图
        public static ConfigEntry<float> ChainTextureScale; // 贴图平铺倍数（密度）
        public static ConfigEntry<bool> SolidChainLinks;   // 把链条画成一颗颗铁环（立体，不是一条带子贴图）
        public static ConfigEntry<float> LinkDiameter;     // 一颗铁环的外径(米)
        public static ConfigEntry<float> LinkWire;         // 铁环本身那根铁丝有多粗(米)
        public static ConfigEntry<bool> ChainMemory;       // 链条记住上一帧的形态作为迭代起点（消绕障抽搐）
        public static ConfigEntry<bool> SpringPull;        // 拉力曲线换成弹簧（线性 + 速度阻尼）
        public static ConfigEntry<float> PullDamping;      // 拉开这条链的速度折算成拉力的系数
        public static ConfigEntry<bool> CampfireShuffle;   // 每走完一段路把链条顺序重排一次
        /// <summary>
        /// Not in the sync arrays, so the choice to follow the host stays local. While it is on and
        /// this machine is a client in a room, WatchConfig stops reading the file.
        /// </summary>
        public static ConfigEntry<bool> SyncFromHost;      // 是否跟随房主的参数（联机主机同步）
        public static ConfigEntry<float> SyncIntervalSeconds; // 房主广播参数的周期(秒)

        // ===== 拖拽 =====
        public static ConfigEntry<bool> EnableTug;
        public static ConfigEntry<float> TugStartDistance; // 拉开多少米之后开始拽人
        /// <summary>
        /// Still bound, and still migrated from its old key, but it is not in any sync array.
        /// </summary>
        public static ConfigEntry<float> ChainTautRatio;   // 弃案：绷紧比例（改用 TugStartDistance）
        public static ConfigEntry<float> MaxPullForce;     // 拉人最大拉力
        public static ConfigEntry<float> MaxDragForce;     // 拖着人的力也在同一量级
        public static ConfigEntry<float> DragSpeedDiff;
        /// <summary>
        /// Not in SyncFloat, so the host's packet never replaces it.
        /// </summary>
        public static ConfigEntry<float> VerticalPullScale; // 拉力里「上下」那一份占多少（防止头上的队友把你拽起来）
        public static ConfigEntry<float> DragRampSeconds;
        // ===== 拉队友 =====
        public static ConfigEntry<bool> EnablePull;   // 按住「拉人快捷键」把上方的队友往上拉（应急）
        public static ConfigEntry<KeyCode> PullKey;   // 拉人快捷键（默认鼠标右键）
        /// <summary>
        /// PullForce is outside the sync arrays. So is PullStaminaPerSecond below, which
        /// FixStaminaScale rescales at startup when it is above 2.
        /// </summary>
        public static ConfigEntry<float> PullForce;   // 拉人上升力
        public static ConfigEntry<float> PullStaminaPerSecond; // 拉人每秒体力消耗
        public static ConfigEntry<float> PullMinDrop; // 队友至少要比你低这么多米才拉得动
        public static ConfigEntry<float> PullMaxDistance;      // 拉人最远距离
        /// <summary>
        /// FixStaminaScale divides this value and PullStaminaPerMeter by 100 at startup when they
        /// are above 2, which turns an entry written on a 0–100 scale into the 0–1 scale.
        /// </summary>
        public static ConfigEntry<float> PullMinStamina;       // 体力低于这个值就拉不动了
        public static ConfigEntry<bool> PullNotify; // 被拉时提示
        public static ConfigEntry<bool> PullAimRequired; // 拉人必须对着链条
        public static ConfigEntry<float> PullAimAngle;   // 「对着链条」的容忍角度(度)
        public static ConfigEntry<bool> AimHighlight;    // 鼠标指向的那条链子高亮
        // ===== v0.4.7 收绳拉人 =====
        //
        // 绳子有效长度一直变短，人和人的距离「超出绳长」才产生张力，
        // 力 = 刚度 × 超出长度 + 阻尼 × 相互拉开的速度 —— 这是一根真实张紧的绳。
        public static ConfigEntry<bool> PullUseReel;    // 开 = 收绳模型；关 = 退回旧的恒定推力模型
        public static ConfigEntry<float> PullReelSpeed; // 按住时每秒把绳子收短多少米
        public static ConfigEntry<float> PullReelMinLength; // 绳子最短能收到多少米（再短两人会贴死）
        public static ConfigEntry<float> PullRopeStiffness; // 每超出绳长 1 米给出的力（N/m）
        public static ConfigEntry<float> PullHaulStiffness; // **正在收绳时**用的刚度 —— 比上面那个硬得多
        public static ConfigEntry<float> PullRopeDamping;   // 绳方向上「相互拉开」的阻尼
        /// <summary>
        /// PullReelMaxForce is not in SyncFloat, unlike PullForceCap below, so each machine keeps
        /// its own single-chain cap.
        /// </summary>
        public static ConfigEntry<float> PullReelMaxForce;  // 单条链最大张力（封顶）
        public static ConfigEntry<float> PullStaminaPerMeter; // 绳子每收进来 1 米掉多少体力
        public static ConfigEntry<float> PullHoldAfterRelease; // 松手后绳子还保持这么久的张力（保护）
        public static ConfigEntry<float> PullLedgePush;        // 贴墙时沿墙面法线把被拉的人推离
        public static ConfigEntry<float> PullMantlePush;
        public static ConfigEntry<float> PullMantleStep; // 「檐口托一把」往檐外探多远
        public static ConfigEntry<float> PullClimbHaul;
        public static ConfigEntry<bool> PullRescue;     // 被拉时自动脱困（蛛网 / 卡住 / 摔倒）
        public static ConfigEntry<bool> PullRescueWeb;  // 被拉时挣脱蛛网
        public static ConfigEntry<bool> PullRecoverFall; // 被拉时自动回正
        public static ConfigEntry<float> PullHelperFalloff; // 合拉：第二个来源起每个只算这么大比例
        public static ConfigEntry<float> PullForceCap;      // 合拉：被拉的人身上总力上限
        public static ConfigEntry<float> BraceResist;       // 地面上的人站着当桩
        public static ConfigEntry<bool> PullFlatDrag;       // 高度差不够也平拉（只保留水平方向）
        public static ConfigEntry<float> PullRecoil;        // 拉人反作用力：施给自己的力占原拉力的比例

        // 主机同步来的「画链条」状态。客机以房主的为准；房主自己按本地配置。
        private static bool hostDrawChain;
        /// <summary>
        /// hostEnabled and hostDrawChain hold what the last applied packet left in Enabled and
        /// DrawChain. The Known flags stay false until a packet has been applied, so both Enforce
        /// methods do nothing before then.
        /// </summary>
        private static bool hostEnabled;
        private static bool hostEnabledKnown;
        private static bool hostVisualsKnown;

        // ChainColor 解析缓存（Refresh/每帧可能较勤）
        private static string colorCacheKey;

        // ----- 主机配置同步 -----
        // 要同步的正是上面那一长串「调参」项（范围、阈值、开关），
        // 不同步就没法让整个房间步调一致 —— 每个人各玩各的。
        const int SYNC_MAGIC = 1178753841;
        /// <summary>
        /// The order of each array is the wire order. Host and client must hold the same entries in
        /// the same order and counts, or ApplySyncBlob rejects the packet. A reorder that keeps the
        /// counts would put values into the wrong entries.
        /// </summary>
        internal static ConfigEntry<float>[] SyncFloat;
        internal static ConfigEntry<bool>[] SyncBool;
        internal static ConfigEntry<int>[] SyncInt;

        /// <summary>
        /// Everything here runs once at plugin load. The steps after the Binds depend on their
        /// order, as noted below.
        /// </summary>
        void Awake()
        {
            // Set first so that LogLine and LogWarn work during the rest of Awake.
            Instance = this;

            // v0.1.11 起把语言也纳入配置。
            Loc.Language = Config.Bind("FateBound", "Language", FateLanguage.English,
                "Language of on-screen text / 界面文字的语言. Default: English.\n" +
                "English = always English (default) / 始终英文（默认）。\n" +
                "Chinese = 始终中文 / always Chinese.\n" +
                "Auto = 跟随系统语言（中文系统中文，其余英文）/ follow the system language.\n" +
                "只影响通知栏、自检面板、调试读数；配置文件本身仍是中文注释。\n" +
                "Only affects notifications, the F10 panel and the debug readout — the config file itself stays Chinese.");
            // Called again every frame in Update, where a hot reload can change Loc.Language.
            Loc.Refresh();

            Enabled = Config.Bind("命运绑定", "启用", true, "总开关。false 时这个 mod 完全不干预游戏。也可以用下面的快捷键在游戏里切换。");
            ToggleKey = Config.Bind("命运绑定", "启停快捷键", KeyCode.F9, "切换命运锁链开关的快捷键（只影响你自己的客户端）。\n改成 None 可以彻底关掉快捷键。默认 F9 —— 原来那个 Chained 模组用的是 F10，\n两个都装的话 F9 / F10 各管一个，不会打架。");

            // Bound before the three values it governs. ApplyDifficulty runs only after migration,
            // so a migrated old Difficulty decides whether those three values are overwritten.
            Difficulty = Config.Bind("命运绑定", "难度", FateDifficulty.Normal,
                "难度档位：\nEasy   = 宽松：50 米 / 中毒 0.02 / 共享伤害 0.6\nNormal = 标准：30 米 / 中毒 0.035 / 共享伤害 1.0\nHell   = 硬核：15 米 / 中毒 0.07 / 共享伤害 1.0\nCustom = 自定义：不动下面那三项，完全按你自己填的值来。\n注意：选前三档时，每次启动都会用档位数值覆盖「最大锁链距离 / 中毒速度 / 共享伤害比例」。\n所以如果你想手动调这三项，请把难度设成 Custom，否则下次进游戏就被改回去。\n改完配置文件需要重启游戏才生效。");

            MaxDistance = Config.Bind("命运绑定", "最大锁链距离", 30f, "命运锁链的最大距离(米)。超过这个距离，掉队的人才会开始累积中毒。");
            GraceSeconds = Config.Bind("命运绑定", "超距宽限秒数", 5f, "掉队后先给几秒宽限，超过这个时间才开始累积中毒。防止短暂分开就被罚。");
            PoisonPerSecond = Config.Bind("命运绑定", "中毒速度", 0.035f,
                "掉队时每秒累积的中毒量。注意中毒是 0~1 的量纲：0.035 = 每秒 3.5%，\n大约 29 秒累积满（游戏自身的中毒自然衰减还会再拖慢它）。\n嫌慢就调大，嫌狠就调小（例如 0.015）。");

            ShareRatio = Config.Bind("命运绑定", "共享伤害比例", 1.0f,
                "共享强度 0~1。1 = 完全共享(那份恶化增量整份补给全队)，0 = 不共享。\n注意共享只传播「恶化」：一个人变饿会把全队一起带饿，\n但谁吃东西只回自己的饥饿值（PEAK 只允许改自己的角色，没法替别人加状态）。");
            ShareHunger = Config.Bind("命运绑定", "共享饥饿", true, "共享饱食度：一个人饿，全队一起饿。");
            ShareInjury = Config.Bind("命运绑定", "共享受伤", true, "共享伤害：游戏里产生的受伤(摔伤等)全队同担。");
            SharePoison = Config.Bind("命运绑定", "共享中毒", false, "是否也共享中毒。默认 false —— 掉队的中毒只由掉队的那个人承担，其余人不受影响。");

            DrawChain = Config.Bind("命运绑定", "绘制链条", true, "在玩家之间画出命运锁链的连线。");
            ChainWidth = Config.Bind("命运绑定", "链条粗细", 0.13f, "锁链的渲染宽度（米）。这是链条看起来像不像「一根真链条」的关键 ——\n0.08 细得像一条白线，0.13 才有链条的实体感。想要更粗就继续加，\n但它同时决定了贴图的花纹密集程度，配合下面的「贴图密度」一起调。");
            RequireTwoPlayers = Config.Bind("命运绑定", "需两人以上", true, "少于 2 名真人玩家时，命运锁链不生效（保证必须联机才能玩）。");
            DisableInAirport = Config.Bind("命运绑定", "大厅内不生效", true, "在机场（游戏大厅）阶段完全不生效：不画锁链、不共享状态、不掉队惩罚、不施力。\n改成 false 则大厅里也会绑上锁链。");
            NotifyShared = Config.Bind("命运绑定", "共享时弹提示", true, "共享状态真正生效时，在游戏内弹一条提示（例：命运锁链：队友受伤，你被分摊 -12%）。\n默认开。关掉就回到以前那种「悄无声息」。\n这是每台机器自己的显示偏好，不参与主机同步。");
            ToggleByHost = Config.Bind("命运绑定", "启停由房主统一控制", true,
                "开启后，「启用」这个开关由房主统一控制：\n房主按 F9 → 全队一起开 / 一起关；客机按 F9 无效（会提示是房主在控制）。\n这是为了防止有人为了跑快点，自己把锁链一关就溜了。\n关掉它 = 回到「每个玩家各管各的」。默认开。\n说明：这挡的是「手滑和赖皮」，不是反作弊 —— 铁了心改配置文件的人一样能绕过去。");
            DebugKey = Config.Bind("命运绑定", "调试读数键", KeyCode.F10,
                "按这个键打印一份调试读数：全队每个人的受伤/饥饿/中毒数值、以及和你的距离。\n会同时弹在游戏内通知栏，并追加写入 BepInEx\\fatebound-debug.txt。\n用途：确认「共享到底有没有生效」。填 None 可关闭。不参与主机同步。\n【v0.4.3 起】按 F10 除了写这份读数，还会开关左上角那块常驻自检面板 ——\n常驻面板才能一直看着「链条有没有画、拉人卡在哪一步」。");
            // v0.4.3：自检面板。
            SelfCheckPanel = Config.Bind("命运绑定", "自检面板", false,
                "在屏幕左上角常驻一块自检面板（按 F10 开关）。\n上面实时写着：按键走的是哪条通道、右键有没有被读到、房间几个人、\n本帧画了几条链、我连着谁、以及拉人的每一道判定分别过没过。\n一个人也能用它确认模组到底跑到哪一步了 —— 不用等第二个队友。\n这是每台机器自己的显示偏好，不参与主机同步。");

            // ---------- 硬限制 ----------
            HardTether = Config.Bind("命运绑定.硬限制", "硬性拉回", true,
                "超过硬限就把正在远离的那个人拽回来 —— 真的跑不掉。\n和上面的「拖拽」区别：拖拽是软性的（力度封顶、要几秒才渐满），\n同队里有人一路狂奔时，软拖拽追不上他；这一项是硬兜底。\n施力是「谁在远离，谁自己的机器就把自己拽回来」，所以躲不掉。\n刻意保留成可关：真需要爬长绳、跳远台的时候，硬拉回会觉得碍事。");
            HardLimitScale = Config.Bind("命运绑定.硬限制", "硬限倍数", 1.0f,
                "硬限 = 最大锁链距离 × 这个倍数。1.0 = 一超过锁链距离就硬拽。\n想给一点缓冲就填 1.2、1.5。");
            LooseCollect = Config.Bind("命运绑定", "宽松采集队友", false,
                "【排障用】采集可连对象时，默认会剔掉三类角色：机器人(isBot)、灵魂态(Ghost)、未激活的。\n如果面板上「可连角色」永远只有 1 人、可游戏里明明有好几个队友，\n那就是这三道剔除误伤了 —— 把它打开即可全部收进来。\n正常联机时保持关闭即可；它只是给「队友收不进来」留的一个后门。");
            HardPullForce = Config.Bind("命运绑定.硬限制", "硬拉回力度", 520f,
                "硬拉回的力度（米/秒²量级）。越大越像一堵墙。\n520 大约是「跑起来明显被拽住、但不会被甩飞」。\n嫌不够硬就往上加，嫌人被打得乱晃就往下调。");

            TetherHardPull = Config.Bind("命运绑定.硬限制", "距离硬回拽", true,
                "超过硬限时，直接把你平移回队友那边 —— 不经过力的平衡，按住方向键也顶不回来。\n这是「跑再远也断不了」的最终保险：上面那些拉力都是施加在 ragdoll 刚体上的，\n而角色移动由玩家自己的主控每帧重算并摆放，外力会被吃掉一大半 ——\n所以人一跑远，光靠力就拽不住了，这一项才是真正兜底的那个。\n关掉则只剩纯施力模式（手感更软，但跑得快的人可能跑得掉）。");
            TetherPullSpeed = Config.Bind("命运绑定.硬限制", "回拽基础速度", 1.4f, "刚超过硬限时的回收速度（米/秒）。超得越多收得越快：\n超 1 米约 2.8 m/s，超 5 米约 8.4 m/s，很快就逼近下面的上限。\nPEAK 里全力跑大约 7~9 m/s，所以这个值配合超距加成，一旦被拉开 5 米以上就跑不掉了。\n觉得「一超限就被硬拖、手感僵」就调小到 0.6；觉得还是拉不住就调到 2~3。");
            TetherMaxSpeed = Config.Bind("命运绑定.硬限制", "回拽速度上限", 14f, "回拽最快多少米/秒。**必须高于玩家的奔跑速度**，否则永远追不上一个一路狂奔的人 ——\n这也是为什么它默认 14 而不是 8。\n调太高会出现「人被瞬间吸回去」的观感，调低则可能追不上跑得快的队友。");

            FarChainInterval = Config.Bind("命运绑定.性能", "远处链条刷新间隔", 3, "【性能】不是我参与的链条，物理求解几帧算一次。1 = 每帧（最卡）。\n3 人以上时会同时存在最多 4 条链，其中只有 1~2 条挂在自己身上 ——\n把不挂在自己身上的那些降频，是最省的一件事，画面几乎看不出差别。\n填 1 可关掉这项优化（回到最费的模式，用于排查）。");
            MeshInterval = Config.Bind("命运绑定.性能", "链环网格刷新间隔", 2, "【性能】链环的立体模型几帧重建一次。1 = 每帧（最卡）。\n链环网格每帧重建是这个模组里最费的一件事：一条 56 节的链\n每帧要重算几千个顶点。2 帧重建一次，肉眼基本看不出差别。\n填 1 可关掉这项优化。");
            PhysicsSlice = Config.Bind("命运绑定.性能", "碰撞分摊帧数", 0, "【性能 · 人多时最关键的一项】链条的碰撞检测（贴墙推出、地面探针）分摊到几帧里做。\n0 = 自动（按当前链数决定：1~2 条链全量、3~4 条一半、5 条以上三分之一）——\n人少时一点画质都不掉，人多时每帧射线量按比例下降。\n填 1 = 每帧全量（最卡，排查用）；填 2~4 = 强制分摊。\n分摊只影响碰撞，不影响链条的形状和拉力，画面上几乎看不出区别。");
            FarPhysicsDistance = Config.Bind("命运绑定.性能", "远链简化距离", 14f, "【性能】离自己超过这个距离（米）的链，物理算得粗一些：\n跳过「点在几何体内部」的长射线判定、跳过深埋自救、跳过渲染点兜底推出。\n这三样都是防穿模的，而十几米外的链子穿不穿根本看不见 —— 但它们恰恰最贵。\n0 = 不简化（所有链一样精细，最费）。");
            FarSolidDistance = Config.Bind("命运绑定.性能", "立体链环距离", 18f, "【性能】离自己超过这个距离（米）的链改用**贴图线**画，不再重建立体链环网格。\n链环网格是一顶点一顶点拼出来的（一条长链上万个顶点），是渲染侧最大的一笔开销；\n远处那条细链子换成线，视觉上几乎看不出，帧数却明显回升。\n0 = 不降级（所有链都用立体链环）。");
            DiagToFile = Config.Bind("命运绑定.性能", "诊断写日志文件", false,
                "【性能】自检数据是否每 2 秒写进 BepInEx\\fatebound-diag.txt。\n默认关：那是每 2 秒一次磁盘写入，机械盘 / 杀毒软件拦一刀就是一次卡顿尖刺。\n要排查问题时再打开，排查完记得关掉。屏幕上的 F10 面板不受这一项影响。");

            ChainTautFeedback = Config.Bind("命运绑定.链条", "绷紧反馈", true,
                "链条绷紧时用颜色和提示把它显出来：松弛是冷灰白，越紧越烫，绷到一半以上会弹一句提醒。\n颜色曲线和拖拽用的是同一条（6 米起、30 米满），所以「链子一发烫 = 你正在被拽」。\n这是每台机器自己的显示偏好，不参与主机同步。");
            ChainColor = Config.Bind("命运绑定.链条", "链条颜色", "#C08A4A",
                "链条底色。十六进制色号，可以带 # 也可以不带（写 C08A4A 或 #C08A4A 都行）。\n默认 #C08A4A 是古铜色 —— 铁链本来是暖金属，冷灰白看着发怪。\n几个现成的值：\n  C08A4A 古铜（默认）    9AA3AD 钢银      E0C36B 暗金      B22222 深红\n  3CB371 翠绿            5B8BD4 湖蓝      8A6FD1 紫晶      2E2E2E 玄铁黑\n注意别选太接近红色的底（比如深红），不然绷紧变色就看不出差别了。\n写错了不会崩：解析失败会退回古铜色。也可以在游戏里按「换色快捷键」循环切换。");
            ChainColorCycleKey = Config.Bind("命运绑定.链条", "换色快捷键", KeyCode.F8,
                "在游戏里按这个键，按预设色板循环切换链条颜色，并立刻生效、自动存进配置。\n默认 F8。填 None 可关闭。不参与主机同步。");

            ChainPhysics = Config.Bind("命运绑定.链条", "物理链条", true,
                "锁链是否做地形求解（会绕开障碍物、不穿模）。关掉则退回两点直线，用于对比排查。\n【v0.2.0 起求解方式变了】不再是质点物理模拟，改成每帧纯几何求解：\n在两端连线上铺一串点 → 松弛成柔顺曲线 → 最后一步把所有点推出障碍物。\n因为「推出障碍物」跑在最后，渲染出去的每个点都刚被推出来过，\n所以在构造上就不可能穿模 —— 不再是「调参调到位就不穿」。");
            ChainSpacing = Config.Bind("命运绑定.链条", "链环间距", 0.55f, "链节间距（米）。越小越贴合地形，但链节更多、开销更大。");
            ChainThickness = Config.Bind("命运绑定.链条", "链条厚度", 0.15f, "链节的碰撞球半径（米）。调大更不容易穿进石头缝，还偶尔穿就调到 0.1。\n【注意】实际使用时会硬性钳在 0.4 米以内 —— 半径越大，从障碍物里推出的位移量就越大，\n旧版拉满后一碰到模型整条链条会直接扎进地里，所以这里必须封顶。你填 1.0 也按 0.4 算。");
            ChainSlack = Config.Bind("命运绑定.链条", "链条松弛量", 0.01f, "链条松弛比例。0 = 完全绷直，越大越松。\n注意：多余长度会带来约 √(3·距离·多余长度/8) 的下垂，所以这个值要小。\n0.12 在跨 8 米时下垂 1.7 米、链条直接垂到地上；0.01 只有 0.5 米，悬在两人之间。\n松弛量另有 0.25 米的绝对上限，避免远距离必然垂地。");
            ChainMaxSag = Config.Bind("命运绑定.链条", "最大下垂", 1.2f, "最大下垂（米）：链节最多只能低于「两人中较低的那个」这么多，超出就被抬回去。\n【v0.4.0】默认从 0.6 提到 1.2 —— 链条现在会「记住」自己挂在哪，垂得多一点才像真铁链。\n嫌链条垂太低就调小；0 = 不限制（链条会自然垂到地形上）。\n这是防止链条趴到地上的兜底 —— 只靠重力+长度约束是压不住的，\n位置约束始终有残余拉伸，跨度 12 米以上实测会整条垂到地面。\n0 = 不限制（链条会自然垂到地形上）。\n【注意】填 0 或填很大时，实际按 2.0 米封顶 —— 否则链条会一路垂进地形里。");
            ChainHideRadius = Config.Bind("命运绑定.链条", "贴脸隐藏半径", 0.85f, "近摄像机裁剪半径（米）。\n链条起点就在你自己身上，第一人称下摄像机离它只有 0.2 米左右 ——\n那一节会被渲染成一个占满屏幕的白色大楔子，看起来像「下面没有人却连着一条链子」。\n这个半径内的起始链节会被丢掉，画面上的链条从稍远处开始（第一人称绳索的常规做法）。\n0 = 不裁剪，会看到贴脸的大白块。");
            ChainMaxPoints = Config.Bind("命运绑定.链条", "链节基础数量", 56, "正常情况下链条用多少个链节。注意它现在是**下限**，不是上限 ——\n链条长的时候会自动加节，让相邻链节始终保持在「链环间距」左右。\n这正是链子不会断、又不会穿模的原因：链节间距没被拉散，每个链节都在做地形检测。\n硬上限 200 节（约 110 米），再远才会开始拉伸链节间距。\n调大 = 链节更密、更贴合地形，但更费性能。默认 56。");
            ChainTopology = Config.Bind("命运绑定.链条", "链条拓扑", FateChainTopology.NearestWeb, "锁链怎么连：\nRing       = 全队连成一个闭环。顺序按【空间邻近】排 —— 每条链都是挨得近的两个人。\n             每个人都有一条链，每个客户端都画出全部链条，4 人 = 4 条。\nNearestWeb = 每个人都连到离自己最近的那个人，画出全部这些链。\n             链永远最短、人人都被连上，不会出现横跨半张地图的怪链。\nAllPairs   = 两两互连，4 人 = 6 条链。最「万物互联」，也最费性能。\n（v0.1.11 起配对一律看位置，不再按玩家加入房间的顺序 —— 旧版就是因此把地图两端、\n  相隔几百米的两个人连在了一起。）");
            ChainLinkTexture = Config.Bind("命运绑定.链条", "链环贴图", true, "给锁链套一张链环贴图，让它看起来是一根真正的链条，而不是一条白线。\n贴图是插件自己用代码画出来的（一节一节的金属环、中间镂空、首尾相接），\n不依赖任何外部图片文件 —— 所以这个包拖进 plugins 就能用，不用再下别的东西。\n关掉的话就是一条纯色带子（旧版就是这样，所以看着像木条、像白色楔子）。");
            SolidChainLinks = Config.Bind("命运绑定.链条", "立体链环", true,
                "把链条画成**真的一颗颗铁环**，环环相扣、相邻两颗互相垂直 —— 不是贴在一条带子上的图案。\n网格是插件运行时算出来的（用代码生成环面），同样不需要任何外部模型文件。\n关掉则回到「链环贴图」那条带子，两者不会同时出现。");
            LinkDiameter = Config.Bind("命运绑定.链条", "链环直径", 0.14f, "一颗铁环的外径（米）。默认 0.14 —— 大约一个拳头，远看像条结实的铁链。\n调大手感更粗犷（0.2 以上就很夸张了），调小更细密。范围 0.02 ~ 0.6。");
            LinkWire = Config.Bind("命运绑定.链条", "链环丝径", 0.035f, "铁环本身那根铁丝有多粗（米）。调粗更结实、更沉；调细更精致。\n上限会被自动压到「链环直径」的 45%，太粗会把中间的孔填死。");
            ChainMemory = Config.Bind("命运绑定.链条", "链条记忆", true,
                "【v0.4.0】链条以上一帧的形态为起点接着解，于是它「记得」自己刚才是从哪边绕过石头的。\n这是消掉绕障时左右翻面（抽搐）的根因修复，关掉不会让链子穿模，但会重新开始翻面。\n留这个开关是为了让你能对比两种手感：关掉就是旧版「每帧从直线重算」的行为。");
            SpringPull = Config.Bind("命运绑定.链条", "弹簧拉力", true,
                "【v0.4.1】拉力的力-伸长曲线换成「弹簧」：线性 —— 刚开始拉开时只是轻轻带住，越拉越沉。\n关掉则回到旧版的开方曲线（10% 伸长就出 32% 的力，起手很硬、像一根杆子）。\n弹簧曲线是 Chainbound（另一个作者的同类模组）用的那套手感，照搬它的思路。");
            PullDamping = Config.Bind("命运绑定.链条", "拉力阻尼", 0.35f, "【v0.4.1】把「你拉开的快慢」也算进拉力：猛地扯一下比慢慢挪更吃劲。\n0 = 只看拉开的距离（旧行为）；0.35 表示远离速度到 5 米/秒时，额外加三成力。\n调大链条更「黏」、更不容易被猛地挣脱；调小更松。上限自动夹在 0 ~ 2。");
            CampfireShuffle = Config.Bind("命运绑定.链条", "篝火顺序重排", true,
                "【v0.4.1】每走完一段路（到篝火、段号推进）就把链条的顺序重排一次 —— \n和 Chainbound 的 ShuffleChainOrder 是同一个意思。只做「就近小幅换位」，\n所以不会出现一条链横跨半张地图。关掉则整个过程顺序都不变。");
            ChainTextureScale = Config.Bind("命运绑定.链条", "贴图密度", 0.5f, "贴图沿链条方向的重复密度。越小 → 链环越大、越少；越大 → 链环越小、越密。\n0.5 大约是每 0.25 米一节链环。觉得花纹太碎就调到 0.25，觉得太大就调到 1.0。\n这个值在链条被隐藏又重新显示之后才会生效（贴图是 建线时读一次的）。");
            SyncFromHost = Config.Bind("命运绑定.同步", "跟随房主参数", true,
                "【主机同步】只由开房间的那个人调参数，其他玩家不用动，会自动同步过去。\n开启后：房主每隔几秒把自己这份配置广播给全房间，客机收到就直接生效。\n快捷键「启停快捷键」和总开关「启用」不参与同步 —— 那两个是每个客户端自己的事，\n不该被房主覆盖（不然你按自己的键切开关会被房主一直掰回去）。\n如果你是客机、就是不想被房主覆盖，把这一项改成 false。");
            SyncIntervalSeconds = Config.Bind("命运绑定.同步", "同步间隔秒数", 5f, "房主每隔几秒广播一次参数（秒）。\n调小 → 改参数更快生效；调大 → 网络包更少。中途加入的玩家最多等这么久就拿到房主的参数。");

            TugStartDistance = Config.Bind("命运绑定.拖拽", "拖拽起始距离", 6f,
                "拉开多少米之后锁链开始拽人（米）。\n这是本项的关键参数：旧版用的是「最大锁链距离」×「绷紧比例」= 30 × 0.75 = 22.5 米，\n正常一起爬图的队伍根本到不了，所以拖拽一次都没触发过。\n调小 = 更容易被拽（例如 4）；调大 = 靠得很近也不管你（例如 10）。");
            EnableTug = Config.Bind("命运绑定.拖拽", "启用拖拽", true, "锁链拖拽：绷紧时前面的人会拉住后面的人；后面的人一直不走，前面的人会越来越吃力。");
            ChainTautRatio = Config.Bind("命运绑定.拖拽", "绷紧比例（已废弃）", 0.75f, "【已废弃，v0.1.11 起不再使用】旧版用它算绷紧起点（「最大锁链距离」× 该值 = 22.5 米，太高了）。\n现在改用上面的「拖拽起始距离」，这一项留着不影响任何行为。");
            MaxPullForce = Config.Bind("命运绑定.拖拽", "最大拉力", 160f, "被拽时施加的最大力。觉得拽不动就调大（例如 320），拽得太猛就调小（例如 80）。");
            MaxDragForce = Config.Bind("命运绑定.拖拽", "最大拖拽力", 160f, "拖着不走的人时，施加给自己的最大阻力（负重感）。");
            VerticalPullScale = Config.Bind("命运绑定.拖拽", "竖直拉力比例", 0.35f,
                "拉力里竖直（上下）方向占的比例。\n力是按三维方向算的（从我指向队友），所以头上有队友时，\n力里天生带一个向上的分量，全量施加会把你往上吊。\n1.0 = 按原始方向全量拉；0.35 = 竖直压到三成（默认）；\n0.0 = 拉力完全落在水平面上，上面的人怎么跑都不会把你往上拽。\n这是本地手感设置、不参与主机同步 —— 它只影响你自己角色的受力。");
            DragSpeedDiff = Config.Bind("命运绑定.拖拽", "拖拽速度差", 0.5f, "速度差超过多少（米/秒）才算「一个在走、一个没走」。");
            DragRampSeconds = Config.Bind("命运绑定.拖拽", "拖拽渐满秒数", 4f, "后面的人一直不走时，阻力从 0 涨到满需要几秒。时间越长越能体现「越来越重」。");

            EnablePull = Config.Bind("命运绑定.拉人", "允许拉队友", true,
                "按住「拉人快捷键」，把锁链上比你低得够多的队友往上拉 —— 队友掉进坑里爬不上来时用。\n代价是拉的人自己掉体力（PEAK 原生体力，不是饥饿值）：体力见底就拉不动，\n松开歇一会儿会自然回复。因为力是往队友那边施的，你自己也会被链条往下带一点 ——\n本模组里那股「负重感」就来自这里。");
            // 默认改成 Mouse1（鼠标右键）：拉人就是「按住右键收绳」。
            PullKey = Config.Bind("命运绑定.拉人", "拉人快捷键", KeyCode.Mouse1,
                "按住这个键开始拉人（是按住，不是按一下）。\n默认 Mouse1 = 鼠标右键 —— 对着链条按住右键就能拉，不用另记快捷键。\n想换键就填名字：F7 / Mouse0(左键) / E / Q ... 填 None 可以关掉。\n按住时会自动挑「锁链上比你低得最多」的那名队友，不用事先选中谁。");
            PullForce = Config.Bind("命运绑定.拉人", "拉人上升力", 190f,
                "往上拉队友的力度。拉不动就调大（例如 300），人被拉得乱飞就调小（例如 120）。\n这个力沿着「你 → 队友」的三维方向施加，竖直分量是满的，\n不受上面「竖直拉力比例」的限制 —— 那一项管的是拖拽阻力，不管拉人。");
            PullStaminaPerSecond = Config.Bind("命运绑定.拉人", "拉人每秒体力消耗", 0.35f,
                "【旧模型专用】不勾「收绳模型」时才用这一项：拉人时每秒掉多少体力。\n注意单位：游戏里的体力是 0~1 的小数（不是 0~100）。\n游戏本身每秒自动回 0.2，所以这里要大于 0.2 才算「有代价」——\n0.35 净消耗 0.15/秒 ≈ 连续拉 6~7 秒；调到 0.22 几乎白拉，调到 0.8 只能拽两下。");
            PullMinDrop = Config.Bind("命运绑定.拉人", "拉人最小高度差", 1.2f,
                "你对着的这条链，另一头至少要低于你这么多米，才拉得动。\n原因是力的方向固定朝你这边（只会往上提），另一头比你高时这一拉等于把人往下拽。\n不满足时只弹提示、**不会偷偷换成别人** —— 你指着谁就是谁。\n觉得「明明能拉却拉不动」就把它调小（0.6 已经很宽松），或者打开「高度差不够也平拉」。");
            PullMaxDistance = Config.Bind("命运绑定.拉人", "拉人最远距离", 18f, "超过这个距离就拉不动了（米）。默认 18 —— 比「拖拽起始距离」6 米宽松，\n因为掉进坑里的队友经常离得很远。");
            PullMinStamina = Config.Bind("命运绑定.拉人", "拉人最低体力", 0.1f,
                "体力低于这个值就拉不动了（会提示一次）。防止体力见底还能无限拉。\n单位同样是 0~1 的小数：0.1 = 体力条剩一成。");
            PullNotify = Config.Bind("命运绑定.拉人", "被拉时弹提示", true, "有人拉你时，你这边弹一条提示。默认开。这是每台机器自己的显示偏好，不参与主机同步。");
            PullAimRequired = Config.Bind("命运绑定.拉人", "需要对着链条", true,
                "开启后，**你对着哪条链就拉哪条链另一头的人** —— 目标完全由你的视线决定，\n不会替你自动挑人。多人时这一点很重要：你想拉谁就瞄谁的链。\n不对着任何链子时，右键完全不动作（不扣体力、不弹提示、不影响原版右键）。\n关掉它则退回「离我最近的那条链的另一端」，仍然不按高度挑人。");
            PullAimAngle = Config.Bind("命运绑定.拉人", "对准角度", 35f,
                "「对着链条」的容忍角度（度）。数值越大越宽松：\n35 需要瞄得比较准；60 大概朝着那个方向就行；90 等于半个视野内都算对准。\n链条没有碰撞体，判定是按角度算的，所以这里给的是角度不是准心。");
            AimHighlight = Config.Bind("命运绑定.拉人", "瞄准高亮", true,
                "【v0.4.1】你视线对着的那条链会亮一档，不用按任何键 —— 于是你随时都知道\n「现在按右键会拉谁」，而不是按下去才发现拉错了人。\n这是本地显示偏好，不参与主机同步。关掉则链子只按绷紧度变色。");
            // ---------- v0.4.7 收绳拉人 ----------
            PullUseReel = Config.Bind("命运绑定.拉人.收绳", "收绳模型", true,
                "【v0.4.7】拉人改成「把绳子收短」，而不是「给一个恒定推力」。\n原理：绳子有效长度一格格变短，人和人的距离超过绳长之后，张力弹簧就把人拽过来 ——\n力 = 刚度 × 超出长度 + 阻尼 × 相互拉开的速度。\n好处是「拉不拉得动」由绳长和地形决定，不再靠力的大小硬怼：\n贴墙的人会顺着墙被拖上去，卡在檐口的人会被托一把。\n关掉则退回 v0.3.0 那个恒定推力模型（下面「拉人上升力」那几项才生效）。");
            PullReelSpeed = Config.Bind("命运绑定.拉人.收绳", "收绳速度", 3.5f,
                "按住时每秒把绳子收短多少米。越大拉得越快、也越像硬拽（默认 3.5，接近慢慢绞盘）。\n队友被拉得乱飞就调小到 2；嫌拉得太慢就调大到 6。");
            PullReelMinLength = Config.Bind("命运绑定.拉人.收绳", "最短余长", 1.5f,
                "绳子最短能收到多少米。收到这个长度就不再变短 —— 于是两个人不会贴在一起。\n想把人拉得更近就调小（0.8），不想贴脸就调大（3）。");
            PullRopeStiffness = Config.Bind("命运绑定.拉人.收绳", "绳子刚度", 70f,
                "每超出绳长 1 米，给出多大的力。这是整个手感的主旋钮：\n调大 = 绳子像钢丝，绷住就立刻被拽走；调小 = 像弹力绳，慢慢被带过去。\n默认 70，和原版那条 14 米绳子上的 60 是同一个量级。");
            PullHaulStiffness = Config.Bind("命运绑定.拉人.收绳", "起吊刚度", 150f,
                "【正在收绳时】用的刚度 —— 比上面那个硬得多。\n效果就是「被起吊」的手感：绳几乎不伸长，人被结实地上提，而不是被弹簧慢慢扯。\n原作者这里用的是 180（普通 60 的 3 倍），本模组按比例取了 150。");
            PullRopeDamping = Config.Bind("命运绑定.拉人.收绳", "绳子阻尼", 6f,
                "被拉的人「沿着绳方向往下坠」得越快，额外加多少比例的力。\n这就是铁链那种「黏」的感觉：猛地一坠比慢慢下滑更吃劲，也是防止他被弹回来的关键。\n0 = 只看距离不看速度（会更容易来回弹）。");
            PullReelMaxForce = Config.Bind("命运绑定.拉人.收绳", "最大拉力", 190f,
                "单条链最多给多大拉力（封顶）。调大能拉起更重的情形，但调太大容易把人甩飞。\n默认 190 —— 和旧模型的「拉人上升力」同值，换模型后手感落差不会太突兀。");
            PullStaminaPerMeter = Config.Bind("命运绑定.拉人.收绳", "每米体力", 0.1f,
                "绳子每收进来 1 米，掉多少体力。\n单位是游戏原生的 0~1（满体力 = 1，不是 100）。0.1 ≈ 满体力能连收 10 米；\n游戏自己每秒回 0.2 体力，所以边拉边回，实际能拉的距离约是这个数的一倍半。\n松着不收、只是绷着保护时**不掉体力**。");
            PullHoldAfterRelease = Config.Bind("命运绑定.拉人.收绳", "松手后仍绷着秒数", 1.5f,
                "松开按键之后，绳子还继续保持这么久的张力（不再收短，只是绷着）。\n攀岩里这叫保护 —— 手指松一下不至于把队友直接扔下去。\n调 0 = 一松手立刻断（旧模型的行为）；调大更宽容，但「一只手挂着被救」的时间也变长。");
            PullLedgePush = Config.Bind("命运绑定.拉人.收绳", "檐下推开", 10f,
                "被拉的人卡在屋檐底下、被绳子往墙里怼的时候，改成沿墙面法线往外推这么大力。\n于是他会先滑出檐底、再被提上来，而不是贴在墙上僵住。0 = 关掉这项修正。");
            PullMantlePush = Config.Bind("命运绑定.拉人.收绳", "檐口托一把", 25f,
                "被拉的人卡在檐口正下方、怎么拉都上不去时：探一次檐外的地板，朝那个落脚点推这么大力。\n最多推 2 秒、离目标 0.3 米就收手。0 = 关掉（那就是只能干拉到绳长的位置）。");
            PullMantleStep = Config.Bind("命运绑定.拉人.收绳", "檐口探测距离", 0.8f,
                "「檐口托一把」往檐外探多远去找落脚的地板（米）。\n屋顶窄就调小（0.4），檐口厚就调大（1.5）。");
            PullClimbHaul = Config.Bind("命运绑定.拉人.收绳", "爬墙拖拽", 70f,
                "被拉的人**正在爬墙**时，额外沿墙拖这么大力 —— 相当于原版那只「帮忙的手」。\n不给他这一点力的话，人在墙上会一直原地蹬腿。0 = 关掉。");
            PullForceCap = Config.Bind("命运绑定.拉人.收绳", "合拉总力上限", 260f,
                "【多人】被拉的人身上来自所有拉绳者的**合力**上限。\n两个人同时拉一个队友时力本来会直接相加，叠加起来很容易把人甩飞、撞墙。\n默认 260 ≈ 单人拉满（190）再多一点点，两个人的效果是「更稳」而不是「更猛」。\n调大 = 多人拉更凶；调小 = 人多也温柔。");
            PullHelperFalloff = Config.Bind("命运绑定.拉人.收绳", "合拉第二人起衰减", 0.6f,
                "【多人】同一个人被多人同时拉时，从第二个来源起，每个来源只按这个比例计入合力。\n0.6 的意思是：第二个人的 100 只算 60，第三个人在上面再打 6 折。\n这是 Norvik 那套 TeamPull 的做法 —— 帮手很有用，但不会线性翻倍。");
            PullRescue = Config.Bind("命运绑定.救援", "被拉时自动脱困", true,
                "【被拉的人】正被人拉着的时候，如果自己被卡住了（卡在石缝、箱角、地形里），自动解除卡住状态。\n没有这一项时，被拉的人只能干耗对方的体力 —— 对方绳子收到最短也没用，因为人根本动不了。\n只在自己被拉的时候生效，不会影响平时被卡住要靠自己挣扎的设计。\n这是本机自己的规则（谁被拉谁决定）。");
            PullRescueWeb = Config.Bind("命运绑定.救援", "被拉时挣脱蛛网", true,
                "【被拉的人】被拉期间自动清掉「蛛网」这类束缚状态，一层一层剥。\n蛛网会把人钉在原地，拉也拉不动 —— 但只在有人拉你的时候生效，\n所以平时踩到蛛网还是得自己按挣脱，不会变成无视地形。");
            PullRecoverFall = Config.Bind("命运绑定.救援", "被拉时自动回正", true,
                "【被拉的人】被拉期间如果正处于「摔倒 / 爬不起来」的状态，自动站起来恢复操作。\n摔晕的人被拉上来通常还是一摊，抓不了墙、也接不上下一步 —— 这一项让他被拉起的那一刻就能动。\n只在自己被拉的时候触发，平时摔倒还是原本的恢复节奏。");
            BraceResist = Config.Bind("命运绑定.物理", "站着当桩减伤", 0.55f,
                "【重写自 StabilityResolver】自己接地、且几乎没在移动时，被链条拖走的力最多减掉这个比例。\n0.55 = 站定不动的人只需要一半的力就能稳住，队友吊在上面时你不会被一起拽下去。\n一旦跑起来、或者离地（掉进坑里、被拉起来），这一项立刻失效 —— 桩只有站着的时候才算桩。\n手上正握着绳（在拉人 / 正在被拉）时效果更强一点。填 0 = 关掉，回到「谁动谁被拽」。");
            PullFlatDrag = Config.Bind("命运绑定.拉人", "高度差不够也平拉", false,
                "默认拉人只往上提：如果另一头的人不比你低，按下去只会提示一句，不出力。\n打开这一项之后，高度差不够也照样收绳，但力只保留水平方向 —— 相当于把人往你脚边拖。\n用途：队友在对面平台上够不着、或者卡在略高一点的坡口时，可以先把人拖过来。\n代价是会把人往你这边拽得比较生硬，墙多的地方可能贴墙。默认关。");
            PullRecoil = Config.Bind("命运绑定.拉人.收绳", "拉人反作用力", 0.15f,
                "拉别人的时候，自己也承受同方向反过来的这么一份力（比例）。\n0.15 = 你出一百分力，自己会被往回拽十五分 —— 站在崖边救人会有感觉，但不至于被拽下去。\n填 0 = 完全不承受反作用力（隔空提人，自己纹丝不动）。\n这个力会被「站着当桩减伤」抵消一部分，所以站定拉人比边跑边拉稳得多。");

            // Built after every Bind, so none of the references is null. The arrays hold the
            // ConfigEntry objects themselves, so writing through them changes the live settings.
            SyncFloat = new ConfigEntry<float>[]
            {
                MaxDistance, PoisonPerSecond, GraceSeconds, ShareRatio,
                ChainWidth, ChainThickness, ChainSpacing, ChainSlack, ChainMaxSag, ChainHideRadius, ChainTextureScale,
                TugStartDistance, MaxPullForce, MaxDragForce, DragSpeedDiff, DragRampSeconds,
                LinkDiameter, LinkWire,
                PullDamping, PullReelSpeed, PullHaulStiffness, PullRopeStiffness, PullStaminaPerMeter, PullMinDrop,
                PullMaxDistance, PullMinStamina, PullForceCap, PullHelperFalloff, BraceResist,
                TetherPullSpeed, TetherMaxSpeed, HardLimitScale, HardPullForce,
            };
            SyncBool = new ConfigEntry<bool>[]
            {
                ShareHunger, ShareInjury, SharePoison, DrawChain, ChainPhysics, EnableTug, ChainLinkTexture, SolidChainLinks,
                ChainMemory, SpringPull, CampfireShuffle,
                RequireTwoPlayers, DisableInAirport, Enabled,
                ToggleByHost, HardTether, TetherHardPull, PullRescue, PullRescueWeb, PullRecoverFall, PullFlatDrag,
            };
            // ChainMaxPoints is the only int entry carried in the packet.
            SyncInt = new ConfigEntry<int>[] { ChainMaxPoints };
            PluginConfig = Config;
            // Migration runs before FixStaminaScale and ApplyDifficulty. Values copied from old
            // keys are therefore rescaled, and then, unless Difficulty is Custom, MaxDistance,
            // PoisonPerSecond and ShareRatio are replaced by the preset.
            MigrateLegacyKeys();
            FixStaminaScale();
            ApplyDifficulty();
            // Patching comes last, once every entry has been bound and adjusted. Only the
            // FateBoundPatch class is processed.
            new Harmony(Guid).CreateClassProcessor(typeof(FateBoundPatch)).Patch();
            Logger.LogInfo(PluginName + " v" + PluginVersion + " 已加载，难度=" + Difficulty.Value
                + "，切换键=" + ToggleKey.Value);
        }

        // 把房主的「启停」同步到自己这台。
        // 只在状态不一致时才写一次配置。
        internal static void EnforceHostChainToggle()
        {
            // Runs every frame from Update. It returns early unless a packet has been applied,
            // this machine is a client in a room, ToggleByHost is on (a null entry counts as on)
            // and Enabled differs from the host's value. Only then does it write once and notify,
            // so a local change to Enabled is reverted on the next frame.
            try
            {
                if (!hostEnabledKnown) return;
                if (!Photon.Pun.PhotonNetwork.InRoom) return;
                if (Photon.Pun.PhotonNetwork.IsMasterClient) return;
                // With 启停由房主统一控制 off, each player keeps their own switch.
                if (ToggleByHost != null && !ToggleByHost.Value) return;
                if (Enabled == null) return;
                // Returning on a match keeps this write and its notice to one occurrence per
                // mismatch, instead of one every frame.
                if (Enabled.Value == hostEnabled) return;

                Enabled.Value = hostEnabled;
                FateBoundController.FateNotify(hostEnabled
                    ? Loc.T("锁链启停由房主统一控制 —— 客机改不掉（已恢复：开）", "Chain on/off is host-controlled — clients can't override it (restored: ON)")
                    : Loc.T("锁链启停由房主统一控制 —— 客机改不掉（已恢复：关）", "Chain on/off is host-controlled — clients can't override it (restored: OFF)"));
            }
            catch { }
        }

        // 把「房主开了没开链条」同步到自己这台。和 EnforceHostChainToggle 是同一条规则，
        // 只是它管的是**显示**。只在状态不一致时才写一次配置。
        internal static void EnforceHostVisuals()
        {
            // Uses the same guards as EnforceHostChainToggle, except that ToggleByHost is not
            // consulted. Once a packet has arrived, a client's DrawChain therefore always snaps
            // back to the host's value.
            if (!hostVisualsKnown) return;
            if (!Photon.Pun.PhotonNetwork.InRoom) return;
            if (Photon.Pun.PhotonNetwork.IsMasterClient) return;
            if (DrawChain == null) return;
            if (DrawChain.Value == hostDrawChain) return;

            DrawChain.Value = hostDrawChain;
            FateBoundController.FateNotify(Loc.T("链条显示由房主统一控制 —— 客机改不掉", "Chain visibility is host-controlled — clients can't override it"));
        }

        /// <summary>
        /// Order matters here. WatchConfig may reload the file before the Enforce calls run, so a
        /// reloaded local value that disagrees with the host is corrected in the same frame.
        /// </summary>
        void Update()
        {
            // v0.1.19：配置热重载 —— 玩法内改难度/共享比例/链条上限等，保存一下就生效（见 WatchConfig）
            WatchConfig();
            Loc.Refresh();
            EnforceHostVisuals();
            EnforceHostChainToggle();

            // v0.1.18：换链条颜色（游戏内即改即生效，自动存盘）
            if (ChainColorCycleKey != null && ChainColorCycleKey.Value != KeyCode.None && SafeInput.GetKeyDown(ChainColorCycleKey.Value))
                CycleChainColor();

            // 调试读数：按一下打印一次当前全队状态
            if (DebugKey != null && DebugKey.Value != KeyCode.None && SafeInput.GetKeyDown(DebugKey.Value))
                DebugRequested = true;

            // The toggle key is handled last because its branches return early. The colour and
            // debug keys above still work when the toggle key is None.
            if (ToggleKey == null || Enabled == null) return;
            KeyCode key = ToggleKey.Value;
            if (key == KeyCode.None) return;

            if (SafeInput.GetKeyDown(key))
            {
                // A client in a room with ToggleByHost on gets only a notice. The host, and anyone
                // outside a room, flips the switch.
                if (ToggleByHost != null && ToggleByHost.Value && Photon.Pun.PhotonNetwork.InRoom && !Photon.Pun.PhotonNetwork.IsMasterClient)
                {
                    FateBoundController.FateNotify(Loc.T("锁链启停由房主统一控制 —— 客机按 F9 无效", "Chain on/off is host-controlled — F9 does nothing for clients"));
                    return;
                }
                Enabled.Value = !Enabled.Value;
                // Flags the change for syncing, as MarkConfigChanged does for config edits.
                Plugin.ForceSyncNow = true;
                Logger.LogInfo(Enabled.Value ? "命运绑定：命运锁链已开启" : "命运绑定：命运锁链已关闭");
            }
        }

        // ----- 日志 -----
        internal static void LogLine(string msg)
        {
            // Exceptions are swallowed so that a logging failure does not reach the caller. The
            // message is dropped before Awake has set Instance.
            try
            {
                if (Instance != null) Instance.Logger.LogInfo(msg);
            }
            catch { }
        }

        // 体力是 0~1 的量纲（满体力 = 1）。
        // 任何填 >2 的体力配置都是按 0~100 量纲填的，统一 /100 转成 0~1。
        private static void FixStaminaScale()
        {
            // Each converted value is written back to its entry and logged with its before and
            // after numbers.
            try
            {
                // Values above 2 are taken to be on a 0–100 scale. For example, 10 becomes 0.1,
                // and 250 becomes 2.5 and then clamps to 1. Values of 2 or less are left alone, so
                // an entry already on the 0–1 scale stays untouched on later starts.
                if (PullMinStamina != null && PullMinStamina.Value > 2f)
                {
                    float converted = UnityEngine.Mathf.Clamp(PullMinStamina.Value / 100f, 0.01f, 1f);
                    LogLine("「拉人最低体力」按 0~1 量纲换算：" + PullMinStamina.Value + " → " + converted);
                    PullMinStamina.Value = converted;
                }
                if (PullStaminaPerMeter != null && PullStaminaPerMeter.Value > 2f)
                {
                    float converted = UnityEngine.Mathf.Clamp(PullStaminaPerMeter.Value / 100f, 0.001f, 1f);
                    LogLine("「每米体力」按 0~1 量纲换算：" + PullStaminaPerMeter.Value + " → " + converted);
                    PullStaminaPerMeter.Value = converted;
                }
                if (PullStaminaPerSecond != null && PullStaminaPerSecond.Value > 2f)
                {
                    float converted = UnityEngine.Mathf.Clamp(PullStaminaPerSecond.Value / 100f, 0.001f, 1f);
                    LogLine("「拉人每秒体力消耗」按 0~1 量纲换算：" + PullStaminaPerSecond.Value + " → " + converted);
                    PullStaminaPerSecond.Value = converted;
                }
            }
            catch { }
        }

        /// <summary>
        /// Same guard as LogLine, but at warning level. MigrateKey and WatchConfig report their
        /// failures through it.
        /// </summary>
        internal static void LogWarn(string msg)
        {
            try
            {
                if (Instance != null) Instance.Logger.LogWarning(msg);
            }
            catch { }
        }

        // ===== v0.1.28：旧英文配置键迁移 =====
        // 旧版的配置是英文键名（"Enabled"、"MaxDistance"…）。迁移函数把旧键的取值灌进现在的中文键，
        // 然后把旧键移掉。新玩家不会受影响。
        private void MigrateLegacyKeys()
        {
            // Counts only keys whose value actually differed, so the file is saved and the message
            // logged only when something was copied.
            int migrated = 0;
            MigrateKey("FateBound", "Enabled", Enabled, ref migrated);
            MigrateKey("FateBound", "ToggleKey", ToggleKey, ref migrated);
            MigrateKey("FateBound", "Difficulty", Difficulty, ref migrated);
            MigrateKey("FateBound", "MaxDistance", MaxDistance, ref migrated);
            MigrateKey("FateBound", "GraceSeconds", GraceSeconds, ref migrated);
            MigrateKey("FateBound", "PoisonPerSecond", PoisonPerSecond, ref migrated);
            MigrateKey("FateBound", "ShareRatio", ShareRatio, ref migrated);
            MigrateKey("FateBound", "ShareHunger", ShareHunger, ref migrated);
            MigrateKey("FateBound", "ShareInjury", ShareInjury, ref migrated);
            MigrateKey("FateBound", "SharePoison", SharePoison, ref migrated);
            MigrateKey("FateBound", "DrawChain", DrawChain, ref migrated);
            MigrateKey("FateBound", "ChainWidth", ChainWidth, ref migrated);
            MigrateKey("FateBound", "RequireTwoPlayers", RequireTwoPlayers, ref migrated);
            MigrateKey("FateBound", "DisableInAirport", DisableInAirport, ref migrated);
            MigrateKey("FateBound", "NotifyShared", NotifyShared, ref migrated);
            MigrateKey("FateBound", "DebugKey", DebugKey, ref migrated);
            MigrateKey("FateBound.Chain", "ChainPhysics", ChainPhysics, ref migrated);
            MigrateKey("FateBound.Chain", "ChainSpacing", ChainSpacing, ref migrated);
            MigrateKey("FateBound.Chain", "ChainThickness", ChainThickness, ref migrated);
            MigrateKey("FateBound.Chain", "ChainSlack", ChainSlack, ref migrated);
            MigrateKey("FateBound.Chain", "ChainMaxSag", ChainMaxSag, ref migrated);
            MigrateKey("FateBound.Chain", "ChainHideRadius", ChainHideRadius, ref migrated);
            MigrateKey("FateBound.Chain", "ChainMaxPoints", ChainMaxPoints, ref migrated);
            // A second old key for ChainMaxPoints. It runs after the English one, so it wins when
            // both are present and differ.
            MigrateKey("命运绑定.链条", "链节上限", ChainMaxPoints, ref migrated);
            MigrateKey("FateBound.Chain", "ChainTopology", ChainTopology, ref migrated);
            MigrateKey("FateBound.Chain", "ChainLinkTexture", ChainLinkTexture, ref migrated);
            MigrateKey("FateBound.Chain", "ChainTextureScale", ChainTextureScale, ref migrated);
            MigrateKey("FateBound.Chain", "ChainTautFeedback", ChainTautFeedback, ref migrated);
            MigrateKey("FateBound.Chain", "ChainColor", ChainColor, ref migrated);
            MigrateKey("FateBound.Chain", "ChainColorCycleKey", ChainColorCycleKey, ref migrated);
            MigrateKey("FateBound.Sync", "SyncFromHost", SyncFromHost, ref migrated);
            MigrateKey("FateBound.Sync", "SyncIntervalSeconds", SyncIntervalSeconds, ref migrated);
            MigrateKey("FateBound.Tug", "EnableTug", EnableTug, ref migrated);
            MigrateKey("FateBound.Tug", "TugStartDistance", TugStartDistance, ref migrated);
            MigrateKey("FateBound.Tug", "ChainTautRatio", ChainTautRatio, ref migrated);
            MigrateKey("FateBound.Tug", "MaxPullForce", MaxPullForce, ref migrated);
            MigrateKey("FateBound.Tug", "MaxDragForce", MaxDragForce, ref migrated);
            MigrateKey("FateBound.Tug", "DragSpeedDiff", DragSpeedDiff, ref migrated);
            MigrateKey("FateBound.Tug", "DragRampSeconds", DragRampSeconds, ref migrated);

            if (migrated > 0)
            {
                // Saved explicitly so that the copied values, and the removal of the old keys,
                // reach the file.
                try { Config.Save(); } catch { }
                LogLine("已把 " + migrated + " 项旧版英文配置迁移到中文键名（旧键已从配置文件里移除）。");
            }
        }

        // 旧英文键 → 现在的中文条目：旧键的值和新条目不同就灌进去，然后移掉旧键。
        private void MigrateKey<T>(string oldSection, string oldKey, ConfigEntry<T> target, ref int migrated)
        {
            // The old key is bound with the new entry's current value as its default. A key absent
            // from the file therefore reads back equal and counts for nothing, and only a stored
            // value that differs is copied.
            if (target == null) return;
            try
            {
                ConfigDefinition oldDef = new ConfigDefinition(oldSection, oldKey);
                // For example, an old MaxDistance of 40 against a new entry at 30 copies 40 and
                // bumps the count. An old key not in the file reads back as 30 and is only
                // removed.
                ConfigEntry<T> old = Config.Bind(oldSection, oldKey, target.Value,
                    "（旧版英文键名，已迁移到对应的中文键，这一项可以忽略）");
                // object.Equals compares the boxed values, so enum and KeyCode entries compare by
                // value rather than by reference.
                if (!object.Equals(old.Value, target.Value))
                {
                    target.Value = old.Value;
                    migrated++;
                }
                // Removed whether or not anything was copied, so the old key does not come back
                // into the file on the next save.
                Config.Remove(oldDef);
            }
            catch (Exception e)
            {
                // A failure on one key is logged, and the remaining keys are still migrated.
                LogWarn("旧配置迁移失败 " + oldSection + "." + oldKey + "：" + e.Message);
            }
        }

        // ===== 链条颜色（v0.2.9 起只管底色）=====

        // 解析「链条颜色」配置，缓存结果，配置没变就不重复解析。
        internal static readonly string[][] ChainColorPresets = new[]
        {
            new[] { "#C08A4A", "古铜",     "Antique Bronze" },
            new[] { "#9AA3AD", "钢银",     "Steel Silver" },
            new[] { "#E0C36B", "暗金",     "Dark Gold" },
            new[] { "#B22222", "深红",     "Deep Crimson" },
            new[] { "#3CB371", "翠绿",     "Emerald" },
            new[] { "#5B8BD4", "湖蓝",     "Lake Blue" },
            new[] { "#8A6FD1", "紫晶",     "Amethyst" },
            new[] { "#2E2E2E", "玄铁黑",   "Iron Black" }
        };

        // 解析失败时的底色。
        static readonly Color ChainColorFallback = new Color(0.753f, 0.541f, 0.290f); // #C08A4A 古铜
        private static UnityEngine.Color colorCacheVal = ChainColorFallback;

        /// <summary>
        /// Re-parses only when the text of ChainColor differs from the cached key, since string ==
        /// compares contents. An unparsable text is cached together with the fallback, so a bad
        /// entry is not parsed again every frame.
        /// </summary>
        internal static Color ChainBaseColor()
        {
            string k = ChainColor != null ? ChainColor.Value : null;
            if (k == colorCacheKey) return colorCacheVal;
            Color c;
            if (!TryParseHex(k, out c)) c = ChainColorFallback;
            colorCacheKey = k;
            colorCacheVal = c;
            return c;
        }

        // 解析 "#RRGGBB" 或 "RRGGBB"，返回是否成功；失败时 c 为白色
        internal static bool TryParseHex(string s, out Color c)
        {
            // c is white on every failure path, but ChainBaseColor replaces it with the bronze
            // fallback.
            c = Color.white;
            if (string.IsNullOrEmpty(s)) return false;
            s = s.Trim();
            if (s.StartsWith("#")) s = s.Substring(1);
            // Eight digits are accepted, but only the first six are read. An alpha pair is
            // therefore ignored, and the resulting colour is always opaque.
            if (s.Length != 6 && s.Length != 8) return false;
            int r, g, b;
            // Each pair is read as hex. For example, "#C08A4A" gives r = 0xC0 = 192, g = 138 and b
            // = 74, and 192 / 255 ≈ 0.753, which matches the fallback.
            if (!int.TryParse(s.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out r)) return false;
            if (!int.TryParse(s.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out g)) return false;
            if (!int.TryParse(s.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out b)) return false;
            c = new Color(r / 255f, g / 255f, b / 255f);
            return true;
        }

        // 把链条颜色换到下一个预设色（热生效）
        internal static void CycleChainColor()
        {
            if (ChainColor == null) return;
            // Compared trimmed and upper-cased against the preset codes, which include the #. So
            // "#c08a4a" matches the first preset, while "C08A4A" without the # matches none.
            string cur = (ChainColor.Value ?? "").Trim().ToUpperInvariant();
            int idx = -1;
            for (int i = 0; i < ChainColorPresets.Length; i++)
                if (ChainColorPresets[i][0] == cur) { idx = i; break; }
            // An unmatched colour gives idx = -1 and next = 0, so cycling from a custom colour
            // lands on the first preset. From the last preset, (7 + 1) % 8 wraps back to 0.
            int next = (idx + 1) % ChainColorPresets.Length;
            ChainColor.Value = ChainColorPresets[next][0];
            // 显式存盘，重启游戏后颜色保持。
            try { if (Instance != null) Instance.Config.Save(); } catch { }

            // Column 2 holds the English name and column 1 the Chinese one, chosen by Loc.EN. The
            // hex code follows in brackets.
            FateBoundController.FateNotify(Loc.T("链条颜色：", "Chain colour: ") + ChainColorPresets[next][Loc.EN ? 2 : 1] + "（" + ChainColorPresets[next][0] + "）");
        }

        // ===== 同步包编解码 =====
        // 布局 = magic(4) + float 数(4) + floats × 4 + bool 数(4) + bools × 1 + int 数(4) + ints × 4
        internal static byte[] BuildSyncBlob()
        {
            // With the current 33 floats, 21 bools and 1 int, the buffer is 8 + 132 + 4 + 21 + 4 +
            // 4 = 173 bytes.
            var b = new byte[8 + SyncFloat.Length * 4 + 4 + SyncBool.Length + 4 + SyncInt.Length * 4];
            int o = 0;
            // Writes four bytes per int, low byte first, and advances o. The I() reader in
            // ApplySyncBlob decodes the same order.
            void PutI(int v) { b[o++] = (byte)v; b[o++] = (byte)(v >> 8); b[o++] = (byte)(v >> 16); b[o++] = (byte)(v >> 24); }
            PutI(SYNC_MAGIC);
            PutI(SyncFloat.Length);
            for (int i = 0; i < SyncFloat.Length; i++)
                PutI(System.BitConverter.ToInt32(System.BitConverter.GetBytes(SyncFloat[i].Value), 0));
            PutI(SyncBool.Length);
            // Each bool takes one byte, either 1 or 0, with no padding.
            for (int i = 0; i < SyncBool.Length; i++) b[o++] = (byte)(SyncBool[i].Value ? 1 : 0);
            PutI(SyncInt.Length);
            for (int i = 0; i < SyncInt.Length; i++) PutI(SyncInt[i].Value);
            return b;
        }

        // 返回是否应用成功。任何不匹配都整包丢弃 —— 宁可不同步也不写坏配置。
        internal static bool ApplySyncBlob(byte[] blob)
        {
            // Anything shorter than 20 bytes is rejected before any field is read.
            if (blob == null || blob.Length < 20) return false;
            int o = 0;
            // Local reader that mirrors PutI: it assembles four bytes, low byte first, and
            // advances o.
            int I() { int v = blob[o] | blob[o + 1] << 8 | blob[o + 2] << 16 | blob[o + 3] << 24; o += 4; return v; }

            if (I() != SYNC_MAGIC) return false;
            if (I() != SyncFloat.Length) return false;
            // The bool and int counts and the length are checked before anything is written, so
            // a packet with another layout is discarded whole.
            int bo = o + SyncFloat.Length * 4, io = bo + 4 + SyncBool.Length;
            // bo is the offset of the bool count and io the offset of the int count. With the
            // 33/21/1 layout, bo = 8 + 132 = 140 and io = 140 + 4 + 21 = 165, so the packet must
            // be at least 165 + 4 + 4 = 173 bytes.
            if (io + 4 + SyncInt.Length * 4 > blob.Length) return false;
            if (System.BitConverter.ToInt32(blob, bo) != SyncBool.Length || System.BitConverter.ToInt32(blob, io) != SyncInt.Length) return false;
            if (o + SyncFloat.Length * 4 > blob.Length) return false;
            for (int i = 0; i < SyncFloat.Length; i++)
                SyncFloat[i].Value = System.BitConverter.ToSingle(blob, o + i * 4);
            o += SyncFloat.Length * 4;

            if (I() != SyncBool.Length) return false;
            if (o + SyncBool.Length > blob.Length) return false;
            // Captured before the bools are written, so that a change made by this packet can be
            // detected afterwards.
            bool oldEnabled = Enabled.Value;
            // The host's 启用 is taken only while its 启停由房主统一控制 is on.
            bool byHost = blob[o + System.Array.IndexOf(SyncBool, ToggleByHost)] != 0;
            // Every bool except Enabled is copied. Enabled is copied only when the host's
            // ToggleByHost byte is set, and ToggleByHost itself is copied too, so the client also
            // takes on the host's setting.
            for (int i = 0; i < SyncBool.Length; i++) if (SyncBool[i] != Enabled || byHost) SyncBool[i].Value = blob[o + i] != 0;
            o += SyncBool.Length;
            // Recorded after the copy. hostEnabled is therefore the host's value when ToggleByHost
            // was set, and the client's own value otherwise, in which case EnforceHostChainToggle
            // returns before comparing.
            if (DrawChain != null) { hostDrawChain = DrawChain.Value; hostVisualsKnown = true; }
            if (Enabled != null) { hostEnabled = Enabled.Value; hostEnabledKnown = true; }
            // 开关变了才提示一次，別每 5 秒刷屏。
            if (Enabled.Value != oldEnabled)
                FateBoundController.FateNotify(Enabled.Value
                    ? Loc.T("命运锁链被房主开启了", "The Fate Chain was enabled by the host")
                    : Loc.T("命运锁链被房主关闭了", "The Fate Chain was disabled by the host"));

            if (I() != SyncInt.Length) return false;
            if (o + SyncInt.Length * 4 > blob.Length) return false;
            // Read with BitConverter at the offset just after the count, in the same four-byte
            // layout that PutI wrote.
            for (int i = 0; i < SyncInt.Length; i++) SyncInt[i].Value = System.BitConverter.ToInt32(blob, o + i * 4);
            return true;
        }
        // ----- 难度 -----
        internal static string DifficultyLabel(FateDifficulty d) { return Loc.Difficulty(d); }

        // 不在房间里、或者自己就是房主时，改了配置要立刻触发一次广播。
        private static void MarkConfigChanged()
        {
            // A client in a room does not flag the change, since its synced values come from the
            // host's packets.
            if (!Photon.Pun.PhotonNetwork.InRoom || Photon.Pun.PhotonNetwork.IsMasterClient)
                ForceSyncNow = true;   // 只 bump 同步签名触发房主广播
        }

        // ===== 配置热重载 =====
        // 玩法内改配置原先得退出重启才生效。
        // 每 1 秒读一次 cfg 文件：文件变了就 Reload，并重新套用难度档位。
        // 跟随房主参数的客机不做这件事 —— 它的参数以房主广播为准。
        internal static void WatchConfig()
        {
            // Unscaled time keeps the one-second poll running even when the game's time scale is
            // slowed or set to zero.
            float now = UnityEngine.Time.unscaledTime;
            if (now < cfgPollAt) return;
            cfgPollAt = now + 1.0f;
            try
            {
                // On the first pass the current difficulty becomes the baseline, so the preset
                // applied during startup is not announced as a change.
                if (!cfgWatched && Difficulty != null) cfgLastDifficulty = Difficulty.Value;
                // A client following the host skips the file but still counts as watched.
                // cfgLastText keeps its older text, so edits saved while in the room are reloaded
                // on the first poll after this branch stops applying.
                if (Photon.Pun.PhotonNetwork.InRoom && !Photon.Pun.PhotonNetwork.IsMasterClient
                    && SyncFromHost != null && SyncFromHost.Value) { cfgWatched = true; return; }

                // 难度档位被从配置页改了 → 立即把几个关键参数套上。
                // 这里只看 Difficulty 这一项，不碰别的字段，所以自定义难度下互不干扰。
                if (cfgWatched && Difficulty != null && Difficulty.Value != cfgLastDifficulty)
                {
                    cfgLastDifficulty = Difficulty.Value;
                    ApplyDifficulty();
                    MarkConfigChanged();
                    FateBoundController.FateNotify(Loc.T("难度已切换：", "Difficulty changed: ") + DifficultyLabel(Difficulty.Value));
                }

                // The whole file is read every second and compared as text. Any edit, even to a
                // comment or an unsynced key, triggers a reload.
                if (PluginConfig != null && !string.IsNullOrEmpty(PluginConfig.ConfigFilePath) && File.Exists(PluginConfig.ConfigFilePath))
                {
                    string txt = File.ReadAllText(PluginConfig.ConfigFilePath);
                    if (cfgWatched && txt != cfgLastText)
                    {
                        // The preset is reapplied after Reload, so a hand-edited MaxDistance is
                        // undone at once while Difficulty is Easy, Normal or Hell.
                        PluginConfig.Reload();    // 从磁盘重读配置
                        ApplyDifficulty();          // 难度档位可能变了
                        cfgLastDifficulty = Difficulty.Value;
                        MarkConfigChanged();
                        FateBoundController.FateNotify(Loc.T("配置已重新载入　难度：", "Config reloaded — difficulty: ") + DifficultyLabel(Difficulty.Value));
                        // 读回来的 txt 要按重新套用之后的内容记，不然下一轮又会触发一次。
                        txt = File.ReadAllText(PluginConfig.ConfigFilePath);
                    }
                    // Stored on every pass, including the first one, which only sets the baseline.
                    cfgLastText = txt;
                }
                // The catch below also sets this flag, so a failed read does not leave the next
                // pass in first-pass mode.
                cfgWatched = true;
            }
            catch (Exception e) { cfgWatched = true; LogWarn("配置热重载失败：" + e.Message); }
        }

        // 难度一律按当前 Difficulty 重新套用；只要选中前三档之一，这里就会覆盖
        // 最大锁链距离 / 中毒速度 / 共享伤害比例 这三项。
        internal static void ApplyDifficulty()
        {
            // Custom, or a Difficulty entry not yet bound, leaves the three values as the user set
            // them.
            if (Difficulty == null || Difficulty.Value == FateDifficulty.Custom) return;

            switch (Difficulty.Value)
            {
                // Easy uses 50 m and 0.02 per second, which on its own takes 1 / 0.02 = 50 seconds
                // to go from 0 to 1, with a share ratio of 0.6.
                case FateDifficulty.Easy:
                    MaxDistance.Value = 50f;
                    PoisonPerSecond.Value = 0.020f;
                    ShareRatio.Value = 0.6f;
                    break;
                // Hell uses 15 m and 0.07 per second, which on its own fills poison in about 14
                // seconds, with full sharing.
                case FateDifficulty.Hell:
                    MaxDistance.Value = 15f;
                    PoisonPerSecond.Value = 0.070f;
                    ShareRatio.Value = 1.0f;
                    break;
                // Normal, and any other value that is not Custom, gets 30 m, 0.035 per second
                // (about 29 seconds on its own) and a share ratio of 1.
                default: // Normal
                    MaxDistance.Value = 30f;
                    PoisonPerSecond.Value = 0.035f;
                    ShareRatio.Value = 1.0f;
                    break;
            }
        }


    }
}
