// Stand-in for the game's production statistics (Assembly-CSharp). GameTick and CalculateImmediately
// read gameData.factories[i] once each, the lookup the MoreMegaStructure fix rewrites.
using System;

/// <summary>
/// On ticks that are multiples of 60, GameTick, like CalculateImmediately, recounts each non-null
/// factory at the statistics pool's indexes in gameData.factories; CalculateFactory resets and
/// refills only storageCount and transportStorageCount.
/// </summary>
public class DysonSphere
{
    public long energyGenCurrentTick;
}

public class FactoryProductionStat
{
    public long refSpeed, storageCount, detailedStorageCount, transportStorageCount;

    public void ResetRefSpeed() { refSpeed = 0; }
    public void ResetStorageCount() { storageCount = 0; }
    public void ResetDetailedStorageCount() { detailedStorageCount = 0; }
    public void ResetTransportStorageCount() { transportStorageCount = 0; }
}

public class ProductionStatistics
{
    public FactoryProductionStat[] factoryStatPool = new FactoryProductionStat[0];
}

public class ProductionExtraInfoCalculator
{
    public GameData gameData;
    public ProductionStatistics productionStatistics;

    /// <summary>Every 60 ticks, recalculates every statistics slot.</summary>
    public void GameTick(long time)
    {
        if (time % 60 != 0) return;
        for (int i = 0; i < productionStatistics.factoryStatPool.Length; i++)
        {
            PlanetFactory factory = gameData.factories[i];
            if (factory != null) CalculateFactory(gameData, factory);
        }
    }

    public void CalculateImmediately()
    {
        for (int i = 0; i < productionStatistics.factoryStatPool.Length; i++)
        {
            PlanetFactory factory = gameData.factories[i];
            if (factory != null) CalculateFactory(gameData, factory);
        }
    }

    /// <summary>Counts the factory's storage: here its entities and its stations' stock.</summary>
    public void CalculateFactory(GameData gameData, PlanetFactory factory)
    {
        FactoryProductionStat stat = productionStatistics.factoryStatPool[factory.index];
        stat.storageCount = 0;
        foreach (EntityData entity in factory.entityPool) if (entity.id > 0) stat.storageCount++;
        stat.transportStorageCount = 0;
        foreach (StationComponent station in factory.transport.stationPool)
            if (station != null) foreach (StationStore store in station.storage) stat.transportStorageCount += store.count;
    }
}
