using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.Simulation;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Protocol;

// Thế giới 3D, top-down.
//
// Dữ liệu trong game là MỘT MẶT PHẲNG (x, y). Bản này đặt đối tượng lên mặt phẳng
// Unity y = 0 (ToWorld/ToServer) rồi nhìn camera từ trên xuống.
namespace Melbedor.Client.View.World
{
    public sealed class EntityView
    {
        public int EntityId;
        public EntityKind Kind;
        public string Name;
        public string RoleName = "";            // tên hệ phái, từ RoleId (catalog); rỗng nếu không tra được
        public string GuildName = "";           // bang phái trên đầu; rỗng là không có
        public ushort ArchetypeId;
        public RoleId Role;                     // hệ phái của BẢN MẪU (người chơi), để dựng trang phục
        public FactionId Faction;
        public BaseClassId BaseClass;
        public Sex Sex;                         // GIỚI TÍNH, quyết định trang phục.
        public int GuildIcon;                   // 0 không có
        public bool Escorting;
        public int Level;
        public int Hp;
        public int MaxHp;
        public float Scale = 1f;
        public GameObject GameObject;
        public Vector3 ServerPosition;
        public Direction8 Direction;
        public byte StateId;                    // CharacterState.*
        public float DeathHoldUntil;            // GIỮ xác tới lúc này rồi mới tan (Despawn với Dead)
        public float LabelHeight;               // cao nhất đã đo của hình, để đặt nhãn
        public float LastMovedAt;               // lần cuối vị trí từ server đổi. Phân biệt RUN thật và CHẠY TẠI CHỖ.
        public float CastUntil;                 // tới lúc này là đang dùng kỹ năng (giữ tư thế niệm)
        public CharacterState Action;           // Attack / Skill nổ tạm rồi quay về trạng thái thường
        public float ActionUntil;
        public ushort SpriteId;
        public ushort AnimId;
        public SheetPlayer Sheet;               // hình quái/NPC hiện tại
        public SpriteRenderer Sprite;           // hình được vẽ (con của thân)
        public ushort ArmorItemId;
        public ushort HatItemId;
        public ushort WeaponItemId;
        public ushort WeaponGlowSprite;
        public ushort WeaponGlowAnim;
        public ushort ArmorGlowSprite;
        public ushort ArmorGlowAnim;
        public ushort MountId;
        public PlayerAvatar Avatar;             // trang phục người chơi nếu dựng được
        public ushort PetSprite;                // 0 không có
        public string PetName = "";
        public byte PetQuality;
        public PetFollower Pet;
        public ushort TitleId;

        /// Tên hệ hiển thị của người chơi: hệ phái nếu có, không thì hệ cơ bản.
        public string ClassName
        {
            get
            {
                // Non-players never show a class name.
                if (Kind != EntityKind.Player) return "";
                if (RoleName.Length > 0) return RoleName;
                // The base class is the fallback only when no role name was resolved and the
                // catalog is loaded.
                if (!IdCatalog.IsLoaded || BaseClass.IsNone) return "";
                return IdCatalog.Current.BaseClasses.DisplayName(BaseClass);
            }
        }

        public CharacterState State => (CharacterState)StateId;

        public CharacterState ShownState
        {
            get
            {
                // Order matters: a timed Attack/Skill beats everything, then the casting pose,
                // then the Run-to-Idle correction. Dead entities skip the first two, so a corpse
                // never plays an action or cast pose.
                if (Time.time < ActionUntil && IsAlive)
                    return Action;
                // RUN kéo dài sau khi nhân vật ĐÃ DỪNG là "chạy tại chỗ". Tin được RUN thật trong
                // khoảng một nhịp đồng bộ; quá đó mà vẫn RUN thì phải đứng yên.
                const float SyncWindow = 0.2f;
                // RUN counts as real movement only if the server position changed within the last
                // 0.2s. With LastMovedAt = 10.0, RUN still shows at 10.15 but falls back to Idle
                // at 10.25.
                bool reallyMoving = State == CharacterState.Run && Time.time - LastMovedAt <= SyncWindow;
                // Real movement wins over the casting pose, so a caster who walks off shows Run
                // and not Skill.
                if (Time.time < CastUntil && IsAlive && !reallyMoving)
                    return CharacterState.Skill;
                if (State == CharacterState.Run && !reallyMoving)
                    return CharacterState.Idle;
                return State;
            }
        }
        public bool IsAlive => Hp > 0;
    }

