using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using AirTerritories.Components;
using AirTerritories.Services;
using AirTerritories.Settings;
using HarmonyLib;
using LudeonTK;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AirTerritories.Tests
{
    /// <summary>
    /// Each test starts a new game of the stand-in with the mod loaded from the repository's folder,
    /// default settings and no settlements but those the test places.
    /// </summary>
    public class AirTerritoriesTests
    {
        private static readonly string Root = FindRoot();
        private readonly Game game;

        static AirTerritoriesTests()
        {
            // The config folder is a new temporary folder for every run, so settings saved by one
            // run are never read back by the next.
            GenFilePaths.ConfigFolderPath = Path.Combine(Path.GetTempPath(), "AirTerritoriesTests-" + Guid.NewGuid());
            // Loaded first, so the game reuses the test's copy of the mod.
            _ = typeof(AirTerritoriesMod).Assembly;
            // The mod is loaded once for all tests, from the folder that FindRoot finds.
            LoadedModManager.LoadMod(Root);
        }

        public AirTerritoriesTests()
        {
            // Fresh settings for each test, because several tests change them through the static
            // CurrentSettings.
            AirTerritoriesMod.CurrentSettings = new AirTerritoriesSettings();
            game = Game.InitNewGame(1);
            Find.WorldObjects.Settlements.Clear();
            Messages.Shown.Clear();
            Log.Lines.Clear();
            GenDraw.DrawnWorldLines.Clear();
            // A fixed seed makes interception rolls the same in every run; the tests with small
            // per-tile chances depend on how those rolls fall.
            Rand.Seed = 1;
        }

        /// <summary>
        /// Walks up from the test binary's folder to the first folder with About/About.xml. If no
        /// folder has it, GetDirectoryName eventually gives null and Path.Combine throws.
        /// </summary>
        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "About", "About.xml")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>
        /// Single throws if no faction, or more than one, has that load id.
        /// </summary>
        private static Faction F(int loadId) => Find.FactionManager.AllFactionsListForReading.Single(f => f.loadID == loadId);
        /// <summary>
        /// Load ids of the factions the tests use. As the tests expect, Tribe blocks even with a
        /// permit and starts at -80 goodwill. Kingdom and Traders are neutral, with Kingdom at 0.
        /// Empire's claims don't block at all.
        /// </summary>
        private const int Tribe = 2, Kingdom = 3, Traders = 4, Empire = 5;
        private static Map Home => Find.Maps[0];
        /// <summary>
        /// Ada can negotiate; Bram is the colonist who is incapable of social.
        /// </summary>
        private static Pawn Colonist(string name) => Home.mapPawns.SpawnedPawnsInFaction(Faction.OfPlayer).Single(p => p.Name == name);
        /// <summary>
        /// The home map must hold exactly one thing with a launcher, or Single throws.
        /// </summary>
        private static CompLaunchable Launcher => Home.things.OfType<ThingWithComps>().Select(t => t.GetComp<CompLaunchable>()).Single(c => c != null);
        /// <summary>
        /// Adds silver on the home map to silver in Ada's inventory, so silver that moves between
        /// the two is still counted.
        /// </summary>
        private static int Silver => Home.things.Concat(Colonist("Ada").inventory.innerContainer.ToList()).Where(t => t.def == ThingDefOf.Silver).Sum(t => t.stackCount);
        private static AirTerritoriesGameComponent Permits => AirTerritoriesGameComponent.Instance;

        /// <summary>A tile about ten tiles from home, and the route to it.</summary>
        private static int Far(out List<int> route, int from = -1)
        {
            // A negative from means the home tile.
            from = from < 0 ? Home.Tile : from;
            // Takes the tile whose distance is nearest to 10; among ties, OrderBy keeps id order,
            // so the lowest id wins.
            int to = Enumerable.Range(0, Game.TilesCount).OrderBy(t => Math.Abs(Find.WorldGrid.ApproxDistanceInTiles(new PlanetTile(from), new PlanetTile(t)) - 10f)).First();
            route = TerritoryPathUtility.BuildLineTiles(from, to);
            return to;
        }

        /// <summary>A settlement in the middle of the route, whose claims cover some of it and neither end.</summary>
        private static void SettleOn(List<int> route, params int[] factions)
        {
            foreach (int id in factions)
                Find.WorldObjects.Add(new Settlement { Tile = new PlanetTile(route[route.Count / 2]), Faction = F(id), Name = "test" });
        }

        private static Caravan Launch(int to)
        {
            Launcher.TryLaunch(new PlanetTile(to));
            // The caravan TryLaunch made is the last one, because the holder appends.
            return Find.WorldObjects.Caravans.Last();
        }

        [Fact]
        public void ModStartsAsTheGameStartsIt()
        {
            MethodBase[] patched =
            {
                AccessTools.Method(typeof(FactionDialogMaker), "FactionDialogFor"),
                AccessTools.Method(typeof(CompLaunchable), "TargetingLabelGetter"),
                AccessTools.Method(typeof(CompLaunchable), "StartChoosingDestination"),
                AccessTools.Method(typeof(CompLaunchable), "TryLaunch"),
                AccessTools.Method(typeof(WorldTargeter), "TargeterUpdate"),
                AccessTools.Method(typeof(WorldTargeter), "StopTargeting"),
                AccessTools.Method(typeof(CaravanShuttleUtility), "LaunchShuttle"),
            };
            // Harmony's GetPatchInfo gives null for a method with no patches, so an unpatched
            // method fails here with an exception rather than a plain assert.
            Assert.All(patched, m => Assert.Contains(AirTerritoriesMod.HarmonyId, Harmony.GetPatchInfo(m).Owners));
            // The component the game holds must be the very object the mod reaches through its
            // static Instance.
            Assert.Same(game.GetComponent<AirTerritoriesGameComponent>(), AirTerritoriesGameComponent.Instance);
            Assert.Contains(LoadedModManager.ModHandles, m => m is AirTerritoriesMod);
        }

        [Fact]
        public void KeyedFileHoldsEveryKeyAndFillsArguments()
        {
            string keyed = File.ReadAllText(Path.Combine(Root, "Languages", "English", "Keyed", "AirTerritories.xml"));
            // Collects every distinct quoted string in the sources that starts with AT_. The count
            // of 31 has to change whenever a key is added or removed.
            var used = Directory.GetFiles(Path.Combine(Root, "src"), "*.cs", SearchOption.AllDirectories)
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), "\"(AT_\\w+)\"").Select(m => m.Groups[1].Value)).Distinct().ToList();
            Assert.Equal(31, used.Count);
            Assert.All(used, key => Assert.Contains("<" + key + ">", keyed));
        }

        [Fact]
        public void CommsOptionBuysPermitForSilver()
        {
            // Kingdom is neutral and Ada can negotiate, so the buy option comes first and costs
            // the default 250 silver.
            DiaNode node = FactionDialogMaker.FactionDialogFor(Colonist("Ada"), F(Kingdom));
            DiaOption buy = node.options[0];
            Assert.Equal("Buy an airspace transit permit (250 silver)", buy.text);
            Assert.Equal("(Disconnect)", node.options.Last().text);
            buy.action();
            Assert.True(buy.resolveTree);
            Assert.True(Permits.HasActivePermit(Kingdom));
            // 600 silver at the start minus the 250 paid.
            Assert.Equal(600 - 250, Silver);
            Assert.Equal("Message (PositiveEvent): Transit permit bought from Kingdom of Varn.", Messages.Shown.Single());
        }

        [Fact]
        public void CommsRefusesWithoutNeutralFactionSocialOrSilver()
        {
            // Tribe and Empire aren't neutral, so their dialogs hold only the disconnect option.
            Assert.Single(FactionDialogMaker.FactionDialogFor(Colonist("Ada"), F(Tribe)).options);
            Assert.Single(FactionDialogMaker.FactionDialogFor(Colonist("Ada"), F(Empire)).options);
            DiaOption mute = FactionDialogMaker.FactionDialogFor(Colonist("Bram"), F(Kingdom)).options[0];
            Assert.True(mute.disabled);
            Assert.Equal("The negotiator is incapable of social.", mute.disabledReason);

            // A silver factor of 2.5 raises the price to 625 (250 × 2.5). That is more than the
            // 600 held, so the purchase is refused and nothing changes hands.
            AirTerritoriesMod.CurrentSettings.silverFactor = 2.5f;
            FactionDialogMaker.FactionDialogFor(Colonist("Ada"), F(Traders)).options[0].action();
            Assert.Equal("Message (RejectInput): Not enough silver: a permit costs 625.", Messages.Shown.Single());
            Assert.Equal(600, Silver);
            Assert.False(Permits.HasActivePermit(Traders));
        }

        [Fact]
        public void SavedGameKeepsPermits()
        {
            FactionDialogMaker.FactionDialogFor(Colonist("Ada"), F(Kingdom)).options[0].action();
            string path = Path.Combine(GenFilePaths.ConfigFolderPath, "save.xml");
            Directory.CreateDirectory(GenFilePaths.ConfigFolderPath);
            GameDataSaveLoader.SaveGame(path);
            Game loaded = GameDataSaveLoader.LoadGame(path);
            Assert.NotSame(game, loaded);
            // Permits reads the static Instance, which now belongs to the loaded game, so a true
            // here means the permit came through the save.
            Assert.True(Permits.HasActivePermit(Kingdom));
            Assert.False(Permits.HasActivePermit(Traders));
        }

        [Fact]
        public void PassesAreSpentByLaunchesAndDurationsRunOutOrExtend()
        {
            // With a single pass, an evaluation without the penalty spends nothing. The one with
            // applyPenalty spends the pass, so the third evaluation finds the airspace blocked.
            AirTerritoriesMod.CurrentSettings.passCount = 1;
            Permits.GrantPermit(Kingdom);
            int to = Far(out var route);
            SettleOn(route, Kingdom);
            Assert.False(AirspacePolicyService.EvaluateRoute(Home.Tile, to).HasBlockingAirspace);
            Assert.False(AirspacePolicyService.EvaluateRoute(Home.Tile, to, applyPenalty: true).HasBlockingAirspace);
            Assert.True(AirspacePolicyService.EvaluateRoute(Home.Tile, to).HasBlockingAirspace);

            AirTerritoriesMod.CurrentSettings.permitMode = TransitPermitMode.ByDuration;
            AirTerritoriesMod.CurrentSettings.passDurationDays = 1f;
            Permits.GrantPermit(Traders);
            // Two one-day grants add up to two days, 120000 ticks (2 × 60000). The permit still
            // counts at tick 120000 and has run out one tick later.
            Permits.GrantPermit(Traders);
            Find.TickManager.TicksGame = 120000;
            Assert.True(Permits.HasActivePermit(Traders));
            Find.TickManager.DoSingleTick();
            Assert.False(Permits.HasActivePermit(Traders));
        }

        [Fact]
        public void TargetingPreviewsRouteAndSpendsNoPermit()
        {
            int to = Far(out var route);
            SettleOn(route, Kingdom);
            Launcher.StartChoosingDestination();
            // Pointing at the far tile makes the targeter's label show the forbidden airspace and
            // draws the route with a red value of 1.
            GenWorld.mouseTile = new PlanetTile(to);
            Find.WorldTargeter.TargeterUpdate();
            Assert.EndsWith("Forbidden airspace of: Kingdom of Varn", Find.WorldTargeter.mouseLabel);
            Assert.Equal(route, GenDraw.DrawnWorldLines.Last().tiles.Select(t => t.tileId));
            Assert.Equal(1f, GenDraw.DrawnWorldLines.Last().color.r);

            AirTerritoriesMod.CurrentSettings.passCount = 1;
            Permits.GrantPermit(Kingdom);
            // The second-to-last tile of the route still crosses the Kingdom's claims, but the
            // permit now clears them. The label shows only the distance and the line's red value
            // is 0.15.
            GenWorld.mouseTile = new PlanetTile(route[route.Count - 2]);
            Find.WorldTargeter.TargeterUpdate();
            Assert.StartsWith("Distance:", Find.WorldTargeter.mouseLabel);
            Assert.DoesNotContain("Forbidden", Find.WorldTargeter.mouseLabel);
            Assert.Equal(0.15f, GenDraw.DrawnWorldLines.Last().color.r);
            // Previewing a route spends no pass.
            Assert.True(Permits.HasActivePermit(Kingdom));

            // After StopTargeting, an update draws nothing.
            Find.WorldTargeter.StopTargeting();
            GenDraw.DrawnWorldLines.Clear();
            Find.WorldTargeter.TargeterUpdate();
            Assert.Empty(GenDraw.DrawnWorldLines);

            // The real launch is allowed by the permit, sends no letter and uses up the single
            // pass.
            Assert.Equal(to, Launch(to).Tile.tileId);
            Assert.Empty(game.letterStack.letters);
            Assert.False(Permits.HasActivePermit(Kingdom));
        }

        [Fact]
        public void InterceptedLaunchLandsEarlyDamagedAndCostsGoodwill()
        {
            // At 0.2 per blocked tile, the at least five blocked tiles of such a route reach a
            // chance of 1, so the flight is sure to be intercepted.
            AirTerritoriesMod.CurrentSettings.shootdownChancePerBlockedTile = 0.2f;
            int to = Far(out var route);
            SettleOn(route, Tribe);
            Caravan arrived = Launch(to);
            Assert.NotEqual(to, arrived.Tile.tileId);
            Assert.Equal(2, arrived.pawns.Count);
            // Each pawn starts at 100 hit points and is expected to end between 76 and 97.
            Assert.All(Enumerable.Range(0, 2), i => Assert.InRange(arrived.pawns[i].HitPoints, 76, 97));
            // Tribe's goodwill falls from -80 by 10.
            Assert.Equal(-90, F(Tribe).GoodwillWith(Faction.OfPlayer));
            Letter letter = game.letterStack.letters.Single();
            Assert.Equal(LetterDefOf.NegativeEvent, letter.def);
            Assert.StartsWith("Tribal hunters of Tribe of the Red Ash", letter.text);
            Assert.EndsWith("Goodwill lost:\nTribe of the Red Ash: -10 goodwill", letter.text);
        }

        [Fact]
        public void ViolationNotInterceptedArrivesWithLetter()
        {
            // At 0.001 per tile and with seed 1, the roll misses and the flight arrives, yet the
            // violation still costs the Kingdom's goodwill 10, from 0 to -10.
            AirTerritoriesMod.CurrentSettings.shootdownChancePerBlockedTile = 0.001f;
            int to = Far(out var route);
            SettleOn(route, Kingdom);
            Assert.Equal(to, Launch(to).Tile.tileId);
            Assert.Equal(-10, F(Kingdom).GoodwillWith(Faction.OfPlayer));
            Letter letter = game.letterStack.letters.Single();
            Assert.Equal("Airspace violated", letter.label);
            Assert.StartsWith("Your flight crossed the airspace of Kingdom of Varn without being intercepted.", letter.text);
        }

        [Fact]
        public void CaravanShuttleIsCheckedOnlyWhenThePlayersOwn()
        {
            AirTerritoriesMod.CurrentSettings.shootdownChancePerBlockedTile = 0.2f;
            // The new game starts with exactly one caravan, which has a shuttle.
            Caravan caravan = Find.WorldObjects.Caravans.Single();
            int to = Far(out var route, caravan.Tile);
            SettleOn(route, Tribe);
            CaravanShuttleUtility.LaunchShuttle(caravan, new PlanetTile(to));
            Assert.NotEqual(to, caravan.Tile.tileId);
            Assert.Contains("Tribal hunters", game.letterStack.letters.Single().text);
            Assert.True(caravan.pawns[0].HitPoints < 100 && caravan.pawns[1].HitPoints < 100);

            // An Empire-owned shuttle is not checked, so it lands where sent and adds no letter.
            caravan.Shuttle.Faction = F(Empire);
            CaravanShuttleUtility.LaunchShuttle(caravan, new PlanetTile(route[0]));
            Assert.Equal(route[0], caravan.Tile.tileId);
            Assert.Single(game.letterStack.letters);

            caravan.Shuttle.Faction = Faction.OfPlayer;
            // A destination on layer 1 is not checked either; the comparison needs the layer,
            // since PlanetTile equality includes it.
            CaravanShuttleUtility.LaunchShuttle(caravan, new PlanetTile(to, 1));
            Assert.Equal(new PlanetTile(to, 1), caravan.Tile);
            Assert.Single(game.letterStack.letters);
        }

        [Fact]
        public void LaunchersNotOfThePlayerAreNotChecked()
        {
            AirTerritoriesMod.CurrentSettings.shootdownChancePerBlockedTile = 0.2f;
            int to = Far(out var route);
            SettleOn(route, Tribe);
            // A launcher that isn't the player's shuttle flies unchecked: there is no letter and
            // Tribe's goodwill stays at -80.
            Launcher.parent.GetComp<CompShuttle>().IsPlayerShuttle = false;
            Assert.Equal(to, Launch(to).Tile.tileId);
            Assert.Empty(game.letterStack.letters);
            Assert.Equal(-80, F(Tribe).GoodwillWith(Faction.OfPlayer));
        }

        [Fact]
        public void RelationsDecideWhoBlocks()
        {
            int to = Far(out var route);
            SettleOn(route, Empire);
            Assert.False(AirspacePolicyService.EvaluateRoute(Home.Tile, to).HasBlockingAirspace);

            // A permit lets a neutral faction's airspace be crossed, never a hostile one's.
            AirTerritoriesMod.CurrentSettings.shootdownChancePerBlockedTile = 0.2f;
            // Tribe and Kingdom settle on the same middle tile as the Empire.
            SettleOn(route, Tribe, Kingdom);
            Permits.GrantPermit(Tribe);
            Permits.GrantPermit(Kingdom);
            var eval = AirspacePolicyService.EvaluateRoute(Home.Tile, to);
            Assert.Equal(new[] { Tribe }, eval.blockingFactionIds);
            Assert.Equal(new[] { Kingdom }, eval.neutralPermitFactionIds);
            // The chance is clamped to 1, since 0.2 times at least five blocked tiles is already 1
            // or more.
            Assert.Equal(1f, eval.shootdownChance);
            // The blocked tiles exclude at least the two route ends, so the count stays below
            // route.Count - 1.
            Assert.InRange(eval.blockingTileCount, 5, route.Count - 2);
        }

        [Fact]
        public void InterceptedLetterFollowsStrongestBlocker()
        {
            int to = Far(out var route);
            SettleOn(route, Tribe, Kingdom);
            var eval = AirspacePolicyService.EvaluateRoute(Home.Tile, to);
            Faction primary = AirspacePolicyService.GetPrimaryBlockingFaction(eval);
            // Both Tribe and Kingdom block, and the Kingdom is expected as the primary one whose
            // text the letter uses.
            Assert.Equal(Kingdom, primary.loadID);
            Assert.Equal("Ballistae and archers of Tribe of the Red Ash, Kingdom of Varn struck your craft; it had to land early.\n\nreport",
                AirTerritories.Patches.AirTerritoriesPatchUtility.GetInterceptedTextByTech(primary, "Tribe of the Red Ash, Kingdom of Varn", "report").ToString());
        }

        [Fact]
        public void SettingsSetOnThePageAreReadAndKept()
        {
            Mod mod = new AirTerritoriesMod(new ModContentPack(Root));
            var window = new Dialog_ModSettings(mod);
            // The page is drawn twice with scripted input. The asserts below expect it to leave
            // the duration mode chosen and 0.1 per blocked tile.
            Listing_Standard.Input = (2, 0f);
            window.DoWindowContents(new Rect(0, 0, 600, 800));
            Listing_Standard.Input = (6, 0.1f);
            window.DoWindowContents(new Rect(0, 0, 600, 800));
            window.Close();
            Assert.Contains("[2] (*) Permit lasts a number of days", Listing_Standard.Lines);

            int to = Far(out var route);
            SettleOn(route, Tribe);
            var eval = AirspacePolicyService.EvaluateRoute(Home.Tile, to);
            // With 0.1 per tile, the chance is the clamped product; five blocked tiles, for
            // example, give 0.5.
            Assert.Equal(Mathf.Clamp01(eval.blockingTileCount * 0.1f), eval.shootdownChance);

            AirTerritoriesMod.CurrentSettings = null;
            // A new mod object with no settings in memory must read back what closing the window
            // kept in this run's config folder.
            new AirTerritoriesMod(new ModContentPack(Root));
            Assert.Equal(TransitPermitMode.ByDuration, AirTerritoriesMod.CurrentSettings.permitMode);
            Assert.Equal(0.1f, AirTerritoriesMod.CurrentSettings.shootdownChancePerBlockedTile);
        }

        [Fact]
        public void ProbeLogsClaimantsAlongTheLine()
        {
            int to = Far(out var route);
            SettleOn(route, Kingdom);
            // The probe is found by the start of its label; Single fails if no debug action
            // matches, or more than one does.
            MethodInfo probe = Dialog_Debug.AllActions().Single(a => Dialog_Debug.Label(a).StartsWith("FactionTerritories: Probe"));

            // Outside the playing state the probe refuses with a message and starts no tool.
            Current.ProgramState = ProgramState.Entry;
            Dialog_Debug.Run(probe);
            Assert.Equal("Message (RejectInput): Not in world view.", Messages.Shown.Last());
            Current.ProgramState = ProgramState.Playing;

            Dialog_Debug.Run(probe);
            GenWorld.mouseTile = PlanetTile.Invalid;
            // Each click runs the probe's tool at the current mouse tile. An invalid first tile is
            // refused, then the home tile and the far tile are taken as the two ends.
            DebugTools.curTool.clickAction();
            Assert.Equal("Message (RejectInput): Invalid first tile.", Messages.Shown.Last());
            GenWorld.mouseTile = Home.Tile;
            DebugTools.curTool.clickAction();
            GenWorld.mouseTile = new PlanetTile(to);
            DebugTools.curTool.clickAction();

            Assert.Equal($"[FactionTerritories] from={Home.Tile} to={to}", Log.Lines[0].Substring(0, Log.Lines[0].IndexOf(" tileCount")));
            // The header's last field is the tile count, and every tile after it has its own log
            // line.
            Assert.Equal(int.Parse(Log.Lines[0].Split('=').Last()), Log.Lines.Count - 1);
            // The home tile, the line's first, has no claimant.
            Assert.EndsWith($"tile={Home.Tile} owners=<none>", Log.Lines[1]);
            // Claimants are logged as load id and name, so the Kingdom appears as 3.
            Assert.Contains(Log.Lines, l => l.EndsWith(" owners=3:Kingdom of Varn"));
        }
    }
}
