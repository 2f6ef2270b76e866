using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.World
{
    /// <summary>
    /// Vòng mục tiêu dưới chân người bị chọn — hình xoáy ở <c>Ui/InGame</c>
    /// (bselect / rselect, xanh hoặc đỏ, bốn cỡ Mini/Small/Middle/Max).
    /// Stamp bằng <see cref="GameObject"/> + <see cref="SpriteRenderer"/>, hướng theo <b>camera</b>
    /// để nhìn ngang trên mọi góc, nâng tâm sprite lên đúng mặt đất ở tâm hình; kích cỡ theo thân
    /// mục tiêu.
    /// </summary>
    public sealed class TargetMarker
    {
        /// <summary>
        /// Indexes into Sizes, not pixel sizes.
        /// </summary>
        const int PlayerSize = 1; // Middle — cỡ của vòng chọn người
        const int RidingSize = 2; // mount
        // Mini < Small < Middle < Max.
        static readonly string[] Sizes = { "Mini", "Small", "Middle", "Max" };
        // Thân rộng tối đa (ô web) mà mỗi cỡ còn vừa — vượt hẳn thì lên Max.
        static readonly float[] FitsBodyUpTo = { 22f, 40f, 80f };

        GameObject _body;
        SpriteRenderer _renderer;
        SheetPlayer _player;
        int _entityId;
        bool _hostile;
        int _size = -1;

        /// <summary>Phủ lên <paramref name="target"/>; null hoặc đã rời vùng nhìn là ẩn.</summary>
        public void Tick(EntityView target, bool hostile, float deltaTime, Camera camera, Transform root)
        {
            if (target == null || target.GameObject == null) { Hide(); return; }
            if (_body == null)
            {
                _body = new GameObject("Vòng mục tiêu");
                _renderer = _body.AddComponent<SpriteRenderer>();
                _renderer.sortingOrder = -9; // dưới người
                _body.transform.SetParent(root, false);
            }

            // The size is worked out once per target and kept while the same entity stays
            // selected, so a changing sprite width does not swap rings mid-selection. Hide clears
            // it.
            int size = target.EntityId == _entityId && _size >= 0 ? _size : SizeFor(target);
            // A failed load leaves _player null, so loading is tried again on every tick until it
            // succeeds.
            if (target.EntityId != _entityId || hostile != _hostile || size != _size || _player == null)
            {
                _entityId = target.EntityId;
                _hostile = hostile;
                _size = size;
                // For example, hostile at index 3 gives "rselectMax".
                string name = (hostile ? "rselect" : "bselect") + Sizes[size];
                SheetSource source = SheetSource.Load("Ui/InGame", name, name);
                _player = source != null ? new SheetPlayer(source) : null;
            }

            Sprite frame = _player != null ? _player.Tick(0, deltaTime) : null;
            // With no frame the ring is hidden, but the cached target stays so the next tick does
            // not reload.
            if (frame == null) { _body.SetActive(false); return; }

            // Quay theo camera để luôn nhìn ngang trên mọi góc (mặc định 50° trước khi có camera).
            Quaternion facing = camera != null
                ? camera.transform.rotation
                : Quaternion.Euler(50f, 0f, 0f);

            _renderer.sprite = frame;
            _body.transform.rotation = facing;
            // Đặt tâm hình vừa trên tâm thân, rồi đẩy lên đúng mặt đất tại đó.
            Vector3 position = target.GameObject.transform.position;
            // The rotated sprite centre is subtracted so the sprite's middle lands on the target's
            // x/z at height 0.
            Vector3 centered = new Vector3(position.x, 0f, position.z) - facing * frame.bounds.center;
            // Clamped above zero so that a rotation whose up vector has no vertical part does not
            // divide by zero.
            float facingY = Mathf.Max(0.0001f, (facing * Vector3.up).y);
            float planeOffset = frame.bounds.min.y + centered.y / facingY;
            _body.transform.position = centered + GroundLift.Offset(facing, planeOffset);
            _body.SetActive(true);
        }

        public void Hide()
        {
            // Resetting id and size makes the next Tick recompute the size and reload the sheet.
            _entityId = 0;
            _size = -1;
            if (_body != null) _body.SetActive(false);
        }

        /// <summary>
        /// Cỡ vòng đi theo <b>thân thật</b>: người/mount ra cỡ cố định, còn lại lấy bề rộng sprite
        /// (đổi ra ô web) và vòng lớn theo.
        /// </summary>
        static int SizeFor(EntityView target)
        {
            if (target.Kind == EntityKind.Player)
            {
                return target.MountId == 0 ? PlayerSize : RidingSize;
            }

            if (target.Sprite == null || target.Sprite.sprite == null) return PlayerSize;
            // Example: 2.2 units wide gives 35.2, which fits the 40 bound, so index 1 (Small).
            float width = target.Sprite.bounds.size.x * 16f; // ô web
            for (int i = 0; i < FitsBodyUpTo.Length; i++)
            {
                if (width <= FitsBodyUpTo[i]) return i;
            }
            // Anything wider than the last bound (80) falls through to Max.
            return Sizes.Length - 1;
        }
    }
}
