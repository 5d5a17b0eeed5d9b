/*
 * A small working replacement for the FactionTerritories mod, which can't be had here: territory
 * claims computed from the running game's world. Each non-player faction claims the tiles within
 * ClaimRadius neighbour steps of each of its settlements; a tile may have several claimants.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace FactionTerritories
{
    public static class TerritoryOwnershipCache
    {
        public const int ClaimRadius = 2;

        /// <summary>Fills the loadIDs of every faction claiming the tile; false for none, an invalid tile or no world.</summary>
        public static bool TryGetClaimingFactions(int tile, List<int> factionIds)
        {
            if (Find.World == null || tile < 0 || tile >= Find.WorldGrid.TilesCount)
                return false;

            // Tiles within ClaimRadius steps of this one are those whose settlements claim it.
            var near = new HashSet<int> { tile };
            var ring = new List<int> { tile };
            for (int step = 0; step < ClaimRadius; step++)
            {
                var next = new List<int>();
                foreach (int t in ring)
                    FactionTerritoriesUtility.GetNeighborsInt(t, next);
                ring = next.Where(near.Add).ToList();
            }

            foreach (var settlement in Find.WorldObjects.Settlements)
                if (settlement.Faction != null && !settlement.Faction.IsPlayer && near.Contains(settlement.Tile) && !factionIds.Contains(settlement.Faction.loadID))
                    factionIds.Add(settlement.Faction.loadID);
            return factionIds.Count > 0;
        }
    }

    public static class FactionTerritoriesUtility
    {
        public static void GetNeighborsInt(int tile, List<int> neighbors) => Find.WorldGrid?.GetTileNeighbors(tile, neighbors);

        public static string SafeFactionLabel(Faction faction) => faction?.Name ?? "<no faction>";
    }
}
