using System;
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.Config;
using Melbedor.Client.View.World;
using Melbedor.Client.Simulation;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Panels;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Maps;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Dungeons;
using Melbedor.Shared.Skills;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Quests;

namespace Melbedor.Client.Core
{
    public sealed partial class MelbedorClient : MonoBehaviour
    {
        /// <summary>
        /// Tự động đánh: quái vừa đánh trúng mình thì nhắm vào nó (nếu không bận mục tiêu khác).
        /// Người chơi đánh quái thì chỉ ghi nhận cú đánh.
        /// </summary>
        private void NoteAutoFightHit(int attackerId, int targetId, AttackFlags flags)
        {
            if (!_autoFight.Active || _world == null || attackerId == 0 || targetId == 0)
            {
                return;
            }
            var attacker = _world.Get(attackerId);
            if (attacker == null)
            {
                return;
            }
            if (attacker.Kind == EntityKind.Player)
            {
                // Người chơi đánh quái — ghi nhận cho tự động đánh.
                var victim = _world.Get(targetId);
                if (victim != null && victim.Kind == EntityKind.Monster)
                {
                    // Player hits on monsters are recorded for every player, not just us; our id
                    // is passed so the fight logic can tell them apart.
                    _autoFight.NoteHit(attackerId, targetId, _myEntityId, Time.time);
                }
                return;
            }
            if (targetId != _myEntityId || attacker.Kind != EntityKind.Monster || !attacker.IsAlive)
            {
                return;
            }
            // A current revenge target, a dodged hit or a held focus all keep the present target.
            if (_autoFight.AvengeId != 0 || (flags & AttackFlags.Dodged) != 0 || FocusHolds)
            {
                return; // đang trả đũa / né được / giữ mục tiêu — không cướp mục tiêu
            }
            // A target the player chose by hand (not the auto pick) is never replaced by a monster
            // that hits us.
            if (_targetEntityId != 0 && _targetEntityId != _autoPickedTarget)
            {
                return; // người chơi đang nhắm thứ khác — không cướp
            }
            if (!_autoFight.ShouldTurnOn(attackerId, _targetEntityId, Time.time))
            {
                return;
            }
            // Marking it as auto-picked lets the one-second retarget check replace it later with a
            // better monster.
            _targetEntityId = attackerId;
            _autoPickedTarget = attackerId;
            _targetPinned = true;
            _chaseTarget = true;
        }
        private void TickAutoFight()
        {
            if (!_autoFight.Active || _world == null)
            {
                return;
            }
            EntityView self = _world.Get(_myEntityId);
            if (self == null || !self.IsAlive)
            {
                return;
            }
            float now = Time.time;
            WorldView.ToServer(_intendedPosition, out float myX, out float myY);

            // 1. Bình máu/mana.
            PotionNeed need = _effectBar.Stunned || _effectBar.Silenced
                ? PotionNeed.None
                : _autoFight.NeedPotion(self.Hp, self.MaxHp, _myMp, _myMaxMp, now,
                    ItemCooldownEnd("hp"), ItemCooldownEnd("mp"));
            if (need != PotionNeed.None)
            {
                bool hp = need == PotionNeed.Hp;
                // A negative slot means no suitable potion is in the bag.
                int potionSlot = BestPotionSlot(hp, self.Level, out GoodsDefinition _, out int _);
                if (potionSlot >= 0)
                {
                    SendUseItem(potionSlot);
                }
                else
                {
                    ShowNotice(hp ? Loc.T("Hết bình HP — mua ở Thần Y.") : Loc.T("Hết bình MP — mua ở Thần Y."));
                }
                // This is recorded even when no potion was found; the last argument tells the
                // fight logic whether a use was actually sent.
                _autoFight.NotePotion(need, now, potionSlot >= 0);
            }
            TickAfkKeeper();

            // 2. Kẻ cần trả đũa.
            int avenge = _autoFight.AvengeId;
            if (avenge != 0)
            {
                EntityView hitter = _world.Get(avenge);
                // Đang trong cuộc đấu → đối thủ chính là người mình trả đũa.
                if (_targetEntityId != avenge || hitter == null || !hitter.IsAlive || !IsDuelOpponent(avenge))
                {
                    bool playerFocus = _autoFight.PlayerFocus;
                    _autoFight.ClearAvenge();
                    // Only drop the target if it was the hitter. A target picked some other way is
                    // kept.
                    if (_targetEntityId == avenge) _targetEntityId = 0; // không đuổi mãi ở xa
                    // Người chơi tự nhắm thì dừng — còn tự chọn thì chuyển sang con tiếp theo.
                    if (playerFocus) { _autoFight.Stop(); _chaseTarget = false; return; }
                }
            }

            // 3. Mục tiêu: giữ con đang nhắm; chết/mất → chọn cái gần nhất.
            EntityView target = _targetEntityId != 0 ? _world.Get(_targetEntityId) : null;
            // Mục tiêu là người/NPC mà không phải đối thủ đấu → dừng hẳn.
            if (target != null && target.IsAlive && target.Kind != EntityKind.Monster
                && target.EntityId != _autoFight.AvengeId)
            {
                if (!IsDuelOpponent(target.EntityId) || !_autoFight.FocusFoe(target.EntityId))
                {
                    _autoFight.Stop();  // không đánh người ngoài cuộc đấu
                    return;
                }
                // Clearing the auto-picked id stops the one-second retarget branch, which only
                // applies when the target equals _autoPickedTarget, from switching away from the
                // duel foe.
                _autoPickedTarget = 0; // đối thủ đấu — không tự chọn con khác
            }
            if (target == null || !target.IsAlive)
            {
                CollectAutoFightMobs(myX, myY, now);
                int picked = _autoFight.PickNextTarget(_autoFightMobs, myX, myY, now);
                if (picked == 0)
                {
                    _targetEntityId = 0;
                    _chaseTarget = false;
                    return;
                }
                _targetEntityId = picked;
                _autoPickedTarget = picked;
                target = _world.Get(picked);
                // After a fresh pick, the next better-target check waits 1 second.
                _autoRetargetAt = now + 1f;
            }
            else if (target.EntityId == _autoPickedTarget
                && now >= _autoRetargetAt && !InAutoFightReach(target, myX, myY))
            {
                // Mục tiêu tự chọn còn ngoài tầm: mỗi giây ngó lại — có con tốt hơn thì chuyển sang.
                _autoRetargetAt = now + 1f;
                CollectAutoFightMobs(myX, myY, now);
                int better = _autoFight.BetterTarget(_autoFightMobs, target.EntityId, myX, myY, now);
                if (better != 0)
                {
                    _targetEntityId = better;
                    _autoPickedTarget = better;
                    target = _world.Get(better);
                }
            }
            _targetPinned = true;
            _chaseTarget = true;      // tiếp cận + ra đòn
            // Combat state lasts 6 seconds past the last auto-fight tick.
            _combatUntil = now + 6f;  // đang giao chiến

            WorldView.ToServer(target.ServerPosition, out float tx, out float ty);
            float dist = Mathf.Sqrt((tx - myX) * (tx - myX) + (ty - myY) * (ty - myY));
            float reach = _hasMyStats ? _myStats.AttackRange : 0f;
            // Rooted, stunned or stat-less counts as reachable, so being unable to move is not
            // taken as an unreachable target.
            bool reachable = dist <= Mathf.Max(FollowReplanSeconds, reach) || _effectBar.Rooted
                || _effectBar.Stunned || !_hasMyStats;
            float walk = ChaseRemaining(target.EntityId);
            // The walked path length is used when ChaseRemaining returns a value of 0 or more;
            // otherwise the straight-line distance is used. A true result means give up the chase.
            if (_autoFight.NoteChase(target.EntityId, walk >= 0f ? walk : dist, reachable, now))
            {
                // A held focus keeps the target even when the chase is abandoned.
                if (!FocusHolds) _targetEntityId = 0;
                _chaseTarget = false;
                return;
            }

            // 4. Chọn chiêu để dùng.
            if (_effectBar.Stunned || MeCasting)
            {
                return;
            }
            var situation = new Simulation.AutoFight.Situation
            {
                TargetDistance = dist, AttackRange = reach,
                Hp = self.Hp, MaxHp = self.MaxHp,
                Silenced = _effectBar.Silenced,
                HasEffect = _effectBar.Has,
                IsAura = IsAuraEffect,
            };
            int slot = _autoFight.PickSlot(_skillBar.All, SkillCatalogs.Skills, situation, now);
            if (slot < 0)
            {
                return; // không xài nổi chiêu nào
            }
            var pick = _skillBar[slot];
            // Chiêu tự thân thì nhắm vào mình.
            SkillLevel level = SkillCatalogs.Skills.TryGet(pick.SkillId, out SkillDefinition definition)
                ? definition.At(pick.Level)
                : null;
            // Self-targeted cast skills aim at our own id. An unknown skill gives a null level, so
            // it aims at the current target.
            int aim = level is { Target: SkillTarget.Self, Reach: SkillReach.Single }
                ? _myEntityId : _targetEntityId;
            SendUseSkill(pick.SkillId, aim);
            _autoFight.NoteCast(pick.SkillId, now);
        }

