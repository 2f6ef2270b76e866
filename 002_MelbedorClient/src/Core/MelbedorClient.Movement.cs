/*
 * Draws the world-space overlays for ground loot, pet names and entity nameplates, and turns
 * player input into movement, chasing, targeting and attack requests sent to the server. Movement
 * runs through MoveDirection into HandleMovement, which moves _intendedPosition using a commanded
 * path, the keys or joystick, or ChaseDirection, then sends it as throttled unreliable MoveInput
 * packets. Targeting decides clicks and Space presses in priority order and sends reliable
 * AttackIntent packets at a fixed interval. _targetEntityId, _chaseTarget, _targetPinned and the
 * auto-fight state are shared by chasing, targeting, AutoAttacking and NoteHitBy.
 */
using System;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Client.View.Ugui.World;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Titles;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Maps;
using Melbedor.Shared.Npcs;
using UnityEngine;
using Melbedor.Client.View.Panels;

namespace Melbedor.Client.Core
{
    public sealed partial class MelbedorClient : MonoBehaviour
    {
        /// <summary>
        /// Draws each ground pile as a pulsing glow with its first entry's icon on top and a "×N"
        /// count when it holds several entries.
        /// </summary>
        private void DrawGroundLoot(WorldBand band)
        {
            // Nothing can be projected without a camera, and an empty loot set has nothing to
            // draw.
            if (_camera == null || _groundLoot.Count == 0)
            {
                return;
            }
            // 0.5 + 0.5·sin keeps the wave within 0..1, so the glow alpha swings between 0.55 and
            // 0.85 at a rate set by VipLapSeconds.
            float pulse = 0.55f + 0.3f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * VipLapSeconds));
            Color glow = new Color(GroundLootGlowColor.r, GroundLootGlowColor.g, GroundLootGlowColor.b, pulse);
            Rect whole = new Rect(0f, 0f, 1f, 1f);
            foreach (GroundPile pile in _groundLoot.All)
            {
                // Piles carry only map X/Y, so the constant ChaseWaypointReached supplies the
                // world height used for projection.
                Vector3 screen = WorldCamera.ToScreen(_camera, new Vector3(pile.X, ChaseWaypointReached, pile.Y));
                // A non-positive depth means the pile is behind the camera, so it would project to
                // a mirrored screen point.
                if (screen.z <= 0f)
                {
                    continue;
                }
                // Screen space has its origin at the bottom left and GUI space at the top left, so
                // y is flipped before scaling.
                Vector2 gui = UiScale.ToGui(new Vector2(screen.x, Screen.height - screen.y));
                band.Raw(new Rect(gui.x - GroundLootIcon, gui.y - GroundLootIcon, 52f, 52f), GroundLootGlowTexture(), whole, glow);
                Rect iconRect = new Rect(gui.x - 13f, gui.y - 13f, GroundLootIcon, GroundLootIcon);
                // Only the first entry picks the icon; an empty pile or an entry with no
                // resolvable icon falls back to the small dot below.
                Sprite icon = pile.Entries.Count > 0 ? GroundLootSprite(pile.Entries[0]) : null;
                if (icon != null)
                {
                    band.Image(ItemView.IconFit(iconRect, icon, 0f), icon, Color.white);
                }
                else
                {
                    band.Raw(new Rect(gui.x - 6f, gui.y - 6f, 12f, 12f), GroundLootGlowTexture(), whole, GroundLootGlowColor);
                }
                if (pile.Entries.Count > 1)
                {
                    band.Text(new Rect(iconRect.xMax - 14f, iconRect.yMax - 10f, 28f, 16f), "×" + pile.Entries.Count, 14f, GroundLootGlowColor, TMPro.TextAlignmentOptions.Top, null, false);
                }
            }
        }

        /// <summary>
        /// Looks up the item definition for the entry's kind and returns its icon sprite, or null
        /// when the kind is not armor, weapon or goods, the definition is missing, or its IconId is
        /// not positive.
        /// </summary>
        private static Sprite GroundLootSprite(GroundLootEntry entry)
        {
            int iconId = 0;
            if (entry.Kind == ItemKind.Armor)
            {
                ItemDefinition armor = ItemStatsText.Armor(entry.ItemId);
                if (armor != null)
                {
                    iconId = armor.IconId;
                }
            }
            else if (entry.Kind == ItemKind.Weapon)
            {
                WeaponDefinition weapon = ItemStatsText.Weapon(entry.ItemId);
                if (weapon != null)
                {
                    iconId = weapon.IconId;
                }
            }
            else if (entry.Kind == ItemKind.Goods)
            {
                GoodsDefinition goods = ItemStatsText.Goods(entry.ItemId);
                if (goods != null)
                {
                    iconId = goods.IconId;
                }
            }
            return iconId > 0 ? ArtLibrary.Sprite("Icon/Item", iconId) : null;
        }

        /// <summary>
        /// Builds a 64×64 white texture once, with a radial alpha falloff, and caches it in the
        /// static _groundLootGlow so every pile and frame shares it.
        /// </summary>
        private static Texture2D GroundLootGlowTexture()
        {
            if (_groundLootGlow != null)
            {
                return _groundLootGlow;
            }
            int size = 64;
            Texture2D glow = new Texture2D(size, size, TextureFormat.RGBA32, false);
            glow.wrapMode = TextureWrapMode.Clamp;
            glow.filterMode = FilterMode.Bilinear;
            // HideAndDontSave keeps the generated texture out of the scene, so scene saves and
            // unloads leave it alone.
            glow.hideFlags = HideFlags.HideAndDontSave;
            _groundLootGlow = glow;
            Color32[] pixels = new Color32[size * size];
            // Center is 31.5, so the falloff is symmetric about the middle of the even-sized grid.
            float center = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Distance from center is normalised by the center value and clamped, so
                    // corner pixels reach radial 1 and become fully transparent.
                    float radial = Mathf.Clamp01(Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center)) / center);
                    // Squaring gives a soft edge: a pixel halfway out (radial 0.5) gets alpha
                    // 0.25, stored as byte 63.
                    float alpha = (1f - radial) * (1f - radial);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            _groundLootGlow.SetPixels32(pixels);
            // The pixels are uploaded without mipmaps and the CPU copy is released, since the
            // texture is never edited again.
            _groundLootGlow.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return _groundLootGlow;
        }

        /// <summary>
        /// Centers a 150-wide, 34-tall pickup button in the safe area; for example, a safe area at
        /// x 0 and width 1000 gives x = 425.
        /// </summary>
        private Rect PickupButtonRect(Rect safe)
        {
            float w = 150f;
            float x = safe.x + (safe.width - w) * 0.5f;
            // In touch layout the button sits just above the chat panel, leaving room for the
            // auto-fight label and an 8-unit gap.
            if (TouchMenu.Wanted)
            {
                Rect chat = _chatPanel.Bounds;
                return new Rect(x, chat.y - AutoFightLabelHeight - 8f - 34f, w, 34f);
            }
            return new Rect(x, HudLayout.BottomOfContent(safe) - w, w, 34f);
        }

        /// <summary>
        /// Works out each frame whether a loot pile or a quest spot lies within 2.5 units of the
        /// local player, and stores what PressPickup will act on.
        /// </summary>
        private bool UpdatePickupButton(EntityView me)
        {
            // The flag is cleared first, so every early return leaves the button hidden.
            _pickupShown = false;
            // && binds tighter than ||, so this returns when there is no player object or when
            // there are neither loot piles nor quest spots.
            if (me == null || me.GameObject == null || _groundLoot.Count == 0 && _questSpots.Count == 0)
            {
                return false;
            }
            Vector3 at = me.GameObject.transform.position;
            // Nearest returns 0 when no pile is in range; a nonzero value is the pile that gets
            // picked up.
            int pilePot = _groundLoot.Nearest(at.x, at.z, 2.5f);
            ushort spotId;
            byte spotCount;
            // A nearby pile short-circuits the quest-spot search, so loot wins when both are in
            // range.
            if (pilePot == 0 && !_questSpots.Nearest(at.x, at.z, 2.5f, out spotId, out spotCount))
            {
                return false;
            }
            _pickupPile = pilePot;
            // The position is kept because a quest gather is sent from where the button was last
            // shown, not from where the player stands when it is pressed.
            _pickupAt = at;
            _pickupShown = true;
            return true;
        }

        /// <summary>
        /// Acts on the state saved by UpdatePickupButton: it picks up the pile if one was found,
        /// and otherwise gathers the quest spot at the saved position.
        /// </summary>
        private void PressPickup()
        {
            if (!_pickupShown)
            {
                return;
            }
            if (_pickupPile != 0)
            {
                SendPickup(_pickupPile);
                return;
            }
            TryGatherQuestSpot(_pickupAt);
        }

        private void DrawNameplates(WorldBand band)
        {
            // _nameplates is rebuilt from scratch every call, so it only ever holds the plates
            // drawn this frame.
            _nameplates.Clear();
            DrawPetNames(band);
            foreach (EntityView view in _world.All)
            {
                if (view.GameObject == null)
                {
                    continue;
                }
                // DoubleClickSeconds is passed through to HeadAnchor as its third argument.
                Vector3 screen = WorldCamera.ToScreen(_camera, WorldView.HeadAnchor(view, _camera, DoubleClickSeconds));
                if (screen.z <= 0f)
                {
                    continue;
                }
                Vector2 gui = UiScale.ToGui(new Vector2(screen.x, Screen.height - screen.y));
                float x = gui.x - 70f;
                float nameY = gui.y;
                bool guilded = view.GuildName.Length > 0;
                float factionY = nameY - 18f;
                float guildY = nameY - 32f;
                GoodsTitleUse title = null;
                // A title is shown only for players whose TitleId is found in a loaded goods
                // catalog; otherwise title stays null and hasTitle is false.
                bool hasTitle = view.Kind == EntityKind.Player && view.TitleId != 0 && Melbedor.Shared.Combat.GoodsCatalog.IsLoaded && Melbedor.Shared.Combat.GoodsCatalog.Current.TryGetTitle(view.TitleId, out title);
                // The title sits above the topmost text line, which is the guild line when there
                // is one and the name line otherwise.
                float plateTop = guilded ? guildY : factionY;
                float titleBottom = plateTop - 16f;
                float titleAspect = hasTitle ? TitleArt.Aspect(title) : 0f;
                // Titles with artwork are drawn as an image scaled to TitleArtHeight and centered
                // on the anchor; titles without artwork fall back to quality-colored text.
                if (titleAspect > 0f)
                {
                    Rect art = new Rect(gui.x - TitleArtHeight * titleAspect * 0.5f, plateTop + 4f - TitleArtHeight, TitleArtHeight * titleAspect, TitleArtHeight);
                    TitleArt.Draw(band, art, title, view.EntityId);
                    // The bottom of the art plus 12.8 becomes the plate's top edge, which the
                    // recorded hit rectangle uses below.
                    titleBottom = art.y + 12.8f;
                }
                else if (hasTitle)
                {
                    band.Text(new Rect(x - 30f, titleBottom, 200f, 16f), "« " + Loc.T(title.Name) + " »", 13f, TitleColor(title.QualityIndex), TMPro.TextAlignmentOptions.Top, UiOutline.For(NameOutline), false);
                }
                float plateTop2 = hasTitle ? titleBottom : guilded ? guildY : factionY;
                // Each record holds the entity id, a 140-wide rectangle running from just above
                // the topmost line down to 10 units below the anchor, and the entity kind.
                _nameplates.Add((view.EntityId, new Rect(x, plateTop2 - 2f, 140f, nameY + 10f - plateTop2), view.Kind));
                bool targeted = view.EntityId == _targetEntityId;
                bool mine = view.EntityId == _myEntityId;
                bool mate = !mine && view.Kind == EntityKind.Player && _social.IsPartyMate(view.Name);
                bool targetIsDuelFoe = IsDuelOpponent(view.EntityId);
                // Colors are chosen by first match: dead is gray, then duel foe, then current
                // target yellow, then self, then party mate, then white.
                Color color = !view.IsAlive ? Color.gray : targetIsDuelFoe ? DuelFoeNameColor : targeted ? Color.yellow : mine ? SelfNameColor : mate ? PartyMateNameColor : Color.white;
                Color nameOutline = mine && view.IsAlive && !targeted ? SelfNameOutline : NameOutline;
                band.Text(new Rect(x, factionY, 140f, 18f), view.Name, 14f, color, TMPro.TextAlignmentOptions.Top, UiOutline.For(nameOutline), false);
                if (guilded)
                {
                    Color guildColor = _social.IsMyGuild(view.GuildName) ? MyGuildNameColor : GuildNameColor;
                    string guildText = "【" + view.GuildName + "】";
                    band.Text(new Rect(x, guildY, 140f, 16f), guildText, 12f, guildColor, TMPro.TextAlignmentOptions.Top, UiOutline.For(NameOutline), false);
                }
                // An entity with no max HP gets no bar, which also avoids dividing by zero below.
                if (view.MaxHp <= 0)
                {
                    continue;
                }
                // The fraction is clamped so HP above the max or below zero still yields a bar
                // between empty and full.
                float fraction = Mathf.Clamp01((float)view.Hp / view.MaxHp);
                float barX = x + 38.8888893f;
                band.Fill(new Rect(barX, nameY, 62.2222214f, 6f), HpBarBack);
                if (fraction > 0f)
                {
                    if (IsHostile(view))
                    {
                        band.Fill(new Rect(barX, nameY, 62.2222214f * fraction, 6f), Color.red);
                    }
                    else
                    {
                        // Friendly bars sample only the left fraction of the gradient, so the
                        // colors keep their place on the bar instead of being squeezed into the
                        // shorter fill.
                        band.Raw(new Rect(barX, nameY, 62.2222214f * fraction, 6f), UiGradient.HpTexture, new Rect(0f, 0f, fraction, 1f), Color.white);
                    }
                }
            }
        }

        /// <summary>
        /// Draws each owner's pet name above the pet's head in the pet-quality color; owners with
        /// no pet object or an empty pet name are skipped.
        /// </summary>
        private void DrawPetNames(WorldBand band)
        {
            foreach (EntityView owner in _world.All)
            {
                if (owner.Pet == null || string.IsNullOrEmpty(owner.PetName))
                {
                    continue;
                }
                Vector3 screen = WorldCamera.ToScreen(_camera, owner.Pet.HeadAnchor(_camera, 0.25f));
                if (screen.z <= 0f)
                {
                    continue;
                }
                Vector2 gui = UiScale.ToGui(new Vector2(screen.x, Screen.height - screen.y));
                band.Text(new Rect(gui.x - 70f, gui.y - 16f, 140f, 16f), owner.PetName, 12f, PetPanel.QualityColor(owner.PetQuality), TMPro.TextAlignmentOptions.Top, UiOutline.For(NameOutline), false);
            }
        }

        /// <summary>
        /// Returns the faction display name, or an empty string when the view is null, the id
        /// catalog is not loaded, or the entity has no faction.
        /// </summary>
        private static string FactionNameOf(EntityView view)
        {
            if (view == null || !IdCatalog.IsLoaded || view.Faction.IsNone)
            {
                return "";
            }
            return IdCatalog.Current.Factions.DisplayName(view.Faction);
        }

        /// <summary>
        /// Maps a PK rejection to a localized message, with a generic refusal for any value not
        /// listed.
        /// </summary>
        private static string Describe(PkRejection reason)
        {
            switch (reason)
            {
                case PkRejection.ForbiddenHere: return Loc.T("Ở đây không đánh người chơi được.");
                case PkRejection.SameFaction: return Loc.T("Không đánh được người cùng phe.");
                case PkRejection.OwnEscort: return Loc.T("Không đánh người mình đang hộ tống.");
                case PkRejection.SameGuild: return Loc.T("Không đánh được người cùng bang.");
                default: return Loc.T("Server từ chối đòn đánh.");
            }
        }

        /// <summary>
        /// Maps an equip rejection to a localized message, with a generic refusal for any value not
        /// listed.
        /// </summary>
        private static string Describe(EquipRejection reason)
        {
            switch (reason)
            {
                case EquipRejection.EmptySlot: return Loc.T("Ô đó không có gì.");
                case EquipRejection.LevelTooLow: return Loc.T("Chưa đủ cấp để mặc món này.");
                case EquipRejection.BagFull: return Loc.T("Túi đầy — không có chỗ cho món vừa cởi.");
                case EquipRejection.NotEnoughGems: return Loc.T("Không đủ ngọc để mở thêm ô túi.");
                case EquipRejection.ClassRefused: return Loc.T("Nghề của bạn không cầm được loại vũ khí này.");
                case EquipRejection.NotWayGear: return Loc.T("Nghề của bạn không mặc được loại giáp này.");
                case EquipRejection.VaultLocked: return Loc.T("Rương đang khoá — nhập mật khẩu rương để bỏ đồ.");
                default: return Loc.T("Server từ chối.");
            }
        }

        /// <summary>
        /// Returns the raw wish direction on the XZ plane. It is not normalized, so two held arrow
        /// keys give length √2, and HandleMovement normalizes it.
        /// </summary>
        private Vector3 MoveDirection()
        {
            if (TypingInTextField())
            {
                return Vector3.zero;
            }
            // During enchanting the keyboard is ignored so arrow keys do not move the player, but
            // the joystick still works.
            if (_smith.Enchanting && !_joystick.Pushing)
            {
                return Vector3.zero;
            }
            if (_joystick.Pushing)
            {
                // Joystick up is negative Y in its own space, so Y is negated to map up onto world
                // +Z.
                return new Vector3(_joystick.DirectionX, 0f, -_joystick.DirectionY);
            }
            float x = 0f;
            float z = 0f;
            // Opposite keys cancel out, so holding Left and Right together gives x = 0.
            if (MelbedorInput.KeyHeld(KeyCode.LeftArrow))
            {
                x -= 1f;
            }
            if (MelbedorInput.KeyHeld(KeyCode.RightArrow))
            {
                x += 1f;
            }
            if (MelbedorInput.KeyHeld(KeyCode.DownArrow))
            {
                z -= 1f;
            }
            if (MelbedorInput.KeyHeld(KeyCode.UpArrow))
            {
                z += 1f;
            }
            return new Vector3(x, 0f, z);
        }

        /// <summary>
        /// Runs once per frame: it decides a direction, moves _intendedPosition through
        /// ResolveWalls, and sends a MoveInput packet when the position or facing changed, movement
        /// stopped, or the one-second keepalive is due.
        /// </summary>
        private void HandleMovement()
        {
            _selfMoving = false;
            Vector3 typed = MoveDirection();
            bool pushed = typed.sqrMagnitude > 0.01f;
            // Any manual input takes over from auto-fight before the root check, so pushing while
            // rooted still cancels auto-fight.
            if (pushed)
            {
                _autoFight.Stop();
            }
            if (_effectBar.Rooted)
            {
                typed = Vector3.zero;
            }
            if (_effectBar.Rooted)
            {
                pushed = false;
            }
            Vector3 direction = Vector3.zero;
            if (pushed)
            {
                // Manual input also cancels leader following and any commanded move, so the three
                // movement sources never compete.
                StopFollowLeader();
                CommandMove(null);
                direction = typed.normalized;
            }
            else if (_moveTarget.HasValue)
            {
                // A new or changed move target needs a fresh path; _movePathFor records which
                // target the queued path belongs to.
                if (_movePathFor != _moveTarget)
                {
                    PlanPath(_moveTarget.Value);
                }
                // With an empty path the player heads straight for the target itself.
                Vector3 nextCorner = _movePath.Count > 0 ? _movePath.Peek() : _moveTarget.Value;
                Vector3 offset = nextCorner - _intendedPosition;
                offset.y = 0f;
                // Step is this frame's travel distance; for example, speed 5 × factor 1 × 0.02 s
                // gives 0.1, so a corner within 0.1 units is snapped to.
                float step = MoveSpeed * _effectBar.SpeedFactor * Time.deltaTime;
                // The frame that reaches a corner snaps to it and leaves direction zero, so it
                // cannot overshoot past the corner.
                if (offset.sqrMagnitude <= step * step)
                {
                    _intendedPosition = ResolveWalls(_intendedPosition, nextCorner);
                    if (_movePath.Count > 0)
                    {
                        _movePath.Dequeue();
                    }
                    if (_movePath.Count == 0)
                    {
                        _moveTarget = null;
                    }
                    _selfMoving = true;
                }
                else
                {
                    direction = offset.normalized;
                }
            }
            else
            {
                direction = ChaseDirection();
            }
            // Rooting is checked again here because the commanded-move and chase branches can set
            // a direction even after typed input was cleared.
            if (_effectBar.Rooted)
            {
                direction = Vector3.zero;
            }
            if (direction.sqrMagnitude > 0.01f)
            {
                Vector3 candidate = _intendedPosition + direction * MoveSpeed * _effectBar.SpeedFactor * Time.deltaTime;
                Vector3 blocked = ResolveWalls(_intendedPosition, candidate);
                Vector3 applied = blocked - _intendedPosition;
                // A move target that walls block completely is dropped, so the player does not
                // push into the wall frame after frame.
                if (applied.sqrMagnitude < 1E-06f && _moveTarget.HasValue)
                {
                    _moveTarget = null;
                }
                _selfMoving = applied.sqrMagnitude > 1E-06f;
                _intendedPosition = blocked;
                // Facing follows the wished direction even when walls stop the player.
                _facing = DirectionUtil.FromVector(direction.x, direction.z);
            }
            // Packets are spaced at least 0.05 s apart, which caps sending at 20 per second.
            if (Time.time < _nextMoveSendTime)
            {
                return;
            }
            // Moves shorter than 0.01 units (0.0001 squared) since the last send do not count as
            // movement.
            bool moved = Vector3.SqrMagnitude(_intendedPosition - _lastSentPosition) > 0.0001f;
            bool turned = _facing != _lastSentFacing;
            bool idleKeepalive = Time.time >= _nextIdleSendTime;
            // When movement ends, exactly one more packet is sent so the server sees the stop,
            // after which _sentMoving is false.
            bool stopped = !moved && _sentMoving;
            if (!moved && !turned && !idleKeepalive && !stopped)
            {
                return;
            }
            _sentMoving = moved;
            _nextMoveSendTime = Time.time + 0.05f;
            _nextIdleSendTime = Time.time + 1f;
            _lastSentPosition = _intendedPosition;
            _lastSentFacing = _facing;
            WorldView.ToServer(_intendedPosition, out float sendX, out float sendY);
            // Each sent position is recorded in _moveTrail with its send time, in server
            // coordinates.
            _moveTrail.Add(Time.time, sendX, sendY);
            PacketWriter writer = new PacketWriter(_sendBuffer);
            MoveInputPacket packet = default(MoveInputPacket);
            ushort moveSequence = _moveSequence;
            // The sequence number is a ushort, so it wraps from 65535 back to 0.
            _moveSequence = (ushort)(moveSequence + 1);
            packet.Sequence = moveSequence;
            packet.Tick = 0u;
            packet.X = sendX;
            packet.Y = sendY;
            packet.Direction = _facing;
            packet.Write(ref writer);
            _transport.SendUnreliable(writer.Written());
        }

        /// <summary>
        /// Returns the unit direction toward the current target while auto-chase is on, or zero
        /// when chasing is off, stats are missing, the target is gone or dead, or the target is a
        /// player who is not the duel opponent.
        /// </summary>
        private Vector3 ChaseDirection()
        {
            if (!_chaseTarget || _targetEntityId == 0)
            {
                return Vector3.zero;
            }
            if (!_hasMyStats || _myStats.AttackRange <= 0f)
            {
                return Vector3.zero;
            }
            EntityView target = _world != null ? _world.Get(_targetEntityId) : null;
            if (target == null || !target.IsAlive)
            {
                return Vector3.zero;
            }
            if (target.Kind == EntityKind.Player && !IsDuelOpponent(target.EntityId))
            {
                return Vector3.zero;
            }
            Vector3 offset = target.ServerPosition - _intendedPosition;
            offset.y = 0f;
            float distance = offset.magnitude;
            // The player stops at 85% of attack range, or at FollowReplanSeconds if that is
            // larger; with AttackRange 4 the range term is 3.4.
            float reach = Mathf.Max(FollowReplanSeconds, _myStats.AttackRange * 0.85f);
            if (distance <= reach)
            {
                // Once in reach the chase path is discarded, so a later chase plans from scratch.
                _chasePath.Clear();
                _chasePathFor = 0;
                return Vector3.zero;
            }
            Vector3? waypoint = ChaseWaypoint(target);
            if (!waypoint.HasValue)
            {
                // With no waypoint the heading is the straight-line offset divided by its length,
                // so it is already a unit vector.
                return offset / distance;
            }
            Vector3 heading = waypoint.Value - _intendedPosition;
            heading.y = 0f;
            if (!(heading.sqrMagnitude > 1E-06f))
            {
                return offset / distance;
            }
            return heading.normalized;
        }

        /// <summary>
        /// Gives the next corner to steer toward when the straight line to the target is blocked on
        /// the map grid, or null when no map grid is loaded or the line is walkable.
        /// </summary>
        private Vector3? ChaseWaypoint(EntityView target)
        {
            MapGrid grid = (MapCatalog.IsLoaded && MapCatalog.Current.TryGet(_mapKey, out MapDefinition def)) ? def.Grid : null;
            WorldView.ToServer(_intendedPosition, out float fx, out float fy);
            WorldView.ToServer(target.ServerPosition, out float tx, out float ty);
            if (grid == null || grid.LineWalkable(fx, fy, tx, ty))
            {
                _chasePath.Clear();
                _chasePathFor = 0;
                return null;
            }
            Vector3 goal = target.ServerPosition;
            goal.y = 0f;
            // Replans when the target changes, every 0.75 s, or when the target has moved more
            // than 1 unit since the last plan.
            if (_chasePathFor != target.EntityId || Time.time >= _chasePathAt || (goal - _chasePathGoal).sqrMagnitude > 1f)
            {
                _chasePath.Clear();
                // FindPath is called with a limit of 40000, and each point it returns is stored as
                // a world vector at height 0.
                foreach ((float waypointX, float waypointY) in grid.FindPath(fx, fy, tx, ty, 40000))
                {
                    _chasePath.Enqueue(new Vector3(waypointX, 0f, waypointY));
                }
                _chasePathFor = target.EntityId;
                _chasePathAt = Time.time + 0.75f;
                _chasePathGoal = goal;
            }
            // drop waypoints already reached
            while (_chasePath.Count > 0)
            {
                // Corners within 0.2 units (0.04 squared) count as reached and are dropped.
                Vector3 first = _chasePath.Peek() - _intendedPosition;
                first.y = 0f;
                if (first.sqrMagnitude > 0.040000003f)
                {
                    break;
                }
                _chasePath.Dequeue();
            }
            // An empty path, either found empty or fully consumed, makes the caller fall back to
            // the straight-line heading.
            if (_chasePath.Count <= 0)
            {
                return null;
            }
            return _chasePath.Peek();
        }

        /// <summary>
        /// Returns the walking length along the queued chase path to the given target, or -1 when
        /// that target has no path; for example, corners 3 then 4 units apart give 7.
        /// </summary>
        private float ChaseRemaining(int targetId)
        {
            if (_chasePathFor != targetId || _chasePath.Count == 0)
            {
                return -1f;
            }
            float total = 0f;
            Vector3 from = _intendedPosition;
            from.y = 0f;
            foreach (Vector3 corner in _chasePath)
            {
                total += (corner - from).magnitude;
                from = corner;
            }
            return total;
        }

        /// <summary>
        /// Handles pointer and Space input in priority order, where each handled case returns
        /// early: the target plate, open menus, the sheet menu and the chat item popup. It then
        /// handles world clicks, NPC talk and held fire, which sends throttled attack intents.
        /// </summary>
        private void HandleTargeting()
        {
            if (MelbedorInput.PointerDown && !_panels.AnyMenuOpen && _targetEntityId != 0)
            {
                Vector2 click = UiScale.ToGui(new Vector2(MelbedorInput.PointerPosition.x, Screen.height - MelbedorInput.PointerPosition.y));
                Rect plate = HudLayout.TargetPlate(HudLayout.Safe);
                // A click on the target plate opens the player menu for a player who is not the
                // duel opponent, and is consumed either way so it never falls through to a world
                // click.
                if (plate.Contains(click))
                {
                    EntityView view = _world != null ? _world.Get(_targetEntityId) : null;
                    if (view != null && view.Kind == EntityKind.Player && !IsDuelOpponent(view.EntityId))
                    {
                        OpenPlayerMenu(view.EntityId, view.Name);
                    }
                    return;
                }
            }
            // While a menu is open, a click outside it only closes menus; a click inside is left
            // to the menu.
            if (MelbedorInput.PointerDown && _panels.AnyMenuOpen)
            {
                Vector2 click = UiScale.ToGui(new Vector2(MelbedorInput.PointerPosition.x, Screen.height - MelbedorInput.PointerPosition.y));
                if (!_panels.MenuContainsMouse(click))
                {
                    _panels.CloseMenus();
                }
                return;
            }
            if (MelbedorInput.PointerDown && _sheet.MenuOpen && !PointerOverPanel())
            {
                _sheet.CloseMenus();
                return;
            }
            if (MelbedorInput.PointerDown && _chatPanel.ItemPopupOpen)
            {
                Vector2 click = UiScale.ToGui(new Vector2(MelbedorInput.PointerPosition.x, Screen.height - MelbedorInput.PointerPosition.y));
                Rect popup = ItemInfoPopup.LayerRect;
                if (!popup.Contains(click))
                {
                    _chatPanel.CloseItemPopup();
                }
                return;
            }
            if (MelbedorInput.PointerDown && !PointerOverPanel())
            {
                CloseRowMenus();
            }
            // The double-click check runs before ClickWorld, so the second click starts
            // auto-attack on the target chosen by the first click.
            if (MelbedorInput.PointerDown && !PointerOverHud())
            {
                NoteDoubleClick();
            }
            if (MelbedorInput.PointerDown && !PointerOverHud())
            {
                ClickWorld();
            }
            bool touchMenu = TouchMenu.Wanted;
            // On non-touch layouts, Space first tries to talk to a nearby NPC and is consumed when
            // that succeeds, so it does not also attack.
            if (!touchMenu && !TypingInTextField() && MelbedorInput.KeyDown(KeyCode.Space) && TalkToNearestNpc())
            {
                return;
            }
            if (!TypingInTextField() && MelbedorInput.KeyDown(KeyCode.Space))
            {
                NoteDoubleSpace();
            }
            // && binds tighter than ||, so fire is held by right mouse or Space (when not typing),
            // by auto-attack, or by the touch attack button while the touch menu is shown.
            bool holdFire = (!TypingInTextField() && (MelbedorInput.RightPointerHeld || MelbedorInput.KeyHeld(KeyCode.Space))) || AutoAttacking || TouchMenuShowing && _touchMenu.AttackHeld;
            // Held fire with no living monster target picks the nearest monster, unless
            // auto-attack already drives the target or the focus lock holds it.
            if (holdFire && !AutoAttacking && !HasLivingMonsterTarget && !FocusHolds)
            {
                TargetNearestMonster();
            }
            if (holdFire && _targetEntityId != 0)
            {
                ChaseDuelOpponentIfIdle();
                if (Time.time < _nextAttackSendTime)
                {
                    return;
                }
                // The next send time advances before the stun and cast checks, so a blocked frame
                // still uses up its slot in the interval.
                _nextAttackSendTime = Time.time + AttackSendInterval;
                if (_effectBar.Stunned || MeCasting)
                {
                    return;
                }
                // Each attack attempt keeps the combat state going for another 6 seconds.
                _combatUntil = Time.time + 6f;
                PacketWriter writer = new PacketWriter(_sendBuffer);
                new AttackIntentPacket
                {
                    Tick = 0u,
                    TargetEntityId = _targetEntityId,
                    ComboIndex = 0
                }.Write(ref writer);
                _transport.SendReliable(writer.Written());
            }
        }

        /// <summary>
        /// Approaches the closest NPC on the current map within 6 units and returns true, or
        /// returns false so Space can attack instead.
        /// </summary>
        private bool TalkToNearestNpc()
        {
            if (_npcs == null || _npcs.Npcs == null)
            {
                return false;
            }
            WorldView.ToServer(_intendedPosition, out float mineX, out float mineY);
            NpcDefinition nearest = null;
            double nearestSq = 6d * 6d;
            foreach (NpcDefinition npc in _npcs.Npcs)
            {
                if (npc.MapKey != _mapKey)
                {
                    continue;
                }
                double distSq = npc.DistanceSquaredTo(mineX, mineY);
                // Ties do not skip, so among NPCs at equal distance the last one listed wins.
                if (distSq > nearestSq)
                {
                    continue;
                }
                nearestSq = distSq;
                nearest = npc;
            }
            if (nearest == null)
            {
                return false;
            }
            EntityView hostile = _targetEntityId != 0 && _world != null ? _world.Get(_targetEntityId) : null;
            if (hostile != null && hostile.IsAlive && IsHostile(hostile))
            {
                WorldView.ToServer(hostile.ServerPosition, out float hx, out float hy);
                // A living hostile target closer than the chosen NPC takes priority, so Space
                // attacks rather than talks.
                if ((hx - mineX) * (hx - mineX) + (hy - mineY) * (hy - mineY) < nearestSq)
                {
                    return false;
                }
            }
            // An open dialog consumes the press without approaching again.
            if (_npcDialog.Visible)
            {
                return true;
            }
            ApproachNpc(nearest);
            return true;
        }

        /// <summary>
        /// Two world clicks within DoubleClickSeconds start auto-attack on the current target.
        /// </summary>
        private void NoteDoubleClick()
        {
            float now = Time.time;
            bool doubleClick = now - _lastWorldClickAt <= DoubleClickSeconds;
            _lastWorldClickAt = now;
            if (doubleClick)
            {
                StartAutoAttackOnTarget();
            }
        }

        private void NoteDoubleSpace()
        {
            float now = Time.time;
            bool foughtOn = now - _lastSpaceAt <= DoubleClickSeconds;
            // After a double press the time is set to -10, so a third quick press starts a new
            // pair instead of counting as another double.
            _lastSpaceAt = foughtOn ? -10f : now;
            if (!foughtOn || _autoFight.Active)
            {
                return;
            }
            if (!HasLivingMonsterTarget && !FocusHolds)
            {
                TargetNearestMonster();
            }
            StartAutoAttackOnTarget();
        }

        /// <summary>
        /// Starts auto-fight on the target when it is a living monster or the duel opponent, then
        /// pins it, turns on chasing, and cancels auto-travel and commanded moves.
        /// </summary>
        private void StartAutoAttackOnTarget()
        {
            EntityView view = _targetEntityId != 0 && _world != null ? _world.Get(_targetEntityId) : null;
            bool duelPartner = view != null && IsDuelOpponent(view.EntityId);
            if (view == null || (!duelPartner && view.Kind != EntityKind.Monster) || !view.IsAlive)
            {
                return;
            }
            if (duelPartner)
            {
                _duelAutoAttackTarget = 0;
                _autoFight.StartOnPlayer(_targetEntityId);
            }
            else
            {
                // Monster auto-fight is not started while a duel is active.
                if (_duelOpponentId != 0)
                {
                    return;
                }
                _autoFight.Start();
            }
            _autoPickedTarget = 0;
            StopAutoTravel();
            CommandMove(null);
            _targetPinned = true;
            _chaseTarget = true;
        }

        /// <summary>
        /// True while auto-attack should keep firing. Reading it also clears _duelAutoAttackTarget,
        /// and chasing for that target, once the duel target is no longer valid.
        /// </summary>
        private bool AutoAttacking
        {
            get
            {
                if (_duelAutoAttackTarget != 0)
                {
                    int id = _duelAutoAttackTarget;
                    EntityView view = _world != null ? _world.Get(id) : null;
                    if (_targetEntityId == id && view != null && view.IsAlive && IsDuelOpponent(id))
                    {
                        return true;
                    }
                    _duelAutoAttackTarget = 0;
                    if (_targetEntityId == id)
                    {
                        _chaseTarget = false;
                    }
                    return false;
                }
                if (!_autoFight.Active || _targetEntityId == 0)
                {
                    return false;
                }
                EntityView view2 = _world != null ? _world.Get(_targetEntityId) : null;
                if (view2 == null || !view2.IsAlive)
                {
                    return false;
                }
                // Auto-fight keeps firing at monsters, and at a player only when that player is
                // the duel opponent it is avenging.
                return view2.Kind == EntityKind.Monster || (view2.EntityId == _autoFight.AvengeId && IsDuelOpponent(view2.EntityId));
            }
        }

        /// <summary>
        /// While auto-fight runs, it switches the target to a living duel opponent who hit the
        /// player, unless the focus lock holds another target or auto-fight declines the switch.
        /// </summary>
        private void NoteHitBy(int attackerId)
        {
            if (!_autoFight.Active || attackerId == 0 || attackerId == _myEntityId || _world == null)
            {
                return;
            }
            EntityView view = _world.Get(attackerId);
            if (view == null || !view.IsAlive || view.Kind != EntityKind.Player)
            {
                return;
            }
            if (!IsDuelOpponent(attackerId))
            {
                return;
            }
            if (FocusHolds && attackerId != _targetEntityId)
            {
                return;
            }
            if (!_autoFight.NoteAttackedBy(attackerId))
            {
                return;
            }
            _targetEntityId = attackerId;
            _targetPinned = true;
            _chaseTarget = true;
        }
    }
}
