using UnityEngine;

namespace Melbedor.Client.View.World {

    /// <summary>
    /// Nâng nhãn và tên nổi khỏi mặt đất dọc theo trục billboard, để điểm
    /// thấp nhất của hình nằm trên mặt đất một khoảng nhỏ.
    /// </summary>
    public static class GroundLift {
        /// <summary>Độ dời theo hướng nhìn (back) của billboard sao cho điểm
        /// thấp nhất của hình cao hơn mặt đất <see cref="Clearance"/>. Nhìn
        /// gần ngang hoặc đã đủ cao thì không dời.</summary>
        public static Vector3 Offset(Quaternion billboard, float lowestLocalY) {
            var up = billboard * Vector3.up;
            var back = billboard * Vector3.back;
            // Nhìn gần ngang thì up nằm trong mặt hình: rơi bằng bao nhiêu
            // cũng không nhích.
            if (back.y <= 0.01f) return Vector3.zero;
            // lowestLocalY × up.y is the lowest point's world height below the pivot. For example,
            // lowest -0.5 and up.y 0.8 give rise 0.03 + 0.4 = 0.43.
            float rise = Clearance - lowestLocalY * up.y;
            // Moving t along back rises t × back.y, so t = rise / back.y; back.y 0.6 gives about
            // 0.72. The result never pushes down.
            return rise <= 0 ? Vector3.zero : back * (rise / back.y);
        }

        /// <summary>Hệ số bù scale của body cho vật treo trên nó, tính theo
        /// trục billboard. <paramref name="worldY"/> là hệ số cao
        /// còn lại sau khi bù.</summary>
        public static Vector3 UndoBodyScale(Vector3 bodyScale, Quaternion billboard, out float worldY) {
            float wt = (billboard * Vector3.up).y;
            // This blends body x and y scale by how upright the billboard is. Scale (2, 1, 2) with
            // wt 0.6 gives 2 × 0.64 + 1 × 0.36 = 1.64.
            float equip = bodyScale.x * (1 - wt * wt) + bodyScale.y * wt * wt;
            // The floor keeps a flattened body from dividing by zero.
            float dilate = 1f / Mathf.Max(0.0001f, equip);
            worldY = bodyScale.y * dilate;
            return new Vector3(1f / bodyScale.x, dilate, 1f / bodyScale.z);
        }

        /// <summary>Y nhỏ nhất của sprite hiện tại của renderer. Trả 0 nếu
        /// không có sprite.</summary>
        public static float Lowest(SpriteRenderer renderer) {
            return renderer != null && renderer.sprite != null
                ? renderer.sprite.bounds.min.y
                : 0f;
        }

        const float Clearance = 0.03f;
    }
}