        /// <summary>Hiệu ứng nền: buff không có thời hạn.</summary>
        private static bool IsAuraEffect(int effectId)
        {
            // Effects can be null before the catalog loads. An aura is a buff with no KeepSeconds.
            return SkillCatalogs.Effects != null
                   && SkillCatalogs.Effects.TryGet(effectId, out EffectDefinition definition)
                   && definition.IsBuff && !definition.KeepSeconds.HasValue;
        }

        /// <summary>Mục tiêu đã lọt tầm ra đòn chưa.</summary>
        private bool InAutoFightReach(EntityView target, float myX, float myY)
        {
            WorldView.ToServer(target.ServerPosition, out float tx, out float ty);
            float reach = Mathf.Max(FollowReplanSeconds, _hasMyStats ? _myStats.AttackRange : 0f);
            // Compares squared distances, so no square root is needed. Example: reach 3 accepts a
            // squared distance up to 9.
            return (tx - myX) * (tx - myX) + (ty - myY) * (ty - myY) <= reach * reach;
        }

        private void CollectAutoFightMobs(float myX, float myY, float now)
        {
            // With no grid, myRegion is 0 and every live monster is a candidate.
            MapGrid grid = MapCatalog.IsLoaded && MapCatalog.Current.TryGet(_mapKey, out MapDefinition map)
                ? map.Grid : null;
            int myRegion = grid != null ? grid.RegionOf(myX, myY) : 0;
            float reach = Mathf.Max(FollowReplanSeconds, _hasMyStats ? _myStats.AttackRange : 0f);
            _autoFightMobs.Clear();
            foreach (EntityView view in _world.All)
            {
                if (view.Kind != EntityKind.Monster || !view.IsAlive)
                {
                    continue;
                }
                WorldView.ToServer(view.ServerPosition, out float sx, out float sy);
                if (_autoFight.IsUnreachable(view.EntityId, now))
                {
                    // Đã đánh dấu không tới được — chỉ xét lại khi nó vào tầm đánh.
                    if ((sx - myX) * (sx - myX) + (sy - myY) * (sy - myY) > reach * reach)
                    {
                        continue;
                    }
                    _autoFight.ClearUnreachable(view.EntityId);
                }
                // A region of 0 disables the filter; otherwise only monsters in our own region are
                // kept.
                if (myRegion == 0 || grid.RegionOf(sx, sy) == myRegion)
                {
                    _autoFightMobs.Add(new Simulation.AutoFight.Candidate { EntityId = view.EntityId, X = sx, Y = sy });
                }
            }
            // Vị trí đồng đội trong nhóm.
            _autoFightMates.Clear();
            if (_social.InParty)
            {
                foreach (EntityView view in _world.All)
                {
                    if (view.Kind != EntityKind.Player || view.EntityId == _myEntityId
                        || !view.IsAlive || !_social.IsPartyMate(view.Name))
                    {
                        continue;
                    }
                    WorldView.ToServer(view.ServerPosition, out float mateX, out float mateY);
                    _autoFightMates.Add(new Simulation.AutoFight.Mate { EntityId = view.EntityId, X = mateX, Y = mateY });
                }
            }
            _autoFight.NoteMates(_autoFightMates, _myEntityId);
            MeasureWalk(grid, myX, myY, reach, now);
        }

