using System;
using System.Collections.Generic;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Combat
{
    /// <summary>Danh mục hàng hoá.</summary>
    public sealed class GoodsCategory
    {
        public string Key { get; private set; }
        public string DisplayName { get; private set; }
        public int Index { get; private set; }

        internal GoodsCategory(string key, string displayName, int index)
        {
            Key = key;
            DisplayName = displayName;
            Index = index;
        }

        public override string ToString() { return Key; }
    }

    /// <summary>Một dòng loot chọn theo Weight: danh sách item và/hoặc gói
    /// vàng/ngọc/thuốc.</summary>
    public sealed class GoodsLootRow
    {
        public int Weight { get; private set; }
        public IReadOnlyList<GoodsChoiceItem> Items { get; private set; }
        public long Gold { get; private set; }
        public int Gems { get; private set; }
        public int Potions { get; private set; }

        internal GoodsLootRow(int weight, IReadOnlyList<GoodsChoiceItem> items,
                              long gold, int gems, int potions)
        {
            // The items list is stored by reference, not copied, so the row reflects later changes
            // made to that list.
            Weight = weight;
            this.Items = items;
            Gold = gold;
            Gems = gems;
            Potions = potions;
        }
    }

    /// <summary>Một item kèm số lượng. Holes là cấp ngọc trong từng lỗ khảm
    /// (mảng rỗng nếu không có lỗ).</summary>
    public sealed class GoodsChoiceItem
    {
        public string Key { get; private set; }
        public int Count { get; private set; }
        public sbyte[] Holes { get; private set; }

        internal GoodsChoiceItem(string key, int count, sbyte[] holes = null)
        {
            Key = key;
            Count = count;
            // Holes is never null: a null argument becomes one empty array shared by all such
            // items, and a given array is kept by reference.
            Holes = holes ?? NoHoles;
        }

        private static readonly sbyte[] NoHoles = new sbyte[0];
    }

    /// <summary>Một lựa chọn hàng hoá: tên, danh sách item và cấp tối thiểu.</summary>
    public sealed class GoodsChoice
    {
        public string Name { get; private set; }
        public IReadOnlyList<GoodsChoiceItem> Items { get; private set; }
        public int MinLevel { get; private set; }

        internal GoodsChoice(string name, IReadOnlyList<GoodsChoiceItem> items, int minLevel = 0)
        {
            // Name is never null, and MinLevel defaults to 0 when not given.
            Name = name ?? "";
            this.Items = items;
            MinLevel = minLevel;
        }
    }
}
