/*
 * Stand-in for RimWorld's things, pawns, maps and defs (Verse, RimWorld), which can't be had here:
 * stacks that split and are destroyed, hit points and damage, pawns with skills and inventories,
 * transporters that hold pawns, and a map that lists what is spawned on it. Nothing is drawn.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;

        public override string ToString() => defName;
    }

    public class ThingDef : Def
    {
        public int maxHitPoints = 100;
    }

    public class DamageDef : Def
    {
    }

    public class MessageTypeDef : Def
    {
    }

    public class LetterDef : Def
    {
    }

    public enum DestroyMode { Vanish, KillFinalize }

    public struct DamageInfo
    {
        public DamageDef Def;
        public float Amount;

        public DamageInfo(DamageDef def, float amount)
        {
            Def = def;
            Amount = amount;
        }
    }

    public class Thing
    {
        public ThingDef def;
        public int stackCount = 1;
        public int HitPoints;
        public Faction Faction;
        public ThingOwner holdingOwner;
        public bool Destroyed;
        private Map map;

        public Thing(ThingDef def, int stackCount = 1)
        {
            this.def = def;
            this.stackCount = stackCount;
            HitPoints = def.maxHitPoints;
        }

        public virtual string Label => stackCount > 1 ? def.label + " x" + stackCount : def.label;
        public int MaxHitPoints => def.maxHitPoints;
        public Map Map => map;
        public bool Spawned => map != null;
        public PlanetTile Tile => map?.Tile ?? PlanetTile.Invalid;

        public void SpawnOn(Map newMap)
        {
            map = newMap;
            newMap.things.Add(this);
        }

        public void DeSpawn()
        {
            map?.things.Remove(this);
            map = null;
        }

        /// <summary>Takes count off this stack as a new thing; the whole stack leaves where it was.</summary>
        public Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                DeSpawn();
                holdingOwner?.Remove(this);
                return this;
            }

            stackCount -= count;
            return new Thing(def, count);
        }

        /// <summary>
        /// The mode is ignored here; in RimWorld it decides what the destroyed thing leaves behind.
        /// </summary>
        public void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            DeSpawn();
            holdingOwner?.Remove(this);
            Destroyed = true;
        }

        /// <summary>
        /// Damage comes straight off hit points here, and a pawn counts as dead at zero. In
        /// RimWorld a pawn's damage becomes injuries in its health, and death follows from that
        /// health.
        /// </summary>
        public void TakeDamage(DamageInfo dinfo) => HitPoints = System.Math.Max(0, HitPoints - (int)dinfo.Amount);
    }

    public class ThingWithComps : Thing
    {
        public readonly List<ThingComp> comps = new List<ThingComp>();

        public ThingWithComps(ThingDef def) : base(def)
        {
        }

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public T AddComp<T>(T comp) where T : ThingComp
        {
            comp.parent = this;
            comps.Add(comp);
            return comp;
        }
    }

    public abstract class ThingComp
    {
        public ThingWithComps parent;
    }

    public class ThingOwner
    {
        private readonly List<Thing> things = new List<Thing>();

        public int Count => things.Count;
        public Thing this[int index] => things[index];

        /// <summary>
        /// This always adds and never merges stacks. RimWorld's TryAdd returns whether it succeeded
        /// and can merge the thing into a matching stack.
        /// </summary>
        public void TryAdd(Thing thing)
        {
            thing.holdingOwner = this;
            things.Add(thing);
        }

        public void Remove(Thing thing)
        {
            things.Remove(thing);
            thing.holdingOwner = null;
        }

        public List<Thing> ToList() => things.ToList();
    }

    public class ThingOwner<T> : ThingOwner where T : Thing
    {
        public new T this[int index] => (T)base[index];
    }

    public class Pawn : ThingWithComps
    {
        public readonly string Name;
        public readonly Pawn_SkillTracker skills = new Pawn_SkillTracker();
        public readonly Pawn_InventoryTracker inventory = new Pawn_InventoryTracker();
        public readonly Pawn_CarryTracker carryTracker = new Pawn_CarryTracker();

        public Pawn(string name, Faction faction) : base(ThingDefOf.Human)
        {
            Name = name;
            Faction = faction;
        }

        public override string Label => Name;
        public bool Dead => HitPoints <= 0;
    }

    public class Pawn_InventoryTracker
    {
        public readonly ThingOwner innerContainer = new ThingOwner();
    }

    public class Pawn_CarryTracker
    {
        public readonly ThingOwner innerContainer = new ThingOwner();
        public Thing CarriedThing => innerContainer.Count > 0 ? innerContainer[0] : null;
    }

    public class Map
    {
        public readonly List<Thing> things = new List<Thing>();
        public PlanetTile Tile;
        public bool IsPlayerHome;
        public readonly ListerThings listerThings;
        public readonly MapPawns mapPawns;

        public Map()
        {
            listerThings = new ListerThings(this);
            mapPawns = new MapPawns(this);
        }
    }

    public class ListerThings
    {
        private readonly Map map;

        public ListerThings(Map map)
        {
            this.map = map;
        }

        public List<Thing> ThingsOfDef(ThingDef def) => map.things.Where(t => t.def == def).ToList();
    }

    public class MapPawns
    {
        private readonly Map map;

        public MapPawns(Map map)
        {
            this.map = map;
        }

        public List<Pawn> SpawnedPawnsInFaction(Faction faction) => map.things.OfType<Pawn>().Where(p => p.Faction == faction).ToList();
    }
}

namespace RimWorld
{
    public class SkillDef : Def
    {
    }

    public class SkillRecord
    {
        public SkillDef def;
        public bool TotallyDisabled;
    }

    public class Pawn_SkillTracker
    {
        public readonly List<SkillRecord> skills = new List<SkillRecord>();

        /// <summary>
        /// Adds a record the first time one is asked for; in RimWorld a pawn's tracker already
        /// holds a record for every skill def.
        /// </summary>
        public SkillRecord GetSkill(SkillDef def)
        {
            SkillRecord record = skills.FirstOrDefault(s => s.def == def);
            if (record == null)
                skills.Add(record = new SkillRecord { def = def });
            return record;
        }
    }

    public static class ThingDefOf
    {
        public static readonly ThingDef Silver = new ThingDef { defName = "Silver", label = "silver" };
        public static readonly ThingDef Human = new ThingDef { defName = "Human", label = "human" };
        public static readonly ThingDef PassengerShuttle = new ThingDef { defName = "PassengerShuttle", label = "passenger shuttle", maxHitPoints = 300 };
        public static readonly ThingDef TransportPod = new ThingDef { defName = "TransportPod", label = "transport pod", maxHitPoints = 150 };
    }

    public static class DamageDefOf
    {
        public static readonly DamageDef Cut = new DamageDef { defName = "Cut" };
        public static readonly DamageDef Burn = new DamageDef { defName = "Burn" };
    }

    public static class SkillDefOf
    {
        public static readonly SkillDef Social = new SkillDef { defName = "Social" };
    }

    public static class MessageTypeDefOf
    {
        public static readonly MessageTypeDef PositiveEvent = new MessageTypeDef { defName = "PositiveEvent" };
        public static readonly MessageTypeDef NeutralEvent = new MessageTypeDef { defName = "NeutralEvent" };
        public static readonly MessageTypeDef RejectInput = new MessageTypeDef { defName = "RejectInput" };
    }

    public static class LetterDefOf
    {
        public static readonly LetterDef NeutralEvent = new LetterDef { defName = "NeutralEvent" };
        public static readonly LetterDef NegativeEvent = new LetterDef { defName = "NegativeEvent" };
    }

    public class Building_PassengerShuttle : ThingWithComps
    {
        public Building_PassengerShuttle() : base(ThingDefOf.PassengerShuttle)
        {
        }
    }

    public class CompShuttle : ThingComp
    {
        /// <summary>False for shuttles that a quest or another faction sends.</summary>
        public bool IsPlayerShuttle = true;
    }

    public class CompTransporter : ThingComp
    {
        public int groupID = -1;
        public readonly ThingOwner innerContainer = new ThingOwner();

        public ThingOwner GetDirectlyHeldThings() => innerContainer;

        /// <summary>The transporters on the map loaded as one group with this one; null off a map.</summary>
        public List<CompTransporter> TransportersInGroup(Map map) => map?.things.OfType<ThingWithComps>()
            .Select(t => t.GetComp<CompTransporter>())
            .Where(t => t != null && t.groupID == groupID)
            .ToList();
    }

    public class CompLaunchable : ThingComp
    {
        /// <summary>The world targeter's label for a destination: the distance in tiles.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TaggedString TargetingLabelGetter(GlobalTargetInfo target, PlanetTile tile, CompLaunchable launchable)
        {
            if (!target.IsValid)
                return "";
            return "Distance: " + Mathf.RoundToInt(Find.WorldGrid.ApproxDistanceInTiles(tile, target.Tile)) + " tiles";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartChoosingDestination()
        {
            Find.WorldTargeter.BeginTargeting(target =>
            {
                TryLaunch(target.Tile);
                return true;
            }, target => TargetingLabelGetter(target, parent.Tile, this));
        }

        /// <summary>
        /// The group's transporters leave the map, and the pawns they hold land on the destination
        /// tile as a caravan, with the launcher when it is a shuttle.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryLaunch(PlanetTile destinationTile)
        {
            // Arrival is immediate here, with the pawns a caravan on the destination at once; in
            // RimWorld the transporters fly across the world and land later.
            var caravan = new Caravan { Tile = destinationTile, Faction = parent.Faction, Shuttle = parent as Building_PassengerShuttle };
            foreach (CompTransporter transporter in parent.GetComp<CompTransporter>()?.TransportersInGroup(parent.Map) ?? new List<CompTransporter>())
            {
                foreach (Pawn pawn in transporter.innerContainer.ToList().OfType<Pawn>())
                {
                    transporter.innerContainer.Remove(pawn);
                    caravan.pawns.TryAdd(pawn);
                }
                transporter.parent.DeSpawn();
            }
            Find.WorldObjects.Add(caravan);
        }
    }
}