        /// <summary>
        /// Chi phí theo quãng đường ĐI, không theo đường chim bay: đi thẳng được thì dùng khoảng cách,
        /// không thì tìm đường cho tối đa 6 con gần nhất; còn lại phạt đường chim bay.
        /// </summary>
        private void MeasureWalk(MapGrid grid, float myX, float myY, float reach, float now)
        {
            if (grid == null || _autoFightMobs.Count == 0)
            {
                return;
            }
            // Nearest first, so the budget of 6 path searches goes to the closest monsters.
            _autoFightMobs.Sort((a, b) =>
                ((a.X - myX) * (a.X - myX) + (a.Y - myY) * (a.Y - myY))
                .CompareTo((b.X - myX) * (b.X - myX) + (b.Y - myY) * (b.Y - myY)));
            int measured = 0;
            for (int ix = 0; ix < _autoFightMobs.Count; ix++)
            {
                var mob = _autoFightMobs[ix];
                float crow = Mathf.Sqrt((mob.X - myX) * (mob.X - myX) + (mob.Y - myY) * (mob.Y - myY));
                if (grid.LineWalkable(myX, myY, mob.X, mob.Y))
                {
                    // Đi thẳng được — dùng đường chim bay.
                    mob.Cost = Mathf.Max(0.01f, crow);
                }
                else if (measured < 6)
                {
                    measured++;
                    float walk = 0f;
                    float px = myX, py = myY;
                    foreach ((float wx, float wy) in grid.FindPath(myX, myY, mob.X, mob.Y, AutoFightPathBudget))
                    {
                        walk += Mathf.Sqrt((wx - px) * (wx - px) + (wy - py) * (wy - py));
                        px = wx;
                        py = wy;
                    }
                    // The path can end short of the monster. Within reach + 0.5 it still counts.
                    // Example: with reach 2, a gap of 2.4 is accepted and 2.6 is marked
                    // unreachable.
                    float gap = Mathf.Sqrt((mob.X - px) * (mob.X - px) + (mob.Y - py) * (mob.Y - py));
                    // Cuối đường vẫn ngoài tầm đánh — không tới được.
                    if (gap <= reach + 0.5f)
                    {
                        mob.Cost = Mathf.Max(0.01f, walk);
                    }
                    else
                    {
                        _autoFight.NoteUnreachable(mob.EntityId, now);
                        // Decrementing ix after RemoveAt keeps the loop on the element that moved
                        // into this index.
                        _autoFightMobs.RemoveAt(ix--);
                        continue;
                    }
                }
                else
                {
                    // Quá hạn mức tìm đường — phạt đường chim bay.
                    mob.Cost = crow * 3f;
                }
                // Store the computed cost on the list entry.
                _autoFightMobs[ix] = mob;
            }
        }

