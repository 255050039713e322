/*
 * Takes over the LaserClearing add-on's laser tick, ClearAll, KillVegeFinally prefix and button
 * update through Harmony prefixes that skip the add-on's bodies. Shared static state names the
 * planet the lasers belong to, the skill system whose continuous-laser pool holds them, the slot
 * ids started here and the plant each slot aims at. Each tick GameTick may start one laser at the
 * nearest untargeted plant through ClosestPlant and StartLaser, then keeps each tracked laser
 * alive through ContinueLaser. MarkCaster flags enemy kills, so KillVege only collects plants
 * these lasers were aiming at.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LaserClearing;
using UnityEngine;

namespace ModsPatch
{
    public static class LaserClearingFixes
    {
        /// <summary>
        /// Plug-in id of the add-on these prefixes patch; it matches the id the LaserClearing
        /// plug-in declares.
        /// </summary>
        public const string Target = "starfi5h.plugin.LaserClearing";
        /// <summary>
        /// Planet the tracked lasers belong to; GameTick calls ClearAll when the player's factory
        /// differs, and ClearAll resets it to null.
        /// </summary>
        private static PlanetFactory ownerFactory;
        private static SkillSystem ownerSkillSystem;
        /// <summary>
        /// Slot ids in the skill system's localLaserContinuous pool started by StartLaser, each
        /// listed once.
        /// </summary>
        private static readonly List<int> laserIds = new List<int>();
        /// <summary>
        /// Slot id to plant id. Slots can be reused, so a slot counts as ours only while its target
        /// still equals the recorded plant; ContainsValue also keeps two lasers off one plant and
        /// tells KillVege which kills to collect.
        /// </summary>
        private static readonly Dictionary<int, int> laserTargets = new Dictionary<int, int>();
        /// <summary>
        /// Per thread, so a KillVegeFinally call on one thread sees only the caster that MarkCaster
        /// recorded on that same thread.
        /// </summary>
        [ThreadStatic] private static bool enemyKill;

        /// <summary>
        /// True when LocalLaser_Patch already has a laserTargets field; AccessTools.Field returns
        /// null when it is absent.
        /// </summary>
        public static bool AlreadyFixed()
        {
            return AccessTools.Field(typeof(LocalLaser_Patch), "laserTargets") != null;
        }

        /// <summary>
        /// Every path returns false, so the add-on's own GameTick never runs while this prefix is
        /// active; the argument is taken by position as __0.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(LocalLaser_Patch), "GameTick")]
        private static bool GameTick(PlayerAction_Mine __0)
        {
            var __instance = __0;
            if (!LocalLaser_Patch.Enable) return false;
            var factory = __instance.player.factory;
            if (factory == null)
            {
                ClearAll();
                return false;
            }
            // Must run before ownerFactory is reassigned below, because ClearAll only stops lasers
            // whose astroId equals the old planet.
            if (ownerFactory != factory) ClearAll();
            // With no free inventory slot every laser is stopped and the button shows Full.
            if (!LocalLaser_Patch.CheckPlayerInventorySpace())
            {
                ClearAll();
                LaserClearing.UI_Patch.UpdateButtonStatus(LaserClearing.UI_Patch.ButtonStatus.Full);
                return false;
            }
            LaserClearing.UI_Patch.UpdateButtonStatus(LaserClearing.UI_Patch.ButtonStatus.On);
            ownerFactory = factory;
            var mecha = __instance.player.mecha;
            var skillCastRightL = mecha.skillCastRightL;

            // At most one laser starts per check. With checkIntervalTick 10 a check happens on
            // ticks 0, 10, 20 and so on, and only while fewer than maxLaserCount are tracked.
            if (laserIds.Count < LocalLaser_Patch.maxLaserCount
                && GameMain.gameTick % LocalLaser_Patch.checkIntervalTick == 0L)
            {
                int id = ClosestPlant(factory, skillCastRightL, LocalLaser_Patch.Range);
                // A slot the game freed may come back with an id still listed; it is listed once.
                if (id != 0) { int laserId = StartLaser(factory, id, skillCastRightL); if (!laserIds.Contains(laserId)) laserIds.Add(laserId); }
            }
            // Walks backwards so RemoveAt does not shift entries still to be visited.
            for (int i = laserIds.Count - 1; i >= 0; i--)
            {
                if (!ContinueLaser(factory, laserIds[i], skillCastRightL, mecha))
                {
                    laserTargets.Remove(laserIds[i]);
                    laserIds.RemoveAt(i);
                }
            }
            return false;
        }

        /// <summary>
        /// Also replaces the add-on's ClearAll. A laser is stopped only if its slot is in range and
        /// still carries the same id, planet, plant target type and recorded plant; any other slot
        /// is left alone. All tracking state is reset either way.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(LocalLaser_Patch), "ClearAll")]
        private static bool ClearAll()
        {
            if (ownerSkillSystem != null && ownerFactory != null)
            {
                var pool = ownerSkillSystem.localLaserContinuous;
                if (pool?.buffer != null)
                {
                    foreach (var id in laserIds)
                    {
                        if (id <= 0 || id >= pool.cursor || id >= pool.buffer.Length) continue;
                        ref var laser = ref pool.buffer[id];
                        int target;
                        if (laser.id == id
                            && laser.astroId == ownerFactory.planetId
                            && laser.target.type == ETargetType.Vegetable
                            && laserTargets.TryGetValue(id, out target)
                            && laser.target.id == target)
                            laser.Stop(ownerSkillSystem);
                    }
                }
            }
            laserIds.Clear();
            laserTargets.Clear();
            ownerFactory = null;
            ownerSkillSystem = null;
            return false;
        }

        /// <summary>
        /// Priority.First puts this ahead of other prefixes on KillVegeFinally, so enemyKill is set
        /// before the add-on's prefix, and KillVege inside it, runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(PlanetFactory), "KillVegeFinally")]
        private static void MarkCaster(ref CombatStat combatStat)
        {
            enemyKill = combatStat.lastCaster.type == ETargetType.Enemy;
        }

        /// <summary>
        /// __result is the add-on prefix's return value, set to true first so each early exit
        /// leaves the game's KillVegeFinally to run. Only a non-enemy kill on ownerFactory of a
        /// plant a tracked laser aims at is handled here: effects, optional sound and loot, a
        /// collection entry and removal, then false so the game's body is skipped.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(LocalLaser_Patch), "KillVegeFinally_Prefix")]
        private static bool KillVege(PlanetFactory __0, int id, ref bool __result)
        {
            var __instance = __0;
            __result = true;
            if (enemyKill || !LocalLaser_Patch.Enable || __instance != ownerFactory
                || !laserTargets.ContainsValue(id)) return false;
            if (id <= 0 || id >= __instance.vegePool.Length || __instance.vegePool[id].id != id) return false;
            var vegeData = __instance.vegePool[id];
            var vegeProto = LDB.veges.Select(vegeData.protoId);
            if (vegeProto != null)
            {
                VFEffectEmitter.Emit(vegeProto.MiningEffect, vegeData.pos, vegeData.rot);
                if (LocalLaser_Patch.EnableDestructionSFX)
                    VFAudio.Create(vegeProto.MiningAudio, null, vegeData.pos, true);
                if (LocalLaser_Patch.EnableLoot)
                    LocalLaser_Patch.GetVegLoot(__instance, ref vegeData, vegeProto);
            }
            __instance.gameData.mainPlayer.vegetableCollection.AddVegeToPlayer((int)vegeData.protoId, 1);
            __instance.RemoveVegeWithComponents(id);
            __result = false;
            return false;
        }

        /// <summary>
        /// Aims from a point half the model's rough height above the plant, along its surface
        /// normal, to the cast point. Damage is hpMax / tickToClear in integer division plus
        /// hpRecover plus one: hpMax 600, tickToClear 60 and hpRecover 5 give 10 + 5 + 1 = 16.
        /// </summary>
        private static int StartLaser(PlanetFactory factory, int vegeId, Vector3 beginPos)
        {
            ownerSkillSystem = GameMain.data.spaceSector.skillSystem;
            ref var laser = ref ownerSkillSystem.localLaserContinuous.Add();
            ref var vegeData = ref factory.vegePool[vegeId];
            laser.Start();
            laser.astroId = factory.planetId;
            laser.hitIndex = 4;
            laser.beginPos = vegeData.pos + vegeData.pos.normalized
                * SkillSystem.RoughHeightByModelIndex[vegeData.modelIndex] * 0.5f;
            laser.endPos = beginPos;
            laser.target.type = ETargetType.Vegetable;
            laser.target.id = vegeId;
            int hpMax = SkillSystem.HpMaxByModelIndex[vegeData.modelIndex];
            int hpRecover = SkillSystem.HpRecoverByModelIndex[vegeData.modelIndex];
            laser.damage = (int)((hpMax / LocalLaser_Patch.tickToClear + hpRecover) / 1f + 1f);
            laser.damageScale = 1f;
            laser.mask = ETargetTypeMask.All;
            ref var sfx = ref ownerSkillSystem.audio.AddPlanetAudio(123, 0f, laser.astroId, laser.beginPos, 0);
            laser.sfxId = sfx.id;
            laserTargets[laser.id] = vegeId;
            return laser.id;
        }

        /// <summary>
        /// False tells GameTick to drop the id. A slot no longer matching its record is dropped
        /// without Stop, since it may hold another laser; a missing, freed or out-of-range plant
        /// stops the laser first. Each call that keeps the laser drains MiningPower energy, and the
        /// returned efficiency scales its damage.
        /// </summary>
        private static bool ContinueLaser(PlanetFactory factory, int laserId, Vector3 beginPos, Mecha mecha)
        {
            if (ownerSkillSystem == null || factory != ownerFactory) return false;
            var pool = ownerSkillSystem.localLaserContinuous;
            if (pool?.buffer == null || laserId <= 0 || laserId >= pool.cursor || laserId >= pool.buffer.Length)
                return false;
            ref var laser = ref pool.buffer[laserId];
            int target;
            if (!laserTargets.TryGetValue(laserId, out target) || laser.id != laserId
                || laser.target.type != ETargetType.Vegetable || laser.target.id != target
                || laser.astroId != factory.planetId)
                return false;
            laser.endPos = beginPos;
            if (target <= 0 || target >= factory.vegePool.Length)
            {
                laser.Stop(ownerSkillSystem);
                return false;
            }
            ref var vegeData = ref factory.vegePool[target];
            if (vegeData.id == 0)
            {
                laser.Stop(ownerSkillSystem);
                return false;
            }
            laser.beginPos = vegeData.pos + vegeData.pos.normalized
                * SkillSystem.RoughHeightByModelIndex[vegeData.modelIndex] * 0.5f;
            if (Vector3.SqrMagnitude(vegeData.pos - beginPos) > LocalLaser_Patch.Range * LocalLaser_Patch.Range)
            {
                laser.Stop(ownerSkillSystem);
                return false;
            }
            mecha.QueryEnergy(LocalLaser_Patch.MiningPower, out double energyCost, out float efficiency);
            mecha.coreEnergy -= energyCost;
            mecha.MarkEnergyChange(5, -energyCost);
            laser.damageScale = efficiency;
            return true;
        }

        /// <summary>
        /// Scans only the hash buckets covering range around centerPos. sqrRadius shrinks to each
        /// better distance, so later plants must be strictly closer and ties keep the first found;
        /// 0 means none. Active buckets are cleared before and after because the hash system is
        /// shared.
        /// </summary>
        private static int ClosestPlant(PlanetFactory factory, Vector3 centerPos, float range)
        {
            int result = 0;
            var vegePool = factory.vegePool;
            float sqrRadius = range * range;
            var hashSystem = factory.hashSystemStatic;
            hashSystem.ClearActiveBuckets();
            var hashPool = hashSystem.hashPool;
            var bucketOffsets = hashSystem.bucketOffsets;
            var bucketCursors = hashSystem.bucketCursors;
            hashSystem.GetBucketIdxesInArea(centerPos, range);
            var activeBuckets = hashSystem.activeBuckets;
            for (int bucketIndex = 0; bucketIndex < hashSystem.activeBucketsCount; bucketIndex++)
            {
                int bucket = activeBuckets[bucketIndex];
                int end = bucketOffsets[bucket] + bucketCursors[bucket];
                for (int i = bucketOffsets[bucket]; i < end; i++)
                {
                    int objectFilterData = hashPool[i];
                    // Only entries whose top four bits are 1 are used; the low 28 bits give the
                    // plant id.
                    if (objectFilterData == 0 || objectFilterData >> 28 != 1) continue;
                    int vegeId = objectFilterData & 0x0FFFFFFF;
                    if (vegeId <= 0 || vegeId >= vegePool.Length || laserTargets.ContainsValue(vegeId)) continue;
                    ref var vegData = ref vegePool[vegeId];
                    if (vegData.id != vegeId
                        || (vegData.protoId == 9999 && !LocalLaser_Patch.SpaceCapsule)) continue;
                    var vegeProto = LDB.veges.Select(vegData.protoId);
                    if (vegeProto == null
                        || (LocalLaser_Patch.DropOnly
                            && (vegeProto.MiningItem == null || vegeProto.MiningItem.Length == 0))) continue;
                    float sqrMagnitude = Vector3.SqrMagnitude(vegData.pos - centerPos);
                    if (sqrMagnitude < sqrRadius)
                    {
                        result = vegeId;
                        sqrRadius = sqrMagnitude;
                    }
                }
            }
            hashSystem.ClearActiveBuckets();
            return result;
        }

        /// <summary>
        /// Lets the add-on's UpdateButtonStatus run only when enableButton exists, as that body
        /// touches enableButton.gameObject.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(LaserClearing.UI_Patch), "UpdateButtonStatus")]
        private static bool NoButton() => LaserClearing.UI_Patch.enableButton != null;
    }
}
