/*
 * Decides whether a flight between two world tiles crosses airspace the player may not enter, and
 * applies the consequences. EvaluateRoute builds the tile path and asks TerritoryOwnershipCache
 * for each tile's claimants. The player and allies are ignored, hostile factions always block, and
 * any other faction blocks unless AirTerritoriesGameComponent reports an active permit. The count
 * of blocked tiles sets the shootdown chance, and permits can be spent for the flight. The
 * resulting AirspaceEvaluationResult feeds the goodwill penalty and the choice of the primary
 * blocking faction.
 */
using System.Collections.Generic;
using System.Linq;
using AirTerritories.Components;
using AirTerritories.Models;
using FactionTerritories;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace AirTerritories.Services
{
    public static class AirspacePolicyService
    {
        public static AirspaceEvaluationResult EvaluateRoute(int fromTile, int toTile, bool applyPenalty = false)
        {
            // Returned unfilled when a tile is invalid or no faction manager exists.
            AirspaceEvaluationResult result = new AirspaceEvaluationResult();
            if (!IsValidTile(fromTile) || !IsValidTile(toTile) || Find.FactionManager == null)
            {
                return result;
            }

            // pathTiles keeps the whole route, the form of list that ChooseEmergencyLandingTile
            // takes.
            List<int> path = TerritoryPathUtility.BuildLineTiles(fromTile, toTile);
            result.pathTiles.AddRange(path);
            if (path.Count == 0)
            {
                return result;
            }

            Faction playerFaction = Faction.OfPlayer;
            AirTerritoriesGameComponent comp = AirTerritoriesGameComponent.Instance;
            // A set, so a permitted faction met on many tiles has its permit spent once per flight
            // rather than once per tile.
            HashSet<int> neutralPermitCandidates = new HashSet<int>();
            List<int> owners = new List<int>(8);
            for (int i = 0; i < path.Count; i++)
            {
                owners.Clear();
                if (!TerritoryOwnershipCache.TryGetClaimingFactions(path[i], owners) || owners.Count == 0)
                {
                    continue;
                }

                // A tile counts once as blocked even if several of its owners block it; each
                // blocking owner is still recorded.
                bool tileBlocked = false;
                for (int j = 0; j < owners.Count; j++)
                {
                    Faction faction = ResolveFaction(owners[j]);
                    if (faction == null || faction.IsPlayer)
                    {
                        continue;
                    }

                    // Relations are checked per owner, so a tile claimed by both an ally and a
                    // hostile faction is still blocked.
                    FactionRelationKind kind = faction.RelationKindWith(playerFaction);
                    if (kind == FactionRelationKind.Ally)
                    {
                        continue;
                    }

                    if (kind == FactionRelationKind.Hostile)
                    {
                        tileBlocked = true;
                        result.blockingFactionIds.Add(faction.loadID);
                        continue;
                    }

                    // Without the game component no permit is seen, so every owner that is neither
                    // hostile nor allied blocks.
                    bool hasPermit = comp != null && comp.HasActivePermit(faction.loadID);
                    if (!hasPermit)
                    {
                        tileBlocked = true;
                        result.blockingFactionIds.Add(faction.loadID);
                    }
                    else
                    {
                        result.neutralPermitFactionIds.Add(faction.loadID);
                        // With applyPenalty false, the evaluation only reads permits and changes
                        // no permit state.
                        if (applyPenalty)
                        {
                            neutralPermitCandidates.Add(faction.loadID);
                        }
                    }
                }

                if (tileBlocked)
                {
                    result.blockingTileCount++;
                }
            }

            Settings.AirTerritoriesSettings settings = Settings.AirTerritoriesMod.CurrentSettings;
            float chancePerTile = settings == null ? 0.025f : settings.shootdownChancePerBlockedTile;
            // The chance grows linearly with blocked tiles and is capped at 1; e.g. 12 tiles at
            // 0.025 give 0.3, and 40 or more tiles at that rate give 1.
            result.shootdownChance = Mathf.Clamp01(result.blockingTileCount * chancePerTile);

            // Permits are spent only after the whole path is scanned, so a faction seen early on
            // the route still counts as permitted on later tiles.
            if (applyPenalty && comp != null)
            {
                foreach (int factionId in neutralPermitCandidates)
                {
                    comp.ConsumePermit(factionId);
                }
            }

            return result;
        }

        public static bool IsAllyOrPlayer(Faction faction)
        {
            if (faction == null)
            {
                return false;
            }

            if (faction.IsPlayer)
            {
                return true;
            }

            return faction.RelationKindWith(Faction.OfPlayer) == FactionRelationKind.Ally;
        }

        /// <summary>
        /// Applies the penalty and discards the report text.
        /// </summary>
        public static void ApplyViolationGoodwillPenalty(AirspaceEvaluationResult eval)
        {
            ApplyViolationGoodwillPenaltyAndGetReport(eval);
        }

        /// <summary>
        /// Lowers the player's goodwill with each blocking faction by the configured penalty and
        /// builds letter text listing them. A null result, no blockers, a missing player faction or
        /// a zero penalty give the "none" text and change nothing.
        /// </summary>
        public static string ApplyViolationGoodwillPenaltyAndGetReport(AirspaceEvaluationResult eval)
        {
            if (eval == null || eval.blockingFactionIds.Count == 0)
            {
                return "AT_Letter_GoodwillPenalty_None".Translate().Resolve();
            }

            Faction playerFaction = Faction.OfPlayer;
            if (playerFaction == null)
            {
                return "AT_Letter_GoodwillPenalty_None".Translate().Resolve();
            }

            Settings.AirTerritoriesSettings settings = Settings.AirTerritoriesMod.CurrentSettings;
            // Defaults to 10 when settings are missing; negative setting values are treated as 0.
            int penalty = settings == null ? 10 : Mathf.Max(0, settings.goodwillPenaltyPerViolation);
            if (penalty <= 0)
            {
                return "AT_Letter_GoodwillPenalty_None".Translate().Resolve();
            }

            List<string> lines = new List<string>();
            foreach (int factionId in eval.blockingFactionIds)
            {
                Faction faction = ResolveFaction(factionId);
                if (faction == null || faction.IsPlayer)
                {
                    continue;
                }

                playerFaction.TryAffectGoodwillWith(faction, -penalty, true, true, null, null);
                lines.Add("AT_Letter_GoodwillPenalty_Item".Translate(faction.Name, penalty).Resolve());
            }

            if (lines.Count == 0)
            {
                return "AT_Letter_GoodwillPenalty_None".Translate().Resolve();
            }

            return "AT_Letter_GoodwillPenalty_List".Translate(string.Join("\n", lines.ToArray())).Resolve();
        }

        /// <summary>
        /// Picks the blocking faction with the highest tech level. On a tie the one enumerated
        /// first is kept, and ids that no longer resolve are skipped.
        /// </summary>
        public static Faction GetPrimaryBlockingFaction(AirspaceEvaluationResult eval)
        {
            if (eval == null || eval.blockingFactionIds.Count == 0)
            {
                return null;
            }

            Faction best = null;
            foreach (int factionId in eval.blockingFactionIds)
            {
                Faction faction = ResolveFaction(factionId);
                if (faction == null)
                {
                    continue;
                }

                if (best == null || faction.def.techLevel > best.def.techLevel)
                {
                    best = faction;
                }
            }

            return best;
        }

        private static Faction ResolveFaction(int loadId)
        {
            FactionManager manager = Find.FactionManager;
            if (manager == null)
            {
                return null;
            }

            // Linear search by loadID; null when no faction has that id.
            return manager.AllFactionsListForReading.FirstOrDefault(f => f != null && f.loadID == loadId);
        }

        private static bool IsValidTile(int tile)
        {
            // Valid tile ids run from 0 to TilesCount - 1.
            return tile >= 0 && Find.WorldGrid != null && tile < Find.WorldGrid.TilesCount;
        }
    }
}