        private float ItemCooldownEnd(string group)
        {
            // A group with no recorded cooldown returns 0, which means no cooldown end.
            return _itemCooldownEnds.TryGetValue(group, out float end) ? end : 0f;
        }

        /// <summary>Click/chạm vào thế giới: chọn mục tiêu, tới NPC hoặc đi tới chỗ đó.</summary>
        private void ClickWorld()
        {
            _releaseKeyboardFocus = true; // click chuột vào thế giới — thoát ô nhập
            // Unity's pointer y counts from the bottom and GUI y from the top, so y is flipped
            // before scaling.
            Vector2 mousePosition = UiScale.ToGui(new Vector2(MelbedorInput.PointerPosition.x,
                Screen.height - MelbedorInput.PointerPosition.y));

            // Bảng tên trước: click trúng tên thì nhắm vào chủ của nó.
            if (NameplateAt(mousePosition, out int hit, out EntityKind hitKind) && hit != _myEntityId)
            {
                EntityView hitView = _world.Get(hit);
                if (hitView != null)
                {
                    _targetEntityId = hit;
                    _targetPinned = true;
                    bool duelFoe = IsDuelOpponent(hit);
                    _chaseTarget = hitKind != EntityKind.Player || duelFoe;
                    if (hitKind == EntityKind.Player && !duelFoe)
                        _autoFight.Stop(); // nhắm vào người: dừng tự động đánh
                    if (hitKind == EntityKind.Player && !duelFoe)
                    {
                        OpenPlayerMenu(hit, hitView.Name);
                    }
                    else
                    {
                        _playerMenu.Close();
                    }
                    return;
                }
            }

            NpcDefinition npcByLabel = _npcs.LabelAt(mousePosition, 0f);
            if (npcByLabel != null) { ApproachNpc(npcByLabel); return; }
            // Rồi tới thân người/NPC; trên cảm ứng thêm vùng đệm chạm (xem TouchPadPixels).
            if (PickBodyOrNpc(MelbedorInput.PointerPosition, 0f)) return;
            // The padded touch pass runs only after exact hits fail, so an exact hit always wins
            // over a padded one.
            if (TouchMenu.Wanted)
            {
                float pad = TouchPadPixels;
                if (PickBodyOrNpc(MelbedorInput.PointerPosition, pad)) return;
                // The label test gets the pad divided by UiScale.Factor, to match the scaled
                // mousePosition.
                NpcDefinition npc = _npcs.LabelAt(mousePosition, pad / UiScale.Factor);
                if (npc != null) { ApproachNpc(npc); return; }
            }

            Ray ray = WorldCamera.Ray(_camera, MelbedorInput.PointerPosition);
            if (Physics.Raycast(ray, out RaycastHit rayHit, 200f, ~0,
                QueryTriggerInteraction.Collide))
            {
                NpcDefinition npc = _npcs.NpcFor(rayHit.collider.gameObject);
                if (npc != null) { ApproachNpc(npc); return; }
                foreach (EntityView body in _world.All)
                {
                    if (ReferenceEquals(body.GameObject, rayHit.collider.gameObject) &&
                        body.EntityId != _myEntityId)
                    {
                        SelectBody(body);
                        return;
                    }
                }
            }

            // A ray almost parallel to the ground would give a huge or infinite distance to the
            // plane.
            if (Mathf.Abs(ray.direction.y) < 0.0001f) return;
            // Distance along the ray to the y = 0 ground plane. A result of 0 or less means the
            // plane is behind the camera.
            float distance = -ray.origin.y / ray.direction.y;
            if (distance <= 0f) return;
            var ground = ray.origin + ray.direction * distance;
            ground.y = 0f;
            if (FocusHolds)
            {
                _chaseTarget = false; // đang giữ mục tiêu: click đất chỉ là đổi chỗ đứng
            }
            else if (_targetEntityId != 0 && _duelOpponentId == 0)
            {
                _targetEntityId = 0; // abandon the target: click on the ground to move instead of attack
                _targetPinned = false;
                _chaseTarget = false;
            }
            _autoFight.Stop(); // tự tay click = dừng tự động đánh
            StopFollowLeader(); // tự đi = thôi theo trưởng nhóm
            CommandMove(ground);
            ShowMoveMarker(ground);
        }

