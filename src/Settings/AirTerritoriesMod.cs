/*
 * Registers the mod's settings page and the persisted values that the airspace services read. The
 * Mod constructor loads the saved AirTerritoriesSettings into the static CurrentSettings.
 * DoSettingsWindowContents edits that same object in place each time the window is drawn.
 * ExposeData writes and reads the six values under fixed keys.
 */
using UnityEngine;
using Verse;

namespace AirTerritories.Settings
{
    public class AirTerritoriesMod : Mod
    {
        public const string HarmonyId = "AirTerritories.Core";

        /// <summary>
        /// Static, so the static services can reach the settings without a mod instance; those
        /// services fall back to built-in defaults while it is null.
        /// </summary>
        public static AirTerritoriesSettings CurrentSettings;

        public AirTerritoriesMod(ModContentPack content) : base(content)
        {
            CurrentSettings = GetSettings<AirTerritoriesSettings>();
        }

        public override string SettingsCategory()
        {
            return "AT_ModName".Translate();
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(inRect);

            listing.Label("AT_Settings_PermitMode".Translate());
            // The radio buttons are drawn from a local copy and the selection is written back, so
            // clicking one makes it the only selected mode.
            TransitPermitMode permitMode = CurrentSettings.permitMode;
            if (listing.RadioButton("AT_Settings_PermitMode_Count".Translate(), permitMode == TransitPermitMode.ByPassCount)) permitMode = TransitPermitMode.ByPassCount;
            if (listing.RadioButton("AT_Settings_PermitMode_Duration".Translate(), permitMode == TransitPermitMode.ByDuration)) permitMode = TransitPermitMode.ByDuration;
            CurrentSettings.permitMode = permitMode;

            listing.Gap(6f);
            listing.Label("AT_Settings_SilverFactor".Translate(CurrentSettings.silverFactor.ToString("F2")));
            // Each slider takes the stored value and returns the new one; the label above shows
            // the value from before this frame's change. The factor ranges from 0.1 to 10.
            CurrentSettings.silverFactor = listing.Slider(CurrentSettings.silverFactor, 0.1f, 10f);

            listing.Label("AT_Settings_PassCount".Translate(CurrentSettings.passCount));
            // Slider works in floats, so the count is rounded to a whole number of passes between
            // 1 and 30; e.g. a drag to 4.6 stores 5.
            CurrentSettings.passCount = Mathf.RoundToInt(listing.Slider(CurrentSettings.passCount, 1f, 30f));

            listing.Label("AT_Settings_PassDurationDays".Translate(CurrentSettings.passDurationDays.ToString("F1")));
            // Permit duration in days, from 0.2 to 30.
            CurrentSettings.passDurationDays = listing.Slider(CurrentSettings.passDurationDays, 0.2f, 30f);

            listing.Label("AT_Settings_ShootdownFactor".Translate(CurrentSettings.shootdownChancePerBlockedTile.ToString("F3")));
            // Ranges from 0.001 to 0.2 per blocked tile and is shown with three decimals because
            // values such as 0.025 are small.
            CurrentSettings.shootdownChancePerBlockedTile = listing.Slider(CurrentSettings.shootdownChancePerBlockedTile, 0.001f, 0.2f);

            listing.Label("AT_Settings_GoodwillPenalty".Translate(CurrentSettings.goodwillPenaltyPerViolation));
            // A value of 0 makes the goodwill penalty step change nothing.
            CurrentSettings.goodwillPenaltyPerViolation = Mathf.RoundToInt(listing.Slider(CurrentSettings.goodwillPenaltyPerViolation, 0f, 100f));

            listing.End();
        }
    }

    /// <summary>
    /// Holds the player's choices; the values live on this single instance shared through
    /// CurrentSettings.
    /// </summary>
    public class AirTerritoriesSettings : ModSettings
    {
        public TransitPermitMode permitMode = TransitPermitMode.ByPassCount;
        public float silverFactor = 1f;
        public int passCount = 3;
        public float passDurationDays = 5f;
        public float shootdownChancePerBlockedTile = 0.025f;
        public int goodwillPenaltyPerViolation = 10;

        /// <summary>
        /// The defaults passed here equal the field initialisers, so a config file missing a key
        /// loads the same value as a fresh install.
        /// </summary>
        public override void ExposeData()
        {
            Scribe_Values.Look(ref permitMode, "permitMode", TransitPermitMode.ByPassCount);
            Scribe_Values.Look(ref silverFactor, "silverFactor", 1f);
            Scribe_Values.Look(ref passCount, "passCount", 3);
            Scribe_Values.Look(ref passDurationDays, "passDurationDays", 5f);
            Scribe_Values.Look(ref shootdownChancePerBlockedTile, "shootdownChancePerBlockedTile", 0.025f);
            Scribe_Values.Look(ref goodwillPenaltyPerViolation, "goodwillPenaltyPerViolation", 10);
        }
    }
}
