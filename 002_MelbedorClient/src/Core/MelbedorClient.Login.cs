/*
 * Runs the client's pre-game flow and its per-frame loop. It loads the config catalogs in
 * dependency order, keeps the login token in PlayerPrefs, and drives the server-select, login,
 * register and character-creation screens through their Take* requests. Update ticks whichever of
 * those screens is showing. In the world it polls the transport, animates the scene, runs the
 * panels and input, and moves the camera last. CleanUpSession is the single place that drops
 * per-session state, and both ReturnToLogin and ClearDownloadedData call it after SendLeave. The
 * camera helpers read the current map's size from MapCatalog and keep the view inside the map.
 */
using System;
using System.Collections;
using UnityEngine;
using Melbedor.Client.Config;
using Melbedor.Client.Net;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Screens;
using Melbedor.Client.View.World;
using Melbedor.Shared.Auth;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Dungeons;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Maps;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Pets;
using Melbedor.Shared.Quests;
using Melbedor.Shared.Skills;

namespace Melbedor.Client.Core;

public sealed partial class MelbedorClient : MonoBehaviour
{
    /// <summary>
    /// Coroutine that fills each catalog when _reloadCatalogs is set or the catalog is not yet
    /// loaded. The order matters: IdCatalog comes before weapons and skills, ItemCatalog before
    /// sets, MapCatalog before NPCs, the world map and dungeons, and NpcCatalog before quests and
    /// dungeons. A dependent table is skipped when its dependency failed.
    /// </summary>
    private IEnumerator LoadCatalogs()
    {
        if (_reloadCatalogs || !IdCatalog.IsLoaded)
        {
            _status = Loc.T("đang nạp bảng ID...");
            var catalogReady = false;
            // The success callback is the only thing that sets catalogReady, and the error
            // callback writes the failure into _status for the screen.
            yield return ConfigLoader.LoadIdCatalog(
                () => catalogReady = true,
                error => _status = Loc.T("bảng ID hỏng: ") + error);
            if (!catalogReady) yield break;
        }
        if (_reloadCatalogs || !ItemCatalog.IsLoaded)
        {
            _status = Loc.T("đang nạp bảng trang bị...");
            var itemsReady = false;
            yield return ConfigLoader.LoadItemCatalog(
                () => itemsReady = true,
                error => _status = Loc.T("bảng trang bị hỏng: ") + error);
            // The item table is the only other fatal load. Every file after this one only logs a
            // warning and continues.
            if (!itemsReady) yield break;
        }
        // Sets are parsed against ItemCatalog.Current, so they are skipped while the item table is
        // missing.
        if ((_reloadCatalogs || !SetCatalog.IsLoaded) && ItemCatalog.IsLoaded)
        {
            // LoadFile takes the file name, a parser for its text, a second callback (empty here)
            // and an error callback that only logs.
            yield return ConfigLoader.LoadFile("sets.json",
                text => SetCatalog.Load(text, ItemCatalog.Current, "sets.json"),
                () => { },
                error => Debug.LogWarning($"[Melbedor] Không nạp được bảng bộ trang bị: {error} — tooltip sẽ không có mục bộ."));
        }
        if ((_reloadCatalogs || !WeaponCatalog.IsLoaded) && IdCatalog.IsLoaded)
        {
            _status = Loc.T("đang nạp bảng vũ khí...");
            // Unlike most files here, weapons and goods pass ItemView.ForgetIndexes as the second
            // callback rather than an empty one.
            yield return ConfigLoader.LoadFile("weapons.json",
                text => WeaponCatalog.Load(text, IdCatalog.Current),
                () => ItemView.ForgetIndexes(),
                error => Debug.LogWarning($"[Melbedor] Không nạp được bảng vũ khí: {error} — vũ khí sẽ hiện theo id."));
        }
        if (_reloadCatalogs || !GoodsCatalog.IsLoaded)
        {
            yield return ConfigLoader.LoadFile("goods.json",
                text => GoodsCatalog.Load(text),
                () => ItemView.ForgetIndexes(),
                error => Debug.LogWarning($"[Melbedor] Không nạp được bảng vật phẩm: {error}"));
        }
        if (_reloadCatalogs || !PetCatalog.IsLoaded)
        {
            yield return ConfigLoader.LoadFile("pets.json",
                text => PetCatalog.Load(text),
                () => { },
                error => Debug.LogWarning($"[Melbedor] Không nạp được bảng pet: {error} — bảng Pet sẽ trống."));
        }
        // All five skill-related files hang on this one check, although only skills.json is parsed
        // against IdCatalog. They load one after another in the order written.
        if ((_reloadCatalogs || !SkillCatalogs.IsLoaded) && IdCatalog.IsLoaded)
        {
            _status = Loc.T("đang nạp bảng kỹ năng...");
            yield return ConfigLoader.LoadFile("skills.json",
                text => SkillCatalogs.LoadSkills(text, IdCatalog.Current),
                () => { },
                error => Debug.LogWarning($"[Melbedor] Không nạp được bảng kỹ năng: {error} — bảng Kỹ năng sẽ rỗng."));
            yield return ConfigLoader.LoadFile("monster-skills.json",
                text => SkillCatalogs.LoadMonsterSkills(text),
                () => { },
                error => Debug.LogWarning($"[Melbedor] Không nạp được bảng chiêu quái: {error} — chiêu quái vẫn trúng, chỉ không có hình."));
            yield return ConfigLoader.LoadFile("effects.json",
                text => SkillCatalogs.LoadEffects(text),
                () => { },
                error => Debug.LogWarning($"[Melbedor] Không nạp được bảng hiệu ứng: {error}"));
            yield return ConfigLoader.LoadFile("scripture-skills.json",
                text => SkillCatalogs.LoadScriptureSkills(text),
                () => { },
                error => Debug.LogWarning($"[Melbedor] Không nạp được chiêu Tàng Kinh Các: {error}"));
            yield return ConfigLoader.LoadFile("scripture-effects.json",
                text => SkillCatalogs.LoadScriptureEffects(text),
                () => { },
                error => Debug.LogWarning($"[Melbedor] Không nạp được hiệu ứng Tàng Kinh Các: {error}"));
        }
        if (_reloadCatalogs || !ScriptureCatalog.IsLoaded)
        {
            yield return ConfigLoader.LoadFile("scripture.json",
                text => ScriptureCatalog.Load(text),
                () => { },
                error => Debug.LogWarning($"[Melbedor] Không nạp được Tàng Kinh Các: {error}"));
        }
        if (_reloadCatalogs || !MapCatalog.IsLoaded)
        {
            yield return ConfigLoader.LoadFile("maps.json",
                text => MapCatalog.Load(text, "maps.json"),
                () => { },
                error => Debug.LogWarning($"[Melbedor] Không nạp được bảng map: {error} — cổng sẽ không được vẽ."));
        }
        if ((_reloadCatalogs || !NpcCatalog.IsLoaded) && MapCatalog.IsLoaded)
        {
            yield return ConfigLoader.LoadFile("npcs.json",
                text => NpcCatalog.Load(text, MapCatalog.Current, "npcs.json"),
                () => { },
                error => Debug.LogWarning($"[Melbedor] Không nạp được bảng NPC: {error} — sẽ không có NPC nào, và không chuyển phái được."));
        }
        if ((_reloadCatalogs || !QuestCatalog.IsLoaded) && NpcCatalog.IsLoaded)
        {
            // The third argument to QuestCatalog.Load is passed as null.
            yield return ConfigLoader.LoadFile("quests.json",
                text => QuestCatalog.Load(text, NpcCatalog.Current, null, "quests.json"),
                () => { },
                error => Debug.LogWarning($"[Melbedor] Không nạp được bảng nhiệm vụ: {error} — NPC sẽ không có nhiệm vụ nào."));
        }
        if (_reloadCatalogs || !QuestExperienceTable.IsLoaded)
        {
            yield return ConfigLoader.LoadFile("questrewards.json",
                text => QuestExperienceTable.Load(text),
                () => { },
                error => Debug.LogWarning($"[Melbedor] Không nạp được bảng thưởng nhiệm vụ: {error} — bảng nhiệm vụ sẽ in số kinh nghiệm chưa quy đổi."));
        }
        if (_reloadCatalogs || !GlowCatalog.IsLoaded)
        {
            yield return ConfigLoader.LoadFile("glow.json",
                text => GlowCatalog.Load(text, "glow.json"),
                () => { },
                error => Debug.LogWarning($"[Melbedor] Không nạp được bảng ánh sáng phụ ma: {error}"));
        }
        if ((_reloadCatalogs || !WorldMapCatalog.IsLoaded) && MapCatalog.IsLoaded)
        {
            yield return ConfigLoader.LoadFile("worldmap.json",
                text => WorldMapCatalog.Load(text, MapCatalog.Current, "worldmap.json"),
                () => { },
                error => Debug.LogWarning($"[Melbedor] Không nạp được bản đồ thế giới: {error}"));
        }
        // Dungeons are parsed against both the map and NPC catalogs, so both must be loaded.
        if ((_reloadCatalogs || !DungeonCatalog.IsLoaded)
            && NpcCatalog.IsLoaded && MapCatalog.IsLoaded)
        {
            yield return ConfigLoader.LoadFile("dungeons.json",
                text => DungeonCatalog.Load(text, MapCatalog.Current, NpcCatalog.Current, "dungeons.json"),
                () => { },
                error => Debug.LogWarning($"[Melbedor] Không nạp được bảng phó bản: {error} — NPC phó bản sẽ không đưa vào được."));
        }
        _reloadCatalogs = false;
    }

