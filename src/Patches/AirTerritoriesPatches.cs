/*
 * Hooks the game's launch, targeting and comms dialog code with Harmony so that player flights are
 * checked against faction airspace. When a destination is being chosen, StartChoosingDestination
 * records the launcher in AirTerritoriesPatchUtility. Each targeter update then draws the route
 * green or red from a cached evaluation, and StopTargeting clears that state. At launch, both
 * TryLaunch and the caravan shuttle launch evaluate the route with applyPenalty set, apply the
 * goodwill loss and then roll the shootdown chance. On a hit they redirect the destination to an
 * emergency landing tile and damage the craft. The comms dialog gains a permit purchase option.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AirTerritories.Services;
using AirTerritories.Models;
using AirTerritories.Data;
using AirTerritories.Components;
using FactionTerritories;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace AirTerritories.Patches
{
    [StaticConstructorOnStartup]
    public static class AirTerritoriesPatches
    {
        static AirTerritoriesPatches()
        {
            try
            {
                // PatchAll applies every HarmonyPatch class in this assembly; any exception is
                // logged instead of escaping the static constructor.
                new Harmony(Settings.AirTerritoriesMod.HarmonyId).PatchAll();
            }
            catch (Exception ex)
            {
                Log.Error("[AirTerritories] Harmony patch failed: " + ex);
            }
        }
    }

    [HarmonyPatch(typeof(FactionDialogMaker), "FactionDialogFor")]
    public static class Patch_FactionDialogFor
    {
        /// <summary>
        /// Adds the purchase option only when a permit can be bought from this faction; the price
        /// is shown in the label, and the purchase happens when the option is chosen.
        /// </summary>
        private static void Postfix(Pawn negotiator, Faction faction, ref DiaNode __result)
        {
            if (__result == null || negotiator == null || faction == null)
                return;

            if (!AirspacePaymentService.CanBuyPermit(faction))
                return;

            int price = AirspacePaymentService.GetPermitPriceSilver();
            var option = new DiaOption("AT_Dialog_BuyPermit".Translate(price));
            option.action = () =>
            {
                // An empty failure string falls back to a generic error message; otherwise the
                // service's own reason is shown.
                if (AirspacePaymentService.TryBuyPermitFromComms(faction, negotiator, out string failure))
                    Messages.Message("AT_Message_PermitPurchased".Translate(faction.Name), MessageTypeDefOf.PositiveEvent, historical: false);
                else if (string.IsNullOrEmpty(failure))
                    Messages.Message("AT_Error_PurchaseFailed".Translate(), MessageTypeDefOf.RejectInput, historical: false);
                else
                    Messages.Message(failure, MessageTypeDefOf.RejectInput, historical: false);
            };
            // The dialog closes after the purchase attempt.
            option.resolveTree = true;

            // The option stays visible but is greyed out when the negotiator cannot use Social.
            if (negotiator.skills != null && negotiator.skills.GetSkill(SkillDefOf.Social).TotallyDisabled)
                option.Disable("AT_Error_SocialDisabled".Translate());

            // Inserts before the final existing option, or at index 0 when the list is empty.
            __result.options.Insert(Math.Max(0, __result.options.Count - 1), option);
        }
    }

    [HarmonyPatch(typeof(CompLaunchable), "TargetingLabelGetter")]
    public static class Patch_TargetingLabelGetter
    {
        /// <summary>
        /// Appends the names of blocking factions to the targeting label; routes onto another
        /// layer, and invalid targets, keep the label unchanged.
        /// </summary>
        private static void Postfix(GlobalTargetInfo target, PlanetTile tile, CompLaunchable launchable, ref TaggedString __result)
        {
            if (!AirTerritoriesPatchUtility.ShouldCheckLaunchable(launchable))
                return;

            if (!target.IsValid || target.Tile.Layer != tile.Layer)
                return;

            var eval = AirspacePolicyService.EvaluateRoute(tile.tileId, target.Tile.tileId);
            // A null label is treated as empty text, so only the appended lines remain.
            var sb = new StringBuilder((string)__result == null ? string.Empty : __result.ToString());

            if (eval.HasBlockingAirspace)
            {
                sb.AppendLine();
                sb.Append("AT_Targeting_ForbiddenFactions".Translate());
                sb.Append(": ");
                sb.Append(string.Join(", ",eval.BlockingFactions.Select(f => f.Name).ToArray()));
            }

            __result = sb.ToString();
        }
    }

    [HarmonyPatch(typeof(CompLaunchable), "StartChoosingDestination")]
    public static class Patch_StartChoosingDestination
    {
        /// <summary>
        /// Runs before destination picking begins, so the launcher is recorded before the first
        /// targeter update.
        /// </summary>
        private static void Prefix(CompLaunchable __instance)
            => AirTerritoriesPatchUtility.BeginLaunchTargeting(__instance);
    }

    [HarmonyPatch(typeof(WorldTargeter), "TargeterUpdate")]
    public static class Patch_WorldTargeter_TargeterUpdate
    {
        /// <summary>
        /// Runs on every targeter update and redraws the route overlay for the tile under the
        /// mouse.
        /// </summary>
        private static void Postfix()
            => AirTerritoriesPatchUtility.TryDrawLiveTargetingRoute();
    }

    [HarmonyPatch(typeof(WorldTargeter), "StopTargeting")]
    public static class Patch_WorldTargeter_StopTargeting
    {
        /// <summary>
        /// Clears the recorded launcher however targeting ends, including cancellation.
        /// </summary>
        private static void Prefix()
            => AirTerritoriesPatchUtility.EndLaunchTargeting();
    }

    [HarmonyPatch(typeof(CompLaunchable), "TryLaunch")]
    public static class Patch_TryLaunch
    {
        /// <summary>
        /// destinationTile is passed by ref, so reassigning it changes where TryLaunch actually
        /// sends the craft.
        /// </summary>
        private static void Prefix(CompLaunchable __instance, ref PlanetTile destinationTile)
        {
            if (!AirTerritoriesPatchUtility.ShouldCheckLaunchable(__instance))
                return;

            if (destinationTile.Layer != __instance.parent.Tile.Layer)
                return;

            // Unlike the targeting preview, the evaluation here passes applyPenalty: true.
            var eval = AirspacePolicyService.EvaluateRoute(__instance.parent.Tile.tileId, destinationTile.tileId, applyPenalty: true);
            if (!eval.HasBlockingAirspace)
                return;

            // The goodwill penalty is applied before the shootdown roll, so a violation costs
            // goodwill even when the craft gets through.
            var report = AirspacePolicyService.ApplyViolationGoodwillPenaltyAndGetReport(eval);
            var primaryFaction = AirspacePolicyService.GetPrimaryBlockingFaction(eval);
            string factionsText = string.Join(", ", eval.BlockingFactions.Select(f => f.Name).ToArray());

            // shootdownChance acts as a probability; e.g. 0.3 means roughly 3 launches in 10
            // through blocked airspace are intercepted.
            if (!Rand.Chance(eval.shootdownChance))
            {
                Find.LetterStack.ReceiveLetter(
                    "AT_Letter_ViolationNotIntercepted_Label".Translate(),
                    "AT_Letter_ViolationNotIntercepted_Text".Translate(factionsText, report),
                    LetterDefOf.NeutralEvent);
                return;
            }

            // Сначала выбираем экстренную посадку и синхронизируем destinationTile.
            int emergencyTileId = AirVehicleFailureService.ChooseEmergencyLandingTile(eval.pathTiles, destinationTile.tileId);
            destinationTile = new PlanetTile(emergencyTileId, destinationTile.Layer);
            // Damage is applied before the original TryLaunch runs.
            AirVehicleFailureService.ApplyPreLaunchShootdownDamage(__instance);
            Find.LetterStack.ReceiveLetter(
                "AT_Letter_Intercepted_Label".Translate(),
                AirTerritoriesPatchUtility.GetInterceptedTextByTech(primaryFaction, factionsText, report),
                LetterDefOf.NegativeEvent);
        }
    }

    [HarmonyPatch(typeof(CaravanShuttleUtility), "LaunchShuttle")]
    public static class Patch_CaravanLaunchShuttle
    {
        /// <summary>
        /// Covers shuttles launched from a caravan, and only those owned by the player, within
        /// the caravan's layer.
        /// </summary>
        private static void Prefix(Caravan caravan, ref PlanetTile destinationTile)
        {
            Building_PassengerShuttle shuttle = caravan?.Shuttle;
            if (caravan == null || shuttle == null || shuttle.Faction != Faction.OfPlayer)
                return;

            if (destinationTile.Layer != caravan.Tile.Layer)
                return;

            var eval = AirspacePolicyService.EvaluateRoute(caravan.Tile.tileId, destinationTile.tileId, applyPenalty: true);
            if (!eval.HasBlockingAirspace)
                return;

            var report = AirspacePolicyService.ApplyViolationGoodwillPenaltyAndGetReport(eval);
            var primaryFaction = AirspacePolicyService.GetPrimaryBlockingFaction(eval);
            string factionsText = string.Join(", ", eval.BlockingFactions.Select(f => f.Name).ToArray());

            if (!Rand.Chance(eval.shootdownChance))
            {
                Find.LetterStack.ReceiveLetter(
                    "AT_Letter_ViolationNotIntercepted_Label".Translate(),
                    "AT_Letter_ViolationNotIntercepted_Text".Translate(factionsText, report),
                    LetterDefOf.NeutralEvent);
                return;
            }

            int emergencyTileId = AirVehicleFailureService.ChooseEmergencyLandingTile(eval.pathTiles, destinationTile.tileId);
            destinationTile = new PlanetTile(emergencyTileId, destinationTile.Layer);
            // The caravan variant uses its own damage routine, which receives both the shuttle and
            // the caravan.
            AirVehicleFailureService.ApplyCaravanShuttleShootdownDamage(shuttle, caravan);
            Find.LetterStack.ReceiveLetter(
                "AT_Letter_Intercepted_Label".Translate(),
                AirTerritoriesPatchUtility.GetInterceptedTextByTech(primaryFaction, factionsText, report),
                LetterDefOf.NegativeEvent);
        }
    }

    public static class AirTerritoriesPatchUtility
    {
        /// <summary>
        /// Set by BeginLaunchTargeting and cleared by EndLaunchTargeting; while it is null the
        /// overlay draws nothing.
        /// </summary>
        private static CompLaunchable activeLaunchable;
        /// <summary>
        /// Green overlay for routes without blocking airspace.
        /// </summary>
        private static readonly Material RouteAllowedMat = MaterialPool.MatFrom(GenDraw.LineTexPath, ShaderDatabase.WorldOverlayTransparent, new Color(0.15f, 0.95f, 0.2f, 0.45f), 3590);
        /// <summary>
        /// Red overlay for routes that cross blocking airspace.
        /// </summary>
        private static readonly Material RouteBlockedMat = MaterialPool.MatFrom(GenDraw.LineTexPath, ShaderDatabase.WorldOverlayTransparent, new Color(1f, 0.2f, 0.2f, 0.5f), 3590);
        /// <summary>
        /// cachedFrom, cachedTo and cachedEval memoize the last evaluation, so EvaluateRoute runs
        /// only when the origin or the hovered tile changes.
        /// </summary>
        private static PlanetTile cachedFrom = PlanetTile.Invalid;
        private static PlanetTile cachedTo = PlanetTile.Invalid;
        private static AirspaceEvaluationResult cachedEval;

        public static void BeginLaunchTargeting(CompLaunchable launchable)
        {
            // Launchers that are not checked also reset any stale state left from an earlier
            // targeting session.
            if (!ShouldCheckLaunchable(launchable))
            {
                EndLaunchTargeting();
                return;
            }

            activeLaunchable = launchable;
            cachedFrom = launchable.parent.Tile;
            cachedTo = PlanetTile.Invalid;
            cachedEval = null;
        }

        public static void EndLaunchTargeting()
        {
            activeLaunchable = null;
            cachedFrom = PlanetTile.Invalid;
            cachedTo = PlanetTile.Invalid;
            cachedEval = null;
        }

        public static void TryDrawLiveTargetingRoute()
        {
            if (activeLaunchable == null || Find.WorldTargeter == null || !Find.WorldTargeter.IsTargeting)
                return;

            // A launcher destroyed mid-targeting ends the session instead of reading a dead
            // parent.
            if (activeLaunchable.parent is null || activeLaunchable.parent.Destroyed)
            {
                EndLaunchTargeting();
                return;
            }

            PlanetTile fromTile = activeLaunchable.parent.Tile;
            PlanetTile toTile = GenWorld.MouseTile();
            // Nothing is drawn when the mouse is off the world or over a different layer.
            if (!toTile.Valid || toTile.Layer != fromTile.Layer)
                return;

            // Also re-evaluates after Begin cleared cachedEval, even if the tiles match.
            if (!cachedFrom.Valid || cachedFrom != fromTile || cachedTo != toTile || cachedEval == null)
            {
                cachedFrom = fromTile;
                cachedTo = toTile;
                cachedEval = AirspacePolicyService.EvaluateRoute(fromTile.tileId, toTile.tileId);
            }

            DrawRouteOverlay(fromTile, cachedEval);
        }

        public static bool ShouldCheckLaunchable(CompLaunchable launchable)
        {
            // Only player-owned launchers are checked.
            if (launchable == null || launchable.parent == null || launchable.parent.Faction != Faction.OfPlayer)
                return false;

            var shuttleComp = launchable.parent.GetComp<CompShuttle>();
            // A shuttle comp that is not the player's exempts the launcher, while launchers
            // without CompShuttle are checked.
            if (shuttleComp != null && !shuttleComp.IsPlayerShuttle)
                return false;

            return true;
        }

        public static TaggedString GetInterceptedTextByTech(Faction interceptor, string factionsText, string goodwillReport)
        {
            // A null interceptor falls to Undefined, which uses the default text.
            TechLevel tech = interceptor?.def.techLevel ?? TechLevel.Undefined;
            switch (tech)
            {
                case TechLevel.Animal: return "AT_Letter_Intercepted_Text_Animal".Translate(factionsText, goodwillReport);
                case TechLevel.Neolithic: return "AT_Letter_Intercepted_Text_Neolithic".Translate(factionsText, goodwillReport);
                case TechLevel.Medieval: return "AT_Letter_Intercepted_Text_Medieval".Translate(factionsText, goodwillReport);
                case TechLevel.Industrial: return "AT_Letter_Intercepted_Text_Industrial".Translate(factionsText, goodwillReport);
                case TechLevel.Spacer: return "AT_Letter_Intercepted_Text_Spacer".Translate(factionsText, goodwillReport);
                case TechLevel.Ultra: return "AT_Letter_Intercepted_Text_Ultra".Translate(factionsText, goodwillReport);
                case TechLevel.Archotech: return "AT_Letter_Intercepted_Text_Archotech".Translate(factionsText, goodwillReport);
                default: return "AT_Letter_Intercepted_Text_Undefined".Translate(factionsText, goodwillReport);
            }
        }

        public static void DrawRouteOverlay(PlanetTile fromTile, AirspaceEvaluationResult eval)
        {
            // Fewer than two tiles cannot form a line, so nothing is drawn.
            if (eval == null || eval.pathTiles == null || eval.pathTiles.Count < 2)
                return;

            var pathPlanetTiles = new List<PlanetTile>(eval.pathTiles.Count);
            for (int i = 0; i < eval.pathTiles.Count; i++)
                pathPlanetTiles.Add(new PlanetTile(eval.pathTiles[i], fromTile.Layer));

            // Line width scales with the layer's lineWidthFactor; red is used whenever any
            // blocking faction is present.
            GenDraw.DrawWorldLineStrip(pathPlanetTiles, eval.HasBlockingAirspace ? RouteBlockedMat : RouteAllowedMat, 3.2f * fromTile.LayerDef.lineWidthFactor);
        }
    }
}