        /// <summary>Nhắm mục tiêu vào đúng thân nhân vật.</summary>
        private void SelectBody(EntityView view)
        {
            _targetEntityId = view.EntityId;
            _targetPinned = true;
            bool duelFoe = IsDuelOpponent(view.EntityId);
            _chaseTarget = view.Kind != EntityKind.Player || duelFoe;
            if (view.Kind == EntityKind.Player && !duelFoe) _autoFight.Stop(); // nhắm vào người: dừng tự động đánh
            if (view.Kind == EntityKind.Player && !duelFoe)
            {
                OpenPlayerMenu(view.EntityId, view.Name);
            }
            else
            {
                _playerMenu.Close();
            }
        }

        /// <summary>
        /// Vùng đệm chạm tính theo kích thước vật lý của màn hình; không biết dpi thì 16px.
        /// </summary>
        private static float TouchPadPixels => Screen.dpi > 40f ? Screen.dpi * 0.12f : 16f; // ~3mm mỗi phía

        /// <summary>
        /// Thân người/NPC dưới điểm chạm — cái nào gần camera hơn thì thắng; thân người chơi khác
        /// (không phải đối thủ đấu) nhường cho NPC.
        /// </summary>
        /// <param name="pad">Vùng đệm chạm (pixel GUI) — 0 cho chuột máy tính.</param>
        private bool PickBodyOrNpc(Vector2 screenPoint, float pad)
        {
            EntityView sprite = SpriteAt(screenPoint, pad, out float spriteDepth);
            NpcDefinition npc = _npcs.BodyAt(_camera, screenPoint, pad, out float npcDepth);
            // Người chơi khác không mua/bán/giao việc — thân của họ không lấn NPC.
            bool playerSprite = sprite != null && sprite.Kind == EntityKind.Player && !IsDuelOpponent(sprite.EntityId);
            // The NPC wins when no body was hit, when the body is a non-duel player, or when the
            // NPC is closer to the camera.
            if (npc != null && (sprite == null || playerSprite || npcDepth < spriteDepth))
            {
                ApproachNpc(npc);
                return true;
            }
            if (sprite == null) return false;
            SelectBody(sprite);
            return true;
        }

