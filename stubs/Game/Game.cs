/*
 * Stand-in for RimWorld's running game (Verse), which can't be had here: a new game generates a
 * small world (factions of different tech levels and relations with settlements, the player's
 * home map with colonists, silver, a shuttle and a transport pod, and a caravan with its shuttle),
 * creates every GameComponent, ticks, saves and loads through Scribe, and records messages,
 * letters and log lines where the game would show them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    public abstract class GameComponent : IExposable
    {
        public virtual void ExposeData()
        {
        }
    }

    public enum ProgramState { Entry, Playing }

    public static class Current
    {
        public static Game Game;
        public static ProgramState ProgramState = ProgramState.Entry;
    }

    public class Game : IExposable
    {
        public const int TilesCount = 500;
        public readonly List<GameComponent> components = new List<GameComponent>();
        public readonly TickManager tickManager = new TickManager();
        public readonly LetterStack letterStack = new LetterStack();
        public readonly WorldTargeter worldTargeter = new WorldTargeter();
        public readonly List<Map> Maps = new List<Map>();
        public World World;

        /// <summary>Every non-abstract GameComponent of the game and the loaded mods, made through its (Game) constructor.</summary>
        public Game()
        {
            foreach (Type type in LoadedModManager.RunningAssemblies.Append(typeof(Game).Assembly).Distinct().SelectMany(a => a.GetTypes())
                         .Where(t => t.IsSubclassOf(typeof(GameComponent)) && !t.IsAbstract))
                components.Add((GameComponent)Activator.CreateInstance(type, this));
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>Starts a new game on a world generated from the seed.</summary>
        public static Game InitNewGame(int seed)
        {
            var game = new Game();
            Current.Game = game;
            Current.ProgramState = ProgramState.Playing;
            game.GenerateWorld(seed);
            return game;
        }

        private void GenerateWorld(int seed)
        {
            var rng = new Random(seed);
            World = new World(seed, TilesCount);
            Faction player = AddFaction(1, "New Arrivals", TechLevel.Industrial, true);
            var others = new[]
            {
                (AddFaction(2, "Tribe of the Red Ash", TechLevel.Neolithic, false), -80),
                (AddFaction(3, "Kingdom of Varn", TechLevel.Medieval, false), 0),
                (AddFaction(4, "Union of Traders", TechLevel.Industrial, false), 20),
                (AddFaction(5, "Empire of the Stars", TechLevel.Spacer, false), 80),
            };
            foreach ((Faction faction, int goodwill) in others)
                player.SetGoodwill(faction, goodwill);

            var home = new PlanetTile(rng.Next(TilesCount));
            var used = new List<int> { home };
            foreach ((Faction faction, _) in others)
                for (int i = 0; i < 2; i++)
                {
                    int tile;
                    do tile = rng.Next(TilesCount);
                    while (used.Any(u => World.grid.ApproxDistanceInTiles(new PlanetTile(u), new PlanetTile(tile)) < 5f));
                    used.Add(tile);
                    World.worldObjects.Add(new Settlement { Tile = new PlanetTile(tile), Faction = faction, Name = faction.Name.Split(' ').Last() + " " + (i + 1) });
                }

            var map = new Map { Tile = home, IsPlayerHome = true };
            Maps.Add(map);
            new Thing(ThingDefOf.Silver, 300).SpawnOn(map);
            new Thing(ThingDefOf.Silver, 200).SpawnOn(map);
            var negotiator = new Pawn("Ada", player);
            negotiator.inventory.innerContainer.TryAdd(new Thing(ThingDefOf.Silver, 100));
            negotiator.SpawnOn(map);
            var mute = new Pawn("Bram", player);
            mute.skills.GetSkill(SkillDefOf.Social).TotallyDisabled = true;
            mute.SpawnOn(map);

            var shuttle = new Building_PassengerShuttle { Faction = player };
            shuttle.AddComp(new CompLaunchable());
            shuttle.AddComp(new CompShuttle());
            shuttle.AddComp(new CompTransporter { groupID = 1 }).innerContainer.TryAdd(new Pawn("Cole", player));
            shuttle.SpawnOn(map);
            var pod = new ThingWithComps(ThingDefOf.TransportPod) { Faction = player };
            pod.AddComp(new CompTransporter { groupID = 1 }).innerContainer.TryAdd(new Pawn("Dara", player));
            pod.SpawnOn(map);

            int caravanTile = Enumerable.Range(0, TilesCount).OrderBy(t => Math.Abs(World.grid.ApproxDistanceInTiles(home, new PlanetTile(t)) - 3f)).First();
            var caravan = new Caravan { Tile = new PlanetTile(caravanTile), Faction = player };
            caravan.Shuttle = new Building_PassengerShuttle { Faction = player };
            caravan.pawns.TryAdd(new Pawn("Eli", player));
            caravan.pawns.TryAdd(new Pawn("Fen", player));
            World.worldObjects.Add(caravan);
        }

        private Faction AddFaction(int loadID, string name, TechLevel techLevel, bool isPlayer)
        {
            var faction = new Faction { loadID = loadID, Name = name, def = new FactionDef { defName = name, techLevel = techLevel, isPlayer = isPlayer } };
            World.factionManager.AllFactionsListForReading.Add(faction);
            return faction;
        }

        /// <summary>The save holds the world's seed, the tick counter and each component's data.</summary>
        public void ExposeData()
        {
            int seed = World?.seed ?? 0;
            int ticks = tickManager.TicksGame;
            Scribe_Values.Look(ref seed, "worldSeed");
            Scribe_Values.Look(ref ticks, "ticksGame");
            tickManager.TicksGame = ticks;
            if (!Scribe.EnterNode("components"))
                return;
            foreach (GameComponent component in components)
                if (Scribe.EnterNode(component.GetType().FullName))
                {
                    component.ExposeData();
                    Scribe.ExitNode();
                }
            Scribe.ExitNode();
        }
    }

    public static class GameDataSaveLoader
    {
        public static void SaveGame(string path)
        {
            Scribe.InitWriting(path, "savegame");
            Scribe.EnterNode("game");
            Current.Game.ExposeData();
            Scribe.FinalizeWriting();
        }

        /// <summary>Regenerates the saved world from its seed, then loads the rest of the game.</summary>
        public static Game LoadGame(string path)
        {
            Scribe.InitLoading(path);
            Scribe.EnterNode("game");
            int seed = Scribe.Parse<int>(Scribe.ReadValue("worldSeed"));
            // The world is regenerated from the saved seed in this stub, whereas a RimWorld save
            // holds the world and maps themselves; only the tick counter and the components' data
            // are read from the file.
            Game game = Game.InitNewGame(seed);
            game.ExposeData();
            Scribe.FinalizeLoading();
            return game;
        }
    }

    public static class Find
    {
        public static TickManager TickManager => Current.Game?.tickManager;
        public static World World => Current.Game?.World;
        public static WorldGrid WorldGrid => World?.grid;
        public static FactionManager FactionManager => World?.factionManager;
        public static WorldObjectsHolder WorldObjects => World?.worldObjects;
        public static List<Map> Maps => Current.Game?.Maps;
        public static LetterStack LetterStack => Current.Game?.letterStack;
        public static WorldTargeter WorldTargeter => Current.Game?.worldTargeter;
    }

    public class TickManager
    {
        public int TicksGame;

        /// <summary>
        /// Only advances the counter in this stub; RimWorld's DoSingleTick also ticks the maps, the
        /// world and each GameComponent.
        /// </summary>
        public void DoSingleTick() => TicksGame++;
    }

    public class Letter
    {
        public string label;
        public string text;
        public LetterDef def;

        public override string ToString() => $"Letter ({def}): {label}\n{text}";
    }

    public class LetterStack
    {
        public readonly List<Letter> letters = new List<Letter>();

        public void ReceiveLetter(TaggedString label, TaggedString text, LetterDef textLetterDef) =>
            letters.Add(new Letter { label = label, text = text, def = textLetterDef });
    }

    public static class Messages
    {
        /// <summary>Messages shown at the top of the screen, oldest first.</summary>
        public static readonly List<string> Shown = new List<string>();

        public static void Message(string text, MessageTypeDef def, bool historical = true) => Shown.Add($"Message ({def}): {text}");
    }

    public static class Log
    {
        public static readonly List<string> Lines = new List<string>();

        public static void Message(string text) => Lines.Add(text);
        public static void Warning(string text) => Lines.Add("Warning: " + text);
        public static void Error(string text) => Lines.Add("Error: " + text);
    }

    /// <summary>The game's random source; setting Seed makes later draws repeat.</summary>
    public static class Rand
    {
        private static Random random = new Random();

        public static int Seed
        {
            set => random = new Random(value);
        }

        public static float Value => (float)random.NextDouble();

        public static int RangeInclusive(int min, int max) => random.Next(min, max + 1);

        public static bool Chance(float chance) => chance >= 1f || (chance > 0f && Value < chance);
    }
}
