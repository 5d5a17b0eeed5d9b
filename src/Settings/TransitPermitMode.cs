/*
 * Chooses whether transit permits count passes or expire after a duration.
 */
using Verse;

namespace AirTerritories.Settings
{
    public enum TransitPermitMode
    {
        ByPassCount,
        ByDuration
    }
}
