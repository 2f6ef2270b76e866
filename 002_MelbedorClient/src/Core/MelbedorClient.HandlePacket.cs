/*
 * Dispatches one server message: a PacketReader is built over the payload, its first byte picks a
 * ServerOpcode case, and that case decodes the rest of the packet and pushes it into client state
 * and views such as the world, skill bar, social lists, shop, storage and mail. Many cases read a
 * header holding a count and then loop that many per-row reads, so rows are consumed strictly in
 * the order the header announces. Reusable page lists (_rosterPage, _friendPage, _applicantPage,
 * _enemyPage) are cleared and refilled by more than one case before being handed over.
 * Time-stamped fields tie later packets to earlier ones, for example the windows that label an EXP
 * gain as coming from a quest or a pill. Opcodes with no case here go to HandleFeaturePacket with
 * the reader already past the opcode byte.
 */
using System;
using System.Collections.Generic;
using LiteNetLib;
using UnityEngine;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Items;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Skills;
using Melbedor.Client.Config;
using Melbedor.Client.Simulation;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Panels;
using Melbedor.Client.View.Social;
using Melbedor.Client.View.World;

namespace Melbedor.Client.Core
{
    public sealed partial class MelbedorClient
    {
        /// <summary>
        /// Decodes exactly one message per call; every case either reads its whole body or hands
        /// the reader on, and then ends with break, so one packet never runs more than one case.
        /// </summary>
        private void HandlePacket(ArraySegment<byte> payload)
        {
            // The reader walks the segment's own backing array from Offset for Count bytes; the
            // null-forgiving operator only silences the compiler about Array.
            var r = new PacketReader(payload.Array!, payload.Offset, payload.Count);
            // The opcode is the first byte, and reading it advances the reader, so every Read call
            // below starts at the packet body.
            switch ((ServerOpcode)r.ReadByte())
            {
                case ServerOpcode.HandshakeResult:
                {
                    // The handshake reply is decoded before anything else changes, since both the
                    // accept and reject paths need its fields.
                    var result = HandshakeResultPacket.Read(ref r);

                    // The reply itself still arrived in plaintext — only now start expecting ciphertext.
                    if (_transport != null) _transport.AcceptPlaintext = false;

                    // A rejected handshake records the reason and outcome and stops, leaving the
                    // entity id, map and zone fields as they were.
                    if (!result.Accepted)
                    {
                        _handshakeRejection = result.Rejection;
                        // -1 marks a rejection here and 1 marks acceptance further down, so the
                        // two outcomes are told apart by sign.
                        _handshakeOutcome = -1;
                        _status = Loc.T("server từ chối: ") + result.Rejection;
                        break;
                    }

                    // Stored before anything else on this path because many later cases pick out
                    // the player's own character by comparing packet entity ids against
                    // _myEntityId.
                    _myEntityId = result.EntityId;
                    RequestVipRefresh();   // quyền lợi + cảnh-báo rớt hạng phải ở ngay lúc vào, không đợi mở tab
                    RequestFirstTopUpRefresh();   // ưu đãi lần đầu nạp — chỉ hiện nút khi còn cờ
                    // The status line joins the translated prefix, the server's display name and
                    // its id in brackets.
                    _status = Loc.T("đang chơi trên ") + result.ServerDisplayName + " (" + result.ServerId + ")";
                    // Authoritative map at login; the name arrives with it so the HUD can label where
                    // we are straight away.
                    _mapKey = result.MapKey;
                    _mapName = result.MapDisplayName;
                    // The zone index from the handshake is the starting value that later
                    // ZoneChanged packets replace.
                    _zoneIndex = result.ZoneIndex;
                    // Kept from the handshake so reconnect handling has the server's grace period
                    // in seconds.
                    _graceSeconds = result.ReconnectGraceSeconds;
                    // Set only after the entity, map and zone fields are filled, so anything
                    // reading the outcome sees them ready.
                    _handshakeOutcome = 1;
                    // Runs last on the accept path, once every handshake field above has been
                    // stored.
                    RefreshGates();
                    break;
                }

                case ServerOpcode.ZoneList:
                {
                    // The header gives the map key, its display name, the current zone index and
                    // how many zone rows follow.
                    var (map, mapName, current, count) = ZoneListPacket.ReadHeader(ref r);
                    // The array is sized by the count the server sent, so an empty zone list gives
                    // a zero-length array and the loop reads nothing.
                    var rows = new ZoneListEntry[count];
                    for (int i = 0; i < rows.Length; i++) rows[i] = ZoneListPacket.ReadZone(ref r);
                    // The whole list goes to the zone board in one call together with the map and
                    // current zone, not row by row.
                    _zoneBoard.Apply(map, mapName, current, rows);
                    break;
                }

                case ServerOpcode.ZoneChanged:
                    // One packet, whatever moved us: walking out and back, or the group-follow pull.
                    ApplyZoneChanged(ZoneChangedPacket.Read(ref r));
                    break;

                case ServerOpcode.TravelRejected:
                {
                    // The rejection carries both the reason code and the zone index it applies to.
                    var rejected = TravelRejectedPacket.Read(ref r);
                    // The server names the zone that refused, so the notice can say "Đầm Sen 1 cần Lv.15"
                    // instead of a bare code. 0 (nothing named) stays bare.
                    ShowNotice(ZoneBoard.Describe(rejected.Reason, rejected.ZoneIndex));
                    // The refusal is stamped with Time.time so the board knows when this zone
                    // turned the player away.
                    _zoneBoard.MarkRejected(rejected.ZoneIndex, Time.time);
                    // Runs after the notice and the board mark, so follow logic reacts to a
                    // rejection that has already been recorded.
                    OnFollowTravelRejected();
                    break;
                }

                case ServerOpcode.Chat:
                {
                    // One broadcast carries channel, sender, target, text, a seen flag, an
                    // optional attached item and the sender's VIP value.
                    var msg = ChatBroadcastPacket.Read(ref r);
                    // Every chat message is logged whatever its channel; the checks below only add
                    // side effects for some channels.
                    _chatLog.Add(msg.Channel, msg.Sender, msg.Target, msg.Text, msg.Seen,
                        msg.HasItem, msg.Item, msg.SenderVip);
                    // Nearby chat is also queued to the speaker so it can be shown near the
                    // speaking character.
                    if (msg.Channel == ChatChannel.Nearby) QueueSpeaker(msg.Sender, msg.Text);
                    // Notice-channel text stays up longer when it is long: an 80-character notice
                    // gets 7 seconds, a 40-character one gets 4, and null text gets 4 because the
                    // null check short-circuits before Length.
                    if (msg.Channel == ChatChannel.Notice) ShowNotice(msg.Text, msg.Text != null && msg.Text.Length > 60 ? 7f : 4f);
                    // Marking read needs the panel to be open and on this very channel; an open
                    // panel on another tab leaves the message unread.
                    if (_chatPanel.Visible && _chatPanel.Showing == msg.Channel)
                        _chatLog.MarkRead(msg.Channel);   // looking at it right now = read
                    break;
                }

                case ServerOpcode.ChatRejected:
                {
                    // The rejection only carries a reason code, which ChatLog turns into notice
                    // text.
                    var rejected = ChatRejectedPacket.Read(ref r);
                    ShowNotice(ChatLog.Describe(rejected.Reason));
                    // Only a Muted rejection puts the unsent text back into the input; other
                    // reasons leave the draft as it is.
                    if (rejected.Reason == ChatRejection.Muted) _chatPanel.RestoreDraft();
                    break;
                }

                case ServerOpcode.SkillList:
                {
                    // The skill count comes out as a byte, so one list holds at most 255 skills.
                    var header = SkillListPacket.ReadHeader(ref r, out byte count);
                    // Skill points come from the header and are stored before the per-skill rows
                    // are read.
                    _skillPoints = header.SkillPoints;
                    // The list is the full set of learned skills: clearing first drops any skill
                    // missing from this packet.
                    _learnedSkills.Clear();
                    for (int i = 0; i < count; i++)
                    {
                        SkillListPacket.ReadSkill(ref r, out int skillId, out byte level);
                        // A repeated skill id in one packet simply overwrites the level stored for
                        // it before.
                        _learnedSkills[skillId] = level;
                    }
                    // The bar and the board are rebuilt only after the learned-skill map is
                    // complete.
                    FillSkillBar();
                    RebuildSkillBoard();
                    break;
                }

                case ServerOpcode.SkillBar:
                {
                    // The bar always has ten slots; Read fills them and its return value says
                    // whether the server held a saved bar.
                    var slots = new int[10];
                    bool has = SkillBarPacket.Read(ref r, slots);
                    // Three outcomes: a pending class switch takes the loaded slots once,
                    // otherwise a bar the player already arranged wins and is sent back, otherwise
                    // the server's saved bar is restored.
                    if (_skillBarClassSwitch)            // loaded the new class's slots → show & re-save
                    {
                        _skillBarClassSwitch = false;
                        // When the server had no saved bar for the new class, null is passed
                        // instead of the empty slot array.
                        _skillBar.SwitchClass(has ? slots : null);
                    }
                    else if (_skillBar.PlayerHasAssigned) SendSkillBar();
                    else if (has) _skillBar.Restore(slots);
                    break;
                }

                case ServerOpcode.SkillRejected:
                {
                    // A skill rejection names the skill id and a reason code.
                    var rejected = SkillRejectedPacket.Read(ref r);
                    // Only rejections of casts that auto-fight itself sent are filtered; a
                    // rejected manual cast always reaches the notice.
                    if (_autoFight.Active && _autoFight.SentByAuto(rejected.SkillId, Time.time))
                    {
                        _autoFight.NoteRejected(rejected.SkillId, Time.time);   // searches the next rung instead of shouting
                        // For auto-fight casts these four reasons end silently after NoteRejected,
                        // e.g. an auto cast refused for NotEnoughMana shows nothing; any other
                        // reason still shows its notice.
                        if (rejected.Reason == SkillRejection.NotLearned || rejected.Reason == SkillRejection.NotEnoughMana
                            || rejected.Reason == SkillRejection.WrongTarget || rejected.Reason == SkillRejection.OutOfRange) break;
                    }
                    ShowNotice(DescribeSkill(rejected.Reason));
                    break;
                }

                case ServerOpcode.SkillCast:
                    // Decoding and applying happen in one step; OnSkillCast holds the cast-start
                    // handling.
                    OnSkillCast(SkillCastPacket.Read(ref r));
                    break;

                case ServerOpcode.SkillResult:
                {
                    // The header names caster, skill, level and how many target records follow.
                    var header = SkillResultPacket.ReadHeader(ref r);
                    // The cast ends before the swing animation is played on the same caster.
                    EndCast(header.CasterEntityId);
                    _world.PlayAction(header.CasterEntityId, CharacterState.Skill, SwingSeconds);

                    // One packet can hit several bodies; the animation happens once, but the hit numbers
                    // and the effect go onto every body in it.
                    var targets = new List<EntityView>(header.TargetCount);
                    // Each target record is read in full even if the entity is not present on this
                    // client, keeping the reader aligned with the next record.
                    for (int i = 0; i < header.TargetCount; i++)
                    {
                        SkillResultPacket.ReadTarget(ref r, out int targetId, out int damage,
                                                     out int hpAfter, out bool killed, out AttackFlags skillFlags);
                        targets.Add(_world.Get(targetId));
                        // Health is set from the server's after-hit value rather than by
                        // subtracting the damage on the client.
                        _world.ApplyHp(targetId, hpAfter);
                        // Auto-fight is told about every hit in the packet, whoever cast it.
                        NoteAutoFightHit(header.CasterEntityId, targetId, skillFlags);
                        // Own life is tracked from every hit on the player, including the killing
                        // one, where hpAfter is 0 and false is passed.
                        if (targetId == _myEntityId) TrackOwnLife(hpAfter > 0);
                        // Only a hit the player survives registers the caster as the one who hit
                        // them.
                        if (targetId == _myEntityId && hpAfter > 0) NoteHitBy(header.CasterEntityId);
                        var skillTarget = _world.Get(targetId);
                        ShowHitNumber(header.CasterEntityId, skillTarget, damage, skillFlags);
                        // Died? The quest counts the kill — mine only.
                        if (killed && header.CasterEntityId == _myEntityId) RememberKill(skillTarget);
                    }
                    // The effect plays only when the skill catalog is loaded and knows the skill;
                    // health and hit numbers above are applied either way.
                    if (SkillCatalogs.Skills != null && SkillCatalogs.Skills.TryGet(header.SkillId, out var skill))
                        _skillEffects.Play(skill.At(header.SkillLevel), _world.Get(header.CasterEntityId), targets, transform);
                    // Cooldown from the definition we already have — the server sends none. Mine alone:
                    // another player's cast must not grey out my bar.
                    if (header.CasterEntityId == _myEntityId && SkillCatalogs.Skills != null
                        && SkillCatalogs.Skills.TryGet(header.SkillId, out var usedDef)
                        && usedDef.At(header.SkillLevel) is { } usedLevel)
                        _skillBar.StartCooldown(SkillCatalogs.Skills, header.SkillId, Time.time, (float)usedLevel.CooldownSeconds);
                    break;
                }

                case ServerOpcode.Pong:
                    // The echoed value is read and dropped; the round trip uses only the client's
                    // own clock.
                    r.ReadLong();   // the server's echoed timestamp — not what the round trip is made of
                    // A negative _pingSentAt means no ping is outstanding, so a pong arriving
                    // without one is ignored.
                    if (_pingSentAt >= 0f)
                    {
                        // Our clock, both ends: when this one left, when its echo came back.
                        _rttMs = Mathf.RoundToInt((Time.realtimeSinceStartup - _pingSentAt) * 1000f);
                        _moveTrail.SetRoundTrip(_rttMs);
                        // Reset to -1 so a second pong for the same ping does not overwrite the
                        // measurement.
                        _pingSentAt = -1f;
                    }
                    break;

                case ServerOpcode.EntitySpawn:
                {
                    var snapshot = EntitySpawnPacket.Read(ref r);
                    // The old view is fetched before Spawn replaces it, so the role comparison
                    // below uses the role held before this snapshot.
                    var before = snapshot.EntityId == _myEntityId ? _world.Get(_myEntityId) : null;
                    // Without an earlier view the role is taken as 0, and the before != null
                    // checks below keep a first spawn from counting as a role change.
                    ushort roleBefore = before?.Role.Value ?? 0;

                    // Spawn returns the view built from the snapshot; every branch below works on
                    // that view.
                    var spawned = _world.Spawn(snapshot);
                    // Only the player's own avatar is warmed up, and only when it has one.
                    if (snapshot.EntityId == _myEntityId && spawned.Avatar != null) spawned.Avatar.WarmUp();
                    if (snapshot.EntityId == _myEntityId)
                    {
                        // The player's local position is snapped to the server's position on every
                        // own spawn.
                        SnapToServer(spawned.ServerPosition);
                        // The bar is filled when it was waiting for the player's data or when the
                        // role changed between the old and new view.
                        if (_skillBarWaitsForMe || (before != null && spawned.Role.Value != roleBefore)) FillSkillBar();   // knew the role only now
                        if (before != null && spawned.Role.Value != roleBefore)
                        {
                            // RoleKey becomes an empty string when the id catalog is not loaded or
                            // the role is none; otherwise it is the catalog key of the new role.
                            RoleKey = Melbedor.Shared.Ids.IdCatalog.IsLoaded && !spawned.Role.IsNone
                                ? Melbedor.Shared.Ids.IdCatalog.Current.Roles.KeyOf(spawned.Role) : "";
                            RebuildSkillBoard();      // advanced: the windows offer the new branch
                        }
                    }
                    break;
                }

                case ServerOpcode.EntityDespawn:
                {
                    // The despawn carries the entity id and a reason that is passed to the world
                    // as is.
                    var id = EntityDespawnPacket.Read(ref r);
                    // The target is cleared before the entity leaves the world, so nothing keeps
                    // pointing at an id that is gone.
                    if (id.EntityId == _targetEntityId)
                    {
                        _targetEntityId = 0;
                        _chaseTarget = false;    // nothing named now — don't walk to the last stop either
                    }
                    // The reason goes to the world together with the id, unchanged.
                    _world.Despawn(id.EntityId, id.Reason);
                    break;
                }

                case ServerOpcode.EntityState:
                {
                    var state = EntityStatePacket.Read(ref r);
                    // The world view takes the state first, then Reconcile compares it for
                    // prediction.
                    _world.ApplyState(state);
                    Reconcile(state);
                    break;
                }

                case ServerOpcode.EntityStateBatch:
                {
                    // A zone's whole crowd in one packet per server tick — the shared stamp goes in once.
                    var (timestamp, count) = EntityStateBatchPacket.ReadHeader(ref r);
                    for (int i = 0; i < count; i++)
                    {
                        // Every entity in the batch gets the same world-then-reconcile order as a
                        // single EntityState packet.
                        var state = EntityStateBatchPacket.ReadEntity(ref r, timestamp);
                        _world.ApplyState(state);
                        Reconcile(state);
                    }
                    break;
                }

                case ServerOpcode.StatChanged:
                    ApplyStats(StatChangedPacket.Read(ref r));
                    break;

                case ServerOpcode.StatChangedBatch:
                {
                    // The header is only the number of entity stat records that follow.
                    int n = StatChangedBatchPacket.ReadHeader(ref r);
                    // Each record takes the same path as a single StatChanged packet.
                    for (int i = 0; i < n; i++) ApplyStats(StatChangedBatchPacket.ReadEntity(ref r));
                    break;
                }

                case ServerOpcode.ExperienceChanged:
                {
                    var xp = ExperienceChangedPacket.Read(ref r);
                    // EXP packets for other entities are dropped before anything is stored.
                    if (xp.EntityId != _myEntityId) break;
                    _experience = xp.Experience;
                    _experienceRequired = xp.Required;
                    // A level-up shows the flash and the floating text instead of the gain line,
                    // so the amount gained in that packet is not listed.
                    if (xp.LeveledUp)
                    {
                        // The level-up flash lasts three seconds from now.
                        _levelUpFlashUntil = Time.time + 3f;
                        // The floating text is anchored 0.6 units above the player's object, and
                        // is skipped when the world, the player or its GameObject is missing.
                        var you = _world != null ? _world.Get(_myEntityId) : null;
                        if (you != null && you.GameObject != null)
                            _floating.Add(you.GameObject.transform.position + Vector3.up * 0.6f,
                                          Loc.T("LÊN CẤP ") + xp.Level + "!", LevelUpPop, Time.time);
                    }
                    else if (xp.Gained > 0)
                    {
                        // The number never says where it came from; a quest hand-in or a pill just
                        // before it is what labels it.
                        bool quest = Time.time < _questRewardExpectedUntil;
                        // A quest window takes priority over a pill window: when both are open the
                        // gain is labelled as the quest's and the pill window stays open.
                        bool pill = !quest && Time.time < _pillExpExpectedUntil;
                        // Example: 1,500 EXP gained inside the quest window gives "+" plus the
                        // formatted amount, " EXP" and the quest tag.
                        _gains.Add("+" + Money.Format(xp.Gained) + " EXP" + (quest ? Loc.T(" (nhiệm vụ)") : pill ? Loc.T(" (đan)") : ""), GainFeed.Experience, Time.time);
                        // A used window is closed by setting it to 0, so only one gain is labelled
                        // by each hand-in or pill.
                        if (quest) _questRewardExpectedUntil = 0f;
                        if (pill) _pillExpExpectedUntil = 0f;
                    }
                    break;
                }

                case ServerOpcode.AttackResult:
                {
                    var attack = AttackResultPacket.Read(ref r);
                    // The attack is applied to the world before the swing plays and before the hit
                    // number is shown.
                    _world.ApplyAttack(attack);
                    _world.PlayAction(attack.AttackerEntityId, CharacterState.Attack, SwingSeconds);
                    // Combat mode is held for six seconds after any exchange in which the player
                    // hits or is hit.
                    if (attack.AttackerEntityId == _myEntityId || attack.TargetEntityId == _myEntityId)
                        _combatUntil = Time.time + 6f;   // refreshed by every exchange

                    var hurt = _world.Get(attack.TargetEntityId);
                    // The hit number uses the attack's own damage and flags on the view of the
                    // target named in the packet.
                    ShowHitNumber(attack.AttackerEntityId, hurt, attack.Damage, attack.Flags);

                    // The kill counts the target the hit named, not the chase variable.
                    if (attack.Killed && attack.AttackerEntityId == _myEntityId)
                        RememberKill(hurt);
                    // Auto-fight hears about every attack, not only the player's own.
                    NoteAutoFightHit(attack.AttackerEntityId, attack.TargetEntityId, attack.Flags);

                    // Own life is tracked from every hit on the player, so a killing blow reports
                    // false.
                    if (attack.TargetEntityId == _myEntityId) TrackOwnLife(attack.TargetHpAfter > 0);
                    if (attack.TargetEntityId == _myEntityId && attack.TargetHpAfter > 0)
                        NoteHitBy(attack.AttackerEntityId);   // only a hit I survived turns me on the hitter
                    break;
                }

                case ServerOpcode.CharacterStats:
                {
                    var stats = CharacterStatsPacket.Read(ref r);
                    // Stats of other entities are ignored; only the player's own sheet is kept
                    // here.
                    if (stats.EntityId == _myEntityId)
                    {
                        // Called before _myStats is replaced, so the previous stats are still in
                        // the field while it runs.
                        ObservePowerChange(stats);
                        _myStats = stats;
                        // The flag separates real stats from the field's default before the first
                        // packet arrives.
                        _hasMyStats = true;
                        _sheet.ApplyStats(stats);
                    }
                    break;
                }

                case ServerOpcode.ItemDetail:
                {
                    // Item details come both from the player's own items and from inspecting
                    // someone else.
                    var detail = ItemDetailPacket.Read(ref r);
                    // An inspect reply belongs to the other character's sheet — don't let it overwrite
                    // what I'm comparing against right now.
                    if (detail.Inspect) _playerInfo.ApplyDetail(detail);
                    else _sheet.ApplyDetail(detail);
                    break;
                }

                case ServerOpcode.InventorySnapshot:
                {
                    // bagCount is the bag's size; slotCount is how many slot records follow, which
                    // can be fewer because empty slots are not sent.
                    var (bagCount, slotCount, gold, gems) = InventorySnapshotPacket.ReadHeader(ref r);
                    // Slots not named in the packet stay null in the new bag array.
                    var bag = new SlotView[bagCount];
                    for (int i = 0; i < slotCount; i++)
                    {
                        var (index, kind, id, quantity, refine, gem) = InventorySnapshotPacket.ReadSlot(ref r);
                        // Every slot is read even when dropped: with a bag of 40, a record for
                        // index 45 is read and discarded so the reader stays aligned.
                        if (index < bag.Length) bag[index] = ToSlotView((index, kind, id, quantity, refine, gem));
                    }
                    int wornCount = InventorySnapshotPacket.ReadEquipCount(ref r);
                    // The worn array is sized by the item catalog's slot count when loaded,
                    // otherwise by the number of worn records sent.
                    var worn = new SlotView[ItemCatalog.IsLoaded ? ItemCatalog.Current.SlotCount : wornCount];
                    for (int i = 0; i < wornCount; i++)
                    {
                        var (index, kind, id, quantity, refine, gem) = InventorySnapshotPacket.ReadSlot(ref r);
                        // Worn records past the array's length are read and discarded, the same as
                        // bag records.
                        if (index < worn.Length) worn[index] = ToSlotView((index, kind, id, quantity, refine, gem));
                    }
                    // Compared against what we already hold, before the swap.
                    string broke = JustBroke(_worn, worn);
                    // Bag and worn arrays are swapped whole, never patched slot by slot.
                    _bag = bag;
                    _worn = worn;
                    if (broke != null) ShowNotice(broke + Loc.T(" đã gãy — không còn cộng chỉ số. Sửa ở Thợ Rèn."));
                    _sheet.ApplyGold(gold);
                    _sheet.ApplyGems(gems);
                    // Gold gains show only from the second snapshot on and only when gold rose:
                    // 1,000 to 1,250 lists +250, while a drop adds nothing.
                    if (_goldKnown && gold > _myGold)
                        _gains.Add("+" + Money.Format(gold - _myGold) + Loc.T(" vàng"), GainFeed.Gold, Time.time);
                    // Marked known after the comparison so the first snapshot of a session never
                    // counts as a gain.
                    _goldKnown = true;
                    _myGold = gold;
                    _myGems = gems;
                    // Everything that shows inventory is refreshed after the new arrays and gold
                    // are stored.
                    _sheet.InvalidateDetail();
                    _shop.InventoryChanged();
                    _smith.InventoryChanged();
                    _questPanel.Refresh();
                    // An open dialog re-reads its rows: what the bag holds changes them.
                    if (_npcDialog.Visible) _npcDialog.Refresh(BuildNpcRows(_npcDialog.Npc));
                    break;
                }

                case ServerOpcode.AttackRejected:
                    // The rejection's reason is turned into notice text; nothing else changes.
                    ShowNotice(Describe(AttackRejectedPacket.Read(ref r).Reason));
                    break;

                case ServerOpcode.EquipRejected:
                    ShowNotice(Describe(EquipRejectedPacket.Read(ref r).Reason));
                    break;

                case ServerOpcode.LootPile:
                {
                    // The header gives the pile id, its X and Y position and how many entries
                    // follow.
                    var pile = LootPilePacket.ReadHeader(ref r);
                    var view = new GroundPile { Id = pile.PileId, X = pile.X, Y = pile.Y };
                    for (int i = 0; i < pile.Count; i++)
                    {
                        var (kind, itemId, quantity) = LootPilePacket.ReadEntry(ref r);
                        // Each entry keeps its kind, item id and quantity as sent.
                        view.Entries.Add(new GroundLootEntry { Kind = kind, ItemId = itemId, Quantity = quantity });
                    }
                    // The finished pile is handed over in one call after all its entries are read.
                    _groundLoot.Apply(view);
                    break;
                }

                case ServerOpcode.LootPileGone:
                    // Piles are removed by id alone.
                    _groundLoot.Remove(LootPileGonePacket.Read(ref r).PileId);
                    break;

                case ServerOpcode.PickupRejected:
                    // Pickup failures only produce a notice.
                    ShowNotice(DescribePickup(PickupRejectedPacket.Read(ref r).Reason));
                    break;

                case ServerOpcode.PartyState:
                {
                    // The header names the party and how many member records follow.
                    var party = PartyStatePacket.ReadHeader(ref r);
                    // BeginParty runs first with the party id, then each member is added in packet
                    // order.
                    _social.BeginParty(party.PartyId);
                    for (int i = 0; i < party.MemberCount; i++)
                    {
                        // Each member carries level, health and mana with their maxima, whether
                        // they are in the same zone, and their map key and zone index.
                        var (entityId, who, rank, level, hp, maxHp, mp, maxMp, sameZone, map, idx) = PartyStatePacket.ReadMember(ref r);
                        _social.AddPartyMember(new PartyMemberView
                        {
                            EntityId = entityId, Name = who, Rank = rank, Level = level, Hp = hp, MaxHp = maxHp,
                            Mp = mp, MaxMp = maxMp, SameZone = sameZone, MapKey = map, ZoneIndex = idx
                        });
                    }
                    break;
                }

                case ServerOpcode.TradeInvite:
                {
                    var invite = TradeInvitePacket.Read(ref r);
                    // The invite becomes a mailbox entry carrying a TradeInvite action and the
                    // inviter's name, plus a short on-screen notice.
                    _notices.Add(Loc.T("Lời mời giao dịch"), invite.FromName + Loc.T(" muốn giao dịch với bạn."),
                        NoticeBoard.Action.TradeInvite, invite.FromName);
                    ShowNotice(invite.FromName + Loc.T(" muốn giao dịch — mở hộp thư để trả lời."));
                    break;
                }

                case ServerOpcode.TradeState:
                    _trade.Apply(TradeStatePacket.Read(ref r));
                    break;

                case ServerOpcode.TradeClosed:
                {
                    var closed = TradeClosedPacket.Read(ref r);
                    // The trade view is told the server closed it before the reason is shown.
                    _trade.ServerClosed();
                    // The closing text uses the reason, a detail value and the partner's name from
                    // the packet.
                    ShowNotice(TradeText.Closed(closed.Reason, closed.Detail, closed.PartnerName));
                    break;
                }

                case ServerOpcode.TradeRejected:
                {
                    var rejected = TradeRejectedPacket.Read(ref r);
                    // The existing comment covers the button; the notice is built from the reason
                    // and subject.
                    _trade.Rejected();              // frees the button
                    ShowNotice(TradeText.Rejected(rejected.Reason, rejected.Subject));
                    break;
                }

                case ServerOpcode.DuelInvite:
                {
                    var invite = DuelInvitePacket.Read(ref r);
                    // The duel invite goes to the mailbox with a DuelInvite action and the
                    // challenger's name, then a short notice points the player there.
                    _notices.Add(Loc.T("Lời khiêu chiến"), invite.FromName +
                        Loc.T(" khiêu chiến bạn. Đồng ý thì hai người đánh nhau được ") + Loc.T("tới khi một bên còn 1 máu."),
                        NoticeBoard.Action.DuelInvite, invite.FromName);
                    ShowNotice(invite.FromName + Loc.T(" khiêu chiến bạn — mở hộp thư để trả lời."));
                    break;
                }

                case ServerOpcode.DuelStarted:
                {
                    var duel = DuelStartedPacket.Read(ref r);
                    // Auto-fight is stopped before the duel's target is pinned.
                    _autoFight.Stop();   // the duel's rules beat ours
                    _duelOpponentId = duel.OpponentEntityId;
                    // A null opponent name is stored as empty so later string joins never see
                    // null.
                    _duelOpponentName = duel.OpponentName ?? "";
                    // The end time is this frame's Time.time plus the duel length in seconds.
                    _duelEndsAt = Time.time + duel.Seconds;
                    _targetEntityId = duel.OpponentEntityId;   // the pinned frame: his hp, level and walk
                    // Pinning keeps the opponent as the target frame for the duel.
                    _targetPinned = true;
                    ShowNotice(Loc.T("Bắt đầu khiêu chiến với ") + _duelOpponentName + "!");
                    break;
                }

                case ServerOpcode.DuelEnded:
                {
                    var ended = DuelEndedPacket.Read(ref r);
                    // The duel is over — stop swinging at the former opponent.
                    if (_duelAutoAttackTarget == _duelOpponentId) _duelAutoAttackTarget = 0;
                    // Only the chase toward the opponent is stopped; the target id itself is left
                    // as it is.
                    if (_targetEntityId == _duelOpponentId) _chaseTarget = false;
                    _duelOpponentId = 0;
                    _duelOpponentName = "";
                    // Cooldowns are reset only when the server reports a refill.
                    if (ended.Refilled) _skillBar.ResetCooldowns();
                    // The end text is built from the result, the reason and the opponent's name in
                    // the packet.
                    ShowNotice(DuelText.Ended(ended.Result, ended.Reason, ended.OpponentName));
                    break;
                }

                case ServerOpcode.DuelRejected:
                {
                    var rejected = DuelRejectedPacket.Read(ref r);
                    // Duel rejections only show a notice built from reason and subject.
                    ShowNotice(DuelText.Rejected(rejected.Reason, rejected.Subject));
                    break;
                }

                case ServerOpcode.PartyInvite:
                {
                    var invite = PartyInvitePacket.Read(ref r);
                    // With auto-party on, the invite is accepted without asking, unless the player
                    // is already in a party.
                    if (AutoPartyOn)
                    {
                        // Already in a team: answering would drop me from it.
                        if (_social.Party.Count != 0) break;
                        // The accept is sent with an empty name.
                        SendPartyIntent(PartyAction.Accept, "");
                        // The auto-accept still tells the player whose invite was taken.
                        ShowNotice(Loc.T("Tự nhận lời mời tổ đội của ") + invite.FromName + ".");
                        break;
                    }
                    // The manual path stores the invite and adds a mailbox entry; unlike trade and
                    // duel invites it shows no extra notice.
                    _social.SetPartyInvite(invite.FromName);
                    _notices.Add(Loc.T("Lời mời vào tổ đội"), invite.FromName + Loc.T(" rủ bạn lập tổ đội."),
                        NoticeBoard.Action.PartyInvite, invite.FromName);
                    break;
                }

                case ServerOpcode.PartyRejected:
                    // The text depends on the reason, the last party action sent and whether the
                    // player currently has party members.
                    ShowNotice(SocialText.Describe(PartyRejectedPacket.Read(ref r).Reason, _lastPartyAction, _social.Party.Count > 0));
                    break;

                case ServerOpcode.GuildState:
                {
                    var guild = GuildStatePacket.Read(ref r);
                    // The guild state is split into two calls: identity and membership first, then
                    // the economy fields.
                    _social.SetGuild(guild.GuildId, guild.GuildName, guild.GuildLevel, guild.Rank, guild.MemberCount, guild.Motto);
                    _social.SetGuildEconomy(guild.Fund, guild.Icon, guild.Contribution, guild.ContributedTotal, guild.DonatedToday);
                    break;
                }

                case ServerOpcode.GuildInvite:
                {
                    var invite = GuildInvitePacket.Read(ref r);
                    _social.SetGuildInvite(invite.FromName, invite.GuildName);
                    _notices.Add(Loc.T("Lời mời vào bang"), invite.FromName + Loc.T(" mời bạn vào bang \"") + invite.GuildName + "\".",
                        NoticeBoard.Action.GuildInvite, invite.FromName);
                    ShowNotice(invite.FromName + Loc.T(" mời bạn vào bang ") + invite.GuildName);
                    break;
                }

                case ServerOpcode.GuildRejected:
                    ShowNotice(SocialText.Describe(GuildRejectedPacket.Read(ref r).Reason));
                    break;

                case ServerOpcode.GuildRoster:
                {
                    var roster = GuildRosterPacket.ReadHeader(ref r);
                    // The shared roster list is cleared and refilled per page; the same list is
                    // reused by GuildProfile.
                    _rosterPage.Clear();
                    for (int i = 0; i < roster.Count; i++)
                    {
                        // Contribution comes through an out parameter next to the tuple fields.
                        var (name, rank, level, online, ago) = GuildRosterPacket.ReadMember(ref r, out long contribution);
                        _rosterPage.Add(new GuildMemberView { Name = name, Rank = rank, Level = level, Online = online, OfflineMinutes = ago, Contributed = contribution });
                    }
                    // The page number goes with the rows so the view knows which page they fill.
                    _social.ApplyRosterPage(roster.Page, _rosterPage);
                    break;
                }

                case ServerOpcode.GuildList:
                {
                    var list = GuildListPacket.ReadHeader(ref r);
                    // The list is reused per page and handed over whole after all rows are read.
                    _guildListPage.Clear();
                    for (int i = 0; i < list.Count; i++)
                    {
                        // Icon and faction come through out parameters next to the tuple.
                        var (name, lv, members, capacity, president, applied) = GuildListPacket.ReadGuild(ref r, out int icon, out string faction);
                        _guildListPage.Add(new GuildListRow { Name = name, Level = lv, MemberCount = members, Capacity = capacity, President = president, Applied = applied, Icon = icon, Faction = faction });
                    }
                    _social.ApplyGuildListPage(list.Page, _guildListPage);
                    break;
                }

                case ServerOpcode.FriendList:
                {
                    var friends = FriendListPacket.ReadHeader(ref r);
                    // _friendPage is shared with FriendRequests; each packet clears it before
                    // filling.
                    _friendPage.Clear();
                    for (int i = 0; i < friends.Count; i++)
                    {
                        var (name, lv, cls, online, ago) = FriendListPacket.ReadFriend(ref r);
                        _friendPage.Add(new FriendView { Name = name, Level = lv, ClassName = cls, Online = online, Minutes = ago });
                    }
                    _social.ApplyFriendPage(friends.Page, _friendPage);
                    break;
                }

                case ServerOpcode.FriendRequests:
                {
                    var requests = FriendRequestsPacket.ReadHeader(ref r);
                    // Request rows reuse the friend view type; Online stays at its default and
                    // Minutes holds the waiting time.
                    _friendPage.Clear();
                    for (int i = 0; i < requests.Count; i++)
                    {
                        var (name, lv, cls, waited) = FriendRequestsPacket.ReadRequest(ref r);
                        _friendPage.Add(new FriendView { Name = name, Level = lv, ClassName = cls, Minutes = waited });
                    }
                    // The Incoming flag tells the view whether these are requests received or
                    // requests sent.
                    _social.ApplyFriendInvitePage(requests.Page, requests.Incoming, _friendPage);
                    break;
                }

                case ServerOpcode.FriendRejected:
                {
                    var rejected = FriendRejectedPacket.Read(ref r);
                    ShowNotice(DescribeFriend(rejected.Reason));
                    break;
                }

                case ServerOpcode.ShopContents:
                {
                    var shop = ShopContentsPacket.Read(ref r);
                    // Shop contents can arrive in more than one packet; when Add reports false
                    // nothing opens, and when true, merged holds the shop to show.
                    if (!_shopPages.Add(shop, out var merged)) break;
                    // The title is the NPC's display name when the NPC catalog is loaded and knows
                    // the key, otherwise a generic shop label.
                    var npcName = Melbedor.Shared.Npcs.NpcCatalog.IsLoaded && Melbedor.Shared.Npcs.NpcCatalog.Current.TryGet(merged.NpcKey, out var npc)
                        ? npc.DisplayName : Loc.T("Cửa hàng");
                    // The gates, mirrored from the server: a weapon or armour it would refuse to equip.
                    // Null until the catalog is loaded; the shop then skips the refinement rather
                    // than guessing.
                    System.Func<Melbedor.Shared.Ids.WeaponType, bool> canHold = null;
                    System.Func<ItemDefinition, bool> fitsArmour = null;
                    // Both filters stay null when the player's view is missing or the id catalog
                    // is not loaded.
                    var you = _world != null ? _world.Get(_myEntityId) : null;
                    if (you != null && Melbedor.Shared.Ids.IdCatalog.IsLoaded)
                    {
                        // Role and base class are copied into locals, so the lambdas use the
                        // values as they were when this packet arrived.
                        var role = you.Role;
                        var baseClass = you.BaseClass;
                        // Built once per packet — the shelf asks this per item.
                        canHold = weapon => Melbedor.Shared.Ids.IdCatalog.Current.CanHoldWeapon(role, baseClass, weapon);
                        // Armour without a type fits every class; otherwise the type decides
                        // against the player's base class.
                        fitsArmour = armour => armour.Type == null
                            || armour.Type.Allows(Melbedor.Shared.Ids.IdCatalog.Current, baseClass);
                    }
                    _shop.Open(merged, npcName, canHold, fitsArmour);
                    break;
                }

                case ServerOpcode.BuybackList:
                    // The buyback list is decoded and handed to the shop in one step.
                    _shop.SetBuyback(BuybackListPacket.Read(ref r));
                    break;

                case ServerOpcode.StorageSnapshot:
                {
                    // The header gives a rejection reason, the storage capacity and how many
                    // filled slot records follow.
                    var (reason, capacity, count) = StorageSnapshotPacket.ReadHeader(ref r);
                    // Storage slots use the same slot record format as the bag, read with the
                    // inventory reader.
                    var items = new SlotView[capacity];
                    for (int i = 0; i < count; i++)
                    {
                        var (index, kind, id, quantity, refine, gem) = InventorySnapshotPacket.ReadSlot(ref r);
                        // Records with an index past the capacity are read and discarded.
                        if (index < items.Length) items[index] = ToSlotView((index, kind, id, quantity, refine, gem));
                    }
                    // Any rejection other than None shows its text, even when the snapshot is not
                    // displayed.
                    if (reason != StorageRejection.None) ShowNotice(StorageTexts.Of(reason));
                    // Only shown when the panel is open or we asked for it; an unsolicited snapshot
                    // must not pop the panel open.
                    bool viaPanels = _storage.Visible || _storageAsked;
                    // Cleared on every snapshot, including Busy and unsolicited ones, so one
                    // request opens at most one snapshot.
                    _storageAsked = false;
                    // A Busy rejection closes the panel whether or not it was asked for, and
                    // before the visibility check.
                    if (reason == StorageRejection.Busy) { _storage.Close(); break; }
                    if (!viaPanels) break;
                    // The title is the name of the NPC the panels were opened at, or empty when
                    // none is stored.
                    _storage.Apply(items, _npcAtPanels != null ? _npcAtPanels.DisplayName : "");
                    break;
                }

                case ServerOpcode.DailyGiftState:
                    ApplyDailyGiftState(DailyGiftStatePacket.Read(ref r));
                    break;

                case ServerOpcode.MountState:
                    ApplyMountState(MountStatePacket.Read(ref r));
                    break;

                case ServerOpcode.VipState:
                    ApplyVipState(VipStatePacket.Read(ref r));
                    break;

                case ServerOpcode.ChaosState:
                    ApplyChaosState(ChaosStatePacket.Read(ref r));
                    break;

                case ServerOpcode.PetState:
                    ApplyPetState(PetStatePacket.Read(ref r));
                    break;

                case ServerOpcode.EntityPet:
                {
                    var snapshot = EntityPetPacket.Read(ref r);
                    // The pet's sprite, name and quality are set on the entity's view.
                    _world.SetPet(snapshot.EntityId, snapshot.Sprite, snapshot.Name, snapshot.Quality);
                    break;
                }

                case ServerOpcode.EffectDamage:
                {
                    var dot = EffectDamagePacket.Read(ref r);
                    // Effect damage sets health from the server's after value, like a hit.
                    _world.ApplyHp(dot.TargetEntityId, dot.TargetHpAfter);
                    // Effect hits show their numbers with flags 0, so none of a normal hit's flags
                    // apply.
                    ShowHitNumber(dot.SourceEntityId, _world.Get(dot.TargetEntityId), dot.Damage, 0);
                    break;
                }

                case ServerOpcode.PetStrike:
                    ApplyPetStrike(PetStrikePacket.Read(ref r));
                    break;

                case ServerOpcode.TitleState:
                    ApplyTitleState(TitleStatePacket.Read(ref r));
                    break;

                case ServerOpcode.EntityTitle:
                {
                    var snapshot = EntityTitlePacket.Read(ref r);
                    // Titles are set on the entity's view by id.
                    _world.SetTitle(snapshot.EntityId, snapshot.Title);
                    break;
                }

                case ServerOpcode.EntityMount:
                {
                    var snapshot = EntityMountPacket.Read(ref r);
                    // Mounts are set on the entity's view by id.
                    _world.SetMount(snapshot.EntityId, snapshot.Mount);
                    break;
                }

                case ServerOpcode.ExpBoost:
                {
                    var boost = ExpBoostPacket.Read(ref r);
                    // The boost packet sets remaining seconds and multiplier together.
                    _effectBar.SetExpBoost(boost.SecondsLeft, boost.Multiplier);
                    break;
                }

                case ServerOpcode.DamageBoost:
                {
                    var boost = DamageBoostPacket.Read(ref r);
                    // Same shape as the EXP boost, on the damage slot of the effect bar.
                    _effectBar.SetDamageBoost(boost.SecondsLeft, boost.Multiplier);
                    break;
                }

                case ServerOpcode.ShopRejected:
                {
                    var rejected = ShopRejectedPacket.Read(ref r);
                    // Shop rejections only show a notice.
                    ShowNotice(Melbedor.Client.View.Panels.NpcFunctionText.ShopRejected(rejected.Reason));
                    break;
                }

                case ServerOpcode.BlacksmithQuote:
                    // A quote is decoded and handed to the blacksmith panel.
                    _smith.Apply(BlacksmithQuotePacket.Read(ref r));
                    break;

                case ServerOpcode.BlacksmithResult:
                {
                    var result = BlacksmithResultPacket.Read(ref r);
                    // A successful dismantle with a pending note shows that note instead of the generic line.
                    if (result.Action == BlacksmithAction.Dismantle
                        && result.Reason == BlacksmithRejection.Ok && !string.IsNullOrEmpty(_dismantleNotice))
                    {
                        ShowNotice(_dismantleNotice);
                        _dismantleNotice = null;
                    }
                    else ShowNotice(result.Reason != BlacksmithRejection.Ok
                        ? Melbedor.Client.View.Panels.NpcFunctionText.BlacksmithRejected(result.Reason)
                        : Melbedor.Client.View.Panels.NpcFunctionText.BlacksmithDone(result.Action, result.GemLevel));
                    break;
                }

                case ServerOpcode.Leaderboard:
                    // Leaderboard data goes straight to the leaderboard view.
                    _leaderboard.Apply(LeaderboardPacket.Read(ref r));
                    break;

                case ServerOpcode.EffectChanged:
                    // Effect changes replace the player's effect bar contents.
                    _effectBar.Apply(EffectListPacket.Read(ref r));
                    break;

                case ServerOpcode.TargetEffects:
                {
                    var effects = TargetEffectsPacket.Read(ref r);
                    if (effects.EntityId != _targetEntityId) break;   // a reply for a target since left
                    // Only effects for the current target are kept.
                    _targetEffects.Apply(effects.Entries);
                    break;
                }

                case ServerOpcode.BookSlots:
                    // Book slots go straight to the books view.
                    _books.Apply(BookSlotsPacket.Read(ref r));
                    break;

                case ServerOpcode.ReviveResult:
                    ApplyReviveResult(ReviveResultPacket.Read(ref r));
                    break;

                case ServerOpcode.ExchangeResult:
                {
                    var result = ExchangeResultPacket.Read(ref r);
                    // The exchange panel always receives the result; the notice appears only when
                    // the panel is hidden.
                    _exchange.Apply(result);
                    if (!_exchange.Visible) ShowNotice(Melbedor.Client.View.Panels.ExchangePanel.Describe(result));
                    break;
                }

                case ServerOpcode.MailList:
                    _mail.ApplyList(MailListPacket.Read(ref r));
                    break;

                case ServerOpcode.MailDetail:
                    _mail.ApplyDetail(MailDetailPacket.Read(ref r));
                    break;

                case ServerOpcode.MailResult:
                {
                    var result = MailResultPacket.Read(ref r);
                    _mail.ApplyResult(result);
                    // Same pattern as exchange: the panel always takes the result, and a notice
                    // shows only when it is closed.
                    if (!_mail.Visible) ShowNotice(Melbedor.Client.View.Panels.MailPanel.Describe(result));
                    break;
                }

                case ServerOpcode.MailBadge:
                {
                    var badge = MailBadgePacket.Read(ref r);
                    // Login delivers the starting badge; a later one means new mail mid-session.
                    bool first = !_mailBadgeSeen;
                    _mailBadgeSeen = true;
                    // The badge is applied on every packet, first or not.
                    _mail.ApplyBadge(badge);
                    // New mail may carry a gift: refresh the gift states now.
                    if (!first) { RequestVipRefresh(); RequestFirstTopUpRefresh(); }
                    // The expiring-gift reminder is shown only with the login badge, so it does
                    // not repeat for each new mail.
                    if (first && badge.ExpiringSoon > 0)
                        ShowNotice(Loc.T("Bạn có ") + badge.ExpiringSoon + Loc.T(" thư chứa quà sắp hết hạn — mở Thư để nhận."));
                    break;
                }

                case ServerOpcode.LiveEvents:
                {
                    var events = LiveEventsPacket.Read(ref r);
                    // The same event list feeds both the news view and the event book.
                    _news.Apply(events);
                    _eventBook.Apply(events);
                    break;
                }

                case ServerOpcode.QuizState:
                {
                    var quizState = QuizStatePacket.Read(ref r);
                    // The quiz view takes every state; only the Rejected phase also shows a
                    // notice.
                    _quiz.Apply(quizState);
                    if (quizState.Phase == QuizPhase.Rejected)
                        ShowNotice(Melbedor.Client.View.Panels.QuizPanel.Describe(quizState));
                    break;
                }

                case ServerOpcode.GiftcodeResult:
                {
                    var result = GiftcodeResultPacket.Read(ref r);
                    // Like mail and exchange, the notice appears only while the giftcode panel is
                    // hidden.
                    _giftcode.Apply(result);
                    if (!_giftcode.Visible) ShowNotice(Melbedor.Client.View.Panels.GiftcodePanel.Describe(result));
                    break;
                }

                case ServerOpcode.QuestState:
                    // Nothing changed in the log — nothing to refresh.
                    if (!_questLog.Apply(QuestStatePacket.Read(ref r))) break;
                    _questPanel.Refresh();   // the ledger's steps/tallies change with every accept and kill
                    // An open NPC dialog is rebuilt too, since its offered rows depend on quest
                    // progress.
                    if (_npcDialog.Visible) _npcDialog.Refresh(BuildNpcRows(_npcDialog.Npc));
                    break;

                case ServerOpcode.ClassChangeResult:
                    ApplyClassChangeResult(ClassChangeResultPacket.Read(ref r));
                    break;

                case ServerOpcode.ScriptureState:
                    ApplyScriptureState(ScriptureStatePacket.Read(ref r));
                    break;

                case ServerOpcode.RenameResult:
                    ApplyRenameResult(RenameResultPacket.Read(ref r));
                    break;

                case ServerOpcode.BagLockState:
                    ApplyBagLockState(BagLockStatePacket.Read(ref r));
                    break;

                case ServerOpcode.LootFilterState:
                {
                    // Only the filter part of the packet is kept.
                    var filter = LootFilterStatePacket.Read(ref r).Filter;
                    _lootFilter.Apply(filter);
                    // The hunt drinks at the same thresholds the filter sets.
                    _autoFight.SetPotionThresholds(filter.HpPotionPercent, filter.MpPotionPercent);
                    break;
                }

                case ServerOpcode.EnemyList:
                {
                    // The header gives the page number and row count for the enemy list.
                    var enemies = EnemyListPacket.ReadHeader(ref r);
                    _enemyPage.Clear();
                    for (int i = 0; i < enemies.Count; i++)
                    {
                        var (name, level, kills, lastKilled) = EnemyListPacket.ReadRow(ref r);
                        // Each row keeps the enemy's name, level, kill count and the last kill
                        // time as a Unix value.
                        _enemyPage.Add(new EnemyView { Name = name, Level = level, Kills = kills, LastKilledUnix = lastKilled });
                    }
                    _social.ApplyEnemyPage(enemies.Page, _enemyPage);
                    break;
                }

                case ServerOpcode.DungeonNotice:
                {
                    var notice = DungeonNoticePacket.Read(ref r);
                    // The message is built from the notice kind, dungeon id and seconds.
                    var message = Melbedor.Client.View.Panels.NpcFunctionText.Dungeon(notice.Notice, notice.DungeonId, notice.Seconds);
                    // An empty message means nothing to show, so no notice appears.
                    if (message.Length > 0) ShowNotice(message);
                    break;
                }

                case ServerOpcode.QuestRejected:
                {
                    var rejected = QuestRejectedPacket.Read(ref r);
                    // quest stays null when the quest catalog is not loaded or does not know the
                    // id, and the text is built with null in that case.
                    Melbedor.Shared.Quests.QuestDefinition quest = null;
                    if (Melbedor.Shared.Quests.QuestCatalog.IsLoaded)
                        Melbedor.Shared.Quests.QuestCatalog.Current.TryGetById(rejected.QuestId, out quest);
                    // No reward is coming now; the next EXP gain must not be labelled as one.
                    _questRewardExpectedUntil = 0f;
                    ShowNotice(Melbedor.Client.View.Panels.NpcFunctionText.QuestRejected(rejected.Reason, quest));
                    break;
                }

                case ServerOpcode.Notice:
                {
                    var notice = NoticePacket.Read(ref r);
                    // Server notices go through AddNotice with their kind and subject.
                    AddNotice(notice.Kind, notice.Subject);
                    break;
                }

                case ServerOpcode.PlayerInfoMissing:
                {
                    // Close the window and say so instead of sitting on "đang hỏi…" forever.
                    var missing = PlayerInfoMissingPacket.Read(ref r);
                    // The window is closed only if it is waiting for exactly this name; the notice
                    // appears regardless.
                    if (_playerInfo.WaitingFor(missing.Name)) _playerInfo.Close();
                    ShowNotice(Loc.T("Không tra được thông tin của ") + missing.Name + ".");
                    break;
                }

                case ServerOpcode.GuildProfile:
                {
                    // The profile header adds guild name, level, member count, capacity,
                    // president, motto and icon to the page and count.
                    var profile = GuildProfilePacket.ReadHeader(ref r);
                    _rosterPage.Clear();
                    for (int i = 0; i < profile.Count; i++)
                    {
                        // Profile members are read with the roster's member reader, so both share
                        // one row format.
                        var (name, rank, level, online, ago) = GuildRosterPacket.ReadMember(ref r, out long contribution);
                        _rosterPage.Add(new GuildMemberView { Name = name, Rank = rank, Level = level, Online = online, OfflineMinutes = ago, Contributed = contribution });
                    }
                    // Set before the page is applied, so the view has the icon when it draws the
                    // profile.
                    _social.ProfileIcon = profile.Icon;   // the guild's picture rides this packet
                    _social.ApplyGuildProfilePage(profile.Page, profile.GuildName, profile.GuildLevel, profile.MemberCount, profile.Capacity, profile.President, profile.Motto, _rosterPage);
                    break;
                }

                case ServerOpcode.GuildApplications:
                {
                    var applications = GuildApplicationsPacket.ReadHeader(ref r);
                    // _applicantPage is shared with PartyApplications; each packet clears it
                    // first.
                    _applicantPage.Clear();
                    for (int i = 0; i < applications.Count; i++)
                    {
                        var (name, level, waited) = GuildApplicationsPacket.ReadApplication(ref r);
                        _applicantPage.Add(new ApplicantView { Name = name, Level = level, WaitedSeconds = waited });
                    }
                    _social.ApplyGuildApplicantPage(applications.Page, _applicantPage);
                    break;
                }

                case ServerOpcode.PartyApplications:
                {
                    // Party applications have no page number, only a count.
                    int count = PartyApplicationsPacket.ReadCount(ref r);
                    _applicantPage.Clear();
                    for (int i = 0; i < count; i++)
                    {
                        var (name, level, waited) = PartyApplicationsPacket.ReadApplication(ref r);
                        _applicantPage.Add(new ApplicantView { Name = name, Level = level, WaitedSeconds = waited });
                    }
                    _social.SetPartyApplicants(_applicantPage);
                    break;
                }

                case ServerOpcode.GuildApplication:
                {
                    var application = GuildApplicationPacket.Read(ref r);
                    // A single application from one player is stored with their name and level.
                    _social.SetGuildApplication(application.FromName, application.FromLevel);
                    break;
                }

                case ServerOpcode.PlayerInfo:
                {
                    // The card first, then the worn items right behind it.
                    var info = PlayerInfoPacket.ReadHeader(ref r);
                    // The worn list is reused between lookups and cleared first.
                    _playerInfoWorn.Clear();
                    // Worn items follow the card in the same packet, so they are read after the
                    // header and before Apply.
                    for (int i = 0; i < info.WornCount; i++) _playerInfoWorn.Add(PlayerInfoPacket.ReadWorn(ref r));
                    _playerInfo.Apply(info, _playerInfoWorn);
                    break;
                }

                case ServerOpcode.ClassAdvanceRejected:
                {
                    var rejected = ClassAdvanceRejectedPacket.Read(ref r);
                    // The same text goes to the panel's failure line and to the notice.
                    _classAdvance.Failure = Melbedor.Client.View.Panels.ClassAdvancePanel.Describe(rejected.Reason);
                    ShowNotice(Melbedor.Client.View.Panels.ClassAdvancePanel.Describe(rejected.Reason));
                    break;
                }

                case ServerOpcode.Kick:
                {
                    _autoFight.Stop();                 // the hunt must not outlive the connection that drove it
                    // The reason is read after auto-fight stops and becomes part of the status
                    // line.
                    var kickReason = KickPacket.Read(ref r).Reason;
                    _status = Loc.T("bị ngắt: ") + kickReason;
                    // The screen is checked before Kicked runs, so the branch follows the screen
                    // that was active when the kick arrived.
                    bool wasPlaying = _flow.Screen == AppScreen.Playing;
                    _flow.Kicked(kickReason);

                    if (wasPlaying)
                    {
                        // A kick during play tears down the whole session.
                        CleanUpSession();
                        break;
                    }
                    // Still logging in: nothing of ours to tear down beyond the session ids.
                    _myEntityId = 0;
                    // The login path resets only the session ids, the zone board and the zone
                    // panel, then drops the transport if there is one.
                    _zoneIndex = 0;
                    _zoneBoard.Forget();
                    _zonePanel.Visible = false;
                    _transport?.Disconnect();
                    break;
                }

                case ServerOpcode.Error:
                    // Error packets carry one string, which is added to the status line after a
                    // translated prefix.
                    _status = Loc.T("server báo lỗi: ") + r.ReadString();
                    break;

                default:
                    // Feature panels (dungeons, towers and the like) read their own packets.
                    HandleFeaturePacket((ServerOpcode)payload.Array[payload.Offset], ref r);
                    break;
            }
        }
    }
}
