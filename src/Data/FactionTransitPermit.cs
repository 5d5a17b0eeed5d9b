/*
 * Saved permit state for one faction, keyed by loadID: passes left for the pass-count mode and an
 * expiry tick for the duration mode.
 */
using Verse;

namespace AirTerritories.Data
{
    public class FactionTransitPermit : IExposable
    {
        public int factionLoadId = -1;
        public int remainingPasses;
        public int expireTick = -1;

        public void ExposeData()
        {
            // Load defaults match the field initializers, so missing entries read as -1, 0 and -1.
            Scribe_Values.Look(ref factionLoadId, "factionLoadId", -1);
            Scribe_Values.Look(ref remainingPasses, "remainingPasses", 0);
            Scribe_Values.Look(ref expireTick, "expireTick", -1);
        }
    }
}
