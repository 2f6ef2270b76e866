using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Melbedor.Client.Net;
using Melbedor.Client.View.Framework;
using UGui = Melbedor.Client.View.Ugui.Framework;
using Melbedor.Client.View.Panels;
using Melbedor.Client.View.Ugui.Hud;
using Melbedor.Client.View.World;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Items;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Quests;

namespace Melbedor.Client.Core
{
    public sealed partial class MelbedorClient : MonoBehaviour
    {
        // How often the guard re-checks the worn gear, and how low a durability has to fall
        // before it spends a materials-only repair on the spot.
        private const float KeeperInterval  = 8f;
        private const int KeeperRepairBelow = 5;

        // When the guard next checks.
        private float _keeperAt;

        // The bag-lock prompt: what it is offering right now, which field has focus, and
        // whether a request is in flight waiting for the server.
        private bool _bagLockKnown;
        private bool _bagHasPassword;
        private bool _bagUnlocked;
        private bool _bagLockOpen;
        private BagLockMode _bagLockMode;
        private bool _bagLockRequired;
        private bool _bagLockWaiting;
        private bool _bagLockFocus;
        /// <summary>
        /// This control name links SetNextControlName on the first field to the FocusControl call
        /// that focuses it.
        /// </summary>
        private const string BagLockField = "BagLockInput";
        private const int BagLockWindowId = 9122;

        private const float CastResultGraceSeconds = 1f;

        // Chaos mode: the last state the server sent and how its button is drawn.
        private ChaosStatePacket _chaos;
        private bool             _chaosKnown;
        private bool             _chaosGlow;
        private UGui.UiRoundButton _chaosButton;
        private View.Ugui.World.WorldBand _chaosSparks;
        private System.Action<UnityEngine.Vector2, float, UnityEngine.Color> _chaosDot;
        private bool _chaosShown;
        private Rect _chaosRect;
        private const int ChaosIcon = 115;

        // The daily login gift: whether today was claimed, and which day the server counted.
        private bool _attendanceReady;
        private int  _attendanceDay;

        private bool _onlineGiftReady;
        private int  _onlineGiftMinutes;

        // After the server answers about a gift, the client waits this long before asking again.
        private const float DailyGiftAnswerSeconds = 3f;
        private float       _dailyGiftBusyUntil;

        private NpcDefinition _eventNpc;

        private int _myEscortNpcId;

        // After a message is relayed on the public line, the player waits this long before sending
        // another.
        private const float QuickGap = 6f;

        private float _speakerUntil;
        private const float SpeakerSeconds = 8f;

        // The typed count for a stack use: whether the prompt is open, what it uses up, and
        // whether its field still needs focus.
        private bool        _useCountOpen;
        private ushort      _useCountGoods;
        private bool        _useCountFocus;
        private bool        _skillBarShown;
        private bool        _quickUseShown;
        private const float SkillSlotSize  = 52f;
        private const float SkillSlotGap   = 6f;
        private const float MobileSkillGap = 6f;
        private const string UseCountField = "UseCountInput";
        private const int    UseCountWindowId = 9125;
        private static GUIStyle _useCountTitle;

        // The loudspeaker prompt: whether it is open, whether it has keyboard focus yet, and the
        // focus field's name.
        private bool _speakerPromptOpen;
        private bool _speakerFocus;
        private const string SpeakerField = "SpeakerInput";
        private const int SpeakerWindowId = 9120;

        // The last war-score report.
        private GuildWarScorePacket _warScore;
        private float               _warScoreAt;
        private bool                _hasWarScore;

        // This player's first top-up target, and one read at a time.
        private FirstTopUpDto _firstTopUp;
        private bool          _firstTopUpBusy;
        private bool          _firstTopUpWanted;
        private int           _firstTopUpGeneration;

        // Sparks that travel around a gift button, staggered along the trail.
        private const int   GiftSparks        = 3;
        private const int   GiftTrail         = 9;
        private const float GiftTrailStep     = 4.5f;
        private const float GiftLapSeconds    = 6f;
        private const float GiftDotHead       = 21f;
        private const float GiftDotTail       = 9f;
        private const float GiftTurnMin       = 4.2f;
        private const float GiftTurnMax       = 7.8f;

        // A locked target ends when it leaves 12 tiles.
        private const float FocusRange = 12f;

