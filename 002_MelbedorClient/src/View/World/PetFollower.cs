using UnityEngine;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Pets;

namespace Melbedor.Client.View.World
{
    // Linh thú đi theo sau người chơi bằng sheet 12 nhóm: 4 nhóm đứng (0‑3),
    // 4 nhóm đi (4‑7), 4 nhóm đánh (8‑11) — đủ Xuống‑Lên‑Trái‑Phải, KHÔNG có chéo.
    // Vẽ bằng SpriteRenderer + SheetPlayer, giống NpcView.
    public sealed class PetFollower
    {
        /// <summary>
        /// The sheet group is state*4 + direction: Walk facing Left is 1*4 + 2 = 6.
        /// </summary>
        private const int Stand = 0, Walk = 1, Fight = 2;
        private const float Behind = 1.3f;
        private const float Aside = 0.7f;
        /// <summary>
        /// Inside this radius the pet stops, so it does not jitter around its spot.
        /// </summary>
        private const float Settle = 0.35f;
        // Quá khoảng cách này là rớt lại — nhảy thẳng ra sau chủ nhân, không trượt từng chút từ xa xôi.
        private const float SnapDistance = 7f;
        private const float MinSpeed = 6f;
        private const float StrikeSeconds = 0.5f;
        // Thu nhỏ Hình linh thú một chút.
        private const float ArtScale = 0.9f;

        private readonly GameObject _root;
        private readonly SpriteRenderer _renderer;
        private readonly SheetPlayer _sheet;
        private Vector3 _position;
        private Direction8 _facing;
        private bool _moving;
        private float _strikeUntil;
        private readonly float _scale;
        private float _height;                       // đo từ sprite, dùng để đặt nhãn phía trên.

        public ushort Sprite { get; private set; }
        public string Name { get; set; }
        public byte Quality { get; set; }

        private PetFollower(ushort sprite, SheetSource source, Transform parent, Vector3 at,
            float scale)
        {
            Sprite = sprite;
            _scale = scale;
            _root = new GameObject("Pet " + sprite);
            _root.transform.SetParent(parent, false);
            _renderer = _root.AddComponent<SpriteRenderer>();
            _sheet = new SheetPlayer(source);
            _position = at;
        }

        public static PetFollower Create(ushort sprite, Transform parent, Vector3 at)
        {
            // Sprite 0 means no pet.
            if (sprite == 0) return null;
            // Không có Hình thì không sinh linh thú.
            SheetSource source = SheetSource.Load("Pet", sprite, sprite);
            if (source == null) return null;
            // Mỗi loài có tỉ lệ riêng theo danh mục linh thú.
            float scale = PetCatalog.IsLoaded ? (float)PetCatalog.Current.SpriteScale(sprite) : 1f;
            return new PetFollower(sprite, source, parent, at, scale);
        }

        public Vector3 Position { get { return _position; } }

        // Điểm treo tên: ngay trên đầu Hình, theo chiều cao lớn nhất đã đo.
        // Chưa đo được thì lấy một đơn vị phía trên vị trí.
        public Vector3 HeadAnchor(Camera camera, float pad = 0.25f)
        {
            if (_renderer != null && _renderer.sprite != null)
            {
                Bounds b = _renderer.sprite.bounds;
                // Measured in world units with both scales applied; _height only grows.
                float extent = (b.max.y - b.min.y) * ArtScale * _scale;
                if (extent > _height) _height = extent;
            }
            // Falls back to one unit above the position until a frame has been measured or when
            // there is no camera.
            if (camera == null || _height <= 0f) return _position + Vector3.up;
            return _position + camera.transform.up * (_height + pad);
        }

        // Quay mặt về mục tiêu và giữ dáng đánh trong StrikeSeconds.
        public void Strike(Vector3 target)
        {
            Vector3 delta = target - _position;
            // A near-zero delta keeps the old facing.
            if (delta.sqrMagnitude > 0.0001f) _facing = FacingOf(delta);
            _strikeUntil = Time.time + StrikeSeconds;
        }

