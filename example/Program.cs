/*
 * The example host: starts the game stand-in with the mod loaded from this repository's folder, as
 * the game does, and plays the mod's jobs by typed commands through the game's own entries.
 */
using System;
using System.IO;
using System.Linq;
using LudeonTK;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

// Walks up from the executable's folder to the first ancestor holding About/About.xml, which is
// taken as the mod's root; such a folder must exist above the executable.
string root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "About", "About.xml")))
    root = Path.GetDirectoryName(root);
LoadedModManager.LoadMod(root);
// Single() requires exactly one Mod subclass among the loaded assemblies, and it throws otherwise;
// the settings commands draw this mod's page.
Mod mod = LoadedModManager.ModHandles.Single();
Game.InitNewGame(1);
// Holds the open comms dialog between commands, so a later choose acts on the options it printed.
DiaNode dialog = null;
Console.WriteLine("AirTerritories example. Commands: factions, comms <id> [colonist], choose <n>, wait <days>, save <file>, load <file>, " +
                  "target <tile>, launch <tile>, caravan <tile>, seed <n>, settings, set <control> <value>, debug, debug <n>, click <tile>, quit");

for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
{
    string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0)
        continue;
    // The first argument as a number, or -1 when it is missing or not an integer; for example,
    // "comms 3" gives 3.
    int n = a.Length > 1 && int.TryParse(a[1], out int v) ? v : -1;
    // Looked up again for every command because load replaces Current.Game; launcher is null when
    // no thing on the home map has a CompLaunchable.
    Map home = Find.Maps.First();
    CompLaunchable launcher = home.things.OfType<ThingWithComps>().Select(t => t.GetComp<CompLaunchable>()).FirstOrDefault(c => c != null);
    switch (a[0])
    {
        case "factions":
            // The mod's component is found by type name, and HasActivePermit is called through
            // reflection; First throws if no such component exists.
            var component = Current.Game.components.First(c => c.GetType().Name == "AirTerritoriesGameComponent");
            foreach (Faction f in Find.FactionManager.AllFactionsListForReading.Where(f => !f.IsPlayer))
                Console.WriteLine($"{f.loadID}: {f.Name} ({f.def.techLevel}) {f.RelationKindWith(Faction.OfPlayer)} goodwill {f.GoodwillWith(Faction.OfPlayer)}, " +
                                  $"permit {component.GetType().GetMethod("HasActivePermit").Invoke(component, new object[] { f.loadID })}, " +
                                  $"settlements at {string.Join(", ", Find.WorldObjects.Settlements.Where(s => s.Faction == f).Select(s => s.Tile))}");
            // Sums the silver stacks on the map and in spawned colonists' inventories; the
            // generated game starts with 300 + 200 on the ground and 100 carried, giving 600.
            Console.WriteLine($"Home tile {home.Tile}, silver {home.things.Concat(home.mapPawns.SpawnedPawnsInFaction(Faction.OfPlayer).SelectMany(p => p.inventory.innerContainer.ToList())).Where(t => t.def == ThingDefOf.Silver).Sum(t => t.stackCount)}, " +
                              $"caravan at {Find.WorldObjects.Caravans.FirstOrDefault()?.Tile}");
            break;
        case "comms":
            // With no name given this takes the first colonist; otherwise it takes the one with
            // that name, for example Bram, whose Social skill is disabled.
            Pawn negotiator = home.mapPawns.SpawnedPawnsInFaction(Faction.OfPlayer).First(p => a.Length < 3 || p.Name == a[2]);
            // The faction is chosen by loadID, and First throws for an unknown id.
            dialog = FactionDialogMaker.FactionDialogFor(negotiator, Find.FactionManager.AllFactionsListForReading.First(f => f.loadID == n));
            Console.WriteLine(dialog.text);
            for (int i = 0; i < dialog.options.Count; i++)
                Console.WriteLine($"  {i + 1}. {dialog.options[i].text}" + (dialog.options[i].disabled ? $" (greyed out: {dialog.options[i].disabledReason})" : ""));
            break;
        case "choose":
            // ElementAtOrDefault gives null for any number out of range, including the -1 from a
            // missing argument, so no option is run.
            DiaOption option = dialog?.options.ElementAtOrDefault(n - 1);
            if (option == null || option.disabled)
            {
                Console.WriteLine("No such option to choose.");
                break;
            }
            option.action?.Invoke();
            // An option that resolves the tree closes the dialog, and any later choose then
            // reports no option.
            if (option.resolveTree)
                dialog = null;
            break;
        case "wait":
            // Converts days to ticks, so "wait 0.5" runs half of GenDate.TicksPerDay single ticks;
            // float.Parse throws when no number is given.
            for (int i = 0; i < (int)(float.Parse(a[1]) * GenDate.TicksPerDay); i++)
                Find.TickManager.DoSingleTick();
            Console.WriteLine($"Tick {Find.TickManager.TicksGame}");
            break;
        case "save":
            GameDataSaveLoader.SaveGame(a[1]);
            break;
        case "load":
            GameDataSaveLoader.LoadGame(a[1]);
            break;
        case "target" when launcher != null:
            // Starts targeting, then sets the mouse tile and updates the targeter once, so the
            // label and route line are made for tile n.
            launcher.StartChoosingDestination();
            GenWorld.mouseTile = new PlanetTile(n);
            Find.WorldTargeter.TargeterUpdate();
            Console.WriteLine(Find.WorldTargeter.mouseLabel);
            if (GenDraw.DrawnWorldLines.Count > 0)
                Console.WriteLine($"Route {string.Join(" ", GenDraw.DrawnWorldLines.Last().tiles)} drawn {(GenDraw.DrawnWorldLines.Last().color.r > 0.5f ? "red" : "green")}");
            // Clears the drawn lines and stops targeting so the next target command starts from
            // nothing.
            GenDraw.DrawnWorldLines.Clear();
            Find.WorldTargeter.StopTargeting();
            break;
        case "launch" when launcher != null:
            // The craft are every transporter in the launcher's group on the home map, collected
            // before the launch; in the generated game the shuttle and the pod share group 1.
            var craft = launcher.parent.GetComp<CompTransporter>().TransportersInGroup(home).Select(t => t.parent).ToList();
            launcher.TryLaunch(new PlanetTile(n));
            // The caravan made by the launch is taken to be the last caravan in the list.
            PrintArrival(Find.WorldObjects.Caravans.Last(), craft.ToArray());
            break;
        case "caravan":
            Caravan caravan = Find.WorldObjects.Caravans.First(c => c.Shuttle != null);
            CaravanShuttleUtility.LaunchShuttle(caravan, new PlanetTile(n));
            PrintArrival(caravan, caravan.Shuttle);
            break;
        case "seed":
            // Reseeding makes later Rand draws repeat for the same n.
            Rand.Seed = n;
            break;
        case "settings":
        case "set":
            var window = new Dialog_ModSettings(mod);
            if (a[0] == "set")
                Listing_Standard.Input = (n, float.Parse(a[2]));
            window.DoWindowContents(new Rect(0, 0, 600, 800));
            Console.WriteLine(mod.SettingsCategory() + "\n" + string.Join("\n", Listing_Standard.Lines));
            // Closing the window writes the settings to their file, so only set saves, and
            // settings just shows the page.
            if (a[0] == "set")
                window.Close();
            break;
        case "debug":
            var actions = Dialog_Debug.AllActions();
            // "debug n" runs the nth action in the order of the numbered list that plain debug
            // prints.
            if (n > 0)
                Dialog_Debug.Run(actions[n - 1]);
            else
                for (int i = 0; i < actions.Count; i++)
                    Console.WriteLine($"{i + 1}. {Dialog_Debug.Label(actions[i])}");
            break;
        case "click":
            GenWorld.mouseTile = new PlanetTile(n);
            // Runs the click action of the debug tool that a debug action selected, on tile n;
            // nothing happens when no tool is selected.
            DebugTools.curTool?.clickAction();
            break;
        default:
            // The target and launch cases are guarded on a launcher, so without one they land
            // here.
            Console.WriteLine(a[0] == "launch" || a[0] == "target" ? "No launcher on the home map." : "Unknown command.");
            break;
    }

    // Prints, then clears, the messages, letters and log lines after each command, so each is
    // shown once.
    foreach (string shown in Messages.Shown.Concat(Find.LetterStack.letters.Select(l => l.ToString())).Concat(Log.Lines))
        Console.WriteLine(shown);
    Messages.Shown.Clear();
    Find.LetterStack.letters.Clear();
    Log.Lines.Clear();
}

static void PrintArrival(Caravan caravan, params Thing[] craft)
{
    Console.WriteLine($"Arrived at tile {caravan.Tile}.");
    foreach (Thing thing in craft.Concat(Enumerable.Range(0, caravan.pawns.Count).Select(i => caravan.pawns[i])))
        Console.WriteLine($"  {thing.Label}: {thing.HitPoints}/{thing.MaxHitPoints} hit points");
}
