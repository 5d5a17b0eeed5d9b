/*
 * Holds the outcome of checking one flight route: the tiles crossed, the loadIDs of factions whose
 * airspace blocks it, the neutral-permit faction ids, a count of blocking tiles and the shootdown
 * chance.
 */
using System.Collections.Generic;
using Verse;

namespace AirTerritories.Models
{
    public class AirspaceEvaluationResult
    {
        public readonly List<int> pathTiles = new List<int>();
        public readonly HashSet<int> blockingFactionIds = new HashSet<int>();
        public readonly HashSet<int> neutralPermitFactionIds = new HashSet<int>();
        public int blockingTileCount;
        public float shootdownChance;

        /// <summary>
        /// A route counts as blocked exactly when at least one blocking faction id is recorded.
        /// </summary>
        public bool HasBlockingAirspace => blockingFactionIds.Count > 0;

        /// <summary>
        /// Resolves the ids against the faction manager on every enumeration, in the manager's
        /// order, and yields nothing when no manager exists.
        /// </summary>
        public System.Collections.Generic.IEnumerable<RimWorld.Faction> BlockingFactions
        {
            get
            {
                var fm = Verse.Find.FactionManager;
                if (fm == null)
                    yield break;

                foreach (var faction in fm.AllFactionsListForReading)
                {
                    if (faction != null && blockingFactionIds.Contains(faction.loadID))
                        yield return faction;
                }
            }
        }
    }
}