        // Mỗi khung: bám sau lưng chủ nhân, lệch sang một bên.
        public void Tick(Vector3 owner, Direction8 ownerFacing, Quaternion billboard, float deltaTime)
        {
            Vector3 backward = -DirectionVector(ownerFacing);
            // Backward turned 90 degrees in XZ: backward (0,0,-1) gives aside (-1,0,0), so the
            // target is 1.3 behind and 0.7 to one side.
            Vector3 aside = new Vector3(backward.z, 0f, -backward.x);
            Vector3 wanted = owner + backward * Behind + aside * Aside;
            Vector3 gap = wanted - _position;
            // Height is ignored for distance and stepping, so the pet's y changes only on a snap.
            gap.y = 0f;
            float distance = gap.magnitude;
            if (distance > SnapDistance) { _position = wanted; _moving = false; }
            else if (distance > Settle)
            {
                // Càng xa càng đuổi nhanh, tối thiểu MinSpeed.
                float speed = Mathf.Max(MinSpeed, distance * 3f);
                // The step never overshoots: at distance 4, speed is 12, and dt 0.1 moves 1.2.
                _position += gap / distance * Mathf.Min(speed * deltaTime, distance);
                _moving = true;
                // Đang đuổi thì quay mặt theo hướng đi.
                if (Time.time >= _strikeUntil) _facing = FacingOf(gap);
            }
            else
            {
                _moving = false;
                // Đứng yên thì nhìn cùng hướng chủ nhân.
                if (Time.time >= _strikeUntil) _facing = ownerFacing;
            }

            // Fight outranks Walk and Stand while the strike timer runs.
            int state = Time.time < _strikeUntil ? Fight : (_moving ? Walk : Stand);
            // Kẹp chỉ số về số nhóm có trong sheet.
            int animationCount = _sheet.Source.AnimationCount;
            // With a 4-group sheet, Walk facing Right (7) clamps to 3.
            int animation = Mathf.Min(state * 4 + Dir4(_facing), animationCount - 1);
            // Sheet thiếu nhóm đánh thì dùng nhóm đứng.
            if (state == Fight && animation < 8) animation = Mathf.Min(Dir4(_facing), animationCount - 1);
            _renderer.sprite = _sheet.Tick(animation, deltaTime);
            _root.transform.rotation = billboard;
            // Bỏ ảnh hưởng của billboard lên tỉ lệ rồi đặt chân thấp nhất xuống mặt đất.
            float cos;
            _root.transform.localScale = GroundLift.UndoBodyScale(Vector3.one, billboard, out cos)
                * ArtScale * _scale;
            _root.transform.position = _position
                + GroundLift.Offset(billboard, GroundLift.Lowest(_renderer) * cos * ArtScale * _scale);
        }

        public void Destroy()
        {
            if (_root != null) Object.Destroy(_root);
        }

        // Nhóm hướng trong sheet: 0 xuống, 1 lên, 2 trái, 3 phải.
        private static int Dir4(Direction8 facing)
        {
            switch (facing)
            {
                case Direction8.Down: return 0;
                case Direction8.Up: return 1;
                case Direction8.DownLeft:
                case Direction8.Left:
                case Direction8.UpLeft: return 2;
                // Right and both right diagonals, plus any other value, map to 3.
                default: return 3;
            }
        }

        private static Vector3 DirectionVector(Direction8 facing)
        {
            // Yaw 0 gives (0,0,1); yaw 90 gives (1,0,0).
            float angle = WorldView.Yaw(facing) * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
        }

        private static Direction8 FacingOf(Vector3 delta)
        {
            // When |x| equals |z| the vertical facing wins. Positive z maps to Down, negative z to
            // Up.
            if (Mathf.Abs(delta.x) > Mathf.Abs(delta.z))
                return delta.x > 0f ? Direction8.Right : Direction8.Left;
            return delta.z > 0f ? Direction8.Down : Direction8.Up;
        }
    }
}
