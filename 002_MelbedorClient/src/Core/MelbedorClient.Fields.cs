/*
 * Holds the state of the client's MonoBehaviour: screen objects, UI panels, world views, network
 * scratch data, cached lists and HUD colours, plus a few methods that keep map-bound views in step
 * with the current map key. RefreshGates reads _mapKey and looks up its MapDefinition. If the map
 * has a layout id but no grid, it attaches one from the layout blob, then rebuilds gates, weather,
 * ground, minimap and NPCs and closes NPC UI tied to another map. SyncQuestSpots and
 * TryGatherQuestSpot share _questSpots: the first refreshes the shown quest spots at most every
 * half second, and the second marks one spot as picked and sends a gather intent. OnDestroy sends
 * a leave message before disposing the transport, the world and the views.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Melbedor.Client.Net;
using Melbedor.Client.Simulation;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Maps;
using Melbedor.Shared.Mounts;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Pets;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Quests;
using Melbedor.Client.View.Panels;
using Melbedor.Shared.Art;

namespace Melbedor.Client.Core
{
    public sealed partial class MelbedorClient : MonoBehaviour
    {
        private readonly ScreenFlow _flow = new ScreenFlow();
        private readonly PanelStack _panels = new PanelStack();
        private readonly GainFeed _gains = new GainFeed();
        private readonly View.World.FloatingText _floating = new View.World.FloatingText();
        /// <summary>
        /// Starts empty and only holds references to objects implementing ISessionScoped; readonly
        /// fixes the list instance, not its contents.
        /// </summary>
        private readonly List<View.Framework.ISessionScoped> _sessionScoped = new List<View.Framework.ISessionScoped>();
        private readonly Melbedor.Client.View.Screens.SplashScreen _splash = new Melbedor.Client.View.Screens.SplashScreen();
        private readonly Melbedor.Client.View.Screens.ServerSelectScreen _serverSelect = new Melbedor.Client.View.Screens.ServerSelectScreen();
        private string _serverName = "";
        private readonly Melbedor.Client.View.Screens.CityBackdrop _backdrop = new Melbedor.Client.View.Screens.CityBackdrop();
        /// <summary>
        /// Starts at -1 rather than 0.
        /// </summary>
        private float _bootProgress = -1f;
        private static readonly Color FirstTopUpGlow = new Color(1f, 0.82f, 0.30f);
        private readonly Melbedor.Client.View.Screens.LoginScreen _loginScreen = new Melbedor.Client.View.Screens.LoginScreen();
        private readonly Melbedor.Client.View.Screens.RegisterScreen _registerScreen = new Melbedor.Client.View.Screens.RegisterScreen();
        private readonly Melbedor.Client.View.Screens.CharacterCreateScreen _createScreen = new Melbedor.Client.View.Screens.CharacterCreateScreen();
        private readonly Melbedor.Client.View.Screens.DisconnectedScreen _disconnectedScreen = new Melbedor.Client.View.Screens.DisconnectedScreen();
        private string _createFailure = "";
        private string _registerFailure = "";
        /// <summary>
        /// Public but hidden from the Inspector; Unity still serializes public fields, so a value
        /// stored on the scene object can override this empty default.
        /// </summary>
        [HideInInspector] public string CharacterName = "";
        [HideInInspector] public string RoleKey = "";
        /// <summary>
        /// Groups the public tunables that follow under one caption in the Inspector.
        /// </summary>
        [Header("Điều khiển")]
        public float MoveSpeed = 5.9136f;
        public Vector3 CameraOffset = new Vector3(0f, 16.2f, -4.35f);
        /// <summary>
        /// If used as a camera orthographic size, the handheld value of 9 shows a smaller area of
        /// the world than the PC value of 11.
        /// </summary>
        public float OrthoSizePc = 11f;
        public float OrthoSizeHandheld = 9f;
        public int ViewRadius = 30;
        /// <summary>
        /// One reusable send buffer of 1200 bytes; anything written into it has to fit within that
        /// length.
        /// </summary>
        private readonly byte[] _sendBuffer = new byte[1200];
        /// <summary>
        /// Both start at -1, a value Time.time and a measured round trip in milliseconds never
        /// reach, so -1 can mark that no sample has been taken.
        /// </summary>
        private float _pingSentAt = -1f;
        private int _rttMs = -1;
        /// <summary>
        /// Field initializers run when Unity constructs the component, so this Loc.T call happens
        /// before Awake.
        /// </summary>
        private string _status = Loc.T("đang khởi động...");
        private string _mapKey = "";
        private string _mapName = "";
        private string _lastCombatLine = "";
        private readonly Melbedor.Client.View.World.ZoneBoard _zoneBoard = new Melbedor.Client.View.World.ZoneBoard();
        private readonly Melbedor.Client.View.Panels.ZonePanel _zonePanel = new Melbedor.Client.View.Panels.ZonePanel();
        private readonly ChatLog _chatLog = new ChatLog();
        private readonly ChatPanel _chatPanel = new ChatPanel();
        private readonly SkillBoard _skillBoard = new SkillBoard();
        private readonly SkillPanel _skillPanel = new SkillPanel();
        private readonly Melbedor.Client.View.Social.SocialState _social = new Melbedor.Client.View.Social.SocialState();
        private readonly Melbedor.Client.View.Social.SocialPanel _socialPanel = new Melbedor.Client.View.Social.SocialPanel();
        private readonly Melbedor.Client.View.Social.GuildPanel _guildPanel = new Melbedor.Client.View.Social.GuildPanel();
        private readonly Melbedor.Client.View.Social.PartyHud _partyHud = new Melbedor.Client.View.Social.PartyHud();
        /// <summary>
        /// Each context menu gets its title from Loc.T once, at construction, not per frame.
        /// </summary>
        private readonly View.Framework.ContextMenu _selfMenu = new View.Framework.ContextMenu(Loc.T("menu bản thân"));
        private readonly View.Framework.ContextMenu _partyMenu = new View.Framework.ContextMenu(Loc.T("menu tổ đội"));
        private readonly View.Panels.PlayerHud _playerHud = new View.Panels.PlayerHud();
        private readonly PlayerInfoPanel _playerInfo = new PlayerInfoPanel();
        private readonly ClassAdvancePanel _classAdvance = new ClassAdvancePanel();
        private readonly NpcDialogPanel _npcDialog = new NpcDialogPanel();
        private readonly ShopPanel _shop = new ShopPanel();
        private readonly StoragePanel _storage = new StoragePanel();
        /// <summary>
        /// Three separate draft strings for bag password input, kept beside the five BagLockMode
        /// values.
        /// </summary>
        private string _bagPw1 = "";
        private string _bagPw2 = "";
        private string _bagPw3 = "";
        private readonly BlacksmithPanel _smith = new BlacksmithPanel();
        private readonly QuestPanel _questPanel = new QuestPanel();
        private readonly ChaosPanel _chaosPanel = new ChaosPanel();
        private readonly EventBook _eventBook = new EventBook();
        private readonly EventPanel _eventPanel = new EventPanel();
        private readonly QuestLog _questLog = new QuestLog();
        private string _duelOpponentName = "";
        private readonly DuelBar _duelBar = new DuelBar();
        private readonly TradePanel _trade = new TradePanel();
        private string _boxItems = "";
        private readonly List<string> _blockPage = new List<string>();
        /// <summary>
        /// Each entry pairs a slot byte with the item kind and image id shown for it.
        /// </summary>
        private readonly List<(byte Slot, ItemKind Kind, ushort Image)> _playerInfoWorn = new List<(byte, ItemKind, ushort)>();
        private readonly NoticeBoard _notices = new NoticeBoard();
        private readonly Melbedor.Client.View.Social.FriendPanel _friendPanel = new Melbedor.Client.View.Social.FriendPanel();
        private readonly Melbedor.Client.View.Social.PlayerMenu _playerMenu = new Melbedor.Client.View.Social.PlayerMenu();
        private readonly List<Melbedor.Client.View.Social.GuildLogView> _guildLogPage = new List<Melbedor.Client.View.Social.GuildLogView>();
        private readonly List<Melbedor.Client.View.Social.GuildMemberView> _rosterPage = new List<Melbedor.Client.View.Social.GuildMemberView>();
        private readonly List<Melbedor.Client.View.Social.GuildListRow> _guildListPage = new List<Melbedor.Client.View.Social.GuildListRow>();
        private readonly List<Melbedor.Client.View.Social.ApplicantView> _applicantPage = new List<Melbedor.Client.View.Social.ApplicantView>();
        private readonly SkillBar _skillBar = new SkillBar();
        private readonly Joystick _joystick = new Joystick();
        private readonly View.World.GroundLootView _groundLoot = new View.World.GroundLootView();
        private readonly View.World.QuestSpotView _questSpots = new View.World.QuestSpotView();
        private readonly View.World.MoveMarker _moveMarker = new View.World.MoveMarker();
        private readonly View.World.TargetMarker _targetMarker = new View.World.TargetMarker();
        private readonly View.World.SkillEffectView _skillEffects = new View.World.SkillEffectView();
        private readonly Dictionary<int, int> _learnedSkills = new Dictionary<int, int>();
        private readonly View.World.GateView _gates = new View.World.GateView();
        private readonly View.World.NpcView _npcs = new View.World.NpcView();
        private readonly View.World.MapGroundView _ground = new View.World.MapGroundView();
        private readonly View.World.WeatherView _weather = new View.World.WeatherView();
        private readonly MiniMapPanel _miniMap = new MiniMapPanel();
        private readonly LeaderboardPanel _leaderboard = new LeaderboardPanel();
        private readonly WorldMapPanel _worldMap = new WorldMapPanel();
        private readonly GiftcodePanel _giftcode = new GiftcodePanel();
        private readonly LootFilterPanel _lootFilter = new LootFilterPanel();
        private readonly QuizPanel _quiz = new QuizPanel();
        private readonly MailPanel _mail = new MailPanel();
        private readonly NewsPanel _news = new NewsPanel();
        private readonly ExchangePanel _exchange = new ExchangePanel();
        private readonly TopUpPanel _topUp = new TopUpPanel();
        private readonly VipPanel _vipPanel = new VipPanel();
        private readonly Dictionary<byte, int> _fragmentCounts = new Dictionary<byte, int>();
        private readonly ChoiceChestPanel _choiceChest = new ChoiceChestPanel();
        private readonly PetPanel _petPanel = new PetPanel();
        private readonly List<PetRecord> _pets = new List<PetRecord>();
        private readonly ClassChangePanel _classChange = new ClassChangePanel();
        private readonly FirstTopUpPanel _firstTopUpPanel = new FirstTopUpPanel();
        private readonly BookPanel _books = new BookPanel();
        private readonly MountPanel _mountPanel = new MountPanel();
        private readonly TitlePanel _titlePanel = new TitlePanel();
        private readonly EffectBar _effectBar = new EffectBar();
        private readonly EffectBar _targetEffects = new EffectBar();
        private readonly AutoFight _autoFight = new AutoFight();
        private readonly List<AutoFight.Candidate> _autoFightMobs = new List<AutoFight.Candidate>();
        private readonly List<AutoFight.Mate> _autoFightMates = new List<AutoFight.Mate>();
        /// <summary>
        /// A queue, so waypoints are taken out in the order they were added.
        /// </summary>
        private readonly Queue<Vector3> _movePath = new Queue<Vector3>();
        /// <summary>
        /// Unity touch finger ids are zero or above, so -1 cannot match any live finger.
        /// </summary>
        private int _joystickFinger = -1;
        /// <summary>
        /// Start as zero-length arrays, not null, so a loop over them runs zero times before any
        /// data arrives.
        /// </summary>
        private View.World.SlotView[] _bag = new View.World.SlotView[0];
        private View.World.SlotView[] _worn = new View.World.SlotView[0];
        private string _noticeMessage = "";
        private readonly CharacterSheet _sheet = new CharacterSheet();
        private readonly TouchMenu _touchMenu = new TouchMenu();
        private readonly MoveTrail _moveTrail = new MoveTrail();
        private float _bytesPerSecond = -1f;
        private bool _wasAlive = true;
        private float _graceSeconds = 45f;
        private string _loginToken = "";
        /// <summary>
        /// Kept as ints starting at -1 instead of bools, which leaves room for a state beside true
        /// and false.
        /// </summary>
        private int _weakMachine = -1;
        private int _softwareRenderer = -1;
        private int _graphicsSaving = -1;
        private int _weatherOn = -1;
        private int _autoParty = -1;
        private int _focusedVSync = -1;
        /// <summary>
        /// Starts at int.MinValue rather than -1, so -1 stays free as an ordinary value.
        /// </summary>
        private int _pacedRate = int.MinValue;
        public string ServerId = "server_001";
        public string Username = "";
        /// <summary>
        /// Seven lists of per-mount values; if they are read by a shared index, every add or clear
        /// has to touch all of them to keep the entries aligned.
        /// </summary>
        private readonly List<ushort> _mountIds = new List<ushort>();
        private readonly List<ushort> _mountImages = new List<ushort>();
        private readonly List<float> _mountEndsAt = new List<float>();
        private readonly List<byte> _mountOpened = new List<byte>();
        private readonly List<byte> _mountLocks = new List<byte>();
        private readonly List<byte> _mountCapacity = new List<byte>();
        private readonly List<MountTrait> _mountTraits = new List<MountTrait>();
        private readonly Dictionary<ushort, int> _mountIconIds = new Dictionary<ushort, int>();
        /// <summary>
        /// Three lists of per-title values with the same alignment concern as the mount lists.
        /// </summary>
        private readonly List<ushort> _titleIds = new List<ushort>();
        private readonly List<float> _titleEndsAt = new List<float>();
        private readonly List<byte> _titlePicks = new List<byte>();
        /// <summary>
        /// Starts far in the past: on the first frame Time.time minus this is at least 999 seconds,
        /// so any age check with a shorter interval passes at once.
        /// </summary>
        private float _vipFetchedAt = -999f;
        private static readonly Color VipBadgeIdle = new Color(0.75f, 0.75f, 0.75f);
        private static readonly Color VipFill = new Color(0.10f, 0.07f, 0.03f, 0.88f);
        /// <summary>
        /// Color32 converts implicitly to Color, so 232 becomes about 0.91 in the 0..1 range.
        /// </summary>
        private static readonly Color VipEdge = new Color32(232, 182, 74, 255);
        private static readonly Color VipNumber = new Color32(255, 216, 115, 255);
        private static readonly Color VipSpark = new Color(1f, 0.96f, 0.78f);
        /// <summary>
        /// Static and not readonly, so one GUIContent is shared by every instance of the component.
        /// </summary>
        private static GUIContent _noticeContent = new GUIContent();
        private static readonly Color MoneyGold = new Color(1f, 0.82f, 0.35f);
        private static readonly Color MoneyGem = new Color(0.55f, 0.85f, 1f);
        private static readonly Color HudPlateColor = new Color(0.06f, 0.04f, 0.02f, 0.78f);
        private static readonly Color ZoneLabelColor = new Color(1f, 0.86f, 0.55f);
        private static readonly Color TargetLevelColor = new Color(1f, 0.90f, 0.55f);
        private static readonly Color GroundLootGlowColor = new Color(1f, 0.86f, 0.40f);
        private static readonly Color SelfNameColor = new Color32(232, 145, 0, 255);
        private static readonly Color SelfNameOutline = new Color32(126, 78, 0, 255);
        private static readonly Color DuelFoeNameColor = new Color(1f, 0.30f, 0.25f);
        private static readonly Color GuildNameColor = new Color(1f, 0.76f, 0.28f);
        private static readonly Color MyGuildNameColor = new Color(0.30f, 0.92f, 0.42f);
        private static readonly Color PartyMateNameColor = new Color(0.40f, 0.85f, 0.85f);
        private static readonly Color NameOutline = new Color(0f, 0f, 0f, 0.9f);
        private static readonly Color HpBarBack = new Color(0f, 0f, 0f, 0.6f);
        private readonly List<Melbedor.Shared.Quests.QuestDefinition> _trackerRows = new List<Melbedor.Shared.Quests.QuestDefinition>();
        private readonly List<Melbedor.Shared.Quests.QuestDefinition> _trackerAvailable = new List<Melbedor.Shared.Quests.QuestDefinition>();
        private static readonly Color TrackerDark = new Color(0f, 0f, 0f, 0.70f);
        private static readonly Color TrackerActive = new Color(0.27f, 0.18f, 0.11f, 0.96f);
        private static readonly Color TrackerDiamondFill = new Color(0.36f, 0.22f, 0.11f, 0.98f);
        private static readonly Color TrackerCollapseFill = new Color(0.33f, 0.20f, 0.10f, 0.98f);
        private static readonly Color TrackerBarTrack = new Color(0.10f, 0.07f, 0.04f, 0.85f);
        private static readonly Color TrackerBarThumb = new Color(0.86f, 0.64f, 0.28f, 0.95f);
        private static readonly Color TrackerLineColor = new Color(0.82f, 0.82f, 0.86f);
        private string _renameDraft = "";
        private int _reviveGemCost = 20;
        private readonly Melbedor.Client.View.Panels.ScripturePanel _scripturePanel = new Melbedor.Client.View.Panels.ScripturePanel();
        private readonly Melbedor.Client.View.Panels.ScriptureBoard _scriptureBoard = new Melbedor.Client.View.Panels.ScriptureBoard();
        private readonly ShopContentsAssembler _shopPages = new ShopContentsAssembler();
        /// <summary>
        /// A set, so reporting the same failure key twice keeps one entry; HashSet.Add returns
        /// false on the repeat.
        /// </summary>
        private readonly HashSet<string> _reportedFailures = new HashSet<string>();
        private readonly List<Melbedor.Client.View.Social.EnemyView> _enemyPage = new List<Melbedor.Client.View.Social.EnemyView>();
        private readonly List<Melbedor.Client.View.Social.FriendView> _friendPage = new List<Melbedor.Client.View.Social.FriendView>();
        private readonly Dictionary<string, float> _itemCooldownEnds = new Dictionary<string, float>();
        /// <summary>
        /// First-in first-out, so speaker lines come out in arrival order.
        /// </summary>
        private readonly Queue<string> _speakerQueue = new Queue<string>();
        private string _speakerLine = "";
        /// <summary>
        /// Slot -1 is outside any zero-based index; count 1 and text "1" start out matching.
        /// </summary>
        private int _useCountSlot = -1;
        private string _useCountName = "";
        private int _useCount = 1;
        private string _useCountText = "1";
        private string _speakerDraft = "";
        /// <summary>
        /// Three-entry arrays with matching indices; entry i of angle, direction and turn time
        /// describe the same gift.
        /// </summary>
        private readonly float[] _giftAngle = new float[3];
        private readonly float[] _giftDirection = new float[3];
        private readonly float[] _giftTurnAt = new float[3];
        private float _giftTickedAt = -1f;
        /// <summary>
        /// Five keys, Alpha1 to Alpha5 in order, so array index i pairs with the i-th key.
        /// </summary>
        private static readonly KeyCode[] SkillKeys = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5 };
        private readonly List<View.World.EntityView> _focusPlayers = new List<View.World.EntityView>();
        private readonly List<View.World.EntityView> _focusMonsters = new List<View.World.EntityView>();
        private readonly List<(int EntityId, Rect Box, EntityKind Kind)> _nameplates = new List<(int, Rect, EntityKind)>();
        private readonly Queue<Vector3> _chasePath = new Queue<Vector3>();
        /// <summary>
        /// Both start 10 seconds before time zero, so a first click or press never falls inside a
        /// timing window shorter than 10 seconds.
        /// </summary>
        private float _lastWorldClickAt = -10f;
        private float _lastSpaceAt = -10f;
        private static readonly Color LevelUpPop = new Color(1f, 0.85f, 0.2f);
        private static readonly Color HitMissed = new Color(0.78f, 0.8f, 0.85f);
        /// <summary>
        /// Static, so every instance shares this one list, and it keeps its contents until
        /// something clears it.
        /// </summary>
        private static readonly List<MenuItem> MenuBuffer = new List<MenuItem>();
        private string _travelMap = "";
        private string _askMap = "";
        /// <summary>
        /// Five colours; an index outside 0..4 would throw.
        /// </summary>
        private static readonly Color[] TitleColors =
        {
            new Color32(200, 200, 200, 255), new Color32(60, 210, 70, 255),
            new Color32(60, 160, 255, 255), new Color32(230, 80, 230, 255),
            new Color32(255, 70, 60, 255),
        };
        /// <summary>
        /// One shared empty slot value that can be handed out instead of creating a new empty slot
        /// each time.
        /// </summary>
        private static readonly SkillBar.Slot NoSlot = new SkillBar.Slot { Empty = true };
        /// <summary>
        /// Starts 100 seconds before time zero.
        /// </summary>
        private float _powerShownAt = -100f;
        /// <summary>
        /// Rebuilds everything tied to the current map from _mapKey. With no map found, every view
        /// below receives null or 0.
        /// </summary>
        private void RefreshGates()
        {
            MapDefinition map = null;
            // TryGet runs only once the catalog is loaded and the key is non-empty; otherwise map
            // stays null.
            if (MapCatalog.IsLoaded && _mapKey.Length > 0) MapCatalog.Current.TryGet(_mapKey, out map);
            // Sườn bố cục tới muộn (cache cũ test/bot chưa tải kịp lúc nhận bản đồ):
            // lấy ngay giữa nhịp, sau đó mọi loại lưới đều có một đường vào.
            if (map != null && map.Grid == null && map.LayoutId > 0)
            {
                // A null blob skips the attach and leaves Grid null.
                var blob = View.Framework.ArtLibrary.MapLayout(map.LayoutId);
                if (blob != null)
                {
                    // A corrupt layout only logs a warning. Grid stays null, so the next call
                    // tries to parse it again; other exception types are not caught here.
                    try { map.AttachGrid(MapGrid.From(MapLayout.Parse(blob))); }
                    catch (System.IO.InvalidDataException ex) { UnityEngine.Debug.LogWarning("[Melbedor] bố cục " + map.LayoutId + " hỏng: " + ex.Message); }
                }
            }
            // Gates are rebuilt even when map is null.
            _gates.Rebuild(map, transform);
            // Thời tiết lấy theo bố cục của bản đồ, kèm mã bố cục để đổi hạt cho đúng cảnh.
            _weather.Set(map != null ? LayoutWeather(map.LayoutId) : 0, map != null ? map.LayoutId : 0);
            // Show reports whether real ground was built, and the placeholder ground is shown only
            // when it was not.
            var grounded = _ground.Show(map, transform);
            if (_placeholderGround != null) _placeholderGround.SetActive(!grounded);
            // Without real ground the minimap gets a null texture, but the ground's width and
            // height are still passed.
            _miniMap.SetGround(grounded ? _ground.Texture : null, _ground.Width, _ground.Height);
            // A null NPC list is passed when the NPC catalog is not loaded or the map key is
            // empty.
            _npcs.Rebuild(_mapKey,
                NpcCatalog.IsLoaded && _mapKey.Length > 0 ? NpcCatalog.Current.OnMap(_mapKey) : null, transform);
            // An open dialog whose NPC belongs to another map is closed.
            if (_npcDialog.Npc != null && _npcDialog.Npc.MapKey != _mapKey) _npcDialog.Close();
            // Bảng NPC mở tại chỗ thì đóng khi rời bản đồ của NPC; bảng mở từ xa thì giữ nguyên.
            if (_npcAtPanels != null && !_npcRemote && _npcAtPanels.MapKey != _mapKey)
                CloseNpcPanels();
            // A pending NPC on another map is dropped.
            if (_pendingNpc != null && _pendingNpc.MapKey != _mapKey) _pendingNpc = null;
        }

        // Mã thời tiết đọc từ bố cục; không có hay hỏng thì 0.
        private static int LayoutWeather(int layoutId)
        {
            // Layout ids of zero or below mean no layout, so weather 0.
            if (layoutId <= 0) return 0;
            var blob = View.Framework.ArtLibrary.MapLayout(layoutId);
            if (blob == null) return 0;
            // Parses the whole layout just to read Weather, so during a late attach in
            // RefreshGates the same blob is parsed twice.
            try { return MapLayout.Parse(blob).Weather; }
            catch (System.IO.InvalidDataException) { return 0; }
        }

        // Điểm thu thập của các nhiệm vụ đang nhận mà chưa đủ tiến độ: rà lại mỗi nửa giây.
        private void SyncQuestSpots()
        {
            // Throttle: with the next sync due at 10.5, a call at Time.time 10.2 returns at once,
            // and a call at 10.6 runs and sets the next one to 11.1.
            if (Time.time < _questSpotsSyncAt) return;
            _questSpotsSyncAt = Time.time + 0.5f;
            // A new list on each run that passes the throttle.
            var picks = new List<QuestDefinition>();
            if (QuestCatalog.IsLoaded && _mapKey.Length > 0)
                foreach (var active in _questLog.Active)
                    if (QuestCatalog.Current.TryGetById(active.Key, out var def) && def.Spots.Count > 0
                        && _questLog.ProgressOf(def) < def.TargetCount) picks.Add(def);
            // Sync still runs with an empty list when the catalog is not loaded or the map key is
            // empty.
            _questSpots.Sync(_mapKey, picks, transform);
        }

        private bool TryGatherQuestSpot(Vector3 here)
        {
            // Looks for the nearest spot within 2.5 units using only x and z, so height is
            // ignored; with none in range the gather is not handled.
            if (!_questSpots.Nearest(here.x, here.z, 2.5f, out var questId, out var spot)) return false;
            // Falls back to ConfigTimeoutSeconds when the catalog is not loaded or the quest id is
            // unknown.
            var respawn = QuestCatalog.IsLoaded && QuestCatalog.Current.TryGetById(questId, out var def)
                ? def.SpotRespawnSeconds : ConfigTimeoutSeconds;
            // The spot is marked picked locally, with its respawn time, before the gather intent
            // is sent.
            _questSpots.MarkPicked(questId, spot, respawn);
            SendQuestIntent(QuestAction.Gather, questId, spot);
            return true;
        }

        // Thông báo ngắn, mặc định hiện 3 giây.
        private void ShowNotice(string message)
        {
            // Default duration of 3 seconds.
            ShowNotice(message, 3f);
        }

        private void ShowNotice(string message, float seconds)
        {
            // A new notice replaces the previous message and its end time; at Time.time 12 with 3
            // seconds, it lasts until 15.
            _noticeMessage = message;
            _noticeUntil = Time.time + seconds;
        }

        // Rời cảnh: báo rời máy chủ rồi dọn các phần hiển thị.
        private void OnDestroy()
        {
            // Leave is sent while _transport is still alive, before it is disposed below.
            SendLeave();
            // Null-conditional calls skip disposal when transport or world was never created.
            _transport?.Dispose();
            _world?.Dispose();
            _gates.Clear();
            _npcs.Clear();
            _questSpots.Clear();
            _skillEffects.Clear();
            _sheet.Dispose();
            _playerInfo.Dispose();
            _miniMap.Dispose();
            _ground.Dispose();
        }

        /// <summary>
        /// A list that keeps order and a set that answers membership; both hold the same item ids
        /// only if every add and remove touches both.
        /// </summary>
        private readonly List<int> _itemDetailQueue = new List<int>();
        private readonly HashSet<int> _itemDetailQueued = new HashSet<int>();
        /// <summary>
        /// Starts at 100 tokens.
        /// </summary>
        private float _itemDetailTokens = 100f;

        /// <summary>
        /// Five modes for the bag lock flow, declared in this order.
        /// </summary>
        private enum BagLockMode
        {
            Unlock,
            Set,
            Manage,
            Change,
            Remove,
        }
    }
}
