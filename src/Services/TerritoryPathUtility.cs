/*
 * Builds the ordered list of world tiles that a straight flight between two tiles passes over.
 * BuildLineTiles samples points along the great-circle arc between the two tile centres. At each
 * sample it moves to whichever neighbour, or the current tile itself, lies closest to that point,
 * with a slight pull toward the destination. If that walk stops short, GreedyAppendToEnd steps
 * through unvisited neighbours straight toward the destination, and the destination tile is
 * appended last if it is still missing. The neighbour list and visited set are scratch buffers
 * that all the helpers share.
 */
using System;
using System.Collections.Generic;
using FactionTerritories;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace AirTerritories.Services
{
    /// <summary>
    /// Строит пересекаемые тайлы между двумя точками (в том числе через чужую территорию).
    /// Сначала пробует воспроизвести линию маршрута через соседей; если сетка не позволяет этого
    /// (слишком редкие ребра на глобальном уровне и т.п.), использует жадный fallback — всегда
    /// оканчивающийся в конечном тайле.
    /// </summary>
    public static class TerritoryPathUtility
    {
        /// <summary>
        /// Returns a list that starts with fromTile and ends with toTile; a single element when
        /// both are equal, and an empty list when no world grid exists.
        /// </summary>
        public static List<int> BuildLineTiles(int fromTile, int toTile)
        {
            if (fromTile == toTile)
                return new List<int>(1) { fromTile };

            var worldGrid = Find.WorldGrid;
            if (worldGrid == null)
                return new List<int>();

            var result    = new List<int>(256);
            var neighbors = new List<int>(12);
            var visited   = new HashSet<int>();

            var fromVec = worldGrid.GetTileCenter(new PlanetTile(fromTile)).normalized;
            var toVec   = worldGrid.GetTileCenter(new PlanetTile(toTile)).normalized;

            // Roughly 1.2 samples per tile of distance, never fewer than 3; e.g. 10 tiles gives 12
            // steps sampled at t = 1/12 … 11/12, while 1 tile rounds to 1 and is raised to 3.
            int steps   = Mathf.Max(3, Mathf.RoundToInt(worldGrid.ApproxDistanceInTiles(new PlanetTile(fromTile), new PlanetTile(toTile)) * 1.2f));
            int current = fromTile;

            result.Add(current);
            visited.Add(current);

            for (int i = 1; i < steps; i++)
            {
                if (current == toTile)
                    break;

                float   t     = i / (float)steps;
                Vector3 sample = Vector3.Slerp(fromVec, toVec, t).normalized;

                int next = ChooseNextTileTowardAirLine(current, toTile, sample, toVec, neighbors, worldGrid);
                // Staying put is allowed; the sample still advances, so a later step can move on.
                if (next == current)
                    continue;

                current = next;
                // The walk may come back to a tile, but the visited set keeps duplicates out of
                // the result.
                if (visited.Add(current))
                    result.Add(current);
            }

            if (current != toTile)
                GreedyAppendToEnd(current, toTile, toVec, neighbors, worldGrid, result, visited);

            // Guarantees the last element is toTile even when the greedy walk hit a dead end or
            // its guard.
            if (result[result.Count - 1] != toTile)
                result.Add(toTile);

            return result;
        }

        private static int ChooseNextTileTowardAirLine(int current, int toTile, Vector3 sampleVec, Vector3 toVec,
            List<int> neighbors, WorldGrid worldGrid)
        {
            neighbors.Clear();
            FactionTerritoriesUtility.GetNeighborsInt(current, neighbors);

            int   best  = current;
            // The current tile is the baseline, and a neighbour must score strictly lower to
            // replace it, so ties keep the earlier choice.
            float score = ScoreTileForAirLine(current, sampleVec, toVec, toTile, worldGrid);
            for (int i = 0; i < neighbors.Count; i++)
            {
                int candidate = neighbors[i];
                float cs = ScoreTileForAirLine(candidate, sampleVec, toVec, toTile, worldGrid);
                if (cs < score)
                {
                    score = cs;
                    best  = candidate;
                }
            }

            return best;
        }

        private static float ScoreTileForAirLine(int tile, Vector3 sampleVec, Vector3 toVec, int toTile, WorldGrid worldGrid)
        {
            Vector3 tv = worldGrid.GetTileCenter(new PlanetTile(tile)).normalized;
            float dSample = GenMath.SphericalDistance(tv, sampleVec);
            float dTo     = GenMath.SphericalDistance(tv, toVec);
            float arr     = tile == toTile ? 0f : 0.0001f;
            // Score is arc distance to the sample plus a fifth of the distance to the destination,
            // plus 0.0001 for any tile but the destination, so the destination wins an exact tie.
            return dSample + dTo * 0.2f + arr;
        }

        private static void GreedyAppendToEnd(int startTile, int toTile, Vector3 toVec, List<int> neighbors,
            WorldGrid worldGrid, List<int> result, HashSet<int> visited)
        {
            int current = startTile;
            // Caps the walk at 1024 steps so it cannot loop forever.
            int guard   = 1024;
            while (current != toTile && guard-- > 0)
            {
                neighbors.Clear();
                FactionTerritoriesUtility.GetNeighborsInt(current, neighbors);

                int   best      = current;
                float bestScore = GenMath.SphericalDistance(worldGrid.GetTileCenter(new PlanetTile(current)).normalized, toVec);

                for (int i = 0; i < neighbors.Count; i++)
                {
                    int cand = neighbors[i];
                    // Skipping visited tiles means the greedy walk never re-adds a tile already in
                    // the result.
                    if (visited.Contains(cand))
                        continue;

                    float score = GenMath.SphericalDistance(worldGrid.GetTileCenter(new PlanetTile(cand)).normalized, toVec);
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best      = cand;
                    }
                }

                // No unvisited neighbour is closer than the current tile, so the caller appends
                // toTile directly.
                if (best == current)
                    break;

                current = best;
                visited.Add(current);
                result.Add(current);
            }
        }
    }
}
