// Stand-in for the game's planet factories (Assembly-CSharp): pools, stations, power, plants and the
// static hash that finds them. The methods the fixes call or rewrite do their plain work.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface IPoolNode
{
    int GetId();
    void SetId(int id);
}

/// <summary>A pool whose slot index is the element's id; freed ids are reused first.</summary>
public class DataPool<T> where T : struct, IPoolNode
{
    public T[] buffer = new T[8];
    public int cursor = 1, count;
    readonly Stack<int> recycled = new Stack<int>();

    public ref T Add()
    {
        int id = recycled.Count > 0 ? recycled.Pop() : cursor++;
        if (id >= buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
        buffer[id] = default;
        buffer[id].SetId(id);
        count++;
        return ref buffer[id];
    }

    public void Remove(int id)
    {
        if (id <= 0 || id >= cursor || buffer[id].GetId() != id) return;
        buffer[id] = default;
        recycled.Push(id);
        count--;
    }
}

public enum EObjectType { Entity = 0, Vegetable = 1, Vein = 2, Prebuild = 3 }

public struct EntityData
{
    public int id, stationId, assemblerId;
    public short protoId;
    public Vector3 pos;
}

public struct PrebuildData
{
    public int id, recipeId;
    public short protoId;
    public Vector3 pos;
}

public struct VegeData
{
    public int id;
    public short protoId, modelIndex;
    public Vector3 pos;
    public Quaternion rot;
}

public class PlanetFactory
{
    public int planetId;
    public PlanetData planet;
    public GameData gameData;
    public int index { get; private set; }
    public EntityData[] entityPool = new EntityData[16];
    public PrebuildData[] prebuildPool = new PrebuildData[16];
    public VegeData[] vegePool = new VegeData[16];
    public int vegeCursor = 1;
    public FactorySystem factorySystem = new FactorySystem();
    public PowerSystem powerSystem;
    public PlanetTransport transport;
    public DefenseSystem defenseSystem = new DefenseSystem();
    public PlanetATField planetATField;
    public HashSystem hashSystemStatic = new HashSystem();

    public PlanetFactory()
    {
        powerSystem = new PowerSystem { factory = this };
        transport = new PlanetTransport { factory = this };
        planetATField = new PlanetATField { defense = defenseSystem };
    }

    public PlanetFactory(GameData gameData, PlanetData planet, int index) : this()
    {
        this.gameData = gameData;
        this.planet = planet;
        this.index = index;
        planetId = planet.id;
        planet.factory = this;
        transport.planet = planet;
    }

    /// <summary>Places a plant in the pool and in the static hash; returns its id.</summary>
    public int AddVegeData(VegeData vege)
    {
        if (vegeCursor >= vegePool.Length) Array.Resize(ref vegePool, vegePool.Length * 2);
        vege.id = vegeCursor++;
        vegePool[vege.id] = vege;
        hashSystemStatic.AddObjectToBucket(vege.id | 1 << 28, vege.pos);
        return vege.id;
    }

    public void RemoveVegeWithComponents(int id)
    {
        if (id <= 0 || id >= vegePool.Length || vegePool[id].id != id) return;
        hashSystemStatic.RemoveObjectFromBucket(id | 1 << 28, vegePool[id].pos);
        vegePool[id] = default;
    }

    /// <summary>The game's end of a plant: one killed by the player goes to the collection, then it is removed.</summary>
    public void KillVegeFinally(int id, ref CombatStat combatStat)
    {
        if (id <= 0 || id >= vegePool.Length || vegePool[id].id != id) return;
        if (combatStat.lastCaster.type == ETargetType.Player) gameData?.mainPlayer?.vegetableCollection.AddVegeToPlayer(vegePool[id].protoId);
        RemoveVegeWithComponents(id);
    }

    /// <summary>Reforms the whole planet: every plant is cleared away.</summary>
    public void PlanetReformAll(int type, int color)
    {
        // The type and color arguments are ignored in this stub and only the plants are removed,
        // unlike the game, whose reform also lays foundation over the planet's terrain.
        for (int id = 1; id < vegeCursor; id++)
            if (vegePool[id].id == id) RemoveVegeWithComponents(id);
    }
}

/// <summary>Spatial hash over cubic cells; each bucket holds object data (type << 28 | id).</summary>
public class HashSystem
{
    public const float CellSize = 10f;
    const int BucketCount = 512, BucketCapacity = 64;
    public int[] hashPool = new int[BucketCount * BucketCapacity];
    public int[] bucketOffsets = new int[BucketCount];
    public int[] bucketCursors = new int[BucketCount];
    public int[] activeBuckets = new int[BucketCount];
    public int activeBucketsCount;

    public HashSystem()
    {
        for (int b = 0; b < BucketCount; b++) bucketOffsets[b] = b * BucketCapacity;
    }

    static int Cell(float v) => (int)Math.Floor(v / CellSize);
    static int Bucket(int x, int y, int z) => (x * 73856093 ^ y * 19349663 ^ z * 83492791) & (BucketCount - 1);
    static int BucketOf(Vector3 pos) => Bucket(Cell(pos.x), Cell(pos.y), Cell(pos.z));

    public void AddObjectToBucket(int objectData, Vector3 pos)
    {
        int b = BucketOf(pos);
        hashPool[bucketOffsets[b] + bucketCursors[b]++] = objectData;
    }