        private bool _focusLocked;
        private UGui.UiRoundButton _focusButton;
        private bool _focusShown;
        private Rect _focusRect;

        private static GUIStyle _centredNotice;
        private const int NoticeWindowId = 9121;
        private float _noticeTop;
        private static float _noticeAlpha;

        // What the plate adds around its text, the most lines its text may use, and the size
        // it was measured at.
        private const float NoticePadX    = 96f;
        private const float NoticePadY    = 7f;
        private const int   NoticeMaxLines = 2;
        private static Vector2 _noticePlateSize;

        // The auto-fight label's width and height, and how far above the next button it stays.
        private const float AutoFightLabelWidth  = 160f;
        private const float AutoFightLabelHeight = 20f;
        private const float UnderActionApart     = 24f;
        private const float JoystickKnobScale    = 0.5f;

        // The corner's top buttons can be folded; the stored value is read again on the next launch.
        private const string TopButtonsCollapsedKey = "melbedor.hud.topCollapsed";
        private bool _topButtonsCollapsed;

        // Where the place's name sits, kept for the press that opens the map.
        private Rect _zonePlate;
        private static GUIStyle _rightAligned;

        // The pickup button's art, drawn per pixel.
        private static Texture2D _groundLootGlow;
        private const float GroundLootIcon = 26f;
        private const float GroundLootGlow = 52f;

        // The nearest pile of drops and where it lies.
        private bool   _pickupShown;
        private int    _pickupPile;
        private Vector3 _pickupAt;
        private const float PickupRange = 2.5f;

        // A nameplate's text size, a guild crest beside it and a title banner above it.
        private const float NameplateSize    = 14f;
        private const float GuildPlateSize   = 12f;
        private const float TitleArtHeight   = 64f;

        // Whether this player's own body is walking, and whether the last movement sent said so.
        private bool _selfMoving;
        private bool _sentMoving;

        // How long a walk stands behind a resolved path, how far the goal must drift before
        // the path is swapped for a new one, and how close a waypoint counts as reached.
        private const float  ChaseReplanSeconds   = 0.75f;
        private const float  ChaseReplanDrift      = 1f;
        private const float  ChaseWaypointReached  = 0.2f;

        // What the walked path is currently bound to, and when and where it was resolved.
        private int     _chasePathFor;
        private float   _chasePathAt;
        private Vector3 _chasePathGoal;

        private const double SpaceNpcRange = 6;

        // A second press this soon after the first on the same target is a double-click.
        private const float DoubleClickSeconds = 0.35f;

        private int       _duelAutoAttackTarget;

        // When auto-fight next finds its own target.
        private float     _autoRetargetAt;

        // The creature aimed at by the last auto-fight search, or 0 when there was none.
        private int _autoPickedTarget;

        // How many creatures one search examines by path, and the walking it may spend in all.
        private const int   AutoFightPathProbes   = 6;
        private const int   AutoFightPathBudget   = 4000;
        private const float AutoFightBlindPenalty = 3f;

        private Vector3? _movePathFor;

        private bool _npcRemote;

        private const int MenuMyInfo      = 2;
        private const int MenuLeaveParty  = 4;
        private const int MenuLogout      = 5;
        private const int MenuGiftcode    = 6;
        private const int MenuSettings    = 7;
        private const int MenuMateInfo    = 10;
        private const int MenuMateWhisper = 11;
        private const int MenuMateLeader  = 12;
        private const int MenuMateKick    = 13;

        private bool _targetPinned;
        private const float AutoTargetRange = 7f;
        private const KeyCode SkillPreviousPageKey = KeyCode.Q;
        private const KeyCode SkillNextPageKey     = KeyCode.E;
        private const float NearestMonsterRange = 12f;
        private int _playerMenuEntityId;

        private ushort _mountActive;
        private ushort _mountRiding;
        private bool   _mountShown;

        private const float SwingSeconds = 0.45f;
        private bool   _goldKnown;
        private bool   _skillBarWaitsForMe;
        private string _dismantleNotice;
        private float  _questRewardExpectedUntil;
        private float  _pillExpExpectedUntil;
        private PartyAction _lastPartyAction;
        private Vector3 _lastKillAt;

        private const float ItemDetailPerSecond = 40f;
        private const float ItemDetailBurst     = 100f;
        private float _itemDetailRefilledAt;