        /// <summary>
        /// Thân nhân vật dưới con trỏ — chồng nhau thì lấy cái gần nhất (độ sâu đo theo hướng nhìn
        /// của camera). Không có thì trả null với độ sâu vô cực.
        /// </summary>
        /// <param name="pad">Mở rộng HCN thân (pixel GUI) — bắt rộng khi chạm tay.</param>
        private EntityView SpriteAt(Vector2 screenPoint, float pad, out float bestDepth)
        {
            // Starts at float.MaxValue, so any hit is closer, and a missing sprite loses the depth
            // comparison in PickBodyOrNpc.
            bestDepth = float.MaxValue;
            if (_world == null || _camera == null) return null;
            EntityView best = null;
            Vector3 forward = _camera.transform.forward;
            Vector3 origin = _camera.transform.position;
            foreach (EntityView view in _world.All)
            {
                if (view.EntityId == _myEntityId) continue; // bỏ qua chính mình
                if (view.GameObject == null || !view.GameObject.activeInHierarchy) continue;
                if (!((view.Avatar != null)
                    ? view.Avatar.TryScreenRect(_camera, out Rect bounds)
                          : view.Sprite != null && view.Sprite.enabled && view.Sprite.sprite != null &&
                            PlayerAvatar.ScreenRectOf(_camera, view.Sprite.bounds, out bounds))) continue;
                // The pad is added on every side, so width and height grow by 2 × pad.
                bounds = new Rect(bounds.x - pad, bounds.y - pad, bounds.width + pad * 2f,
                                  bounds.height + pad * 2f);
                if (!bounds.Contains(screenPoint)) continue;
                // Depth is measured along the camera's forward axis, not as straight distance, so
                // bodies at the screen edge are compared fairly.
                float depth = Vector3.Dot(view.GameObject.transform.position - origin, forward);
                if (depth < bestDepth)
                {
                    bestDepth = depth;
                    best = view;
                }
            }
            return best;
        }

        private void OpenPlayerMenu(int entityId, string name)
        {
            _partyMenu.Close(); _selfMenu.Close();
            EntityView clicked = _world != null ? _world.Get(entityId) : null;
            bool foeGuilded = clicked != null && !string.IsNullOrEmpty(clicked.GuildName);
            EntityView me = _world != null ? _world.Get(_myEntityId) : null;
            // An enemy faction needs both factions set and different from each other.
            bool foeEnemyFaction = clicked != null && me != null
                && !clicked.Faction.IsNone && !me.Faction.IsNone && clicked.Faction != me.Faction;
            _playerMenu.Open(entityId, name, _social.InGuild, _social.GuildRank,
                _social.InParty, MyPartyRank, foeGuilded, AlreadyFriend(name), _social.IsBlocked(name),
                foeEnemyFaction);
        }

        /// <summary>Đấu: giữ mục tiêu vào đối thủ.</summary>
        private void TickDuelFocus()
        {
            if (_duelOpponentId == 0 || _world == null) return; // không đấu — bỏ qua
            var foe = _world.Get(_duelOpponentId);
            if (foe == null || !foe.IsAlive) return; // đối thủ mất/chết — bỏ qua
            if (_targetEntityId == _duelOpponentId) return;
            // While the player menu is open, the target stays on the player it was opened for.
            if (_playerMenu.Visible) return; // menu người chơi đang mở
            _targetEntityId = _duelOpponentId;
            _targetPinned = true;
        }

        /// <summary>Đấu: đứng yên thì tự tiến vào đánh đối thủ.</summary>
        private void ChaseDuelOpponentIfIdle()
        {
            if (_duelOpponentId == 0 || _targetEntityId != _duelOpponentId) return;
            // Idle means no movement input and no move target.
            bool idle = MoveDirection().sqrMagnitude <= 0.01f && !_moveTarget.HasValue;
            if (idle) _chaseTarget = true;
        }

        /// <summary>Drive the player-to-player trade window flags.</summary>
        private void TickTrade()
        {
            // A cancel is sent before any offer or action taken in the same tick.
            if (_trade.TakeCancel())
            {
                SendTradeIntent(TradeAction.Cancel);
            }
            List<byte> offerSlots;
            List<ushort> offerWares;
            long offerGems;
            if (_trade.TakeOffer(out offerSlots, out offerWares, out offerGems))
            {
                SendTradeIntent(TradeAction.SetOffer, "", offerSlots, offerGems, offerWares);
            }
            TradeAction send = _trade.TakeAction();
            if (send != TradeAction.None)
            {
                SendTradeIntent(send);
            }
        }

        /// <summary>
        /// Tìm đường vòng qua vật cản thay vì đâm thẳng vào nó.
        /// </summary>
        private void PlanPath(Vector3 destination)
        {
            _movePath.Clear();
            _movePathFor = destination;
            if (!MapCatalog.IsLoaded || !MapCatalog.Current.TryGet(_mapKey, out MapDefinition map)
                || map.Grid == null)
            {
                return; // không có lưới bản đồ → đi thẳng
            }
            // 40000 is the search budget for this path.
            foreach ((float wx, float wy) in map.Grid.FindPath(
                _intendedPosition.x, _intendedPosition.z, destination.x, destination.z, 40000))
            {
                _movePath.Enqueue(new Vector3(wx, 0f, wy));
            }
            if (_movePath.Count > 0)
            {
                // Đích chỉnh về điểm cuối của đường tìm được (đích bấm vào chỗ không đi được).
                Vector3 last = _movePath.ToArray()[_movePath.Count - 1];
                // If the path ends more than 0.1 units from the click, the destination moves to
                // the path end.
                if ((last - destination).sqrMagnitude > 0.01f)
                {
                    _moveTarget = last;
                    _movePathFor = last;
                }
            }
            else
            {
                // Không tìm được đường — không đi.
                _moveTarget = null;
                _movePathFor = null;
            }
        }