    public void RemoveObjectFromBucket(int objectData, Vector3 pos)
    {
        int b = BucketOf(pos);
        for (int i = bucketOffsets[b], end = i + bucketCursors[b]; i < end; i++)
            if (hashPool[i] == objectData)
            {
                hashPool[i] = hashPool[end - 1];
                hashPool[end - 1] = 0;
                bucketCursors[b]--;
                return;
            }
    }

    public void ClearActiveBuckets() { activeBucketsCount = 0; }

    /// <summary>Marks active every bucket of a cell that the cube around the sphere touches.</summary>
    public void GetBucketIdxesInArea(Vector3 center, float radius)
    {
        for (int x = Cell(center.x - radius); x <= Cell(center.x + radius); x++)
            for (int y = Cell(center.y - radius); y <= Cell(center.y + radius); y++)
                for (int z = Cell(center.z - radius); z <= Cell(center.z + radius); z++)
                {
                    int b = Bucket(x, y, z);
                    if (Array.IndexOf(activeBuckets, b, 0, activeBucketsCount) < 0) activeBuckets[activeBucketsCount++] = b;
                }
    }
}

public struct MinerComponent { public int id, speed; }

public struct AssemblerComponent
{
    public int id, recipeId;
    public ERecipeType recipeType;
}

public class FactorySystem
{
    public MinerComponent[] minerPool = new MinerComponent[8];
    public AssemblerComponent[] assemblerPool = new AssemblerComponent[8];
}

public struct PowerGeneratorComponent
{
    public int id;
    public short fuelMask, fuelId, fuelCount, fuelInc;

    public void SetNewFuel(int itemId, short count, short inc)
    {
        fuelId = (short)itemId;
        fuelCount = count;
        fuelInc = inc;
    }
}

public struct PowerConsumerComponent { public int id; public long workEnergyPerTick; }

public class PowerSystem
{
    public PlanetFactory factory;
    public PowerGeneratorComponent[] genPool = new PowerGeneratorComponent[8];
    public int genCursor = 1;
    public PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[8];
}

public struct StationStore { public int itemId, count, inc, max; }
public struct DroneData { }
public struct ShipData { }
public struct CourierData { }
public struct DeliveryLogisticOrder { }

public class StationComponent
{
    public int id, gid, planetId, entityId, pcId, minerId;
    public bool isStellar, isCollector, isVeinCollector;
    public DroneData[] workDroneDatas;
    public ShipData[] workShipDatas;
    public int idleDroneCount, workDroneCount, idleShipCount, workShipCount;
    public int warperCount, warperMaxCount = 50;
    public int deliveryDrones, deliveryShips;
    public double tripRangeDrones, warpEnableDist;
    public long tripRangeShips, energy;
    public StationStore[] storage = new StationStore[5];
}

public class DispenserComponent
{
    public int id;
    public CourierData[] workCourierDatas;
    public DeliveryLogisticOrder[] orders;
    public int idleCourierCount, workCourierCount;
}

public class PlanetTransport
{
    public PlanetFactory factory;
    public PlanetData planet;
    public StationComponent[] stationPool = new StationComponent[8];
    public int stationCursor = 1;
    public DispenserComponent[] dispenserPool = new DispenserComponent[8];

    public StationComponent GetStationComponent(int id) =>
        id > 0 && id < stationPool.Length && stationPool[id]?.id == id ? stationPool[id] : null;
}

public class GalacticTransport
{
    public StationComponent[] stationPool = new StationComponent[8];
}

public struct ColliderData
{
    public EObjectType objType;
    public int objId;
}

public class PlanetPhysics
{
    public readonly Dictionary<Collider, ColliderData> colliders = new Dictionary<Collider, ColliderData>();
    public bool GetColliderData(Collider collider, out ColliderData data) => colliders.TryGetValue(collider, out data);
}

public struct FieldGeneratorComponent : IPoolNode
{
    public int id;
    /// <summary>Position in xyz, power in w.</summary>
    public Vector4 holder;
    public int GetId() => id;
    public void SetId(int value) { id = value; }
}

public class DefenseSystem
{
    public DataPool<FieldGeneratorComponent> fieldGenerators = new DataPool<FieldGeneratorComponent>();
}

public class PlanetATField
{
    public DefenseSystem defense;
    public int generatorCount;
    public Vector4[] generatorMatrix, generatorMatrixPresent;

    /// <summary>The shield's matrix holds the first 80 live generators.</summary>
    public void UpdateGeneratorMatrix()
    {
        generatorCount = 0;
        if (generatorMatrix == null) generatorMatrix = new Vector4[80];
        if (generatorMatrixPresent == null) generatorMatrixPresent = new Vector4[80];
        Array.Clear(generatorMatrix, 0, 80);
        DataPool<FieldGeneratorComponent> pool = defense.fieldGenerators;
        for (int i = 1; i < pool.cursor && generatorCount < 80; i++)
            if (pool.buffer[i].id == i) generatorMatrix[generatorCount++] = pool.buffer[i].holder;
    }
}

public enum ETargetType { None = 0, Player = 1, Vegetable = 2, Vein = 3, Enemy = 4, Craft = 5 }

public struct SkillTarget
{
    public ETargetType type;
    public int id, astroId;
}

public struct CombatStat
{
    public SkillTarget lastCaster;
}