        private bool    _followLeader;
        private bool    _followMoving;
        private Vector3 _followGoal;
        private float   _followReplanAt;
        private bool    _followTraveling;
        private float   _followZoneAt;
        private const float FollowZoneRetrySeconds = 5f;
        private const float FollowStartDistance    = 3f;
        private const float FollowStopDistance     = 1.5f;
        private const float FollowReplanDistance   = 1f;
        private const float FollowReplanSeconds    = 0.4f;

        private const float PowerWatchSeconds = 3f;
        private const float PowerShowSeconds  = 2.2f;
        private const float PowerFadeSeconds  = 0.8f;
        private float _powerWatchUntil;
        private int   _powerBefore;
        private int   _powerDelta;
        private const int PowerWindowId = 9122;
        private static string   _powerText;
        private static float    _powerAlpha;
        private static bool     _powerUp;
        private static GUIStyle _powerChangeStyle;

        private bool  _autoTravel;
        private bool  _autoSteering;
        private float _travelX;
        private float _travelY;
        private NpcDefinition _travelNpc;

        private bool   _teleportAsk;
        private double _askX;
        private double _askY;
        private NpcDefinition _askNpc;
        private int    _askRealm;
        private int    _askNode;
        private Rect   _askRect;
        private QuestDefinition _askQuest;
        private bool   _askAccepted;
        private static GUIStyle _teleportAskStyle;
        private static GUIStyle _teleportAskTitleStyle;

        private bool    _trackerCollapsed;
        private int     _trackerTab;
        private Vector2 _trackerScroll;
        private float   _trackerAvailableAt;
        private const float TrackerDesktop     = 0.75f;
        private const float TrackerTouch       = 0.76f;
        private const float TrackerCollapseGap = 1f;
        private bool _trackerSquashed;
        private bool _trackerHidden;
        private View.Ugui.World.WorldBand _trackerBand;
        private View.Ugui.World.WorldBand _trackerList;
        private RectTransform _trackerClip;
        private UGui.UiHits _trackerHits;
        private UGui.UiHits _trackerRowHits;
        private List<QuestDefinition> _trackerShown;
        private const int TabHit      = 0;
        private const int LogHit      = 2;
        private const int CollapseHit = 3;
        private const float TrackerWheelStep   = 40f;
        private const float TrackerBackdropPad = 8f;

        private bool _renamePromptOpen;
        private bool _renameFocus;
        private bool _renameWaiting;
        private const string RenameField = "RenameInput";
        private const int RenameWindowId = 9121;

        private const float ReviveAnswerSeconds = 4f;
        private bool  _reviveAsked;
        private bool  _reviveOpen;
        private float _reviveBusyUntil;
        private static GUIStyle _reviveBody;

        private ushort[] _scriptureOpened;
        private RoleId   _scriptureActiveRole;
        private RoleId   _scriptureHomeRole;
        private float    _scriptureSwitchReadyAt;
        private bool     _skillBarClassSwitch;
        private ushort   _titleActive;

        private TopUpOrderDto    _topUpOrder;
        private float            _topUpFetchedAt;
        private float            _topUpNextPoll;
        private bool             _topUpBusy;
        private bool             _topUpWasVisible;
        private int              _topUpGeneration;
        private UnityWebRequest  _topUpQrRequest;
        private string           _topUpPollStopped;
        private const float TopUpSlowPollSeconds = 30f;
        private TopUpPackListDto _topUpPacks;
        private bool             _topUpPrefetching;
        private float            _topUpPrefetchAfter;
        private const float TopUpPrefetchRetrySeconds = 60f;

        private UGui.UiRoot _ugui;
        private ExperienceBarView _experienceBar;
        private View.Ugui.World.WorldTextLayer _worldText;
        private DesktopActionBar _actionBar;
        private MobileActionBar  _mobileBar;
        private MiniMapHud       _miniHud;
        private View.Ugui.World.WorldBand _corner;
        private View.Ugui.World.WorldBand _cornerSparks;
        private UGui.UiHits _cornerHits;
        private UGui.UiRoundButton _topUpButton;
        private System.Action<UnityEngine.Vector2, float, UnityEngine.Color> _cornerDot;
        private const int SelfHit = 0;
        private const int VipHit  = 1;
        private View.Ugui.World.WorldBand _banners;
        private View.Ugui.World.WorldBand _speakerText;
        private RectTransform _speakerClip;
        private UGui.UiButtonParts _warLeave;
        private UGui.UiButtonParts _pickup;
        private UGui.UiKeyHint _pickupKey;

