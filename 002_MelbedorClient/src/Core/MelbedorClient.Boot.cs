/*
 * Boots the client and carries it from startup to a live world connection, and also holds the
 * saved display preferences and desktop frame pacing. Start builds the scene, world view and
 * panels, reads saved choices, and then opens the splash, the server picker or the login screen.
 * Boot and SyncAndLoadCatalogs sync the config and art caches and load catalogs, writing _status
 * and _bootProgress, which TickSplash copies to the splash. Sign-in, registration and character
 * creation all store _loginToken and end in EnterWorldFlow. That flow trades the token for a
 * ticket, connects, sets the session key, sends the handshake and waits for _handshakeOutcome.
 */
using System.Collections;
using UnityEngine;
using Melbedor.Client.Config;
using Melbedor.Client.Net;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Panels;
using Melbedor.Client.View.Screens;
using Melbedor.Client.View.World;
using Melbedor.Shared.Auth;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Maps;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.Core
{
    public sealed partial class MelbedorClient : MonoBehaviour
    {
        void SetGraphicsSaving(bool saving)
        {
            // The cached int follows the same scheme as the weather and auto-party fields: 1 for
            // on, 0 for off, and below 0 for not yet read from PlayerPrefs.
            _graphicsSaving = saving ? 1 : 0;
            PlayerPrefs.SetInt(GraphicsSavingKey, _graphicsSaving);
            PlayerPrefs.Save();

            // Saving mode draws the world at half scale, 0.5 against 1.
            WorldCamera.SetScale(saving ? 0.5f : 1f);
            // PaceDesktop only produces 5, 10, 30 or -1, so int.MinValue never matches. The next
            // pacing pass therefore reapplies the cap, which matters because saving mode changes
            // the wanted rate.
            _pacedRate = int.MinValue;
            SheetSource.LightArt = saving;
            SheetSource.Clear(); // mapped regions don't carry over — re-register for the new art
        }

        /// <summary>
        /// Read from PlayerPrefs once and then served from the field. An unset key counts as on.
        /// </summary>
        bool WeatherOn { get { if (_weatherOn < 0) _weatherOn = PlayerPrefs.GetInt(WeatherKey, 1) == 1 ? 1 : 0; return _weatherOn == 1; } }

        void SetWeatherOn(bool on)
        {
            _weatherOn = on ? 1 : 0;
            PlayerPrefs.SetInt(WeatherKey, _weatherOn);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// An unset key counts as off, unlike weather.
        /// </summary>
        bool AutoPartyOn { get { if (_autoParty < 0) _autoParty = PlayerPrefs.GetInt(AutoPartyKey, 0) == 1 ? 1 : 0; return _autoParty == 1; } }

        void SetAutoParty(bool on)
        {
            _autoParty = on ? 1 : 0;
            PlayerPrefs.SetInt(AutoPartyKey, _autoParty);
            PlayerPrefs.Save();
        }

        void PaceDesktop()
        {
            // No cap on mobile platforms.
            if (Application.isMobilePlatform)
                return;
            // The camera is toggled only when the minimized state flips, not on every call.
            bool minimized = DesktopWindow.Minimized;
            // Not producing frames at all while minimized.
            if (minimized != _minimizedNoDraw)
            {
                _minimizedNoDraw = minimized;
                if (_camera != null)
                    _camera.enabled = !minimized;
            }
            bool saving = GraphicsSaving;
            // The first matching case sets the cap, where -1 means uncapped. Minimized gives 5.
            // Unfocused gives 10 in saving mode and 5 otherwise. Focused gives 30 when saving, off
            // the play screen, or on a weak machine. For example, a focused, non-saving, weak
            // machine in play gets 30, and the same machine on the login screen also gets 30.
            int want = minimized ? 5
                : !Application.isFocused ? (saving ? 10 : 5)
                : saving ? 30
                : _flow.Screen != AppScreen.Playing ? 30
                : WeakMachine ? 30
                : -1;
            // Quality settings are touched only when the wanted rate changes.
            if (want == _pacedRate) return;
            _pacedRate = want;
            // vSync overrides targetFrameRate, so it is off while capped and restored when the cap is lifted.
            if (_focusedVSync < 0) _focusedVSync = QualitySettings.vSyncCount;
            QualitySettings.vSyncCount = want < 0 ? _focusedVSync : 0;
            Application.targetFrameRate = want;
        }

        void Start()
        {
            ClientLanguage.Init();
            // The handler only raises a flag, and the reload runs later outside this event.
            ClientLanguage.Changed += () => _languageChanged = true;
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            // Keep simulating while the window is behind something.
            Application.runInBackground = true;
            // The art flavour is fixed before any sheets are built, so the first regions already
            // match the saved mode.
            SheetSource.LightArt = GraphicsSaving;
            BuildPlaceholderScene();
            // The world view exists before RegisterPanels, and MyFactionKey reads _world through
            // its null check.
            _world = new WorldView(transform);
            RegisterPanels();
            BuildUgui();

            // The assigned ServerId acts as the default when no server has been saved.
            ServerId = PlayerPrefs.GetString(ServerKey, ServerId);
            _serverName = PlayerPrefs.GetString(ServerNameKey, "");
            _loginScreen.ServerName = _serverName;
            _loginScreen.Remember = PlayerPrefs.GetInt(RememberKey, 0) == 1;
            LoadTopButtonsCollapsed();
            _loginScreen.Prefill(PlayerPrefs.GetString(SavedUserKey, ""), "");
            // DataReadyKey is written only after a boot that was served from cache. Later launches
            // skip the splash and still run Boot to refresh the data behind the login or picker
            // screen.
            if (PlayerPrefs.GetInt(DataReadyKey, 0) == 1)
            {
                _backdrop.Live = true;
                // The login screen opens only when both the saved server id and its name are
                // present. Otherwise the player picks a server again.
                if (PlayerPrefs.GetString(ServerKey, "").Length > 0 && _serverName.Length > 0)
                {
                    OfferSavedAccount();
                    _flow.ToLogin("");
                    // Boot right away instead of waiting behind the picker.
                    StartCoroutine(Boot());
                }
                else
                {
                    OpenServerSelect();
                    StartCoroutine(Boot());
                }
            }
            else
                _flow.ToSplash();
        }

        void TickSplash()
        {
            // While Boot runs, the splash mirrors the coroutine's status text and progress. Taps
            // count only when no boot is running, so a failed boot can be retried by tapping.
            _splash.Loading = _booting;
            if (_booting)
            {
                _splash.Status = _status;
                _splash.Progress = _bootProgress;
            }
            else if (_splash.TakeTap())
                StartCoroutine(Boot());
        }

        void RegisterPanels()
        {
            _panels.Register(_classAdvance);
            _panels.Register(_npcDialog);
            _panels.Register(_shop);
            _panels.Register(_storage);
            _panels.Register(_smith);
            _panels.Register(_questPanel);
            _panels.Register(_trade);
            _panels.Register(_sheet);
            _panels.Register(_zonePanel);
            _panels.Register(_skillPanel);
            _panels.Register(_socialPanel);
            _panels.Register(_leaderboard);
            _panels.Register(_playerInfo);
            _panels.Register(_worldMap);
            _panels.Register(_giftcode);
            // The settings panel is built here with the loot filter passed in, so the loot filter
            // must already exist.
            _settings = new SettingsPanel(_lootFilter);
            _panels.Register(_settings);
            _panels.Register(_lootFilter);
            // The character sheet shares the loot filter's auto-sell marks rather than keeping its
            // own.
            _sheet.AutoSellMark = _lootFilter.Marks;
            _panels.Register(_quiz);
            _panels.Register(_mail);
            _panels.Register(_news);
            _panels.Register(_eventPanel);
            _news.Bind(_eventBook, EventItemName, EventNpcLabel);
            _panels.Register(_exchange);
            _panels.Register(_topUp);
            _panels.Register(_vipPanel);
            _panels.Register(_choiceChest);
            _panels.Register(_classChange);
            _panels.Register(_scripturePanel);
            _panels.Register(_firstTopUpPanel);
            _panels.Register(_books);
            _panels.Register(_mountPanel);
            _panels.Register(_titlePanel);
            _panels.Register(_petPanel);
            _panels.Register(_chaosPanel);
            _panels.Register(_guildPanel);
            _panels.Register(_friendPanel);
            // Context menus, registered apart from the panels.
            _panels.RegisterMenu(_playerMenu);
            _panels.RegisterMenu(_selfMenu);
            _panels.RegisterMenu(_partyMenu);
            // _sessionScoped is a separate list from the panel registry, and several panels such
            // as guild, friend and mail are added to both.
            _sessionScoped.Add(_chatLog);
            _sessionScoped.Add(_floating);
            _sessionScoped.Add(_gains);
            _sessionScoped.Add(_notices);
            _sessionScoped.Add(_chatPanel);
            _sessionScoped.Add(_guildPanel);
            _sessionScoped.Add(_friendPanel);
            _sessionScoped.Add(_mail);
            _sessionScoped.Add(_vipPanel);
            _sessionScoped.Add(_choiceChest);
            _sessionScoped.Add(_classChange);
            _sessionScoped.Add(_scripturePanel);
            _sessionScoped.Add(_lootFilter);
            _sessionScoped.Add(_firstTopUpPanel);
            _sessionScoped.Add(_news);
            _sessionScoped.Add(_eventPanel);
            _sessionScoped.Add(_quiz);

            // The sheet raises intents and these lambdas turn them into sends. The two show-off
            // actions differ only in the bool passed with the slot, false for the first and true
            // for the second.
            _sheet.Connect(id => SendEquip(id), id => SendUnequip(id), id => SendDropItem(id),
                (slot, weapon) => SendRequestItemDetail((byte)slot, weapon),
                slot => SendShowOff((byte)slot, false),
                slot => SendShowOff((byte)slot, true),
                ShowNotice);
            _sheet.UseItem = id => SendUseItem(id);
            _sheet.DismantleItem = (id, count) => SendDismantle(id, count);
            // Item popups read worn gear through the sheet's own lookup.
            ItemInfoPopup.Worn = _sheet.WornFor;

            // The quest log's bag-item rows count from the bag the player already sees.
            _questLog.BagCount = CountBagGoods;
            // The quest log and guild panel get the method itself, so the faction key is read
            // fresh at each use.
            _questLog.MyFaction = MyFactionKey;
            _guildPanel.MyFaction = MyFactionKey;
        }

        // The own entity's faction key; empty before the world exists or without a faction.
        string MyFactionKey()
        {
            // The result is empty when the world is not built, the own entity is missing, it has
            // no faction, the id catalog is not loaded, or the faction id is absent from the
            // catalog.
            var self = _world != null ? _world.Get(_myEntityId) : null;
            if (self == null || self.Faction.IsNone || !IdCatalog.IsLoaded) return "";
            return IdCatalog.Current.Factions.TryById(self.Faction, out var faction)
                ? faction.Key : "";
        }

        IEnumerator Boot()
        {
            // The re-entry guard matters because Start, TickSplash taps and the picker path can
            // all start Boot. A second call returns at once while one is running.
            if (_booting)
                yield break;

            _booting = true;
            _bootProgress = 0f;
            _splash.Status = "";

            yield return SyncAndLoadCatalogs();

            // _booting is cleared before the result is judged, so a failed boot leaves the splash
            // ready for another tap.
            _booting = false;
            // Success needs config served from the cache and both the id and map catalogs loaded.
            // Anything less counts as a failed boot.
            bool bootServed = ConfigLoader.Source == ConfigSource.Cache && IdCatalog.IsLoaded && MapCatalog.IsLoaded;
            if (bootServed)
            {
                PlayerPrefs.SetInt(DataReadyKey, 1);
                PlayerPrefs.Save();
                _backdrop.Live = true;
                // The picker opens only if the splash is still showing. Launches that already
                // moved to login or the picker are left where they are.
                if (_flow.Screen == AppScreen.Splash) OpenServerSelect();
            }
            else if (_flow.Screen == AppScreen.Splash)
                _splash.Status = _status;
        }

        IEnumerator SyncAndLoadCatalogs()
        {
            _status = Loc.T("đang tải dữ liệu game...");
            _bootProgress = 0f;
            // The revision is recorded before the sync, so a change shows that new config arrived.
            int revisionBefore = ConfigCache.Revision;
            yield return ConfigCache.Sync(AuthUrl, ConfigTimeoutSeconds,
                src => ConfigLoader.Source = src,
                warning => Debug.LogWarning("[Melbedor] " + warning));

            // A new cache means the loaded catalogs are stale.
            if (ConfigCache.Revision != revisionBefore) _reloadCatalogs = true;

            // Without cached config, the art sync and catalog load are skipped, and the status
            // keeps the network message for the caller.
            if (ConfigLoader.Source != ConfigSource.Cache)
            {
                _status = Loc.T("Chưa tải được dữ liệu game từ máy chủ — kiểm tra mạng rồi thử lại.");
                yield break;
            }

            // The per-asset callback runs only for assets being fetched, so artChanged is true
            // only when at least one asset arrived.
            bool artChanged = false;
            yield return AssetCache.Sync(AuthUrl, ConfigTimeoutSeconds,
                (name, index, total) =>
                {
                    artChanged = true;
                    // Art progress runs from BootArtFrom up to BootArtFrom + 0.7. With total 10,
                    // index 1 gives BootArtFrom + 0, and index 10 gives BootArtFrom + 0.63,
                    // because the fraction uses index - 1.
                    _bootProgress = BootArtFrom + 0.7f * (total > 0 ? (index - 1f) / total : 0f);
                    _status = Loc.T("đang tải hình ảnh ") + index + "/" + total + "...";
                },
                warning => Debug.LogWarning("[Melbedor] " + warning));
            // New art invalidates the art library, the mapped sheet regions and the baked city
            // backdrops, so all three are cleared before anything reloads.
            if (artChanged)
            {
                ArtLibrary.Clear();
                SheetSource.Clear();
                CityBackdrop.ClearCache();
            }

            _bootProgress = 0.8f;
            yield return LoadCatalogs();
            _bootProgress = BootBackdropFrom;

            // Backdrops are prebaked only when none are cached and maps are loaded, since baking
            // needs the map catalog.
            if (!CityBackdrop.IsCached && MapCatalog.IsLoaded)
            {
                yield return CityBackdrop.Prebake((index, total) =>
                {
                    // This fills the rest of the bar. With total 4, index 2 lands halfway between
                    // BootBackdropFrom and 1, and index 4 reaches 1.
                    _bootProgress = BootBackdropFrom + (1f - BootBackdropFrom) * index / total;
                    _status = Loc.T("đang chuẩn bị nền thành trì ") + index + "/" + total + "...";
                });
            }
        }

        IEnumerator SignInFlow(string username, string password)
        {
            _loginScreen.Busy = true;
            Username = username;
            LoginResponseDto login = null;
            AuthError failure = null;
            // The Remember box is read once, before the request, so the choice at submit time is
            // the one that decides saving.
            bool remember = _loginScreen.Remember;
            yield return AuthApi.Login(AuthUrl, username, password, remember,
                r => login = r, e => failure = e);
            _loginScreen.Busy = false;
            // A missing response means failure, and the failure object may itself be null, which
            // DescribeLoginFailure handles.
            if (login == null)
            {
                _flow.ToLogin(DescribeLoginFailure(failure));
                yield break;
            }
            _loginToken = login.token;
            if (remember)
            {
                // The token and its expiry are saved, and the login screen now shows this account
                // as the saved one.
                SaveLogin(username, login.token, login.tokenExpiresUnix);
                _loginScreen.SavedAccount = username;
            }
            else
                // Signing in without the box ticked wipes whatever a previous account left behind.
                ForgetSavedLogin();
            yield return EnterWorldFlow();
        }

        IEnumerator RegisterFlow(string username, string password)
        {
            _registerScreen.Busy = true;
            LoginResponseDto login = null;
            AuthError failure = null;
            yield return AuthApi.Register(AuthUrl, username, password,
                r => login = r, e => failure = e);
            _registerScreen.Busy = false;
            if (login == null)
            {
                // A failed registration stays on its screen with the message stored in
                // _registerFailure, with no screen change.
                _registerFailure = DescribeRegisterFailure(failure);
                yield break;
            }
            Username = username;
            _loginToken = login.token;
            // On success the login form is filled with the new credentials, and the flow enters
            // the world with the new token without a separate sign-in.
            _loginScreen.Prefill(username, password);
            yield return EnterWorldFlow();
        }

        static string DescribeRegisterFailure(AuthError error)
        {
            if (error == null)
                return Loc.T("Không tạo được tài khoản.");
            if (error.Is("username_taken"))
                return Loc.T("Tên đăng nhập này đã có người dùng.");
            if (error.Is("too_many_registrations"))
                return Loc.T("Mạng của bạn vừa đăng ký quá nhiều tài khoản. Bạn thử lại sau.");
            // A non-empty text for the error code wins over the generic network message. An empty
            // one falls through to it.
            string http = AccountText.Describe(error.Code);
            if (http.Length > 0)
                return http;
            return Loc.T("Không gọi được máy chủ đăng nhập. Kiểm tra mạng rồi thử lại.");
        }

        IEnumerator ReloadCatalogsFlow()
        {
            _createScreen.Busy = true;
            _createFailure = "";
            yield return SyncAndLoadCatalogs();
            _createScreen.Busy = false;
            // The retry counts as failed only when the id catalog is still not loaded after the
            // sync.
            if (!IdCatalog.IsLoaded)
                _createFailure = Loc.T("Vẫn chưa nạp được. Kiểm tra Auth Server rồi bấm Thử lại.");
        }

        IEnumerator CreateCharacterFlow(string name, string factionKey, string baseClassKey, string sexKey)
        {
            _createScreen.Busy = true;
            AuthError failure = null;
            bool created = false;
            yield return AuthApi.CreateCharacter(AuthUrl, _loginToken, ServerId, name,
                factionKey, baseClassKey, sexKey,
                _ => created = true, e => failure = e);
            _createScreen.Busy = false;

            if (!created)
            {
                // A rejected token already moved to login and an unknown server already opened the
                // picker, so either one ends the flow without setting a create error.
                if (TokenRejected(failure)) yield break;
                if (ServerGone(failure)) { _createScreen.Release(); yield break; }
                _createFailure = DescribeCreateFailure(failure);
                yield break;
            }

            // The create screen is released on success and also when the server is gone.
            _createScreen.Release();
            CharacterName = name;
            // RoleKey is cleared here, and EnterWorldFlow sets it again from the auth response.
            RoleKey = "";
            yield return EnterWorldFlow();
        }

        static string DescribeCreateFailure(AuthError error)
        {
            if (error == null) return Loc.T("Không tạo được nhân vật.");
            if (error.Is("name_taken")) return Loc.T("Tên nhân vật này đã có người dùng.");
            // The length limits 5 and 24 are written into the message as numbers.
            if (error.Is("invalid_name")) return Loc.T("Tên nhân vật dài ") + 5 + "–" + 24 + Loc.T(" ký tự, chỉ gồm chữ, số và dấu cách đơn.");
            if (error.Is("already_has_character")) return Loc.T("Tài khoản này đã có nhân vật ở máy chủ đang chọn.");
            if (error.Is("unknown_faction")) return Loc.T("Chưa chọn phe.");
            if (error.Is("unknown_base_class")) return Loc.T("Chưa chọn nghề chính.");
            if (error.Is("unknown_sex")) return Loc.T("Chưa chọn giới tính.");
            // Unreachable is checked only after all the known codes, and any other error shows its
            // own text.
            if (error.Unreachable) return Loc.T("Không gọi được máy chủ đăng nhập. Kiểm tra mạng rồi thử lại.");
            return error.ToString();
        }

        // A credential failure is never finished by trying again — the stale token goes.
        bool TokenRejected(AuthError error)
        {
            // Invalid tokens and bans both erase the saved login first, so a stored token is not
            // offered again.
            if (error != null && (error.Is("invalid_token") || error.Is("banned")))
                ForgetSavedLogin();
            if (error != null && error.Is("invalid_token"))
            {
                _loginToken = "";
                _flow.ToLogin(Loc.T("Phiên đăng nhập đã hết hạn. Đăng nhập lại."));
                return true;
            }
            if (error != null && error.Is("banned"))
            {
                _loginToken = "";
                _flow.ToLogin(ScreenFlow.Describe(DisconnectReason.Banned));
                return true;
            }
            return false;
        }

        // The saved server is no longer known: picking again is the only move that can work.
        bool ServerGone(AuthError error)
        {
            // Only the unknown_server code applies. The saved server id and name are wiped from
            // memory and PlayerPrefs, and the picker opens.
            if (error == null || !error.Is("unknown_server")) return false;
            _serverName = "";
            _loginScreen.ServerName = "";
            PlayerPrefs.DeleteKey(ServerKey);
            PlayerPrefs.DeleteKey(ServerNameKey);
            PlayerPrefs.Save();
            OpenServerSelect();
            return true;
        }

        IEnumerator EnterWorldFlow()
        {
            // The Connecting screen is shown before the auth call, and the timeout branch at the
            // end checks for it.
            _flow.ToConnecting();
            _status = Loc.T("Đang đăng nhập");
            EnterResponseDto enter = null;
            AuthError failure = null;
            yield return AuthApi.Enter(AuthUrl, _loginToken, ServerId,
                r => enter = r, e => failure = e);
            if (enter == null)
            {
                // The special cases go in order: a rejected token, then a vanished server, then a
                // generic message on the login screen.
                if (TokenRejected(failure))
                    yield break;
                if (ServerGone(failure))
                    yield break;
                _flow.ToLogin(DescribeEnterFailure(failure));
                yield break;
            }
            // An account without a character on this server goes to character creation. The
            // catalogs are reloaded first if needed, because the creation screen needs the class
            // table.
            if (enter.status == "need_character")
            {
                if (!IdCatalog.IsLoaded)
                {
                    _status = Loc.T("đang nạp lại bảng dữ liệu...");
                    yield return SyncAndLoadCatalogs();
                }
                _createFailure = IdCatalog.IsLoaded ? "" : Loc.T("Chưa nạp được bảng nghề từ máy chủ. Bấm Thử lại.");
                _createScreen.Reset();
                _flow.ToCreateCharacter();
                yield break;
            }
            if (enter.ticket == null || string.IsNullOrEmpty(enter.ticket.sessionKey))
            {
                // Without a session key the world server would refuse the handshake.
                _flow.ToLogin(Loc.T("Auth không trả khoá phiên — server cũ?"));
                yield break;
            }

            _characterId = enter.character.characterId;
            CharacterName = enter.character.name;
            RoleKey = enter.character.roleKey ?? "";
            // Any earlier transport is disposed and cleared before a new connection is attempted.
            if (_transport != null)
            {
                _transport.Dispose();
                _transport = null;
            }
            // The outcome is reset before connecting, so a result from an earlier attempt cannot
            // end the wait below.
            _handshakeOutcome = 0;
            _status = Loc.T("đang nối tới ") + Loc.T(enter.ticket.displayName) + "...";

            var transport = new LiteNetLibTransport();
            transport.Connect(enter.ticket.endpoint, enter.ticket.ticket,
                ServerId, _characterId);
            // The connection gets 5 seconds, checked once per frame.
            float deadline = Time.time + 5f;
            while (!transport.IsConnected && Time.time < deadline)
                yield return null;

            if (!transport.IsConnected)
            {
                transport.Dispose();
                _flow.ToLogin(Loc.T("Không nối được tới ") + enter.ticket.endpoint + ".");
                yield break;
            }

            // The Auth-issued key is set BEFORE the Handshake leaves this machine.
            transport.UseSessionKey(System.Convert.FromBase64String(enter.ticket.sessionKey));

            // The transport is stored in the field only after it has connected and been keyed.
            _transport = transport;
            SendHandshake(enter.ticket.ticket, _characterId);

            _status = Loc.T("đang xin vào thành...");
            // The handshake gets a separate 8 seconds. _handshakeOutcome stays 0 until a reply
            // sets it, and here 1 means accepted and -1 means rejected.
            deadline = Time.time + 8f;
            while (_handshakeOutcome == 0 && Time.time < deadline)
                yield return null;

            // On success the flow enters play, asks for keyboard focus to be released, and
            // releases the backdrop.
            if (_handshakeOutcome == 1)
            {
                _flow.ToPlaying();
                _releaseKeyboardFocus = true;
                _backdrop.Release();
            }
            else if (_handshakeOutcome == -1)
            {
                _flow.Kicked(_handshakeRejection);
            }
            else if (_flow.Screen == AppScreen.Connecting)
            {
                _flow.ToLogin(Loc.T("Máy chủ mất kết nối."));
            }
        }

        static string DescribeLoginFailure(AuthError error)
        {
            if (error == null)
                return Loc.T("Không đăng nhập được.");
            if (error.Is("invalid_credentials"))
                return Loc.T("Sai tài khoản hoặc mật khẩu.");
            if (error.Is("banned"))
                return ScreenFlow.Describe(DisconnectReason.Banned);
            string http = AccountText.Describe(error.Code);
            if (http.Length > 0)
                return http;
            return Loc.T("Không gọi được máy chủ đăng nhập. Kiểm tra mạng rồi thử lại.");
        }

        static string DescribeEnterFailure(AuthError error)
        {
            // A null error is reported as maintenance, the same as server_unavailable.
            if (error == null)
                return Loc.T("Máy chủ đang bảo trì.");
            if (error.Is("server_unavailable"))
                return Loc.T("Máy chủ đang bảo trì.");
            if (error.Is("server_full"))
                return ScreenFlow.Describe(DisconnectReason.ServerFull);
            if (error.Is("directory_unavailable"))
                return Loc.T("Danh bạ máy chủ không phản hồi. Thử lại sau.");
            if (error.Is("unknown_server"))
                return Loc.T("Máy chủ đang chọn không tồn tại.");
            if (error.Unreachable)
                return Loc.T("Không gọi được máy chủ đăng nhập. Kiểm tra mạng rồi thử lại.");
            return error.ToString();
        }

        void BuildPlaceholderScene()
        {
            // Orthographic isometric camera at a fixed offset.
            if (Camera.main == null)
            {
                var camGo = new GameObject("Melbedor Camera");
                camGo.tag = "MainCamera";
                _camera = camGo.AddComponent<Camera>();
            }
            else
            {
                _camera = Camera.main;
            }
            _camera.transform.position = FollowOffset;
            // The camera looks from FollowOffset back along the offset toward the world origin.
            _camera.transform.rotation = Quaternion.LookRotation(-FollowOffset);
            _camera.orthographic = true;
            // Passing null asks FittedOrthoSize for a size with no map context.
            _camera.orthographicSize = FittedOrthoSize(null);
            _camera.nearClipPlane = 0.3f;
            _camera.farClipPlane = 200f;
            _camera.backgroundColor = new Color(0.09f, 0.10f, 0.13f);
            _camera.clearFlags = CameraClearFlags.SolidColor;

            // A plain ground plane.
            var ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
            ground.name = "Mặt đất";
            _placeholderGround = ground;
            // A Unity plane is 10 units across, so a scale of 12 gives a 120 by 120 unit ground.
            ground.transform.localScale = new Vector3(12f, 1f, 12f);
            ground.GetComponent<Renderer>().material.color = new Color(0.16f, 0.18f, 0.16f);
            var gc = ground.GetComponent<Collider>();
            // The ground collider is disabled so the placeholder plane takes no physics or raycast
            // hits.
            if (gc != null) gc.enabled = false;

            // A directional light is added only when the scene has none.
            if (FindAnyObjectByType<Light>() == null)
            {
                var lightGo = new GameObject("Đèn");
                var light = lightGo.AddComponent<Light>();
                light.type = LightType.Directional;
                light.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            }
        }

        IEnumerator ReloadForLanguage()
        {
            // _languageReloading marks the reload window, and _reloadCatalogs forces LoadCatalogs
            // to rebuild from the current language.
            _languageReloading = true;
            _reloadCatalogs = true;
            yield return LoadCatalogs();
            // NpcView.Rebuild keeps the NPCs built for the same map, so drop them: entering the
            // world builds them anew from the reloaded catalog.
            _npcs.Clear();
            _languageReloading = false;
        }
    }
}
