using System.Collections.Generic;
using System.Text;
using Melbedor.Client.Config;
using Melbedor.Client.View.Panels;
using Melbedor.Client.View.Social;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Maps;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Quests;
using UnityEngine;

namespace Melbedor.Client.Core
{
    /// <summary>
    /// Live events at their NPCs, loot and loot-box gains, and the other feature packets: block
    /// list, item use, guild log, shop and war, and escorts.
    /// </summary>
    public sealed partial class MelbedorClient
    {
        /// <summary>Forgets the known events and closes their panel.</summary>
        void ClearEventData()
        {
            // Clearing the NPC as well stops TickEventPanel from range-checking a stale NPC.
            _eventBook.Clear();
            _eventNpc = null;
            _eventPanel.Close();
        }

        /// <summary>Events' share of packet handling; true when the opcode was theirs to read.</summary>
        bool HandleEventPacket(ServerOpcode opcode, ref PacketReader reader)
        {
            switch (opcode)
            {
                case ServerOpcode.EventDetail:
                    {
                        _eventBook.Apply(EventDetailPacket.Read(ref reader));
                        // An open dialog refreshes so its event rows follow the new detail.
                        if (_npcDialog.Visible) _npcDialog.Refresh(BuildNpcRows(_npcDialog.Npc));
                        return true;
                    }
                case ServerOpcode.TopUpGiftDetail:
                    _eventBook.Apply(TopUpGiftDetailPacket.Read(ref reader));
                    return true;
                case ServerOpcode.TopUpStreakDetail:
                    _eventBook.Apply(TopUpStreakDetailPacket.Read(ref reader));
                    return true;
                case ServerOpcode.EventResult:
                    {
                        // Only an accepted result updates the book; the panel sees every one.
                        EventResultPacket result = EventResultPacket.Read(ref reader);
                        if (result.Rejection == EventRejection.None) _eventBook.Apply(result);
                        _eventPanel.Apply(result);
                        return true;
                    }
                case ServerOpcode.EventRanking:
                    _eventPanel.Apply(EventRankingPacket.Read(ref reader));
                    return true;
                case ServerOpcode.LootGained:
                    ShowLootGained(LootGainedPacket.Read(ref reader));
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Shows what was gained. A market tidy reports what was sold, in the gains strip and the
        /// chat; a loot box lists its items for the box notice; anything else adds one gain per item.
        /// </summary>
        void ShowLootGained(LootGainedPacket packet)
        {
            // A null or empty list shows nothing, not even the gold of a market tidy.
            if (packet.Items == null || packet.Items.Count == 0) return;

            if (packet.Source == LootSource.AutoSold)
            {
                int total = 0;
                var names = new System.Text.StringBuilder();
                for (int i = 0; i < packet.Items.Count; i++)
                {
                    EventRewardItem piece = packet.Items[i];
                    // A goods entry counts as one whatever its Count, while other kinds add their
                    // Count. A weapon x2 with goods x5 gives a total of 3.
                    total += piece.Kind != ItemKind.Goods ? piece.Count : 1;
                    if (i > 0) names.Append(", ");
                    names.Append(EventItemName(piece.Kind, piece.ItemId));
                    // A count of one is not written after the name.
                    if (piece.Count > 1) names.Append(" x").Append(piece.Count);
                }
                string money = Melbedor.Client.View.Framework.Money.Format(packet.Gold);
                _gains.Add(
                    Loc.T("Tự bán ") + total + Loc.T(" món · +") + money + Loc.T(" vàng"),
                    new Color(1f, 0.82f, 0.38f, 0.88f), Time.time);
                _chatLog.Add(ChatChannel.System, "", "", Loc.T("Tự bán: ") + names + " (+" + money + Loc.T(" vàng)"), true);
                return;
            }

            if (packet.Source == LootSource.Box)
            {
                // The listing is kept so the box's gold and gems can be added to it when the take
                // is confirmed.
                var banked = new StringBuilder();
                for (int i = 0; i < packet.Items.Count; i++)
                {
                    if (i > 0) banked.Append(", ");
                    banked.Append('+').Append(packet.Items[i].Count).Append(' ')
                        .Append(EventItemName(packet.Items[i].Kind, packet.Items[i].ItemId));
                }
                // This replaces any earlier listing that was not spent.
                _boxItems = banked.ToString();
                // The listing shows now without gold or gems. An ItemUsed shows it again with
                // those added.
                ShowBoxGain(0L, 0);
                return;
            }

            // Each item is its own gain, tinted by its quality.
            for (int i = 0; i < packet.Items.Count; i++)
            {
                EventRewardItem piece = packet.Items[i];
                // Quality is looked up as a one-unit slot. Only its colour is kept, with alpha set
                // to 0.88.
                Color quality = ItemView.QualityColor(new SlotView { Kind = piece.Kind, Id = piece.ItemId, Quantity = 1 });
                string plus = "+" + piece.Count;
                _gains.Add(plus + " " + EventItemName(piece.Kind, piece.ItemId),
                    new Color(quality.r, quality.g, quality.b, 0.88f), Time.time);
            }
        }

        /// <summary>
        /// Reports what a loot box gave: the listed items, with the gold and gems added on, so an
        /// item-less box still says something.
        /// </summary>
        void ShowBoxGain(long gold, int gems)
        {
            // This starts from the held listing, which is empty when none is held.
            var sb = new System.Text.StringBuilder(_boxItems);
            if (gold > 0)
            {
                sb.Append(sb.Length > 0 ? ", " : "").Append('+').Append(Melbedor.Client.View.Framework.Money.Format(gold)).Append(Loc.T(" vàng"));
            }
            if (gems > 0)
            {
                sb.Append(sb.Length > 0 ? ", " : "").Append('+').Append(gems).Append(Loc.T(" ngọc"));
            }
            // With no items, gold or gems, nothing shows.
            if (sb.Length > 0) ShowNotice(Loc.T("Nhận được: ") + sb);
        }

        /// <summary>An item's display name from the catalog of its kind.</summary>
        string EventItemName(ItemKind kind, ushort id)
        {
            // Weapons and goods have catalogs of their own, and every other kind is looked up in
            // the item catalog. Each falls back to a generic name while its catalog is unloaded or
            // lacks the id.
            if (kind == ItemKind.Weapon)
                return WeaponCatalog.IsLoaded && WeaponCatalog.Current.TryGetById(id, out WeaponDefinition weapon)
                    ? weapon.DisplayName : Loc.T("Vật phẩm");
            if (kind == ItemKind.Goods)
                return GoodsCatalog.IsLoaded && GoodsCatalog.Current.TryGetById(id, out GoodsDefinition goods)
                    ? goods.DisplayName : Loc.T("Vật phẩm");
            if (ItemCatalog.IsLoaded && ItemCatalog.Current.TryGetById(id, out ItemDefinition item))
                return item.DisplayName;
            return Loc.T("Vật phẩm");
        }

        /// <summary>The NPC's name with its map; the key alone while the sheet is unserved.</summary>
        string EventNpcLabel(string npcKey)
        {
            // Without the NPC catalog the raw key is shown. Without the map entry, the name is
            // shown alone.
            if (!NpcCatalog.IsLoaded || !NpcCatalog.Current.TryGet(npcKey, out NpcDefinition npc))
                return npcKey;
            return MapCatalog.IsLoaded && MapCatalog.Current.TryGet(npc.MapKey, out MapDefinition map)
                ? npc.DisplayName + " (" + map.DisplayName + ")"
                : npc.DisplayName;
        }

        /// <summary>Goods of this id held in the bag.</summary>
        int BagGoodsCount(ushort goodsId)
        {
            if (_bag == null) return 0;
            int held = 0;
            // Quantities add up across every stack of this id.
            foreach (SlotView slot in _bag)
                if (!slot.IsEmpty && slot.Kind == ItemKind.Goods && slot.Id == goodsId) held += slot.Quantity;
            return held;
        }

        /// <summary>Puts one row for each event running at this NPC at the head of its dialog.</summary>
        void AppendEventRows(NpcDefinition npc, List<NpcDialogRow> rows)
        {
            if (npc == null || rows == null) return;
            // Whether an event is running is judged against the current UTC Unix seconds.
            long now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var running = _eventBook.RunningAtNpc(npc.Key, now);
            // Inserting at i keeps the running events in their own order, all ahead of the rows
            // already in the list.
            for (int i = 0; i < running.Count; i++)
                // Ahead of this NPC's own functions. The row names the event, so the panel can open at it.
                rows.Insert(i, new NpcDialogRow { Function = NpcFunction.Event,
                    Label = Loc.T("Sự kiện: ") + running[i].Title, Enabled = true, Reason = "", EventId = running[i].Id });
        }

        /// <summary>Opens the panel at a named event, remembering the NPC it was opened from.</summary>
        void OpenEventPanel(long eventId, NpcDefinition npc)
        {
            _eventNpc = npc;
            // With no NPC the panel gets an empty key and is never closed for range.
            _eventPanel.Open(eventId, npc != null ? npc.Key : "");
        }

        /// <summary>Keeps the panel's numbers alive while it stays open, and ships its intents.</summary>
        void TickEventPanel()
        {
            if (!_eventPanel.Visible) return;
            // Walking off the NPC shuts the panel.
            if (_eventNpc != null && !WithinNpcRange(_eventNpc, 6d))
            {
                _eventPanel.Close();
                _eventNpc = null;
                return;
            }

            // The panel is bound every tick with the bag count and name lookups passed as methods,
            // so the held goods and gems stay current.
            _eventPanel.Bind(_eventBook, BagGoodsCount, EventItemName, _myGems);
            EventIntentPacket intent;
            while (_eventPanel.TakeIntent(out intent)) SendEventIntent(intent);
            long rankEvent;
            byte rankPage;
            // Every queued intent is drained above, but at most one ranking request is sent per
            // tick.
            if (_eventPanel.TakeRanking(out rankEvent, out rankPage)) SendEventRankingIntent(rankEvent, rankPage);
        }

        void SendEventIntent(EventIntentPacket intent)
        {
            // Nothing is sent before the player's own entity is known.
            if (_myEntityId == 0) return;
            var writer = new PacketWriter(_sendBuffer);
            intent.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        void SendEventRankingIntent(long eventId, byte page)
        {
            if (_myEntityId == 0) return;
            var writer = new PacketWriter(_sendBuffer);
            new EventRankingIntentPacket { EventId = eventId, Page = page }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }
        void HandleFeaturePacket(ServerOpcode opcode, ref PacketReader reader)
        {
            // Event opcodes are tried first. An opcode neither part claims is read no further and
            // ignored.
            if (HandleEventPacket(opcode, ref reader)) return;

            switch (opcode)
            {
                case ServerOpcode.BlockList:
                    {
                        BlockListPacket header = BlockListPacket.ReadHeader(ref reader);
                        // The page list is reused, so it is cleared first. Names must be read
                        // after the header, exactly Count of them.
                        _blockPage.Clear();
                        for (int i = 0; i < header.Count; i++)
                            _blockPage.Add(BlockListPacket.ReadName(ref reader));
                        _social.ApplyBlockPage(header.Page, _blockPage);
                        break;
                    }
                case ServerOpcode.ItemUsed:
                    {
                        // An item on a cooldown group starts that group's timer here.
                        ItemUsedPacket used = ItemUsedPacket.Read(ref reader);
                        // The timer is keyed by group, so a later use in the same group overwrites
                        // it. An empty group or a zero time leaves the timers alone.
                        if (!string.IsNullOrEmpty(used.CooldownGroup) && used.CooldownSeconds > 0f)
                            _itemCooldownEnds[used.CooldownGroup] = Time.time + used.CooldownSeconds;
                        // This runs before the listing is cleared, so any held listing leads the
                        // gold and gems.
                        ShowBoxGain(used.GoldGained, used.GemsGained);
                        // The listing is spent: a stale listing must not prefix the next result.
                        _boxItems = "";
                        break;
                    }
                case ServerOpcode.ItemUseRejected:
                    {
                        ItemUseRejectedPacket rejected = ItemUseRejectedPacket.Read(ref reader);
                        ShowNotice(Melbedor.Client.View.Panels.NpcFunctionText.ItemUseRejected(rejected.Reason, rejected.SecondsLeft));
                        break;
                    }
                case ServerOpcode.GuildLog:
                    {
                        GuildLogPacket header = GuildLogPacket.ReadHeader(ref reader);
                        // The page list is reused, so it is cleared first. Rows must be read after
                        // the header, exactly Count of them.
                        _guildLogPage.Clear();
                        for (int i = 0; i < header.Count; i++)
                        {
                            (GuildLogKind kind, string actor, long amount, string detail, int minutesAgo) = GuildLogPacket.ReadRow(ref reader);
                            _guildLogPage.Add(new GuildLogView { Kind = kind, Actor = actor, Amount = amount, Detail = detail, MinutesAgo = minutesAgo });
                        }
                        _social.ApplyGuildLogPage(header.Page, _guildLogPage);
                        break;
                    }
                case ServerOpcode.GuildShop:
                    _social.ApplyGuildShop(GuildShopPacket.Read(ref reader));
                    break;
                case ServerOpcode.GuildWarState:
                    // The local arrival time goes along, which lets the state's timings be counted
                    // from it.
                    _social.ApplyWarState(GuildWarStatePacket.Read(ref reader), Time.time);
                    break;
                case ServerOpcode.GuildWarScore:
                    _warScore = GuildWarScorePacket.Read(ref reader);
                    // The local arrival time is kept with the score.
                    _warScoreAt = Time.time;
                    _hasWarScore = true;
                    if (_warScore.Ended)
                    {
                        // Any result other than Win or Loss reads as a draw.
                        string verdict = _warScore.Result == GuildWarResult.Won ? Loc.T("THẮNG")
                            : _warScore.Result == GuildWarResult.Lost ? Loc.T("THUA") : Loc.T("HOÀ");
                        ShowNotice(Loc.T("Bang chiến kết thúc: ") + _warScore.MyGuild + " " + verdict + "!");
                    }
                    break;
                case ServerOpcode.EscortState:
                    {
                        EscortStatePacket packet = EscortStatePacket.Read(ref reader);
                        bool carrying = packet.Outcome == EscortOutcome.Active;
                        // When the escort is not active the id returns to 0, so every NPC wears
                        // the mark again.
                        _myEscortNpcId = carrying ? packet.NpcEntityId : 0;
                        // The quest panel shows the escort's countdown.
                        _questPanel.SetEscort(packet.QuestId, packet.SecondsLeft, carrying, Time.time);
                        // An ending says what happened.
                        if (!carrying)
                        {
                            // The target falls back to "NPC" while the quest catalog is unloaded
                            // or lacks the quest.
                            string target = QuestCatalog.IsLoaded
                                && QuestCatalog.Current.TryGetById(packet.QuestId, out QuestDefinition escorted)
                                ? escorted.TargetName : "NPC";
                            ShowNotice(Melbedor.Client.View.Panels.NpcFunctionText.EscortOutcomeText(packet.Outcome, target));
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// True when entityId wears the red [PK] mark: my duel opponent, any NPC but the one I
        /// escort, and players made fair game by an escort, an opposing faction or a guild war.
        /// </summary>
        bool IsDuelOpponent(int entityId)
        {
            // There is never a mark on id 0, on myself, or on anything while there is no world.
            if (entityId == 0 || entityId == _myEntityId || _world == null) return false;

            // Latched on the opponent's id, not resolved through the live world.
            if (_duelOpponentId != 0 && entityId == _duelOpponentId)
                return true;
            EntityView entity = _world.Get(entityId);
            if (entity == null) return false;
            // NPCs wear the mark, bar the one I am escorting.
            if (entity.Kind == EntityKind.Npc)
                return entityId != _myEscortNpcId;
            // Kinds other than NPC and player never wear the mark.
            if (entity.Kind != EntityKind.Player) return false;

            // My own entity may be missing. The other player's escort still counts, but the
            // faction test is skipped.
            EntityView mine = _world.Get(_myEntityId);
            // An escort on either side makes the player fair game.
            if (entity.Escorting || (mine != null && mine.Escorting)) return true;
            // On a map whose factions fight, the other faction wears the mark.
            if (mine != null && !entity.Faction.IsNone && entity.Faction != mine.Faction
                && CurrentMapFactionsFight) return true;
            // On the guild war map once preparation is over, everyone outside my guild.
            return OnGuildWarMap && !WarPreparing && !_social.IsMyGuild(entity.GuildName);
        }

        /// <summary>True on the map both guilds fight on.</summary>
        bool OnGuildWarMap => CurrentMapRule == PkRule.Open;

        /// <summary>True on the map whose factions fight one another.</summary>
        bool CurrentMapFactionsFight => MapCatalog.IsLoaded && MapCatalog.Current.TryGet(_mapKey, out MapDefinition map)
            && map.FactionsFight;

        /// <summary>The current map's PkRule, or Peaceful while the maps aren't served yet.</summary>
        PkRule CurrentMapRule => MapCatalog.IsLoaded && !string.IsNullOrEmpty(_mapKey)
            && MapCatalog.Current.TryGet(_mapKey, out MapDefinition map) ? map.PkRule : PkRule.Peace;
    }
}