    /// <summary>Records a confirmed login — the account, the token and when it
    /// expires — and marks the account as remembered.</summary>
    private static void SaveLogin(string username, string token, long expiresUnix)
    {
        // A null username or token is stored as "". TryGetSavedLogin treats an empty token as no
        // saved login.
        PlayerPrefs.SetString(SavedUserKey, username ?? "");
        PlayerPrefs.SetString(SavedTokenKey, token ?? "");
        // The expiry is stored as text because TryGetSavedLogin parses it back with long.TryParse.
        PlayerPrefs.SetString(SavedExpiresKey, expiresUnix.ToString());
        PlayerPrefs.SetInt(RememberKey, 1);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Clears the token and expiry but leaves the saved username key in place. The Remember pref
    /// then follows the login screen's checkbox.
    /// </summary>
    private void ForgetSavedLogin()
    {
        _loginScreen.SavedAccount = "";
        PlayerPrefs.DeleteKey(SavedTokenKey);
        PlayerPrefs.DeleteKey(SavedExpiresKey);
        PlayerPrefs.SetInt(RememberKey, _loginScreen.Remember ? 1 : 0);
        PlayerPrefs.Save();
    }

    /// <summary>True when a usable, unexpired token is saved. Reads PlayerPrefs
    /// and nothing else.</summary>
    private static bool TryGetSavedLogin(out string username, out string token)
    {
        username = PlayerPrefs.GetString(SavedUserKey, "");
        token = PlayerPrefs.GetString(SavedTokenKey, "");
        // A missing expiry defaults to "0", which parses but fails the time test below. Text that
        // does not parse returns false at once. The username out value is filled even when the
        // result is false.
        if (token.Length == 0 || !long.TryParse(
                PlayerPrefs.GetString(SavedExpiresKey, "0"), out var expires))
            return false;
        // Treat the token as expired a minute early.
        return expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60;
    }

    /// <summary>Offers the saved account on the login screen when Remember is on
    /// and a usable token is saved.</summary>
    private void OfferSavedAccount()
    {
        // Empty unless Remember is on and the saved token is still valid, so an expired token
        // hides the saved account. Example: if the expiry is now+60 the offer is hidden, and if it
        // is now+61 it is shown.
        _loginScreen.SavedAccount = _loginScreen.Remember && TryGetSavedLogin(out var user, out _) ? user : "";
        if (_loginScreen.SavedAccount != "")
        {
            _loginScreen.Prefill(_loginScreen.SavedAccount, "");
        }
    }

    /// <summary>Uses the saved account: waits for boot to finish, then enters the
    /// world with the saved token.</summary>
    private IEnumerator ConfirmSavedAccountFlow()
    {
        // The token is checked again because it may have expired between the offer and the confirm
        // click. On failure the saved token is dropped and the user goes back to login with a
        // message.
        if (!TryGetSavedLogin(out var savedUser, out var savedToken))
        {
            ForgetSavedLogin();
            _flow.ToLogin(Loc.T("Phiên đăng nhập đã hết hạn. Đăng nhập lại."));
            yield break;
        }
        // The screen stays busy for every frame spent waiting on boot, which keeps the world from
        // being entered before boot is done.
        _loginScreen.Busy = true;
        while (_booting) yield return null;
        _loginScreen.Busy = false;
        Username = savedUser;
        _loginToken = savedToken;
        yield return EnterWorldFlow();
    }

    /// <summary>
    /// Shows the screen at once, then starts a fetch unless one is already running. _loadingServers
    /// keeps two list requests from overlapping.
    /// </summary>
    private void OpenServerSelect()
    {
        _flow.ToServerSelect();
        if (!_loadingServers)
        {
            StartCoroutine(LoadServersFlow());
        }
    }

    private IEnumerator LoadServersFlow()
    {
        _loadingServers = true;
        _serverSelect.Loading = true;
        _serverSelect.Error = "";
        ServerListDto list = null;
        AuthError failure = null;
        // Exactly one callback is expected. A null list afterwards counts as failure, even if no
        // error was reported.
        yield return AuthApi.ListServers(AuthUrl, response => list = response, error => failure = error);
        _loadingServers = false;
        _serverSelect.Loading = false;
        if (list == null)
        {
            // Only the directory_unavailable error gets its own message. A null or any other error
            // gets the generic network message.
            _serverSelect.Error = failure != null && failure.Is("directory_unavailable")
                ? Loc.T("Máy chủ danh bạ không trả lời. Thử lại sau ít phút.")
                : Loc.T("Không gọi được máy chủ đăng nhập. Kiểm tra mạng rồi bấm Làm mới.");
            yield break;
        }
        _serverSelect.SetServers(list.servers, ServerId);
    }

    private void TickServerSelect()
    {
        // A refresh request that arrives while a fetch is running is dropped.
        if (_serverSelect.TakeRefresh() && !_loadingServers)
        {
            StartCoroutine(LoadServersFlow());
        }
        if (!_serverSelect.TakeChoice(out var chosen)) return;
        ServerId = chosen.serverId;
        _serverName = chosen.displayName;
        // The chosen server id and name are saved so the choice survives restarts. The saved
        // account is then offered again before the login screen shows.
        PlayerPrefs.SetString(ServerKey, ServerId);
        PlayerPrefs.SetString(ServerNameKey, _serverName);
        PlayerPrefs.Save();
        _loginScreen.ServerName = _serverName;
        OfferSavedAccount();
        _flow.ToLogin("");
    }

    private void TickLoginScreen()
    {
        // Requests are checked in this order, and each handled one returns. At most one action
        // starts per frame.
        if (_loginScreen.TakeChangeServer())
        {
            OpenServerSelect();
            return;
        }
        if (_loginScreen.TakeRegisterRequest())
        {
            _registerScreen.Reset();
            _registerFailure = "";
            _flow.ToRegister();
            return;
        }
        if (_loginScreen.TakeSwitchAccount())
        {
            // Switching account drops the token and empties the form, but leaves the flow on the
            // login screen.
            ForgetSavedLogin();
            _loginScreen.Prefill("", "");
            return;
        }
        if (_loginScreen.TakeConfirmSaved())
        {
            StartCoroutine(ConfirmSavedAccountFlow());
            return;
        }
        if (!_loginScreen.TakeSubmit()) return;
        // Username and password are read once, at submit time, and handed to the coroutine.
        StartCoroutine(SignInFlow(_loginScreen.Username, _loginScreen.Password));
    }

    private void TickRegisterScreen()
    {
        if (_registerScreen.TakeCancel())
        {
            _flow.ToLogin("");
            return;
        }
        if (!_registerScreen.TakeSubmit()) return;
        // The previous error is cleared before the new attempt starts.
        _registerFailure = "";
        StartCoroutine(RegisterFlow(_registerScreen.Username, _registerScreen.Password));
    }

    private void TickCreateScreen()
    {
        if (_createScreen.TakeReload())
        {
            // Reloading from the create screen runs ReloadCatalogsFlow instead of any of the
            // actions below.
            StartCoroutine(ReloadCatalogsFlow());
            return;
        }
        if (_createScreen.TakeCancel())
        {
            // Cancelling character creation drops the token, so the next world entry needs a fresh
            // sign-in.
            _loginToken = "";
            _createScreen.Release();
            _flow.ToLogin("");
            return;
        }
        if (!_createScreen.TakeSubmit()) return;
        _createFailure = "";
        StartCoroutine(CreateCharacterFlow(
            _createScreen.CharacterName,
            _createScreen.FactionKey,
            _createScreen.BaseClassKey,
            _createScreen.SexKey));
    }

    /// <summary>Drops everything tied to the current session — the socket, the
    /// portraits, the drawn world and the per-character state. The login token
    /// is kept.</summary>
    private void CleanUpSession()
    {
        _autoFight.Stop();
        _duelAutoAttackTarget = 0;
        if (_transport != null)
        {
            _transport.Dispose();
            _transport = null;
        }
        _sheet.RenderPortrait(null);
        _playerInfo.RenderPortrait(null);
        if (_world != null) _world.Reset();
        _myEntityId = 0;
        ClearMounts();
        ClearTitles();
        ClearPets();
        ClearScripture();
        ClearChaos();
        ClearFocus();
        ClearDailyGifts();
        ResetVipState();
        _characterId = 0;
        _handshakeOutcome = 0;
        _effectBar.Clear();
        _targetEffects.Clear();
        _watchedTarget = 0;
        _zoneIndex = 0;
        _targetEntityId = 0;
        _chaseTarget = false;
        _moveTarget = null;
        _groundLoot.Clear();
        _zoneBoard.Forget();
        _floating.Clear();
        // A party of 0 and a guild of 0 with empty names leave the social panel with no party and
        // no guild.
        _social.BeginParty(0);
        _social.SetGuild(0, "", 0, Melbedor.Shared.Social.GuildRank.Member, 0, "");
        _social.ClearPartyInvite();
        _social.ClearGuildInvite();
        _duelOpponentId = 0;
        _trade.ServerClosed();
        _duelOpponentName = "";
        _playerMenu.Close();
        // Empty arrays rather than null, so code that walks the bag and worn slots sees zero
        // slots.
        _bag = new SlotView[0];
        _worn = new SlotView[0];
        _questLog.Clear();
        ResetFeatures();
        _shop.Close();
        _storage.Close();
        _smith.Close();
        _questPanel.Close();
        _npcAtPanels = null;
        _skillBoard.Clear();
        _learnedSkills.Clear();
        _skillBar.Forget();
        _lastCombatLine = "";
        _noticeMessage = "";
        _noticeUntil = 0f;
        // The bandwidth sample restarts from zero bytes at the current time, so the new session's
        // rate does not include the old session's traffic.
        _bytesAtMark = 0;
        _bandwidthMarkTime = Time.time;
        _panels.CloseAll();
        // Every screen that cached something of the previous session drops it here.
        for (var i = 0; i < _sessionScoped.Count; i++)
        {
            _sessionScoped[i].ResetForNewSession();
        }
        _mailBadgeSeen = false;
        ResetTopUp();
        ResetVip();
        ResetFirstTopUp();
        _goldKnown = false;
    }

    /// <summary>Back to the login form after the link is gone. The account name
    /// is kept; the token is not.</summary>
    private void ReturnToLogin()
    {
        // SendLeave runs before CleanUpSession, which disposes and nulls _transport. After cleanup
        // the token is dropped, while Username is put back in the form.
        SendLeave();
        CleanUpSession();
        _loginToken = "";
        _loginScreen.Prefill(Username, "");
        OfferSavedAccount();
        // Acknowledge on _flow is what moves the screen away from Disconnected.
        _flow.Acknowledge();
    }

    /// <summary>Forget everything downloaded — the saved login, the config cache,
    /// the art cache — and start over on the loading screen.</summary>
    private void ClearDownloadedData()
    {
        // Sign out first if a session is still open.
        if (_flow.Screen == AppScreen.Playing || _transport != null)
        {
            SendLeave();
            CleanUpSession();
        }
        _loginToken = "";
        ForgetSavedLogin();
        // ForgetSavedLogin has just written the checkbox value into RememberKey. These two lines
        // turn Remember off and overwrite that pref with 0.
        _loginScreen.Remember = false;
        PlayerPrefs.SetInt(RememberKey, 0);
        _backdrop.Release();
        _backdrop.Live = false;
        ArtLibrary.Clear();
        SheetSource.Clear();
        CityBackdrop.ClearCache();
        DeleteFolder(ConfigCache.CacheDirectory);
        DeleteFolder(AssetCache.CacheDirectory);
        // With Source set to None, Update's language reload also stays off until a new boot sets
        // the source again.
        ConfigLoader.Source = ConfigSource.None;
        // Without this, the next boot believes the data is still here and never
        // fetches.
        PlayerPrefs.DeleteKey(DataReadyKey);
        PlayerPrefs.Save();

        _splash.Status = "";
        // Clearing the status first keeps the last boot's message off the restarted splash. Boot
        // then runs from the start.
        _flow.ToSplash();
        StartCoroutine(Boot());
    }

    /// <summary>Removes a directory and everything under it. Failures are logged
    /// rather than surfaced.</summary>
    private static void DeleteFolder(string path)
    {
        // A missing folder is skipped, and a present one is deleted with everything inside it. Any
        // exception is logged as a warning and not rethrown.
        try
        {
            if (System.IO.Directory.Exists(path)) System.IO.Directory.Delete(path, true);
        }
        catch (Exception error)
        {
            Debug.LogWarning($"[Melbedor] không xoá được {path}: {error.Message}");
        }
    }

    /// <summary>
    /// Per-frame driver. Window, pacing, performance logging and UGUI run on every screen first.
    /// The pre-game screens then tick and return, and only the Playing path reaches input, panels,
    /// movement and the camera.
    /// </summary>
    private void Update()
    {
        WindowAspect.Tick();
        PaceDesktop();
        PerfLog.Tick(_minimizedNoDraw);
        TickUgui();

        // A language change is acted on only when configs came from the local cache and no boot or
        // language reload is running. Otherwise the flag stays set and is checked again next
        // frame.
        if (_languageChanged && !_booting && !_languageReloading
            && ConfigLoader.Source == ConfigSource.Cache)
        {
            _languageChanged = false;
            StartCoroutine(ReloadForLanguage());
        }

        // The clear-data confirmation is read only outside boot. When it is taken, the rest of the
        // frame is skipped.
        if (!_booting && ClearDataDialog.TakeConfirmed())
        {
            ClearDownloadedData();
            return;
        }
        // Each pre-game screen ticks and returns. Screens not listed here, Playing among them,
        // fall through to the world update.
        switch (_flow.Screen)
        {
            case AppScreen.Splash:
                TickSplash();
                return;
            case AppScreen.ServerSelect:
                TickServerSelect();
                return;
            case AppScreen.Login:
                TickLoginScreen();
                return;
            case AppScreen.Register:
                TickRegisterScreen();
                return;
            case AppScreen.CreateCharacter:
                TickCreateScreen();
                return;
            case AppScreen.Disconnected:
                if (_disconnectedScreen.TakeAcknowledge()) ReturnToLogin();
                return;
        }

        if (_transport == null) return;

        try
        {
            // Poll hands each received packet to HandlePacket. A throw is reported instead of
            // escaping, so the world below still updates this frame.
            _transport.Poll(HandlePacket);
        }
        catch (Exception error)
        {
            ReportPacketFailure(error);
        }
        if (_world != null)
            _world.Interpolate(Time.deltaTime, _myEntityId, _intendedPosition, _facing, _selfMoving);
        _npcs.Animate(Time.deltaTime, _camera);
        SyncQuestSpots();
        _questSpots.Animate(Time.deltaTime, _camera);
        _moveMarker.Tick(Time.deltaTime, !_moveTarget.HasValue);
        // Only a live entity other than yourself is marked. A target id of 0, your own id or a
        // dead entity hides the marker.
        var marked = _targetEntityId != 0 && _targetEntityId != _myEntityId && _world != null
            ? _world.Get(_targetEntityId)
            : null;
        _targetMarker.Tick(marked != null && marked.IsAlive ? marked : null, IsHostile(marked), Time.deltaTime,
            _camera, transform);
        _gates.Animate(Time.deltaTime, _camera);
        _skillEffects.Tick(Time.deltaTime, _camera);
        _ground.Animate(Time.deltaTime, _camera);

        // Connection loss or a long silence is checked only in the world, once your entity is
        // known. Reconnecting ends the frame.
        if (_flow.Screen == AppScreen.Playing && _myEntityId != 0)
        {
            if (!_transport.IsConnected || SilentTooLong())
            {
                BeginReconnect();
                return;
            }
        }
        // Off the Playing screen the portraits are cleared, but the camera keeps tracking your
        // entity if you have one.
        if (_flow.Screen != AppScreen.Playing)
        {
            _sheet.RenderPortrait(null);
            _playerInfo.RenderPortrait(null);
            if (_myEntityId != 0) FollowCamera();
            return;
        }

        if (MelbedorInput.KeyDown(KeyCode.F1)) ShowDebug = !ShowDebug;
        // B is ignored while a text field has focus, so typing the letter does not toggle the
        // panels.
        if (!TypingInTextField() && MelbedorInput.KeyDown(KeyCode.B)) TogglePanels();
        _panels.Tick();
        if (MelbedorInput.KeyDown(KeyCode.Escape)) ClosePanels();

        // At most one touch action runs per frame. Each is reset to None before it runs, so it
        // fires once.
        if (_touchAction == TouchAction.ToggleSheet)
        {
            _touchAction = TouchAction.None;
            TogglePanels();
        }
        else if (_touchAction == TouchAction.ToggleGuild)
        {
            _touchAction = TouchAction.None;
            ToggleGuildPanel();
        }
        else if (_touchAction == TouchAction.ToggleFriends)
        {
            _touchAction = TouchAction.None;
            ToggleFriendPanel();
        }
        else if (_touchAction == TouchAction.PickPlayer)
        {
            _touchAction = TouchAction.None;
            PickNearestPlayer();
        }
        else if (_touchAction == TouchAction.AutoAttack)
        {
            _touchAction = TouchAction.None;
            StartAutoAttackOnTarget();
        }
        _sheet.Tick();
        TickZonePanel();

        // The typing state is refreshed after the sheet and zone ticks and before chat and the
        // joystick read input.
        MelbedorInput.SetTyping(TypingInTextField());

        TickChat();
        TickSkillPanel();
        TickSocialPanel();
        TickPlayerMenu();
        TickSelfMenu();
        TickPartyHud();
        TickNpc();
        TickAutoTravel();
        TickFollowLeader();
        TickTargetEffects();
        TickNpcPanels();
        TickRankingPanels();
        TickEventPanel();
        TickTrade();
        TickClassAdvance();
        TickPickup();
        TickMount();
        TickMountPanel();
        TickTitlePanel();
        TickPetPanel();
        TickScripturePanel();
        TickChaosPanel();
        TickQuickUse();
        TickJoystick();
        TickSkillBar();
        FlushItemDetailRequests();

        var self = _world != null ? _world.Get(_myEntityId) : null;
        _sheet.RenderPortrait(self);
        var seen = _playerInfo.Visible && _playerInfo.EntityId != 0 && _world != null
            ? _world.Get(_playerInfo.EntityId)
            : null;
        _playerInfo.RenderPortrait(seen);

        // Everything below needs your own entity id. Before it arrives, only panels and portraits
        // are updated.
        if (_myEntityId == 0) return;

        SendPingIfDue();
        SampleBandwidth();

        // TickRevive runs before the death check, so revive handling still happens while you are
        // dead.
        TickRevive(self);
        if (self != null && !self.IsAlive)
        {
            // A corpse does not walk. Cancel any pending click and keep the camera
            // where the body fell.
            CommandMove(null);
            FollowCamera();
            return;
        }

        // Movement comes first and targeting after. The camera goes last, so it follows the
        // position from this frame.
        HandleMovement();
        TickAutoTarget();
        TickDuelFocus();
        TickFocus();
        TickAutoFight();
        HandleTargeting();
        FollowCamera();
    }

    /// <summary>
    /// The camera sits at the clamped focus plus this offset. ClampFocus uses the same value to
    /// work back from the camera to the point on the ground.
    /// </summary>
    private Vector3 FollowOffset => CameraOffset;

    private void FollowCamera()
    {
        if (_world == null || _camera == null) return;
        var self = _world.Get(_myEntityId);
        if (self == null || self.GameObject == null) return;

        MapDefinition definition = null;
        if (MapCatalog.IsLoaded)
            MapCatalog.Current.TryGet(_mapKey, out definition);
        // Refit on every frame from the current map's definition. The definition stays null when
        // the map key is not in the catalog.
        _camera.orthographicSize = FittedOrthoSize(definition);

        var focus = ClampFocus(self.GameObject.transform.position) + FollowOffset;
        // Eases toward the target instead of snapping. At 60 fps the factor is about 0.13, closing
        // roughly 13% of the gap each frame. A frame longer than 0.125 s gives a factor of 1 or
        // more, which Lerp clamps to an instant jump.
        _camera.transform.position = Vector3.Lerp(
            _camera.transform.position, focus, Time.deltaTime * 8f);
    }

    /// <summary>Where the body should end up if it tried to go from
    /// <paramref name="from"/> to <paramref name="to"/>, as resolved by the
    /// current map's grid.</summary>
    private Vector3 ResolveWalls(Vector3 from, Vector3 to)
    {
        if (!MapCatalog.IsLoaded
            || !MapCatalog.Current.TryGet(_mapKey, out var definition)
            || definition.Grid == null)
        {
            // Without a catalog entry or a grid for the current map, the move goes through
            // unblocked.
            return to;
        }

        var (x, z) = definition.Grid.Resolve(from.x, from.z, to.x, to.z);
        // The grid resolves only x and z. The height of the requested target is kept.
        return new Vector3(x, to.y, z);
    }

    /// <summary>Slides the view so its ground footprint stays on the map.</summary>
    private Vector3 ClampFocus(Vector3 focus)
    {
        if (_camera == null || !MapCatalog.IsLoaded
            || !MapCatalog.Current.TryGet(_mapKey, out var definition)
            || definition.Width <= 0 || definition.Height <= 0)
        {
            // Without a camera or a positive map size there is nothing to clamp against, so the
            // focus is returned unchanged.
            return focus;
        }

        // Intersect the view frustum with the ground at every viewport corner.
        var minX = float.MaxValue; var maxX = float.MinValue;
        var minZ = float.MaxValue; var maxZ = float.MinValue;

        Vector3[] corners =
        {
            new(0, 0), new(1, 0), new(0, 1), new(1, 1)
        };
        // The four viewport corners give the edges of the ground area the view covers.
        foreach (var viewport in corners)
        {
            var ray = _camera.ViewportPointToRay(viewport);

            // A ray that does not lean toward the ground cannot be intersected;
            // leave the focus unclamped.
            if (ray.direction.y > -0.05f) return focus;

            // This is the ray start relative to the focus point, which is taken to lie at height
            // 0. Solving displacement.y + t * direction.y = 0 gives the corner's ground point
            // measured from the focus.
            var displacement = ray.origin - _camera.transform.position + FollowOffset;
            // Example: displacement (0, 10, -10) with direction (0, -0.5, 0.5) gives t = 20 and a
            // hit at (0, 0, 0).
            var hit = displacement + ray.direction * (-displacement.y / ray.direction.y);

            if (hit.x < minX) minX = hit.x;
            if (hit.x > maxX) maxX = hit.x;
            if (hit.z < minZ) minZ = hit.z;
            if (hit.z > maxZ) maxZ = hit.z;
        }

        // A view bigger than the map cannot fit, so it sits over the middle of
        // the map on that axis instead.
        focus.x = maxX - minX >= definition.Width
            ? (definition.Width * 0.5f) - ((minX + maxX) * 0.5f)
            : Mathf.Clamp(focus.x, -minX, definition.Width - maxX);
        // The map runs from 0 to Width and from 0 to Height. Clamping the focus between -min and
        // size - max keeps the whole footprint inside. Example: with extents of -10 to 10 on a map
        // 100 wide, focus.x is held in 10..90. On a map 15 wide that 20-unit span cannot fit, so
        // the focus centres at 7.5.
        focus.z = maxZ - minZ >= definition.Height
            ? (definition.Height * 0.5f) - ((minZ + maxZ) * 0.5f)
            : Mathf.Clamp(focus.z, -minZ, definition.Height - maxZ);
        return focus;
    }
}
