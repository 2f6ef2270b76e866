/*
 * Describes maps and the circular gates that link them, so that a position on a map can trigger
 * travel. A MapDefinition owns its gate list and reports which gate, if any, covers a point. Each
 * MapGate holds its target only as a key until Resolve attaches the target MapDefinition, and it
 * has an arrival point only after SetArrival. The PK rule, Contested and Faction together decide
 * whether factions fight on a map and whose territory it is.
 */
using System;
using System.Collections.Generic;

namespace Melbedor.Shared.Maps
{
    public enum PkRule { Peace, Territory, Open }

    public sealed class MapGate
    {
        public string Key { get; private set; }
        public string DisplayName { get; private set; }
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Radius { get; private set; }
        public string ToMapKey { get; private set; }
        /// <summary>
        /// Null until Resolve is called; until then ToMapKey is the only link to the target.
        /// </summary>
        public MapDefinition ToMap { get; private set; }
        public int NeedLevel { get; private set; }

        public string RequiresClear { get; internal set; } = "";

        internal MapGate(string key, string displayName, double x, double y, double radius, string toMapKey, int needLevel)
        { Key = key; DisplayName = displayName; X = x; Y = y; Radius = radius; ToMapKey = toMapKey; NeedLevel = needLevel; }
        /// <summary>
        /// While this is false, ToX and ToY are still 0 and carry no arrival point.
        /// </summary>
        public bool HasArrival { get; private set; }
        public double ToX { get; private set; }
        public double ToY { get; private set; }

        internal void SetArrival(double x, double y) { HasArrival = true; ToX = x; ToY = y; }
        internal void Resolve(MapDefinition target) { ToMap = target; }

        /// <summary>
        /// Inclusive circle test on squared distances, which avoids a square root. With X=10, Y=10
        /// and Radius=5, the point (13,14) gives 9+16=25 and counts as inside.
        /// </summary>
        public bool Contains(double x, double y)
        {
            var dx = x - X;
            var dy = y - Y;
            return (dx * dx + dy * dy) <= (Radius * Radius);
        }

        public override string ToString() { return Key; }
    }

    public sealed class MapDefinition
    {
        private readonly List<MapGate> _gates;
        private readonly PkRule _pkRule;

        public string Key { get; private set; }
        public string DisplayName { get; private set; }
        public PkRule PkRule { get { return _pkRule; } }
        public int ZoneCapacity { get; private set; }
        public int ZoneCapacityHard { get; private set; }
        public double EntryX { get; private set; }
        public double EntryY { get; private set; }
        /// <summary>
        /// Narrows the stored doubles to floats for callers that want a tuple.
        /// </summary>
        public (float x, float y) EntryPoint { get { return ((float)EntryX, (float)EntryY); } }

        public int LayoutId { get; internal set; }
        public int Width { get; internal set; }
        public int Height { get; internal set; }
        public int MonsterMinLevel { get; internal set; }
        public int MonsterMaxLevel { get; internal set; }
        public bool Contested { get; internal set; }
        /// <summary>
        /// Territory maps always fight, Peace maps fight only while Contested, and Open maps return
        /// false here.
        /// </summary>
        public bool FactionsFight { get { return _pkRule == PkRule.Territory || (_pkRule == PkRule.Peace && Contested); } }
        /// <summary>
        /// True only on Territory maps, for a non-empty faction that differs from Faction, which
        /// defaults to "".
        /// </summary>
        public bool IsForeignTerritoryFor(string factionKey) { return _pkRule == PkRule.Territory && !string.IsNullOrEmpty(factionKey) && factionKey != Faction; }
        public bool Instanced { get; internal set; }

        public MapGrid Grid { get; private set; }
        public void AttachGrid(MapGrid grid) { Grid = grid; }

        public string Faction { get; internal set; } = "";
        public double ExperienceMultiplier { get; internal set; } = 1.0;
        public string RespawnWhileAlive { get; internal set; } = "";

        internal MapDefinition(string key, string displayName, PkRule pkRule, int zoneCapacity, int zoneCapacityHard, double entryX, double entryY, List<MapGate> gates)
        { Key = key; DisplayName = displayName; _pkRule = pkRule; ZoneCapacity = zoneCapacity; ZoneCapacityHard = zoneCapacityHard; EntryX = entryX; EntryY = entryY; _gates = gates; }

        public IReadOnlyList<MapGate> Gates()
        {
            return _gates;
        }

        /// <summary>
        /// Scans gates in list order and returns the first one that contains the point, so where
        /// gates overlap the earlier one wins. Returns null when no gate covers the point.
        /// </summary>
        public MapGate GateAt(double x, double y)
        {
            for (var i = 0; i < _gates.Count; i++)
            {
                if (_gates[i].Contains(x, y))
                {
                    return _gates[i];
                }
            }

            return null;
        }

        public override string ToString() { return Key; }
    }
}