    public sealed class WorldView
    {
        private static readonly Color PlayerColor = new Color(0.25f, 0.60f, 0.90f);
        private static readonly Color MonsterColor = new Color(0.80f, 0.25f, 0.20f);
        private static readonly Color DeadColor = new Color(0.30f, 0.30f, 0.32f);

        private readonly Transform _root;
        private Material _playerMaterial;
        private Material _monsterMaterial;
        private Material _deadMaterial;
        private readonly Dictionary<int, EntityView> _entities = new Dictionary<int, EntityView>();

        // Tái dùng vật thể thay vì gọi CreatePrimitive rồi Destroy theo từng bản-cập-nhật.
        private readonly Stack<GameObject> _pool = new Stack<GameObject>();
        private readonly List<FadingBody> _fading = new List<FadingBody>();
        // Xác còn trong thời gian giữ (DeathHoldUntil) khi Despawn chạy: vẫn chạy hình,
        // hết giờ giữ mới bắt đầu tan.
        private readonly List<EntityView> _heldDeaths = new List<EntityView>();
        // Hình biến mất chậm thay vì tắt bụp: co dần về 0 trong 0.35s.
        private const float DeathFadeSeconds = 0.35f;
        private struct FadingBody
        {
            public GameObject Body;
            public float SecondsLeft;
            public Vector3 Scale;
        }

        public const int BodyLayer = 0;                   // Default: camera sẽ nhìn thấy
        private const string SpriteChild = "Hình";        // tên vật thể con mang hình vẽ
        private const string FacingChild = "Huong";       // the facing cube, the body's own child
        // Thân vẽ bằng khối chuẩn, tỉ lệ người.
        private static readonly Vector3 BodyScale = new Vector3(0.7f, 0.9f, 0.7f);
        // Độ cao nhãn khi chưa có hình.
        private const float PlaceholderHead = 1.4f;

        public WorldView(Transform root)
        {
            _root = root;
        }

        public int PooledCount => _pool.Count;

        public int Count => _entities.Count;

        /// Các thực thể đang hiển thị.
        public IEnumerable<EntityView> All => _entities.Values;

        public EntityView Get(int entityId)
        {
            return _entities.TryGetValue(entityId, out EntityView view) ? view : null;
        }

        /// Cưỡi/xuống: đổi luôn hình. Không tạo lại thì không mất vị trí và hướng.
        public void SetMount(int entityId, ushort mount)
        {
            if (!_entities.TryGetValue(entityId, out EntityView view)) return;
            view.MountId = mount;
            // Without an avatar only MountId changes, and the body is not rebuilt.
            if (view.Avatar != null) view.Avatar.SetMount(mount);
        }

        /// Danh hiệu hiển thị cạnh tên.
        public void SetTitle(int entityId, ushort title)
        {
            if (_entities.TryGetValue(entityId, out EntityView view)) view.TitleId = title;
        }