        /// <summary>Đặt đích đi tới (null = dừng): xoá đường cũ.</summary>
        private void CommandMove(Vector3? destination)
        {
            _movePath.Clear();
            _movePathFor = null;
            // Only moves not made by auto-steering end the auto-route.
            if (!_autoSteering) _autoTravel = false; // manual navigation interrupts auto-route
            _moveTarget = destination;
            _chaseTarget = false;
            // Any new move order cancels a pending NPC visit.
            _pendingNpc = null;
        }

        /// <summary>
        /// Đi tới NPC: trong tầm thì mở hội thoại ở khung sau (cú bấm này không chọn hàng nào), không thì đi tới rồi mở khi tới nơi.
        /// </summary>
        private void ApproachNpc(NpcDefinition npc)
        {
            _autoFight.Stop(); // tới NPC: dừng tự động đánh
            _playerMenu.Close();
            if (!_autoSteering) StopFollowLeader(); // không tự lái thì thôi theo trưởng nhóm

            // Ranges form a ladder: 4 to open on approach, 5 to open after stopping or to keep the
            // dialog, and 6 to keep the panels. Small drift after opening therefore never closes
            // anything at once.
            if (WithinNpcRange(npc, range: 4d))
            {
                CommandMove(null);
                _pendingNpc = npc;
            }
            else
            {
                CommandMove(WorldView.ToWorld((float)npc.X, (float)npc.Y));
                _pendingNpc = npc;
            }
        }

        /// <summary>Mình có đứng trong tầm NPC (cùng bản đồ) không.</summary>
        private bool WithinNpcRange(NpcDefinition npc, double range)
        {
            if (npc == null || npc.MapKey != _mapKey) return false;
            WorldView.ToServer(_intendedPosition, out float sx, out float sy);
            return npc.DistanceSquaredTo(sx, sy) <= range * range;
        }

        private void OpenNpcDialog(NpcDefinition npc)
        {
            // Chưa có nhân vật của mình thì thôi.
            if (_world == null || _world.Get(_myEntityId) == null) return;
            _npcDialog.Open(npc, BuildNpcRows(npc));
        }

        private List<NpcDialogRow> BuildNpcRows(NpcDefinition npc)
        {
            EntityView me = _world != null ? _world.Get(_myEntityId) : null;
            if (me == null || npc == null) return new List<NpcDialogRow>();
            List<QuestDefinition> quests = QuestCatalog.IsLoaded ? QuestCatalog.Current.AtNpc(npc.Key) : null;
            List<DungeonDefinition> dungeons = DungeonCatalog.IsLoaded ? DungeonCatalog.Current.AtNpc(npc.Key) : null;
            var rows = NpcDialogRows.Build(npc, me.Role, me.Level,
                ClassAdvancePanel.RequiredLevel, quests, _questLog, dungeons);
            AppendEventRows(npc, rows);
            return rows;
        }

