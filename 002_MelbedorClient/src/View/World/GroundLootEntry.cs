/*
 * One ground loot entry as item kind, item id and ushort quantity.
 */
using TMPro;
using UnityEngine;
using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.World
{
    public struct GroundLootEntry
    {
        public ItemKind Kind;
        public ushort ItemId;
        public ushort Quantity;
    }
}