        private VipDto _vip;
        private bool   _vipBusy;
        private bool   _vipWanted;
        private int    _vipGeneration;
        private const float VipStaleSeconds = 30f;
        private const float VipRadius       = 11f;
        private const float VipBorder       = 1.5f;
        private const float VipLapSeconds   = 3.2f;
        private const int   VipTrail        = 9;
        private const float VipTrailStep    = 4f;
        private const float VipDotHead      = 14f;
        private const float VipDotTail      = 6f;

        private UGui.UiRoundButton _warEnterButton;
        private bool _warEnterShown;
        private Rect _warEnterRect;

        private const float ReconcileThreshold       = 1.5f;
        private const float AttackSendInterval       = 0.15f;
        private const float CombatMemorySeconds      = 6f;
        private float _combatUntil;
        private const float PingInterval             = 1f;
        private const float ForegroundSilenceSeconds = 8f;
        private float _resumedAt;
        private const float BandwidthSampleSeconds   = 1f;

        private const string ServerKey     = "melbedor.server";
        private const string ServerNameKey = "melbedor.serverName";
        private bool _loadingServers;
        private const string DataReadyKey  = "melbedor.dataReady";
        private bool _booting;
        private const float BootArtFrom      = 0.1f;
        private const float BootCatalogsFrom = 0.8f;
        private const float BootBackdropFrom = 0.9f;
        private const float SmallestMapTiles = 40f;
        private const int DefaultViewRadius  = 30;

        public bool ShowDebug;

        private IGameTransport _transport;
        private WorldView _world;
        private Camera _camera;
        private int _myEntityId;
        private Vector3 _intendedPosition;
        private ushort _moveSequence;
        private float _nextMoveSendTime;
        private Vector3 _lastSentPosition;
        private Direction8 _lastSentFacing;
        private float _nextIdleSendTime;
        private float _nextAttackSendTime;
        private float _nextPingTime;
        private int _reconcileCount;
        private int _zoneIndex;
        private const bool ZoneSwitching = false;
        private float _combatLineUntil;
        private const float CombatLineSeconds = 2.5f;

        private bool _storageAsked;

        private NpcDefinition _npcAtPanels;

        private int   _duelOpponentId;
        private float _duelEndsAt;

        // When the quest log last asked for the world's marks.
        private float _questSpotsSyncAt;

        private NpcDefinition _pendingNpc;

        private int   _touchSkillSlot;
        private int   _skillPoints;

        private GameObject _placeholderGround;

        private int _vipLevel;

        private int _vipFreeTeleports;

        // The player's VIP revive stock.
        private int _vipRevives;

        private SettingsPanel _settings;
        private bool _mailBadgeSeen;
        private int _watchedTarget;
        private float _noticeUntil;

        private TouchAction _touchAction;
        private bool        _zoneLabelPressed;

        private Vector3? _moveTarget;
        private int _myMp;
        private int _myMaxMp;
        private CharacterStatsPacket _myStats;
        private bool _hasMyStats;

        // The rate window: the byte count and the time at which it last read the meters.
        private long _bytesAtMark;
        private float _bandwidthMarkTime;

        private long _myGold;
        private long _myGems;
        private long _experience;
        private long _experienceRequired;

        private float _levelUpFlashUntil;

        private int _targetEntityId;
        private bool _chaseTarget;

        private Direction8 _facing;
        private int _reconnectAttempt;

        // How many consecutive attempts have failed.
        private int _reconnectAttempts;
        private float _reconnectReadyAt;

        // When the session first noticed it was gone.
        private float _lostAt;

        private int _handshakeOutcome;
        private DisconnectReason _handshakeRejection;

        // The character this client is playing.
        private long _characterId;
        private const int BackgroundFrameRate       = 5;

        private const int MinimizedFrameRate        = 5;
        private const int OutsideGameFrameRate      = 30;

        // A machine with at most this many cores gets the slower cadence.
        private const int WeakMachineCores          = 2;
        private const int WeakMachineFrameRate      = 30;

        private const int SoftwareFocusedFrameRate      = 30;
        private const int SoftwareBackgroundFrameRate   = 10;

