/*
 * Carries out the effects of a shootdown on air travel. ChooseEmergencyLandingTile picks a random
 * tile near the middle of the flown path and shifts it to a random neighbour. When
 * ModsConfig.OdysseyActive is set, it also tries through reflection to create a temporary camp
 * there. The two damage methods wound either a caravan's shuttle and pawns or a launch group's
 * transporters and the living pawns inside them. Both use the same rule: things lose a random
 * share of their maximum hit points but keep at least 1, and each pawn takes one to three cut or
 * burn hits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FactionTerritories;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace AirTerritories.Services
{
    public static class AirVehicleFailureService
    {
        public static int ChooseEmergencyLandingTile(List<int> pathTiles, int fallbackTile)
        {
            if (pathTiles == null || pathTiles.Count == 0)
            {
                return fallbackTile;
            }

            // A window of up to five tiles around the middle; e.g. 9 tiles give mid 4 and indices
            // 2 to 6, 3 tiles give indices 0 to 2, and 1 tile gives index 0.
            int mid = pathTiles.Count / 2;
            int from = Math.Max(0, mid - 2);
            int to = Math.Min(pathTiles.Count - 1, mid + 2);
            int chosen = pathTiles[Rand.RangeInclusive(from, to)];

            List<int> neighbors = new List<int>(12);
            // The landing tile is a random neighbour of the picked path tile, so it may lie off
            // the path; a tile with no neighbours is used as is.
            FactionTerritoriesUtility.GetNeighborsInt(chosen, neighbors);
            if (neighbors.Count > 0)
            {
                chosen = neighbors[Rand.RangeInclusive(0, neighbors.Count - 1)];
            }

            // The tile is returned whether or not a camp was created.
            TryCreateOdysseyTemporaryCamp(chosen);
            return chosen;
        }

        public static void ApplyCaravanShuttleShootdownDamage(Building_PassengerShuttle shuttle, Caravan caravan)
        {
            if (shuttle != null && !shuttle.Destroyed)
            {
                // Removes 0 to 99 percent of maximum hit points, truncated; e.g. 300 max at 40
                // percent removes 120. The floor of 1 means this damage never destroys the
                // shuttle.
                int pct = Rand.RangeInclusive(0, 99);
                int dmg = (int)(shuttle.MaxHitPoints * (pct / 100f));
                shuttle.HitPoints = Math.Max(1, shuttle.HitPoints - dmg);
            }

            if (caravan == null || caravan.pawns == null)
            {
                return;
            }

            for (int i = 0; i < caravan.pawns.Count; i++)
            {
                Pawn pawn = caravan.pawns[i];
                if (pawn == null || pawn.Dead)
                {
                    continue;
                }

                // Each living pawn takes 1 to 3 hits of 3 to 8 damage, each a cut or a burn with
                // equal odds, so 3 to 24 damage in total.
                int hits = Rand.RangeInclusive(1, 3);
                for (int h = 0; h < hits; h++)
                {
                    DamageDef def = Rand.Value < 0.5f ? DamageDefOf.Cut : DamageDefOf.Burn;
                    float amount = Rand.RangeInclusive(3, 8);
                    pawn.TakeDamage(new DamageInfo(def, amount));
                }
            }
        }

        private static bool TryCreateOdysseyTemporaryCamp(int tile)
        {
            if (!ModsConfig.OdysseyActive)
            {
                return false;
            }

            try
            {
                foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Looks for a static class, which reflection reports as abstract and sealed,
                    // whose name contains "TemporaryCamp". It then looks for a public static
                    // method with "Create" in its name and one parameter, and calls that
                    // method with the tile as its argument.
                    System.Type[] types;
                    try
                    {
                        types = asm.GetTypes();
                    }
                    catch (System.Reflection.ReflectionTypeLoadException e)
                    {
                        types = e.Types;
                    }
                    System.Type type = types.FirstOrDefault(t => t != null && t.Name.Contains("TemporaryCamp") && t.IsAbstract && t.IsSealed);
                    if (type == null)
                    {
                        continue;
                    }

                    System.Reflection.MethodInfo method = type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                        .FirstOrDefault(m => m.Name.Contains("Create") && m.GetParameters().Length == 1);
                    if (method == null)
                    {
                        continue;
                    }

                    var ps = method.GetParameters();
                    // The tile is passed as an int or wrapped in PlanetTile to match the first
                    // parameter's type; any other type moves the search on to the next assembly.
                    if (ps[0].ParameterType == typeof(int))
                    {
                        method.Invoke(null, new object[] { tile });
                        return true;
                    }

                    if (ps[0].ParameterType == typeof(PlanetTile))
                    {
                        method.Invoke(null, new object[] { new PlanetTile(tile) });
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from scanning types or from the call is logged as a warning and
                // reported as no camp created.
                Log.Warning($"[AirTerritories] Temporary camp creation failed: {e.Message}");
            }

            return false;
        }

        public static void ApplyPreLaunchShootdownDamage(CompLaunchable launchable)
        {
            if (launchable == null)
            {
                return;
            }

            // The group is found through the launching thing's CompTransporter on its map; without
            // one, nothing is damaged.
            CompTransporter transporter = launchable.parent.GetComp<CompTransporter>();
            List<CompTransporter> transporters = transporter?.TransportersInGroup(launchable.parent.Map);
            if (transporters == null || transporters.Count == 0)
            {
                return;
            }

            // A set, so each transporter's thing is damaged once even if it is reached more than
            // once.
            HashSet<Thing> affectedThings = new HashSet<Thing>();
            List<Pawn> affectedPawns = new List<Pawn>();
            for (int i = 0; i < transporters.Count; i++)
            {
                CompTransporter part = transporters[i];
                if (part == null)
                {
                    continue;
                }

                if (part.parent != null)
                {
                    affectedThings.Add(part.parent);
                }

                ThingOwner direct = part.GetDirectlyHeldThings();
                for (int j = 0; j < direct.Count; j++)
                {
                    // Only pawns held directly in each transporter are hurt; items and dead pawns
                    // are skipped.
                    Pawn pawn = direct[j] as Pawn;
                    if (pawn != null && !pawn.Dead)
                    {
                        affectedPawns.Add(pawn);
                    }
                }
            }

            foreach (Thing thing in affectedThings)
            {
                if (thing == null || thing.Destroyed)
                {
                    continue;
                }

                // Uses the same hit point rule as the shuttle: 0 to 99 percent of maximum is
                // removed, never going below 1.
                int pct = Rand.RangeInclusive(0, 99);
                int dmg = (int)(thing.MaxHitPoints * (pct / 100f));
                thing.HitPoints = Math.Max(1, thing.HitPoints - dmg);
            }

            for (int i = 0; i < affectedPawns.Count; i++)
            {
                Pawn pawn = affectedPawns[i];
                int hits = Rand.RangeInclusive(1, 3);
                for (int j = 0; j < hits; j++)
                {
                    DamageDef def = Rand.Value < 0.5f ? DamageDefOf.Cut : DamageDefOf.Burn;
                    float amount = Rand.RangeInclusive(3, 8);
                    pawn.TakeDamage(new DamageInfo(def, amount));
                }
            }
        }
    }
}