        public void SetPet(int entityId, ushort sprite, string name, byte quality)
        {
            if (!_entities.TryGetValue(entityId, out EntityView view)) return;
            view.PetName = name ?? "";
            view.PetQuality = quality;
            // The same sprite with a live pet, or 0 with no pet, only refreshes name and quality,
            // so the follower keeps its position.
            if (view.PetSprite == sprite && (view.Pet != null || sprite == 0))
            {
                if (view.Pet != null) { view.Pet.Name = view.PetName; view.Pet.Quality = quality; }
                return;
            }
            view.PetSprite = sprite;
            // A new pet starts where the old pet was, else at the owner, else at the origin, so a
            // swap does not jump.
            Vector3 from = view.Pet != null ? view.Pet.Position
                : view.GameObject != null ? view.GameObject.transform.position : Vector3.zero;
            if (view.Pet != null) { view.Pet.Destroy(); view.Pet = null; }
            // Create may return null, so the name and quality below are applied only to a real
            // follower.
            view.Pet = PetFollower.Create(sprite, _root, from);
            if (view.Pet != null) { view.Pet.Name = view.PetName; view.Pet.Quality = quality; }
        }

        /// Thú lao vào mục tiêu khi chủ đánh. Chỉ là hình — sát thương thật đã tính ở server.
        public void PetStrike(int ownerId, int targetId)
        {
            EntityView owner = Get(ownerId), target = Get(targetId);
            if (owner == null || owner.Pet == null || target == null || target.GameObject == null) return;
            owner.Pet.Strike(target.GameObject.transform.position);
        }

        public EntityView Spawn(EntitySpawnPacket packet)
        {
            // A repeated spawn for the same id first recycles the old body and pet, so a duplicate
            // never leaves two bodies.
            Despawn(packet.EntityId, DespawnReason.OutOfRange);
            bool monster = packet.Kind == EntityKind.Monster;
            GameObject body = Rent();
            body.name = $"{packet.Name} #{packet.EntityId}";
            // Rent runs first, and CreateBody sets up the materials, so they exist here from the
            // first spawn on.
            body.GetComponent<Renderer>().sharedMaterial = monster ? _monsterMaterial : _playerMaterial;

            var view = new EntityView
            {
                EntityId = packet.EntityId,
                Kind = packet.Kind,
                ArchetypeId = packet.ArchetypeId,
                RoleName = ResolveRoleName(packet),
                Role = packet.Kind == EntityKind.Player ? new RoleId(packet.ArchetypeId) : default,
                Faction = packet.Faction,
                BaseClass = packet.BaseClass,
                Sex = packet.Sex,
                GuildName = packet.GuildName ?? "",
                GuildIcon = packet.GuildIcon,
                Escorting = packet.Escorting,
                Name = packet.Name,
                Level = packet.Level,
                Hp = packet.Hp,
                MaxHp = packet.MaxHp,
                GameObject = body,
                ServerPosition = ToWorld(packet.X, packet.Y),
                Direction = packet.Direction,
            };
            body.transform.position = view.ServerPosition;
            // Facing is set directly on spawn, so a pooled body does not turn from its last
            // rotation.
            body.transform.rotation = Quaternion.Euler(0f, Yaw(view.Direction), 0f);
            view.Scale = packet.MonsterScale;
            view.SpriteId = packet.SpriteId;
            view.AnimId = packet.AnimId;
            view.ArmorItemId = packet.ArmorItemId;
            view.HatItemId = packet.HatItemId;
            view.WeaponItemId = packet.WeaponItemId;
            view.WeaponGlowSprite = packet.WeaponGlowSprite;
            view.WeaponGlowAnim = packet.WeaponGlowAnim;
            view.ArmorGlowSprite = packet.ArmorGlowSprite;
            view.ArmorGlowAnim = packet.ArmorGlowAnim;
            view.MountId = packet.MountId;
            view.TitleId = packet.TitleId;
            AttachSprite(view);
            // The view is registered before SetPet, because SetPet looks the entity up by id and
            // returns silently when it is missing.
            _entities[packet.EntityId] = view;
            // Despawn ở đầu Spawn đã huỷ thú cũ, nên thú được đặt lại sau khi thực thể đã ghi nhận.
            if (packet.Kind == EntityKind.Player)
                SetPet(packet.EntityId, packet.PetSprite, packet.PetName, packet.PetQuality);
            return view;
        }

