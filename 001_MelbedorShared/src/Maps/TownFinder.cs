/*
 * Finds the nearest town of a faction by breadth-first search over map gates, falling back to the
 * faction's home map.
 */
using System.Collections.Generic;
using Melbedor.Shared.Config;
using Melbedor.Shared.Npcs;

namespace Melbedor.Shared.Maps
{
    // Tìm thành gần nhất của phái qua các cửa đi được.
    public static class TownFinder
    {
        /// <summary>
        /// A town is a peaceful, non-instanced, uncontested map with no monsters that belongs to
        /// the given faction. When an NPC catalog is given, it must also hold at least one shop
        /// NPC.
        /// </summary>
        public static bool IsTown(MapDefinition map, NpcCatalog npcs, string factionKey)
        {
            if (map == null || map.Instanced || map.PkRule != PkRule.Peace || map.Contested) return false;
            if (map.MonsterMaxLevel > 0) return false;
            if (string.IsNullOrEmpty(map.Faction) || map.Faction != factionKey) return false;
            if (npcs == null) return true; // không có danh sách NPC để kiểm — coi như là thành
            List<NpcDefinition> onMap = npcs.OnMap(map.Key);
            for (int i = 0; i < onMap.Count; i++)
                if (onMap[i].Offers(NpcFunction.Shop)) return true;
            return false;
        }

        // BFS qua cửa, bỏ cửa chưa đủ cấp.
        public static MapDefinition Nearest(MapCatalog maps, NpcCatalog npcs, MapDefinition from, string factionKey, int level)
        {
            if (maps == null) return null;
            if (from != null)
            {
                // The search counts gates crossed, so the first town dequeued is the fewest hops
                // away, and the start map itself is checked first. seen queues each map once, so
                // gate cycles end.
                HashSet<string> seen = new HashSet<string> { from.Key };
                Queue<MapDefinition> queue = new Queue<MapDefinition>();
                queue.Enqueue(from);
                while (queue.Count > 0)
                {
                    MapDefinition map = queue.Dequeue();
                    if (IsTown(map, npcs, factionKey)) return map;
                    IReadOnlyList<MapGate> gates = map.Gates();
                    for (int i = 0; i < gates.Count; i++)
                    {
                        MapDefinition next = gates[i].ToMap;
                        if (next == null || next.Instanced) continue;
                        // A gate that needs a higher level than the given one is treated as
                        // closed.
                        if (gates[i].NeedLevel > level) continue;
                        if (seen.Add(next.Key)) queue.Enqueue(next);
                    }
                }
            }
            // Reached when from is null or no town can be reached.
            return maps.HomeFor(factionKey); // bản đồ gốc của phái
        }
    }
}