        // The graphics setting's saving mode and its world scale, and the weather switch.
        private const string GraphicsSavingKey       = "melbedor.gfx.saving";
        private const float  SavingWorldScale        = 0.5f;
        private const string WeatherKey              = "melbedor.gfx.weather";
        private const string AutoPartyKey            = "melbedor.social.autoparty";

        private bool _minimizedNoDraw;

        private const float ConfigTimeoutSeconds = 15f;

        private bool _reloadCatalogs;

        private bool _languageChanged;

        private bool _languageReloading;

        // The saved login: the account, the reusable token, its expiry and the remember flag.
        private const string SavedUserKey    = "melbedor.login.user";
        private const string SavedTokenKey   = "melbedor.login.token";
        private const string SavedExpiresKey = "melbedor.login.expires";
        private const string RememberKey     = "melbedor.login.remember";

        // While auto-fight runs for a VIP player, repairs worn gear from materials once a piece
        // runs low.
        private void TickAfkKeeper()
        {
            // Below VIP 7, or while auto-fight is off, the timer is left untouched. If its time
            // has already passed, the first check after auto-fight starts runs at once.
            if (_vipLevel < 7 || !_autoFight.Active)
            {
                return;
            }

            if (Time.time < _keeperAt)
            {
                return;
            }

            // The next check is booked before the remaining tests, so an open smith window, a dead
            // or missing body or no worn list each wait the full 8 seconds instead of being
            // retried every frame.
            _keeperAt = Time.time + KeeperInterval;

            if (_smith.Visible)
            {
                return; // a window is open and mid-decision
            }

            EntityView self = _world != null ? _world.Get(_myEntityId) : null;
            if (self == null || !self.IsAlive || _worn == null)
            {
                return;
            }

            for (int i = 0; i < _worn.Length; i++)
            {
                // Slots holding no equipment are skipped. A piece at exactly 5 still triggers a
                // repair and one at 6 does not.
                if (!_worn[i].IsEquipment || _worn[i].Durability > KeeperRepairBelow)
                {
                    continue;
                }

                // The request names no slot. Any low piece leads to the same single materials
                // repair, and the loop only decides whether to ask at all.
                SendBlacksmithIntent(new BlacksmithIntentPacket
                {
                    Action = BlacksmithAction.RepairMaterials,
                });
                return; // one repair per check
            }
        }

        // The bag lock's button caption — null while the server has not described the lock.
        private string BagLockButtonLabel
        {
            get
            {
                // Null tells a caller there is no lock state to offer a button for yet.
                if (!_bagLockKnown)
                {
                    return null;
                }

                if (!_bagHasPassword)
                {
                    return Loc.T("Đặt mã");
                }

                // Unlocked bags offer the lock caption and locked ones the unlock caption.
                return _bagUnlocked ? Loc.T("Khoá") : Loc.T("🔒 Mở");
            }
        }

        /// <summary>
        /// Ignored until the server has described the lock, since the mode can't be chosen before
        /// that.
        /// </summary>
        private void OpenBagLockPrompt(bool required)
        {
            if (!_bagLockKnown)
            {
                return;
            }

            // The flag only changes the unlock hint's wording. Closing the prompt clears it.
            _bagLockRequired = required;
            // The mode follows the last state the server described: no pin means set, an unlocked
            // bag means manage, and a locked bag means unlock.
            _bagLockMode     = !_bagHasPassword ? BagLockMode.Set
                             : _bagUnlocked    ? BagLockMode.Manage
                             :                   BagLockMode.Unlock;
            _bagPw1 = _bagPw2 = _bagPw3 = "";
            _bagLockOpen  = true;
            // Asks the window to give the first field focus on its next Layout pass.
            _bagLockFocus = true;
        }

        /// <summary>
        /// Dropping keyboard control keeps keystrokes from going on into a pin field that is no
        /// longer drawn.
        /// </summary>
        private void CloseBagLockPrompt()
        {
            _bagLockOpen     = false;
            _bagLockRequired = false;
            _bagPw1 = _bagPw2 = _bagPw3 = "";
            GUIUtility.keyboardControl = 0;
        }

        /// <summary>
        /// Returns the lock to unknown. The button caption is then null and OpenBagLockPrompt does
        /// nothing until the server describes the lock again. The mode and the required flag are
        /// left as they are.
        /// </summary>
        private void ResetBagLock()
        {
            _bagLockKnown    = false;
            _bagHasPassword  = false;
            _bagUnlocked     = false;
            _bagLockOpen     = false;
            _bagLockWaiting  = false;
            _bagPw1 = _bagPw2 = _bagPw3 = "";
        }