        /// Ráp trang phục lên thân nhân vật, hoặc hình quái/NPC nếu tải được.
        /// Không có thì thân giữ nguyên khối màu.
        private static void AttachSprite(EntityView view)
        {
            if (view.GameObject == null) return;
            if (view.Kind == EntityKind.Player)
            {
                view.Avatar = PlayerAvatar.Build(view.GameObject.transform, BodyScale, AvatarLook.Of(view));
                if (view.Avatar != null)
                {
                    SetBodyVisible(view.GameObject, false);
                    // Áp luôn thú cưỡi đang có lên trang phục vừa dựng.
                    view.Avatar.SetMount(view.MountId);
                }
                return;
            }
            string kind = view.Kind == EntityKind.Npc ? "Npc" : "Monster";
            SheetSource source = SheetSource.Load(kind, view.SpriteId, view.AnimId);
            if (source == null) return;
            var sprite = new GameObject(SpriteChild);
            sprite.transform.SetParent(view.GameObject.transform, false);
            // The child cancels the body's scale: (1/0.7, 1/0.9, 1/0.7) is about (1.43, 1.11,
            // 1.43), so the sprite ends up at scale 1 in world terms.
            sprite.transform.localScale = new Vector3(1f / BodyScale.x, 1f / BodyScale.y, 1f / BodyScale.z);
            view.Sprite = sprite.AddComponent<SpriteRenderer>();
            view.Sheet = new SheetPlayer(source);
            SetBodyVisible(view.GameObject, false);
        }

