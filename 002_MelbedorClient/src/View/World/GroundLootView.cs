using System.Collections.Generic;

namespace Melbedor.Client.View.World {

    /// <summary>Một đống đồ rơi trên mặt đất: vị trí và các món trong đó.
    /// Đống coi là trống khi <see cref="Entries"/> hết.</summary>
    public sealed class GroundPile {

        public int Id;

        public float X;
        public float Y;

        public readonly List<GroundLootEntry> Entries = new List<GroundLootEntry>();
    }

    /// <summary>
    /// Các đống đồ rơi đang có trên mặt đất, theo id. Dữ liệu thôi; phần vẽ
    /// nằm ở nơi khác.
    /// </summary>
    public sealed class GroundLootView {

        public int Count {
            get { return _piles.Count; }
        }

        public IEnumerable<GroundPile> All {
            get { return _piles.Values; }
        }

        public void Apply(GroundPile pile) {
            // A pile with the same id replaces the earlier one whole. The given object is stored,
            // not copied, so later edits to it show here.
            _piles[pile.Id] = pile;
        }

        public void Remove(int pileId) {
            // An unknown id is ignored.
            _piles.Remove(pileId);
        }

        public void Clear() {
            _piles.Clear();
        }

        /// <summary>Id đống gần nhất trong tầm; 0 nếu chẳng có.</summary>
        public int Nearest(float x, float y, float range) {
            int best = 0;
            // Squared distances avoid a square root, and a pile exactly at range still counts.
            float bestD = range * range;
            // Piles with no entries are not skipped.
            foreach (var pile in _piles.Values) {
                float dx = pile.X - x;
                float dy = pile.Y - y;
                float d = dx * dx + dy * dy;
                // With <=, a later pile at equal distance wins, in dictionary enumeration order.
                if (d <= bestD) {
                    bestD = d;
                    best = pile.Id;
                }
            }
            return best;
        }

        readonly Dictionary<int, GroundPile> _piles = new Dictionary<int, GroundPile>();
    }
}
