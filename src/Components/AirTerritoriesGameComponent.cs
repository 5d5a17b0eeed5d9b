/*
 * Keeps per-faction transit permits inside the saved game and answers permit queries using the
 * current mod settings. GrantPermit creates or extends a permit, ConsumePermit spends one pass in
 * pass-count mode, and HasActivePermit checks passes or the expiry tick depending on the mode.
 * Both fields persist, so switching modes keeps each value but consults only one of them.
 */
using System.Collections.Generic;
using AirTerritories.Data;
using AirTerritories.Settings;
using RimWorld;
using Verse;

namespace AirTerritories.Components
{
    public class AirTerritoriesGameComponent : GameComponent
    {
        /// <summary>
        /// Keyed by faction loadID; an entry appears only after a first grant.
        /// </summary>
        private Dictionary<int, FactionTransitPermit> permitsByFaction = new Dictionary<int, FactionTransitPermit>();

        public AirTerritoriesGameComponent(Game game)
        {
        }

        public static AirTerritoriesGameComponent Instance => Current.Game?.GetComponent<AirTerritoriesGameComponent>();

        public override void ExposeData()
        {
            Scribe_Collections.Look(ref permitsByFaction, "permitsByFaction", LookMode.Value, LookMode.Deep);
            // Loading a save without this entry leaves null, which would break every later lookup.
            if (permitsByFaction == null)
                permitsByFaction = new Dictionary<int, FactionTransitPermit>();
        }

        public bool HasActivePermit(int factionLoadId)
        {
            if (!permitsByFaction.TryGetValue(factionLoadId, out var permit) || permit == null)
                return false;

            var settings = AirTerritoriesMod.CurrentSettings;
            // Without settings, no permit counts as active.
            if (settings == null)
                return false;

            if (settings.permitMode == TransitPermitMode.ByPassCount)
                return permit.remainingPasses > 0;

            // The expiry tick itself is still valid; -1 from a permit granted only in pass mode
            // reads as expired.
            return permit.expireTick >= Find.TickManager.TicksGame;
        }

        public void GrantPermit(int factionLoadId)
        {
            var settings = AirTerritoriesMod.CurrentSettings;
            if (settings == null)
                return;

            if (!permitsByFaction.TryGetValue(factionLoadId, out var permit) || permit == null)
            {
                permit = new FactionTransitPermit { factionLoadId = factionLoadId };
                permitsByFaction[factionLoadId] = permit;
            }

            if (settings.permitMode == TransitPermitMode.ByPassCount)
            {
                // Passes stack; e.g. 2 remaining plus a passCount of 3 gives 5.
                permit.remainingPasses += settings.passCount;
                return;
            }

            // 60000 ticks per in-game day, so 2.5 days becomes 150000 ticks.
            int durationTicks = (int)(settings.passDurationDays * GenDate.TicksPerDay);
            int tick = Find.TickManager.TicksGame;
            // A running permit is extended from its current expiry, otherwise from now; e.g.
            // expiry 100000, now 40000 and a duration of 60000 gives 160000.
            permit.expireTick = permit.expireTick > tick ? permit.expireTick + durationTicks : tick + durationTicks;
        }

        public void ConsumePermit(int factionLoadId)
        {
            var settings = AirTerritoriesMod.CurrentSettings;
            // Duration permits are not consumed per flight.
            if (settings == null || settings.permitMode != TransitPermitMode.ByPassCount)
                return;

            // Never drops below zero.
            if (permitsByFaction.TryGetValue(factionLoadId, out var permit) && permit != null && permit.remainingPasses > 0)
                permit.remainingPasses--;
        }
    }
}
