/*
 * Stand-in for RimWorld's world (RimWorld.Planet, RimWorld), which can't be had here: a grid of
 * tiles on a sphere with centres and neighbours, factions with goodwill and relations, settlements
 * and caravans on tiles, the world targeter, the comms console's faction dialog, and the overlay
 * drawing calls, which record what would be drawn since no renderer exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace RimWorld.Planet
{
    public class PlanetLayerDef : Def
    {
        public float lineWidthFactor = 1f;
    }

    /// <summary>A tile id on a layer; this stand-in's world has the surface layer 0 only.</summary>
    public struct PlanetTile : IEquatable<PlanetTile>
    {
        public static readonly PlanetTile Invalid = new PlanetTile(-1);
        private static readonly PlanetLayerDef Surface = new PlanetLayerDef { defName = "Surface" };
        public int tileId;
        private readonly int layerId;

        public PlanetTile(int tileId, int layer = 0)
        {
            this.tileId = tileId;
            layerId = layer;
        }

        public int Layer => layerId;
        public PlanetLayerDef LayerDef => Surface;
        public bool Valid => tileId >= 0;

        public static implicit operator int(PlanetTile tile) => tile.tileId;
        public static bool operator ==(PlanetTile a, PlanetTile b) => a.Equals(b);
        public static bool operator !=(PlanetTile a, PlanetTile b) => !a.Equals(b);
        public bool Equals(PlanetTile other) => tileId == other.tileId && layerId == other.layerId;
        public override bool Equals(object obj) => obj is PlanetTile other && Equals(other);
        public override int GetHashCode() => tileId;
        public override string ToString() => tileId.ToString();
    }

    public struct GlobalTargetInfo
    {
        public readonly PlanetTile Tile;

        public GlobalTargetInfo(PlanetTile tile)
        {
            Tile = tile;
        }

        public bool IsValid => Tile.Valid;
    }

    /// <summary>Tiles are spread evenly over a sphere of radius 100; tiles whose centres lie close together are neighbours.</summary>
    public class WorldGrid
    {
        private readonly Vector3[] centers;
        private readonly List<int>[] neighbors;
        private readonly float tileSpacing;

        public WorldGrid(int tilesCount)
        {
            centers = new Vector3[tilesCount];
            double golden = Math.PI * (3 - Math.Sqrt(5));
            for (int i = 0; i < tilesCount; i++)
            {
                double y = 1 - 2 * (i + 0.5) / tilesCount, r = Math.Sqrt(1 - y * y);
                centers[i] = new Vector3((float)(Math.Cos(golden * i) * r), (float)y, (float)(Math.Sin(golden * i) * r)) * 100f;
            }

            tileSpacing = (float)Math.Sqrt(4 * Math.PI / tilesCount);
            neighbors = new List<int>[tilesCount];
            for (int i = 0; i < tilesCount; i++)
                neighbors[i] = Enumerable.Range(0, tilesCount)
                    .Where(j => j != i && GenMath.SphericalDistance(centers[i].normalized, centers[j].normalized) < tileSpacing * 1.25f)
                    .ToList();
        }

        public int TilesCount => centers.Length;

        public Vector3 GetTileCenter(PlanetTile tile) => centers[tile.tileId];

        public void GetTileNeighbors(int tile, List<int> outNeighbors) => outNeighbors.AddRange(neighbors[tile]);

        public float ApproxDistanceInTiles(PlanetTile a, PlanetTile b) => GenMath.SphericalDistance(GetTileCenter(a).normalized, GetTileCenter(b).normalized) / tileSpacing;
    }

    public class World
    {
        public readonly int seed;
        public readonly WorldGrid grid;
        public readonly FactionManager factionManager = new FactionManager();
        public readonly WorldObjectsHolder worldObjects = new WorldObjectsHolder();

        public World(int seed, int tilesCount)
        {
            this.seed = seed;
            grid = new WorldGrid(tilesCount);
        }
    }

    public abstract class WorldObject
    {
        public PlanetTile Tile;
        public Faction Faction;
    }

    public class Settlement : WorldObject
    {
        public string Name;
    }

    public class Caravan : WorldObject
    {
        public readonly ThingOwner<Pawn> pawns = new ThingOwner<Pawn>();
        public Building_PassengerShuttle Shuttle;
    }

    public class WorldObjectsHolder
    {
        public readonly List<Settlement> Settlements = new List<Settlement>();
        public readonly List<Caravan> Caravans = new List<Caravan>();

        public void Add(WorldObject o)
        {
            // Any world object other than a settlement is cast to a caravan here, so another kind
            // throws; RimWorld's holder takes every kind of world object.
            if (o is Settlement settlement)
                Settlements.Add(settlement);
            else
                Caravans.Add((Caravan)o);
        }
    }

    public static class CaravanShuttleUtility
    {
        /// <summary>The caravan boards its shuttle and lands with it on the destination tile.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LaunchShuttle(Caravan caravan, PlanetTile destinationTile)
        {
            caravan.Tile = destinationTile;
        }
    }

    public static class CaravanInventoryUtility
    {
        public static List<Thing> AllInventoryItems(Caravan caravan) =>
            Enumerable.Range(0, caravan.pawns.Count).SelectMany(i => caravan.pawns[i].inventory.innerContainer.ToList()).ToList();
    }

    /// <summary>While targeting, each update records the label that the game would show at the mouse.</summary>
    public class WorldTargeter
    {
        private Func<GlobalTargetInfo, bool> action;
        private Func<GlobalTargetInfo, TaggedString> extraLabelGetter;
        public string mouseLabel;

        public bool IsTargeting => action != null;

        public void BeginTargeting(Func<GlobalTargetInfo, bool> action, Func<GlobalTargetInfo, TaggedString> extraLabelGetter)
        {
            this.action = action;
            this.extraLabelGetter = extraLabelGetter;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TargeterUpdate()
        {
            // Nothing here ever runs the stored action; in RimWorld a click on a tile runs it.
            if (IsTargeting)
                mouseLabel = extraLabelGetter(new GlobalTargetInfo(GenWorld.MouseTile()));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopTargeting()
        {
            action = null;
            extraLabelGetter = null;
        }
    }

    public static class GenWorld
    {
        /// <summary>The tile that the host points the mouse at; Invalid off the globe.</summary>
        public static PlanetTile mouseTile = PlanetTile.Invalid;

        public static PlanetTile MouseTile() => mouseTile;
    }
}

namespace RimWorld
{
    public enum TechLevel { Undefined, Animal, Neolithic, Medieval, Industrial, Spacer, Ultra, Archotech }

    public enum FactionRelationKind { Hostile, Neutral, Ally }

    public static class GenDate
    {
        public const int TicksPerDay = 60000;
    }

    public class FactionDef : Def
    {
        public TechLevel techLevel;
        public bool isPlayer;
    }

    public class HistoryEventDef : Def
    {
    }

    public class FactionRelation
    {
        public Faction other;
        public int baseGoodwill;
        public FactionRelationKind kind = FactionRelationKind.Neutral;
    }

    public class Faction
    {
        public int loadID;
        public string Name;
        public FactionDef def;
        private readonly List<FactionRelation> relations = new List<FactionRelation>();

        public static Faction OfPlayer => Find.FactionManager?.OfPlayer;
        public bool IsPlayer => def.isPlayer;

        public FactionRelation RelationWith(Faction other) => relations.FirstOrDefault(r => r.other == other);
        public FactionRelationKind RelationKindWith(Faction other) => RelationWith(other)?.kind ?? FactionRelationKind.Neutral;
        public int GoodwillWith(Faction other) => RelationWith(other)?.baseGoodwill ?? 0;

        /// <summary>Sets both sides of the relation: goodwill -75 or less is hostile, 75 or more allied, else neutral.</summary>
        public void SetGoodwill(Faction other, int goodwill, FactionRelationKind? kind = null)
        {
            foreach ((Faction a, Faction b) in new[] { (this, other), (other, this) })
            {
                FactionRelation relation = a.RelationWith(b);
                if (relation == null)
                    a.relations.Add(relation = new FactionRelation { other = b });
                relation.baseGoodwill = goodwill;
                relation.kind = kind ?? (goodwill <= -75 ? FactionRelationKind.Hostile : goodwill >= 75 ? FactionRelationKind.Ally : relation.kind);
            }
        }

        /// <summary>
        /// Changes goodwill within -100 to 100. A hostile relation turns neutral again at 0 or
        /// more, an alliance ends below 0; a change of relation is announced.
        /// </summary>
        public bool TryAffectGoodwillWith(Faction other, int goodwillChange, bool canSendMessage = true, bool canSendHostilityLetter = true, HistoryEventDef reason = null, GlobalTargetInfo? lookTarget = null)
        {
            FactionRelationKind before = RelationKindWith(other);
            int goodwill = Math.Max(-100, Math.Min(100, GoodwillWith(other) + goodwillChange));
            bool endsState = (before == FactionRelationKind.Hostile && goodwill >= 0) || (before == FactionRelationKind.Ally && goodwill < 0);
            SetGoodwill(other, goodwill, endsState ? FactionRelationKind.Neutral : (FactionRelationKind?)null);
            if (canSendMessage)
                Messages.Message($"Goodwill of {other.Name} with {Name}: {goodwill} ({goodwillChange:+0;-0})", MessageTypeDefOf.NeutralEvent);
            if (canSendHostilityLetter && RelationKindWith(other) != before)
                Find.LetterStack.ReceiveLetter("Relations changed", $"{other.Name} and {Name} are now {RelationKindWith(other)}.", LetterDefOf.NegativeEvent);
            // Always true here; RimWorld's returns false where goodwill can't change, such as with
            // a permanent enemy.
            return true;
        }
    }

    public class FactionManager
    {
        public readonly List<Faction> AllFactionsListForReading = new List<Faction>();

        public Faction OfPlayer => AllFactionsListForReading.FirstOrDefault(f => f.IsPlayer);
    }

    public class DiaOption
    {
        public string text;
        public Action action;
        public bool resolveTree;
        public bool disabled;
        public string disabledReason;

        public DiaOption(string text)
        {
            this.text = text;
        }

        public void Disable(string newDisabledReason)
        {
            disabled = true;
            disabledReason = newDisabledReason;
        }
    }

    public class DiaNode
    {
        public string text;
        public readonly List<DiaOption> options = new List<DiaOption>();

        public DiaNode(string text)
        {
            this.text = text;
        }
    }

    public static class FactionDialogMaker
    {
        /// <summary>The comms console's greeting from a faction; its last option closes the dialog.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DiaNode FactionDialogFor(Pawn negotiator, Faction faction)
        {
            // Only the disconnect option is offered here; RimWorld's dialog also lists its own
            // requests, such as for a trade caravan or military aid.
            var node = new DiaNode($"{negotiator.Name} is connected to {faction.Name} ({faction.RelationKindWith(Faction.OfPlayer)}, goodwill {faction.GoodwillWith(Faction.OfPlayer)}).");
            node.options.Add(new DiaOption("(Disconnect)") { resolveTree = true });
            return node;
        }
    }
}

namespace Verse
{
    public static class GenMath
    {
        /// <summary>The angle in radians between two unit vectors.</summary>
        public static float SphericalDistance(Vector3 normalizedA, Vector3 normalizedB) =>
            (float)Math.Acos(Mathf.Clamp(Vector3.Dot(normalizedA, normalizedB), -1f, 1f));
    }

    public static class ShaderDatabase
    {
        public static readonly Shader WorldOverlayTransparent = new Shader { name = "WorldOverlayTransparent" };
    }

    public static class MaterialPool
    {
        /// <summary>
        /// The texture path is ignored here; RimWorld's MaterialPool loads the texture at that
        /// path.
        /// </summary>
        public static Material MatFrom(string texPath, Shader shader, Color color, int renderQueue) =>
            new Material { shader = shader, color = color, renderQueue = renderQueue };
    }

    public static class GenDraw
    {
        public const string LineTexPath = "UI/Overlays/ThingLine";

        /// <summary>What would have been drawn on the world: each strip's tiles and colour.</summary>
        public static readonly List<(List<PlanetTile> tiles, Color color)> DrawnWorldLines = new List<(List<PlanetTile>, Color)>();

        /// <summary>
        /// The width factor is ignored; only the tiles and the material's colour are kept.
        /// </summary>
        public static void DrawWorldLineStrip(List<PlanetTile> tiles, Material material, float widthFactor) =>
            DrawnWorldLines.Add((tiles, material.color));
    }

    public static class ModsConfig
    {
        /// <summary>No expansion's own content is stood in for.</summary>
        public static bool OdysseyActive => false;
    }
}