        // The fields the prompt draws: one to open with, two for a new pin, three to change one
        // from. A manage prompt has none and draws buttons instead.
        private int BagLockFieldCount
        {
            get
            {
                // This count has to match the number of labels BagLockLabels returns, because the
                // prompt's height is sized from it. Remove and Unlock fall through to a single
                // field.
                switch (_bagLockMode)
                {
                    case BagLockMode.Set:    return 2;
                    case BagLockMode.Change: return 3;
                    case BagLockMode.Manage: return 0;
                    default:                 return 1;
                }
            }
        }

        private Rect BagLockPromptRect
        {
            get
            {
                Rect safe = HudLayout.Safe;
                const float width = 420f;
                // The height is 54 for the title and hint (8 + 22 + 24), one field height plus 8
                // for each field, then 38 for the button row and an 8 margin. A manage prompt has
                // no fields and is 54 + 46 = 100 tall.
                float height = 54f + BagLockFieldCount * (UiInput.Height + 8f) + 38f + 8f;
                // The width is 420, shrunk to leave 16 on each side of a narrow safe area, and
                // centred. A 400-wide safe area gives 368. The top sits 26% of the way down the
                // safe area.
                return new Rect(
                    safe.x + (safe.width - Mathf.Min(width, safe.width - 32f)) * 0.5f,
                    safe.y + safe.height * 0.26f,
                    Mathf.Min(width, safe.width - 32f),
                    height);
            }
        }

        // Whether a point lies on the open prompt.
        private bool PointerOverBagLockPrompt(Vector2 point)
        {
            // A closed prompt never claims a point.
            return _bagLockOpen && BagLockPromptRect.Contains(point);
        }

        private void DrawBagLockPrompt()
        {
            if (!_bagLockOpen)
            {
                return;
            }

            // The window is raised both before and after the call so it stays above the other
            // IMGUI windows drawn this pass.
            GUI.BringWindowToFront(BagLockWindowId);
            // With no style, the window draws no frame of its own, and DrawBagLockWindow paints
            // the box itself.
            GUI.Window(BagLockWindowId, BagLockPromptRect, DrawBagLockWindow,
                GUIContent.none, GUIStyle.none);
            GUI.BringWindowToFront(BagLockWindowId);
        }

        private void DrawBagLockWindow(int id)
        {
            // The window draws in its own coordinates, so the box starts at 0,0 and not at the
            // prompt's screen position.
            Rect bounds = new Rect(0f, 0f, BagLockPromptRect.width, BagLockPromptRect.height);
            GUI.Box(bounds, GUIContent.none);
            GUI.Box(bounds, GUIContent.none);

            float left = bounds.x + 10f;
            float width = bounds.width - 20f;
            float row = bounds.y + 8f;

            Color was = GUI.color;
            GUI.color = new Color(1f, 0.85f, 0.4f);
            GUI.Label(new Rect(left, row, width, 22f), BagLockTitle());
            GUI.color = was;
            row += 22f;
            GUI.Label(new Rect(left, row, width, AutoFightLabelHeight), BagLockHint());
            row += UnderActionApart;

            Event e = Event.current;
            // Enter and Escape are read before the fields and buttons are drawn. The decision at
            // the end uses what this event was when it arrived.
            bool enter = e.type == EventType.KeyDown
                      && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter);
            bool escape = e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape;

            // The two lower buttons split the row around a 6 gap. A 400-wide row gives 197 each.
            float half = (width - 6f) / 2f;
            if (_bagLockMode == BagLockMode.Manage)
            {
                // Four buttons share the row with three 6-wide gaps. A 400-wide row gives buttons
                // 95.5 wide.
                float wide = (width - 3f * 6f) / 4f;
                if (GUI.Button(new Rect(left, row, wide, 30f), Loc.T("Khoá lại")))
                {
                    // Engaging sends no pins and leaves the prompt open on the manage buttons.
                    SendBagLock(BagLockAction.Engage, "", "");
                }
                if (GUI.Button(new Rect(left + wide + 6f, row, wide, 30f), Loc.T("Đổi mã")))
                {
                    SwitchBagLockMode(BagLockMode.Change);
                }
                if (GUI.Button(new Rect(left + (wide + 6f) * 2f, row, wide, 30f), Loc.T("Bỏ mã")))
                {
                    SwitchBagLockMode(BagLockMode.Remove);
                }
                if (GUI.Button(new Rect(left + (wide + 6f) * 3f, row, wide, 30f), Loc.T("Đóng")) || escape)
                {
                    CloseBagLockPrompt();
                    if (escape) e.Use();
                }
                // A manage prompt ends here, so it never reaches the pin fields or SubmitBagLock.
                return;
            }