        private void TickNpc()
        {
            // Đang đi tới NPC mà đã vào tầm thì mở hội thoại.
            if (_pendingNpc != null && WithinNpcRange(_pendingNpc, range: 4d))
            {
                // Copy the NPC first, because CommandMove(null) clears _pendingNpc.
                NpcDefinition arrived = _pendingNpc;
                CommandMove(null);
                OpenNpcDialog(arrived);
            }

            // Đã dừng mà chưa vào tầm: hơi xa một chút vẫn mở.
            if (_pendingNpc != null && _moveTarget == null)
            {
                NpcDefinition arrived = _pendingNpc;
                _pendingNpc = null;
                if (WithinNpcRange(arrived, range: 5d))
                {
                    OpenNpcDialog(arrived);
                }
            }

            if (!_npcDialog.Visible) return;
            NpcDefinition npc = _npcDialog.Npc;
            // The dialog closes when its NPC is gone or more than 5 units away, before any choice
            // is read.
            if (npc == null || !WithinNpcRange(npc, range: 5d))
            {
                _npcDialog.Close();
                return;
            }

            NpcFunction choice = _npcDialog.TakeChoice();
            if (choice == NpcFunction.None) return;
            EntityView me = _world != null ? _world.Get(_myEntityId) : null;
            // The NPC is captured before the dialog is closed at the end of this method.
            NpcDefinition talked = _npcDialog.Npc;
            switch (choice)
            {
                case NpcFunction.ClassAdvance:
                    if (me != null) _classAdvance.Open(me.Faction, me.BaseClass, me.Level);
                    break;
                case NpcFunction.ShopExchange:
                    _npcAtPanels = talked;
                    _npcRemote = false;
                    if (_npcDialog.PickedStorage)
                    {
                        _storageAsked = true;
                        SendStorageIntent(StorageAction.Open);
                    }
                    else
                        SendShopIntent(_npcDialog.PickedExchange ? ShopAction.OpenExchange : ShopAction.Open);
                    break;
                case NpcFunction.BlacksmithRepair:
                    _npcAtPanels = talked;
                    _npcRemote = false;
                    _smith.ShowTabs = true; // gặp thợ: hiện các tab
                    _smith.Open(_npcDialog.PickedRepair);
                    break;
                case NpcFunction.RequestDungeon:
                    SendDungeonIntent(_npcDialog.PickedQuestId, _npcDialog.PickedHard);
                    break;
                case NpcFunction.TestYourWisdom:
                    SendQuizIntent(QuizAction.Start, talked != null ? talked.Key : "", 0, 0);
                    break;
                case NpcFunction.Event:
                    OpenEventPanel(_npcDialog.PickedEventId, talked);
                    break;
                case NpcFunction.QuestAccept:
                    if (me != null && QuestCatalog.IsLoaded && QuestCatalog.Current.TryGetById(_npcDialog.PickedQuestId, out QuestDefinition quest))
                    {
                        _npcAtPanels = talked;
                        _questPanel.OpenQuest(quest, _questLog, me.Level, talked != null ? talked.Key : "");
                    }
                    break;
            }
            _npcDialog.Close();
        }

        private void TickNpcPanels()
        {
            bool anything = _shop.Visible || _smith.Visible || _questPanel.Visible || _storage.Visible;
            // Đi xa NPC thì đóng các bảng (trừ khi mở từ xa).
            if (anything && _npcAtPanels != null && !_npcRemote && !WithinNpcRange(_npcAtPanels, 6d))
            {
                CloseNpcPanels();
                return;
            }
            if (!anything) return;
            _shop.Bind(_bag, _myGold, _myGems, _sheet.TryGetDetail, SendRequestItemDetail);
            _smith.Bind(_bag, _worn, _myGold, _sheet.TryGetDetail, SendRequestItemDetail);

            if (_storage.Visible)
            {
                _storage.Bind(_bag, _myGems, _sheet.TryGetDetail);
                // Slots are sent as bytes, so slot indices must fit 0–255.
                if (_storage.TakeDeposit(out int depositBagSlot)) SendStorageIntent(StorageAction.Deposit, (byte)depositBagSlot);
                if (_storage.TakeWithdraw(out int withdrawStorageSlot)) SendStorageIntent(StorageAction.Withdraw, (byte)withdrawStorageSlot);
                if (_storage.TakeBuySlot()) SendStorageIntent(StorageAction.BuySlot);
                if (_storage.TakeSort()) SendStorageIntent(StorageAction.Sort);
            }

            if (_shop.TakeBuy(out ShopEntry entry, out int amount))
            {
                if (entry.Currency == ShopCurrency.Material)
                {
                    // Đổi bằng điểm, không phải hàng bán.
                    SendShopIntent(ShopAction.Exchange, kind: entry.Kind, itemId: entry.ItemId);
                }
                else
                    SendShopIntent(ShopAction.Buy, kind: entry.Kind, itemId: entry.ItemId, amount: amount, currency: entry.Currency);
            }
            if (_shop.TakeSell(out int sellBagSlot, out int sellAmount))
                SendShopIntent(ShopAction.Sell, bagSlot: (byte)sellBagSlot, amount: sellAmount);
            if (_shop.TakeBuyBack(out ushort buyBackId)) SendShopIntent(ShopAction.BuyBack, itemId: buyBackId);

            _smith.VipLevel = _vipLevel;
            if (_smith.TakeRequest(out BlacksmithIntentPacket smith)) SendBlacksmithIntent(smith);

            if (_questPanel.TakeAction(out QuestAction questAction, out ushort questId, out byte questSlot))
                SendQuestIntent(questAction, questId, questSlot);
        }
    }
}
