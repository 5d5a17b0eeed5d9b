/*
 * Lets a developer pick two world tiles and logs which factions claim each tile on a route between
 * them. The debug action resets the shared pick state and installs a first-click tool. A valid
 * first click stores startTile, sets waitingForSecondPoint and swaps in a second-click tool. A
 * valid second click passes both tiles to TryProbeLine and clears the state. TryProbeLine builds
 * the route with a breadth-first search over tile neighbours, asks TerritoryOwnershipCache for
 * each tile's claimants and writes one log line per tile with faction ids and labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FactionTerritories;
using LudeonTK;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace AirTerritories
{
    public static class DebugActions_TerritoryLineProbe
    {
        private const string Prefix = "[FactionTerritories] ";
        /// <summary>
        /// Set only after a valid first pick and cleared once the probe runs, so later clicks with
        /// the leftover second-pick tool do nothing.
        /// </summary>
        private static bool waitingForSecondPoint;
        /// <summary>
        /// -1 means no first tile has been chosen; the debug action and each finished probe reset
        /// it.
        /// </summary>
        private static int startTile = -1;

        [DebugAction("FactionTerritories", "Probe territory ownership along line (pick 2 tiles)")]
        private static void ProbeTerritoryOwnershipAlongLine()
        {
            // Tiles and claims exist only with a loaded world, so the tool refuses to start from
            // the main menu or without a world.
            if (Current.ProgramState != ProgramState.Playing || Find.World == null)
            {
                Messages.Message("Not in world view.", MessageTypeDefOf.RejectInput, false);
                return;
            }

            // Clears any half-finished pick from an earlier run before starting again.
            waitingForSecondPoint = false;
            startTile = -1;
            BeginPickFirstPoint();
        }

        private static void BeginPickFirstPoint()
        {
            DebugTools.curTool = new DebugTool("pick first tile", () =>
            {
                int tile = GenWorld.MouseTile();
                // An invalid click, such as one off the globe that yields a negative tile, keeps
                // the first-pick tool active so the user can click again.
                if (!IsValidTile(tile))
                {
                    Messages.Message("Invalid first tile.", MessageTypeDefOf.RejectInput, false);
                    return;
                }

                startTile = tile;
                waitingForSecondPoint = true;
                Messages.Message("First tile selected. Pick second tile.", MessageTypeDefOf.NeutralEvent, false);
                // Replacing curTool here is what moves the flow to the second pick.
                BeginPickSecondPoint();
            });

            Messages.Message("Pick first tile on world map.", MessageTypeDefOf.NeutralEvent, false);
        }

        private static void BeginPickSecondPoint()
        {
            DebugTools.curTool = new DebugTool("pick second tile", () =>
            {
                int endTile = GenWorld.MouseTile();
                // After a probe has run this tool stays installed, but the flag is false, so
                // further clicks return without effect.
                if (!waitingForSecondPoint)
                {
                    return;
                }

                if (!IsValidTile(endTile))
                {
                    Messages.Message("Invalid second tile.", MessageTypeDefOf.RejectInput, false);
                    return;
                }

                // Cleared before probing, so the tool is inert afterwards even when the probe
                // fails; another probe needs the debug action run again.
                waitingForSecondPoint = false;
                TryProbeLine(startTile, endTile);
                startTile = -1;
            });
        }

        private static void TryProbeLine(int fromTile, int toTile)
        {
            if (!IsValidTile(fromTile) || !IsValidTile(toTile))
            {
                Messages.Message("Invalid tile input.", MessageTypeDefOf.RejectInput, false);
                return;
            }

            List<int> line = BuildLineTiles(fromTile, toTile);
            // An empty list means there was no world grid or no connection between the tiles.
            if (line == null || line.Count == 0)
            {
                Messages.Message("Failed to build line path.", MessageTypeDefOf.RejectInput, false);
                return;
            }

            Log.Message(string.Concat(Prefix, "from=", fromTile, " to=", toTile, " tileCount=", line.Count));

            // Reused for every tile and cleared each time, so no new list is made per tile.
            List<int> factionIds = new List<int>(8);
            for (int i = 0; i < line.Count; i++)
            {
                int tile = line[i];
                factionIds.Clear();
                // A false return and an empty list are both logged as unclaimed.
                if (!TerritoryOwnershipCache.TryGetClaimingFactions(tile, factionIds) || factionIds.Count == 0)
                {
                    Log.Message(string.Concat(Prefix, "tile=", tile, " owners=<none>"));
                    continue;
                }

                // Sorting by id gives a stable order, e.g. owners 12 and 3 print as "3:…,12:…".
                factionIds.Sort();
                string ownersText = string.Join(",", factionIds.Select(FormatFaction).ToArray());
                Log.Message(string.Concat(Prefix, "tile=", tile, " owners=", ownersText));
            }

            Messages.Message("Line probe done. See log.", MessageTypeDefOf.NeutralEvent, false);
        }

        /// <summary>
        /// Returns the tiles from fromTile to toTile inclusive along a route with the fewest
        /// neighbour steps, found by breadth-first search. prev maps each reached tile to the tile
        /// it was reached from. The same tile for both ends gives a one-element list, and no grid
        /// or no route gives an empty list.
        /// </summary>
        private static List<int> BuildLineTiles(int fromTile, int toTile)
        {
            if (fromTile == toTile)
            {
                return new List<int>(1) { fromTile };
            }

            WorldGrid grid = Find.WorldGrid;
            if (grid == null)
            {
                return new List<int>();
            }

            Queue<int> queue = new Queue<int>(256);
            HashSet<int> visited = new HashSet<int>();
            Dictionary<int, int> prev = new Dictionary<int, int>(1024);
            List<int> neighbors = new List<int>(12);

            visited.Add(fromTile);
            queue.Enqueue(fromTile);
            bool found = false;

            while (queue.Count > 0)
            {
                int current = queue.Dequeue();
                // Stopping when toTile is dequeued is enough, because breadth-first order first
                // reaches each tile by a fewest-step route; with a distant target much of the grid
                // may be expanded first.
                if (current == toTile)
                {
                    found = true;
                    break;
                }

                neighbors.Clear();
                FactionTerritoriesUtility.GetNeighborsInt(current, neighbors);
                for (int i = 0; i < neighbors.Count; i++)
                {
                    int next = neighbors[i];
                    // HashSet.Add returns false for tiles already reached, so each tile is queued
                    // once and prev keeps its first, shortest link.
                    if (!visited.Add(next))
                    {
                        continue;
                    }

                    prev[next] = current;
                    queue.Enqueue(next);
                }
            }

            if (!found)
            {
                return new List<int>();
            }

            // Walking prev from toTile back to fromTile yields the route backwards; e.g. 0→5→9 is
            // collected as 9,5,0 and then reversed.
            List<int> reverse = new List<int>(256);
            int walk = toTile;
            reverse.Add(walk);
            while (walk != fromTile)
            {
                int parent;
                if (!prev.TryGetValue(walk, out parent))
                {
                    break;
                }
                walk = parent;
                reverse.Add(walk);
            }

            reverse.Reverse();
            return reverse;
        }

        private static string FormatFaction(int factionId)
        {
            // Looks up the faction by loadID; unknown ids print as the bare number and known ones
            // as "id:label".
            Faction faction = Find.FactionManager == null
                ? null
                : Find.FactionManager.AllFactionsListForReading.FirstOrDefault(f => f != null && f.loadID == factionId);
            if (faction == null)
            {
                return factionId.ToString();
            }

            return string.Concat(factionId, ":", FactionTerritoriesUtility.SafeFactionLabel(faction));
        }

        private static bool IsValidTile(int tile)
        {
            // Valid tile ids run from 0 to TilesCount - 1.
            return tile >= 0 && Find.WorldGrid != null && tile < Find.WorldGrid.TilesCount;
        }
    }
}