            string[] captions = BagLockLabels();
            for (int i = 0; i < captions.Length; i++)
            {
                GUI.Label(new Rect(left, row + (UiInput.Height - AutoFightLabelHeight) * 0.5f,
                    120f, AutoFightLabelHeight), captions[i]);

                Rect field = new Rect(left + 124f, row, width - 124f, UiInput.Height);
                if (i == 0)
                {
                    // Only the first field carries the name that the focus step targets.
                    GUI.SetNextControlName(BagLockField);
                }

                // The typed text is stripped to digits and capped at 6 characters on every pass.
                // Any other character disappears from the field as soon as it is typed.
                string typed = DigitsOnly(UiInput.Password(field, i == 0 ? _bagPw1 : i == 1 ? _bagPw2 : _bagPw3, '*', 6));
                if (i == 0)      _bagPw1 = typed;
                else if (i == 1) _bagPw2 = typed;
                else             _bagPw3 = typed;
                row += UiInput.Height + 8f;
            }

            // Focus moves once, on a Layout pass, and then the flag drops. After that the player
            // can click into the other fields without being pulled back to the first.
            if (_bagLockFocus && e.type == EventType.Layout)
            {
                GUI.FocusWindow(BagLockWindowId);
                GUI.FocusControl(BagLockField);
                _bagLockFocus = false;
            }

            // The confirm button is greyed out and Enter is ignored until the pins pass the mode's
            // rules. Both also stay off while a request is waiting.
            bool ready = BagLockReady() && !_bagLockWaiting;
            bool wasEnabled = GUI.enabled;
            GUI.enabled = ready;
            bool confirm = GUI.Button(new Rect(left, row, half, 30f),
                _bagLockWaiting ? Loc.T("Đang gửi…") : BagLockConfirmText()) || (enter && ready);
            // Restoring the enabled state keeps the cancel button usable while a request is in
            // flight.
            GUI.enabled = wasEnabled;

            bool cancel = GUI.Button(new Rect(left + half + 6f, row, half, 30f), Loc.T("Huỷ")) || escape;

            // Submitting leaves the prompt open. SendBagLock marks the request in flight, which
            // keeps confirm disabled until _bagLockWaiting is cleared again.
            if (confirm && ready)
            {
                SubmitBagLock();
                // The key is consumed only after acting on it, so nothing drawn later this pass
                // sees the same Enter or Escape.
                if (enter) e.Use();
            }
            else if (cancel)
            {
                CloseBagLockPrompt();
                if (escape) e.Use();
            }
        }

        /// <summary>
        /// All three pins are cleared so a value typed for one mode is never submitted under
        /// another. The first field takes focus again.
        /// </summary>
        private void SwitchBagLockMode(BagLockMode mode)
        {
            _bagLockMode = mode;
            _bagPw1 = _bagPw2 = _bagPw3 = "";
            _bagLockFocus = true;
        }

        private string BagLockTitle()
        {
            switch (_bagLockMode)
            {
                case BagLockMode.Set:    return Loc.T("Đặt mật khẩu rương");
                case BagLockMode.Manage: return Loc.T("Mật khẩu rương — đang mở");
                case BagLockMode.Change: return Loc.T("Đổi mật khẩu rương");
                case BagLockMode.Remove: return Loc.T("Bỏ mật khẩu rương");
                default:                 return Loc.T("Mở khoá rương");
            }
        }

