/*
 * Sells transit permits from neutral factions for silver taken from the player's colony.
 * TryBuyPermitFromComms checks the faction, prices the permit from a base price and the silver
 * factor setting, removes the silver from one player map, and then grants the permit through
 * AirTerritoriesGameComponent. Silver is gathered as a list of stacks from the ground and from
 * player pawns' inventories and carried items. That list is counted and is consumed only when the
 * total covers the price.
 */
using System.Collections.Generic;
using System.Linq;
using AirTerritories.Components;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace AirTerritories.Services
{
    public static class AirspacePaymentService
    {
        /// <summary>
        /// Price before the silverFactor setting is applied.
        /// </summary>
        private const int BasePermitPriceSilver = 250;

        public static int GetPermitPriceSilver()
        {
            Settings.AirTerritoriesSettings settings = Settings.AirTerritoriesMod.CurrentSettings;
            float factor = settings == null ? 1f : settings.silverFactor;
            // Rounded and kept at least 1, so even the lowest factor costs something; e.g. factor
            // 0.1 gives 25 silver and factor 2.5 gives 625.
            return Mathf.Max(1, Mathf.RoundToInt(BasePermitPriceSilver * factor));
        }

        /// <summary>
        /// Only neutral non-player factions sell permits; hostile and allied factions both return
        /// false.
        /// </summary>
        public static bool CanBuyPermit(Faction faction)
        {
            if (faction == null || faction.IsPlayer)
            {
                return false;
            }

            return faction.RelationKindWith(Faction.OfPlayer) == FactionRelationKind.Neutral;
        }

        public static bool TryBuyPermitFromComms(Faction faction, Pawn negotiator, out string failReason)
        {
            failReason = null;
            if (faction == null)
            {
                // Each failure sets a translated reason for the caller to show and returns before
                // any silver is touched.
                failReason = "AT_Error_FactionMissing".Translate().Resolve();
                return false;
            }

            if (!CanBuyPermit(faction))
            {
                failReason = "AT_Error_PermitNotAvailable".Translate().Resolve();
                return false;
            }

            int price = GetPermitPriceSilver();
            // Silver is checked against the price and taken in one call, so a purchase refused for
            // lack of silver spends nothing.
            if (!TryConsumeSilverForPermit(negotiator, price))
            {
                failReason = "AT_Error_NotEnoughSilver".Translate(price).Resolve();
                return false;
            }

            AirTerritoriesGameComponent comp = AirTerritoriesGameComponent.Instance;
            if (comp != null)
            {
                comp.GrantPermit(faction.loadID);
            }

            return true;
        }

        private static bool TryConsumeSilverForPermit(Pawn negotiator, int price)
        {
            if (price <= 0)
            {
                return true;
            }

            // The negotiator's own map is preferred; silver on other maps is never combined with
            // it.
            Map map = negotiator?.Map;
            if (map == null)
            {
                // Fallback: pick best home map with most silver.
                map = Find.Maps
                    .Where(m => m != null && m.IsPlayerHome)
                    .OrderByDescending(m => CountSilver(CollectMapSilver(m)))
                    .FirstOrDefault();
            }

            if (map == null)
            {
                return false;
            }

            // The same list is used for counting and consuming, so both steps see the same stacks.
            List<Thing> mapSilver = CollectMapSilver(map);
            int total = CountSilver(mapSilver);
            // All or nothing: with 200 silver and a price of 250, nothing is removed.
            if (total < price)
            {
                return false;
            }

            ConsumeSilver(mapSilver, price);
            return true;
        }

        private static List<Thing> CollectCaravanSilver(Caravan caravan)
        {
            List<Thing> list = new List<Thing>();
            if (caravan == null)
            {
                return list;
            }

            foreach (Thing thing in CaravanInventoryUtility.AllInventoryItems(caravan))
            {
                if (thing != null && thing.def == ThingDefOf.Silver)
                {
                    list.Add(thing);
                }
            }

            return list;
        }

        private static List<Thing> CollectMapSilver(Map map)
        {
            List<Thing> list = new List<Thing>();
            if (map == null)
            {
                return list;
            }

            // Ground stacks come from the map's thing lister; silver in pawn inventories and in
            // pawns' hands is added separately below.
            List<Thing> mapSilver = map.listerThings.ThingsOfDef(ThingDefOf.Silver);
            for (int i = 0; i < mapSilver.Count; i++)
            {
                Thing t = mapSilver[i];
                if (t != null && !t.Destroyed && t.Spawned)
                {
                    list.Add(t);
                }
            }

            // Only spawned pawns of the player faction on this map contribute their inventory and
            // carried silver.
            List<Pawn> playerPawns = map.mapPawns.SpawnedPawnsInFaction(Faction.OfPlayer);
            for (int i = 0; i < playerPawns.Count; i++)
            {
                Pawn pawn = playerPawns[i];
                if (pawn == null)
                {
                    continue;
                }

                if (pawn.inventory != null)
                {
                    ThingOwner inv = pawn.inventory.innerContainer;
                    for (int j = 0; j < inv.Count; j++)
                    {
                        Thing item = inv[j];
                        if (item != null && item.def == ThingDefOf.Silver)
                        {
                            list.Add(item);
                        }
                    }
                }

                if (pawn.carryTracker != null)
                {
                    Thing carried = pawn.carryTracker.CarriedThing;
                    if (carried != null && carried.def == ThingDefOf.Silver)
                    {
                        list.Add(carried);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Sums stack sizes, skipping stacks destroyed since they were collected.
        /// </summary>
        private static int CountSilver(List<Thing> silverThings)
        {
            int total = 0;
            for (int i = 0; i < silverThings.Count; i++)
            {
                Thing t = silverThings[i];
                if (t != null && !t.Destroyed)
                {
                    total += t.stackCount;
                }
            }

            return total;
        }

        /// <summary>
        /// Takes silver from the stacks in list order, ground stacks first, until amount is
        /// covered. E.g. amount 250 with stacks of 100 and 200: the first stack is taken whole and
        /// 150 is split from the second, leaving 50.
        /// </summary>
        private static void ConsumeSilver(List<Thing> silverThings, int amount)
        {
            int remain = amount;
            for (int i = 0; i < silverThings.Count && remain > 0; i++)
            {
                Thing silver = silverThings[i];
                if (silver == null || silver.Destroyed || silver.stackCount <= 0)
                {
                    continue;
                }

                int take = Mathf.Min(remain, silver.stackCount);
                // SplitOff separates the taken count into its own thing, which is then destroyed
                // with Vanish so nothing is left behind; the rest of the stack stays where it was.
                Thing taken = silver.SplitOff(take);
                taken.Destroy(DestroyMode.Vanish);
                remain -= take;
            }
        }
    }
}
