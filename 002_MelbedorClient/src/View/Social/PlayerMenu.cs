/*
 * Builds and shows a context menu of actions aimed at another player, choosing which entries
 * appear from the party, guild, friendship, block and faction flags passed to Open, then anchoring
 * it under the target plate. Open fills a shared item list and hands it to the wrapped
 * ContextMenu. TakeAction later turns the chosen item's byte code back into a PlayerAction and
 * returns the name that Open stored as the menu's context. EntityId records which entity the menu
 * is about, and Close resets it to 0.
 */
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Social;
using ContextMenu = Melbedor.Client.View.Framework.ContextMenu;

namespace Melbedor.Client.View.Social
{
    /// <summary>Context menu for another player, built on <see cref="ContextMenu"/>.</summary>
    public sealed class PlayerMenu : IPanel
    {
        private const float EffectRowHeight = 28f;
        private readonly ContextMenu _menu = new ContextMenu(Loc.T("menu người chơi"));
        /// <summary>
        /// Static, so all instances share one list; each Open clears and refills it before passing
        /// it to _menu.Open.
        /// </summary>
        static readonly List<MenuItem> Buffer = new List<MenuItem>();

        public void Open(int entityId, string name, bool inGuild, GuildRank myGuildRank, bool inParty, PartyRank myPartyRank,
            bool targetInGuild, bool alreadyFriend, bool blocked = false, bool otherFaction = false)
        {
            // Third MenuItem argument: actions aimed at an other-faction player carry this note,
            // while Inspect, Block and Unblock always get an empty one.
            string hostility = otherFaction ? Loc.T("Khác phe") : "";
            EntityId = entityId;
            Buffer.Clear();
            Buffer.Add(new MenuItem((byte)PlayerAction.Inspect, Loc.T("Xem thông tin"), ""));
            Buffer.Add(new MenuItem((byte)PlayerAction.Whisper, Loc.T("Nhắn riêng"), hostility));
            // Shown when outside a party, since inviting from there needs no rank, or when the
            // current party rank allows invites.
            if (!inParty || PartyRules.CanInvite(myPartyRank)) Buffer.Add(new MenuItem((byte)PlayerAction.InviteParty, Loc.T("Rủ / xin vào đội"), hostility));
            if (inGuild && GuildRules.CanInvite(myGuildRank) && !targetInGuild)
                Buffer.Add(new MenuItem((byte)PlayerAction.InviteGuild, Loc.T("Mời vào bang"), hostility));
            Buffer.Add(new MenuItem((byte)PlayerAction.Duel, Loc.T("Khiêu chiến"), hostility));
            Buffer.Add(new MenuItem((byte)PlayerAction.Trade, Loc.T("Giao dịch"), hostility));
            // Befriend is hidden both for existing friends and while the player is blocked.
            if (!alreadyFriend && !blocked) Buffer.Add(new MenuItem((byte)PlayerAction.Befriend, Loc.T("Kết bạn"), hostility));
            // Exactly one of Block or Unblock is always added, as the last item.
            Buffer.Add(blocked
                ? new MenuItem((byte)PlayerAction.Unblock, Loc.T("Bỏ chặn"), "")
                : new MenuItem((byte)PlayerAction.Block, Loc.T("Chặn"), ""));
            // Menu top-left sits at the plate's left edge, 4 + EffectRowHeight = 32 units below
            // the plate's bottom; a null name becomes empty and is used both as title and as
            // context.
            Rect plate = HudLayout.TargetPlate(HudLayout.Safe);
            _menu.Open(new Vector2(plate.x, plate.yMax + 4f + EffectRowHeight), name ?? "", name ?? "", Buffer);
        }

        public int EntityId { get; private set; }
        public string PlayerName => _menu.Context;
        public bool Visible => _menu.Visible;

        public void Close() { EntityId = 0; _menu.Close(); }
        /// <summary>Get the chosen action and target name. Both are
        /// only meaningful when the return is not <see cref="PlayerAction.None"/>.</summary>
        public PlayerAction TakeAction(out string targetName)
        {
            // The choice is narrowed to a byte before the enum cast, matching the byte codes given
            // to each MenuItem in Open.
            return (PlayerAction)(byte)_menu.TakeChoice(out targetName);
        }

        public string Name => _menu.Name;
        public Rect Bounds => _menu.Bounds;
        public bool ContainsMouse(Vector2 mouse) => _menu.ContainsMouse(mouse);
        public void BringToFront() => _menu.BringToFront();
        public void Draw() => _menu.Draw();
    }
}