        private string BagLockHint()
        {
            switch (_bagLockMode)
            {
                // The digit count is joined to the translated text, so the translated part carries
                // only the words around it.
                case BagLockMode.Set:    return 6 + Loc.T(" chữ số. Có mã thì bỏ, bán, giao dịch, lấy kho, đổi đồ phải nhập trước.");
                case BagLockMode.Manage: return Loc.T("Rương mở tới khi thoát game. Quên mã thì liên hệ hỗ trợ để gỡ.");
                case BagLockMode.Change: return Loc.T("Nhập mã đang dùng, rồi mã mới ") + 6 + Loc.T(" chữ số hai lần.");
                case BagLockMode.Remove: return Loc.T("Nhập mã đang dùng. Bỏ rồi thì bỏ / bán / giao dịch không hỏi mã nữa.");
                default:
                    // The wording differs when the prompt was opened because another action needed
                    // the bag unlocked.
                    return _bagLockRequired
                        ? Loc.T("Thao tác vừa rồi cần mở khoá rương. Mở một lần là dùng tới khi thoát game.")
                        : Loc.T("Nhập mật khẩu rương — mở một lần là dùng tới khi thoát game.");
            }
        }

        /// <summary>
        /// Remove and Unlock share the single current-pin label. A manage prompt returns before the
        /// labels are asked for.
        /// </summary>
        private string[] BagLockLabels()
        {
            switch (_bagLockMode)
            {
                case BagLockMode.Set:    return new[] { Loc.T("Mã mới"), Loc.T("Nhập lại") };
                case BagLockMode.Change: return new[] { Loc.T("Mã đang dùng"), Loc.T("Mã mới"), Loc.T("Nhập lại mã mới") };
                default:                 return new[] { Loc.T("Mật khẩu rương") };
            }
        }

        private string BagLockConfirmText()
        {
            switch (_bagLockMode)
            {
                case BagLockMode.Set:    return Loc.T("Đặt mã");
                case BagLockMode.Change: return Loc.T("Đổi mã");
                case BagLockMode.Remove: return Loc.T("Bỏ mã");
                default:                 return Loc.T("Mở khoá");
            }
        }

        private bool BagLockReady()
        {
            // A change needs a valid current pin and a valid new pin entered identically twice. A
            // set needs the new pin twice. Remove and Unlock need only the current pin.
            switch (_bagLockMode)
            {
                case BagLockMode.Set:
                    return BagLockRules.IsValid(_bagPw1) && _bagPw1 == _bagPw2;
                case BagLockMode.Change:
                    return BagLockRules.IsValid(_bagPw1) && BagLockRules.IsValid(_bagPw2) && _bagPw2 == _bagPw3;
                default:
                    return BagLockRules.IsValid(_bagPw1);
            }
        }

        private void SubmitBagLock()
        {
            // Arguments go as the current pin, then the new pin. A set has no current pin. A
            // change sends its first field as current and its second as new, with the third used
            // only for the match check.
            switch (_bagLockMode)
            {
                case BagLockMode.Set:    SendBagLock(BagLockAction.Set, "", _bagPw1); break;
                case BagLockMode.Change: SendBagLock(BagLockAction.Change, _bagPw1, _bagPw2); break;
                case BagLockMode.Remove: SendBagLock(BagLockAction.Remove, _bagPw1, ""); break;
                default:                 SendBagLock(BagLockAction.Unlock, _bagPw1, ""); break;
            }
        }

        // Keeps just the ASCII digits the pin is made of, so no other character reaches the wire.
        private static string DigitsOnly(string typed)
        {
            // Null and empty input both give an empty pin.
            if (string.IsNullOrEmpty(typed))
            {
                return "";
            }

            // Only '0' to '9' pass, so digits from other scripts are dropped as well. For example,
            // "12a3" becomes "123".
            var digits = new System.Text.StringBuilder(typed.Length);
            for (int i = 0; i < typed.Length; i++)
            {
                if (typed[i] >= '0' && typed[i] <= '9')
                {
                    digits.Append(typed[i]);
                }
            }

            return digits.ToString();
        }

        private void SendBagLock(BagLockAction action, string password, string newPassword)
        {
            // With no entity of its own yet, nothing is sent and the waiting state is left
            // unchanged.
            if (_myEntityId == 0)
            {
                return;
            }

            // Engaging waits on no answer, so only the other actions mark a request in flight.
            _bagLockWaiting = action != BagLockAction.Engage;

            // The packet is written into the shared send buffer, and only its written span goes
            // out.
            var writer = new PacketWriter(_sendBuffer);
            new BagLockIntentPacket
            {
                Action = action, Password = password, NewPassword = newPassword,
            }.Write(ref writer);
            // Sent on the reliable channel, so a dropped datagram cannot leave the prompt waiting
            // on a request that never arrived.
            _transport.SendReliable(writer.Written());
        }
    }
}