        private static void SetBodyVisible(GameObject body, bool visible)
        {
            // SpriteRenderers are skipped, so only the capsule and the facing cube are hidden and
            // the drawn sprite stays on.
            foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true))
                if (!(r is SpriteRenderer)) r.enabled = visible;
        }

        // Tách hình ra trước khi tái dùng thân: không thì lần sau lại gắn THÊM một hình
        // chồng lên hình cũ.
        private static void DetachSprite(GameObject body)
        {
            for (int i = body.transform.childCount - 1; i >= 0; i--)
            {
                Transform child = body.transform.GetChild(i);
                // Only the facing cube belongs to the body itself; sprite and avatar parts go.
                if (child.name == FacingChild) continue;
                // Destroy is deferred to the end of the frame. Unparenting first means a body
                // reused in the same frame cannot find the old child and gets no second sprite on
                // top.
                child.SetParent(null, false);
                Object.Destroy(child.gameObject);
            }
            SetBodyVisible(body, true);
        }

        /// Hình quái/NPC.
        private static void AnimateSprite(EntityView view, Direction8 facing, Quaternion billboard, float deltaTime)
        {
            CharacterState shown = view.ShownState;
            // The pose is 2 for Attack or Skill, 1 for Run and 0 for everything else.
            int pose = shown == CharacterState.Attack || shown == CharacterState.Skill ? 2
                : shown == CharacterState.Run ? 1 : 0;
            int animation = SheetAnimation.For(pose, facing, view.IsAlive, view.Sheet.Source.AnimationCount);
            view.Sprite.sprite = view.Sheet.Tick(animation, deltaTime);
            // Hình BILLBOARD: quay hình về phía camera.
            view.Sprite.transform.rotation = billboard;
            // Đặt đáy hình lên mặt đất.
            float baseScale;
            // UndoBodyScale cancels the body's scale, and MonsterScale is applied on top. The same
            // product lifts the sprite so its lowest point rests on the ground.
            view.Sprite.transform.localScale =
                GroundLift.UndoBodyScale(BodyScale, billboard, out baseScale) * view.Scale;
            view.Sprite.transform.position = view.GameObject.transform.position
                + GroundLift.Offset(billboard, GroundLift.Lowest(view.Sprite) * baseScale * view.Scale);
        }

        // Tên hệ phái của người chơi, không phải mã số; rỗng nếu không tra được.
        private static string ResolveRoleName(EntitySpawnPacket packet)
        {
            if (packet.Kind != EntityKind.Player) return "";
            // Before the catalog loads, an empty name is shown instead of a raw number.
            if (!IdCatalog.IsLoaded) return "";               // chưa seed: không bày số thô
            if (packet.ArchetypeId == 0) return "";            // bản mẫu không gắn hệ
            return IdCatalog.Current.Roles.DisplayName(new RoleId(packet.ArchetypeId));
        }

        public void Despawn(int entityId, DespawnReason reason)
        {
            if (!_entities.TryGetValue(entityId, out EntityView view))
            {
                return;
            }

            // The entry leaves the dictionary before any fade or hold, so Interpolate stops moving
            // it and a new Spawn with the same id starts clean. The pet goes at once, even while
            // the corpse is held.
            _entities.Remove(entityId);
            if (view.Pet != null) { view.Pet.Destroy(); view.Pet = null; }
            if (view.GameObject == null)
            {
                return;
            }

            // A Dead despawn inside the hold time is parked in _heldDeaths. A Dead despawn past it
            // shrinks out. Any other reason returns the body to the pool at once.
            if (reason == DespawnReason.Dead && view.DeathHoldUntil > Time.time)
                _heldDeaths.Add(view);        // tan sau khi hết giờ giữ xác, không giật biến mất
            else if (reason == DespawnReason.Dead)
                StartFading(view.GameObject);
            else
                Recycle(view.GameObject);
        }

        /// Xác đang giữ: vẫn chạy hình tới hết DeathHoldUntil rồi mới bắt đầu tan.
        private void ReleaseHeldDeaths(float deltaTime, Quaternion billboard)
        {
            // Held corpses are no longer in _entities, so this is the only place they keep
            // animating until DeathHoldUntil.
            for (int i = _heldDeaths.Count - 1; i >= 0; i--)
            {
                EntityView view = _heldDeaths[i];
                if (view.GameObject == null) { _heldDeaths.RemoveAt(i); continue; }
                Direction8 facing = view.Direction;
                if (view.Sheet != null && view.Sprite != null) AnimateSprite(view, facing, billboard, deltaTime);
                if (view.Avatar != null)
                    view.Avatar.Animate(view.ShownState, view.IsAlive, facing, billboard, deltaTime);
                if (Time.time >= view.DeathHoldUntil)
                {
                    _heldDeaths.RemoveAt(i);
                    StartFading(view.GameObject);
                }
            }
        }

        public void ApplyState(EntityStatePacket packet)
        {
            if (!_entities.TryGetValue(packet.EntityId, out EntityView view))
            {
                return;
            }

            Vector3 target = ToWorld(packet.X, packet.Y);
            // Vị trí đổi là đang chạy thật.
            if ((target - view.ServerPosition).sqrMagnitude > 0.000001f)
                view.LastMovedAt = Time.time;
            view.ServerPosition = target;
            view.Direction = packet.Direction;
            view.StateId = packet.StateId;
        }

        public void ApplyStats(StatChangedPacket packet)
        {
            if (!_entities.TryGetValue(packet.EntityId, out EntityView view))
            {
                return;
            }

            bool wasAlive = view.IsAlive;
            view.Hp = packet.Hp;
            view.MaxHp = packet.MaxHp;
            view.Level = packet.Level;
            // Materials are swapped only on the alive/dead crossing. Any Hp of 0 or below counts
            // as dead.
            if (wasAlive != view.IsAlive)
            {
                Repaint(view);
            }
        }

        /// Nổ hình hành động (CharacterState.Attack/Skill) trong một khoảng thời gian.
        public void PlayAction(int entityId, CharacterState action, float seconds)
        {
            EntityView view = Get(entityId);
            if (view == null) return;
            view.Action = action;
            // A new action replaces any running one. Zero seconds shows nothing.
            view.ActionUntil = Time.time + seconds;
        }

        /// Giữ tư thế NIỆM tới hết thời lượng kỹ năng; 0 là thôi niệm.
        public void SetCasting(int entityId, float seconds)
        {
            EntityView view = Get(entityId);
            if (view == null) return;
            // Zero or a negative value clears casting at once.
            view.CastUntil = seconds > 0f ? Time.time + seconds : 0f;
        }

        public void ApplyHp(int entityId, int hp)
        {
            if (!_entities.TryGetValue(entityId, out EntityView view))
            {
                return;
            }

            bool wasAlive = view.IsAlive;
            view.Hp = hp;
            if (wasAlive != view.IsAlive)
            {
                Repaint(view);
            }
        }

        public void ApplyAttack(AttackResultPacket packet)
        {
            EntityView target = Get(packet.TargetEntityId);
            if (target == null) return;
            bool wasAlive = target.IsAlive;
            target.Hp = packet.TargetHpAfter;
            if (wasAlive != target.IsAlive) Repaint(target);
        }

        private void Repaint(EntityView view)
        {
            if (view.GameObject == null)
            {
                return;
            }

            var renderer = view.GameObject.GetComponent<Renderer>();
            if (renderer == null)
            {
                return;
            }

            // Non-monsters, NPCs included, use the player material when alive.
            renderer.sharedMaterial = view.IsAlive ? (view.Kind == EntityKind.Monster ? _monsterMaterial : _playerMaterial) : _deadMaterial;
        }

        /// Làm mịn di chuyển nhân vật. Mỗi khung tiến [Lerp] về vị trí server gửi.
        public void Interpolate(float deltaTime, int selfEntityId, Vector3 selfPosition, Direction8 selfFacing, bool selfMoving = false)
        {
            // Hình luôn quay MẶT về camera; không có camera thì dùng góc cố định (50,0,0).
            Camera billboardCamera = Camera.main;
            // With no main camera the billboard uses a fixed 50 degree tilt.
            Quaternion billboard = billboardCamera != null ? billboardCamera.transform.rotation : Quaternion.Euler(50f, 0f, 0f);
            foreach (EntityView view in _entities.Values)
            {
                if (view.GameObject == null)
                {
                    continue;
                }

                Transform t = view.GameObject.transform;
                // An id of 0 never counts as self, so a caller with no own entity yet interpolates
                // everything.
                bool isSelf = view.EntityId == selfEntityId && selfEntityId != 0;
                // The lerp factor is deltaTime * 12, so at 60 fps each frame closes 20% of the
                // gap. Vector3.Lerp clamps t to 1, so frames longer than 1/12s snap straight to
                // the server position. The local character ignores the server and takes
                // selfPosition as is.
                t.position = isSelf ? selfPosition : Vector3.Lerp(t.position, view.ServerPosition, deltaTime * 12f);
                Direction8 facing = isSelf ? selfFacing : view.Direction;
                // Turning uses the same 12-per-second rate, and Slerp clamps the factor the same
                // way.
                t.rotation = Quaternion.Slerp(t.rotation, Quaternion.Euler(0f, Yaw(facing), 0f), deltaTime * 12f);
                if (view.Sheet != null && view.Sprite != null)
                    AnimateSprite(view, facing, billboard, deltaTime);

                // Nhân vật của mình: chạy theo input cục bộ, đứng yên thì thoát RUN về IDLE.
                CharacterState shown = view.ShownState;
                // Local input overrides the server state: moving forces Run, and standing still
                // turns a leftover Run into Idle while keeping any other state.
                if (isSelf) shown = selfMoving ? CharacterState.Run : (shown == CharacterState.Run ? CharacterState.Idle : shown);
                if (view.Avatar != null)
                    view.Avatar.Animate(shown, view.IsAlive, facing, billboard, deltaTime);
                if (view.Pet != null)
                    view.Pet.Tick(t.position, facing, billboard, deltaTime);
            }
            ReleaseHeldDeaths(deltaTime, billboard);
            FadeCorpses(deltaTime);
        }

        /// Hình co dần về 0 khi biến mất, hết giờ thì trả thân về pool.
        private void FadeCorpses(float deltaTime)
        {
            // The loop walks backwards so RemoveAt does not skip the next item.
            for (int i = _fading.Count - 1; i >= 0; i--)
            {
                // FadingBody is a struct, so the changed copy must be written back to the list.
                FadingBody f = _fading[i];
                // A body destroyed elsewhere compares equal to null in Unity and is dropped
                // without recycling.
                if (f.Body == null) { _fading.RemoveAt(i); continue; }    // cảnh mới nạp đã huỷ cả cảnh
                f.SecondsLeft -= deltaTime;
                if (f.SecondsLeft <= 0f)
                {
                    _fading.RemoveAt(i);
                    Recycle(f.Body);
                    continue;
                }
                // Scale falls linearly with the time left. With 0.175s of 0.35s left, the body is
                // at half of its starting scale.
                f.Body.transform.localScale = f.Scale * (f.SecondsLeft / DeathFadeSeconds);
                _fading[i] = f;
            }
        }

        /// Chuyển bản đồ: huỷ HẲN, không nhét vào pool.
        public void Reset()
        {
            foreach (EntityView view in _entities.Values)
            {
                // Changing maps destroys bodies instead of pooling them. The materials survive for
                // the next map.
                if (view != null && view.GameObject != null) Object.Destroy(view.GameObject);
                if (view != null && view.Pet != null) { view.Pet.Destroy(); view.Pet = null; }
            }
            _entities.Clear();
            foreach (EntityView view in _heldDeaths)
                if (view.GameObject != null) Object.Destroy(view.GameObject);
            _heldDeaths.Clear();
            foreach (FadingBody f in _fading)
                if (f.Body != null) Object.Destroy(f.Body);
            _fading.Clear();
            while (_pool.Count > 0)
            {
                GameObject pooled = _pool.Pop();
                if (pooled != null) Object.Destroy(pooled);
            }
        }

        public void Dispose()
        {
            // Dispose also frees the three materials. Reset alone keeps them.
            Reset();
            DestroyMaterial(ref _playerMaterial);
            DestroyMaterial(ref _monsterMaterial);
            DestroyMaterial(ref _deadMaterial);
        }

        [System.Obsolete("Dùng Reset() để dọn thế giới, hoặc Dispose() khi huỷ hẳn.")]
        public void Clear() => Dispose();

        private static void DestroyMaterial(ref Material material)
        {
            if (material != null) Object.Destroy(material);
            material = null;
        }

        private GameObject Rent()
        {
            while (_pool.Count > 0)
            {
                GameObject body = _pool.Pop();
                if (body == null) continue;                 // scene đổi trong lúc chờ đã huỷ luôn thân
                // A body that shrank out is reset to full size before reuse.
                body.transform.localScale = BodyScale;
                // Trở về layer mặc định, kẻo thân trôi khỏi tầm nhìn của camera.
                SetLayer(body.transform, BodyLayer);
                body.SetActive(true);
                return body;
            }
            return CreateBody();
        }

        private static void SetLayer(Transform root, int layer)
        {
            root.gameObject.layer = layer;
            for (int i = 0; i < root.childCount; i++) SetLayer(root.GetChild(i), layer);
        }

        private void Recycle(GameObject body)
        {
            DetachSprite(body);
            // Pooled bodies are inactive and keep their parent under _root.
            body.SetActive(false);
            // The full scale is restored here too, so a body recycled straight out of fading is
            // not left shrunk while it waits in the pool.
            body.transform.localScale = BodyScale;
            _pool.Push(body);
        }

        /// Bắt đầu co thân về 0.
        private void StartFading(GameObject body)
        {
            _fading.Add(new FadingBody { Body = body, SecondsLeft = DeathFadeSeconds, Scale = body.transform.localScale });
        }

        private GameObject CreateBody()
        {
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.transform.SetParent(_root, false);
            body.transform.localScale = BodyScale;

            Renderer renderer = body.GetComponent<Renderer>();
            EnsureMaterials(renderer.sharedMaterial);

            GameObject facing = GameObject.CreatePrimitive(PrimitiveType.Cube);
            facing.name = FacingChild;
            facing.transform.SetParent(body.transform, false);
            facing.transform.localScale = new Vector3(0.25f, 0.25f, 0.9f);
            // The cube sits on local +z, the side a yaw of 0 points to.
            facing.transform.localPosition = new Vector3(0f, 0f, 0.75f);
            Collider facingCollider = facing.GetComponent<Collider>();
            // The cube only marks which way the body faces. Its collider is removed so only the
            // capsule collides.
            if (facingCollider != null) Object.Destroy(facingCollider);

            Collider collider = body.GetComponent<Collider>();
            if (collider != null)
            {
                // The capsule collider is a trigger, so bodies never push each other or the
                // player.
                collider.isTrigger = true;
            }

            return body;
        }

        private void EnsureMaterials(Material template)
        {
            // The materials are copied once from the first primitive's material. A null template
            // leaves them null, and the next created body tries again.
            if (_playerMaterial != null || template == null)
            {
                return;
            }

            _playerMaterial = new Material(template);
            _playerMaterial.color = PlayerColor;
            _monsterMaterial = new Material(template);
            _monsterMaterial.color = MonsterColor;
            _deadMaterial = new Material(template);
            _deadMaterial.color = DeadColor;
        }

        /// Điểm neo nhãn trên ĐỈNH hình. Độ cao lớn nhất đã đo được giữ trong
        /// EntityView.LabelHeight; chưa có hình thì dùng độ cao mặc định.
        public static Vector3 HeadAnchor(EntityView view, Camera camera, float pad = 0.35f)
        {
            Vector3 feet = view.GameObject.transform.position;
            float height = view.Avatar != null ? view.Avatar.Height
                : view.Sprite != null && view.Sprite.sprite != null ? view.Sprite.sprite.bounds.max.y : 0f;
            // LabelHeight only grows, so the label does not bob as animation frames change height.
            if (height > view.LabelHeight) view.LabelHeight = height;
            // With no measured height or no camera, the label sits a fixed 1.4 above the feet.
            if (view.LabelHeight <= 0f || camera == null)
                return feet + Vector3.up * PlaceholderHead;
            // The offset runs along the camera's up axis, so the label stays above the head on
            // screen under a tilted camera.
            return feet + camera.transform.up * (view.LabelHeight + pad);
        }

        /// Góc xoay quanh trục đứng cho từng hướng trong tám hướng.
        public static float Yaw(Direction8 direction)
        {
            switch (direction)
            {
                // Yaw 0 faces +z, and ToWorld maps server y to z, so Down faces growing server y.
                case Direction8.Down: return 0f;
                case Direction8.DownRight: return 45f;
                case Direction8.Right: return 90f;
                case Direction8.UpRight: return 135f;
                case Direction8.Up: return 180f;
                case Direction8.UpLeft: return 225f;
                case Direction8.Left: return 270f;
                case Direction8.DownLeft: return 315f;
                // Any other value faces Up.
                default: return 180f;
            }
        }

        public static Vector3 ToWorld(float x, float y)
        {
            // Server y becomes Unity z, and Unity y is always 0 on the ground plane.
            return new Vector3(x, 0f, y);
        }

        /// <summary>The catalogues' map positions are doubles.</summary>
        public static Vector3 ToWorld(double x, double y) => ToWorld((float)x, (float)y);

        /// <summary>
        /// This is the inverse of ToWorld, and it drops the height.
        /// </summary>
        public static void ToServer(Vector3 position, out float x, out float y)
        {
            x = position.x;
            y = position.z;
        }
    }
}
