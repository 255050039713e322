/*
 * Takes over LaserClearing's tick, teardown and kill prefixes with Harmony prefixes that return
 * false. Each tick may start one laser on the closest untargeted plant, then ContinueLaser runs on
 * every cached laser and the rejected ones are dropped. laserIds and laserTargets hold the live
 * lasers and their plants for the single planet in ownerFactory, and ownerSkillSystem is set by
 * StartLaser. ClearAll stops those lasers and resets all four whenever the planet changes or
 * clearing has to stop.
 */
using HarmonyLib;
using LaserClearing;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ModsPatch
{
    // Remove LaserClearing's per-laser, per-frame target rediscovery. A cached
    // target is continued only after its end position and range are rechecked.
    public static class LaserClearingFixes
    {
        public const string Target = "starfi5h.plugin.LaserClearing";
        /// <summary>
        /// Live laser ids are kept in start order. laserTargets maps each one to its vegePool id,
        /// and ContainsValue on it keeps two lasers off the same plant.
        /// </summary>
        private static readonly List<int> laserIds = new List<int>();
        private static readonly Dictionary<int, int> laserTargets = new Dictionary<int, int>(); private static PlanetFactory ownerFactory; private static SkillSystem ownerSkillSystem;

        public static bool AlreadyFixed()
        {
            return typeof(LocalLaser_Patch).GetField("laserTargets", AccessTools.all) != null;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(LocalLaser_Patch), nameof(LocalLaser_Patch.GameTick))]
        static bool GameTick(PlayerAction_Mine __0)
        {
            PlayerAction_Mine action = __0;
            if (!LocalLaser_Patch.Enable) return false;
            PlanetFactory factory = action.player.factory;
            if (factory == null) { ClearAll(); return false; }
            // A different factory means the planet changed, so the old planet's lasers are stopped
            // before any state is reused.
            if (ownerFactory != factory) ClearAll();
            if (!LocalLaser_Patch.CheckPlayerInventorySpace()) { ClearAll(); UI_Patch.UpdateButtonStatus(UI_Patch.ButtonStatus.Fail); return false; }
            UI_Patch.UpdateButtonStatus(UI_Patch.ButtonStatus.Success);
            ownerFactory = factory; Mecha mecha = action.player.mecha; Vector3 beginPos = mecha.skillCastRightL;

            // Example: with checkIntervalTick 10, a search runs on ticks 0, 10, 20 and so on, and
            // each search adds at most one laser while the count is below maxLaserCount.
            if (laserIds.Count < LocalLaser_Patch.maxLaserCount && GameMain.gameTick % LocalLaser_Patch.checkIntervalTick == 0)
            {
                int targetId = ClosestPlant(factory, beginPos, LocalLaser_Patch.Range);
                // A slot the game freed may come back with an id still listed; it is listed once.
                if (targetId != 0) { int laserId = StartLaser(factory, targetId, beginPos); if (!laserIds.Contains(laserId)) laserIds.Add(laserId); }
            }
            // Walking backwards lets RemoveAt drop a rejected laser without skipping the next one.
            for (int index = laserIds.Count - 1; index >= 0; index--)
                if (!ContinueLaser(factory, laserIds[index], beginPos, mecha)) { laserTargets.Remove(laserIds[index]); laserIds.RemoveAt(index); }
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(LocalLaser_Patch), nameof(LocalLaser_Patch.ClearAll))]
        static bool ClearAll()
        {
            // Only pool slots that still hold this laser id, on the owner planet, aimed at the
            // same cached plant, are stopped. A slot reused by another laser is left alone.
            if (ownerSkillSystem != null && ownerFactory != null)
            {
                var laserPool = ownerSkillSystem.localLaserContinuous;
                var pool = laserPool?.buffer;
                if (pool != null) foreach (int laserId in laserIds)
                    if (laserId > 0 && laserId < laserPool.cursor && laserId < pool.Length && pool[laserId].id == laserId
                        && pool[laserId].astroId == ownerFactory.planetId && pool[laserId].target.type == ETargetType.Vegetable
                        && laserTargets.TryGetValue(laserId, out int targetId) && pool[laserId].target.id == targetId)
                        pool[laserId].Stop(ownerSkillSystem);
            }
            laserIds.Clear(); laserTargets.Clear(); ownerFactory = null; ownerSkillSystem = null; return false;
        }


        /// <summary>
        /// Per-thread flag written by MarkCaster, which runs first among KillVegeFinally prefixes,
        /// telling whether the last caster was an enemy. KillVege leaves enemy kills untouched.
        /// </summary>
        [ThreadStatic] static bool enemyKill;
        [HarmonyPrefix][HarmonyPriority(Priority.First)][HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.KillVegeFinally))]
        static void MarkCaster(ref CombatStat combatStat) { enemyKill = combatStat.lastCaster.type == ETargetType.Enemy; }
        [HarmonyPrefix][HarmonyPatch(typeof(LocalLaser_Patch), nameof(LocalLaser_Patch.KillVegeFinally_Prefix))]
        static bool KillVege(PlanetFactory __0, int id, ref bool __result) {
            PlanetFactory factory = __0;
            // __result stays true unless the plant is handled here. It is set to false only after
            // the effect, the optional sound and loot, the collection entry and the removal are
            // done.
            __result = true;
            if (enemyKill || !LocalLaser_Patch.Enable || factory != ownerFactory || !laserTargets.ContainsValue(id)) return false;
            if (id <= 0 || id >= factory.vegePool.Length || factory.vegePool[id].id != id) return false;
            ref VegeData veg = ref factory.vegePool[id];
            VegeProto proto = LDB.veges.Select(veg.protoId);
            if (proto != null) { VFEffectEmitter.Emit(proto.MiningEffect, veg.pos, veg.rot); if (LocalLaser_Patch.EnableDestructionSFX) VFAudio.Create(proto.MiningAudio, null, veg.pos); if (LocalLaser_Patch.EnableLoot) LocalLaser_Patch.GetVegLoot(factory, ref veg, proto); }
            factory.gameData.mainPlayer.vegetableCollection.AddVegeToPlayer(veg.protoId); factory.RemoveVegeWithComponents(id); __result = false; return false; }

        static int StartLaser(PlanetFactory factory, int vegeId, Vector3 beginPos)
        {
            ownerSkillSystem = GameMain.data.spaceSector.skillSystem; ref LocalLaserContinuous laser = ref ownerSkillSystem.localLaserContinuous.Add();
            ref VegeData veg = ref factory.vegePool[vegeId];
            laser.Start(); laser.astroId = factory.planetId; laser.hitIndex = 4;
            // The beam runs from the plant, lifted along its surface normal by half its rough
            // model height, to the mecha's cast point.
            laser.beginPos = veg.pos + veg.pos.normalized * SkillSystem.RoughHeightByModelIndex[veg.modelIndex] * 0.5f; laser.endPos = beginPos;
            laser.target.type = ETargetType.Vegetable; laser.target.id = vegeId;
            int hpMax = SkillSystem.HpMaxByModelIndex[veg.modelIndex], recover = SkillSystem.HpRecoverByModelIndex[veg.modelIndex];
            // Damage per tick is hpMax / tickToClear in integer division, plus recovery, plus 1.
            // Example: hpMax 300, tickToClear 60 and recover 2 give 5 + 2 + 1 = 8.
            laser.damage = hpMax / LocalLaser_Patch.tickToClear + recover + 1; laser.damageScale = 1f; laser.mask = ETargetTypeMask.All;
            ref SkillSFXHolder sfx = ref ownerSkillSystem.audio.AddPlanetAudio(123, 0f, laser.astroId, laser.beginPos, 0); laser.sfxId = sfx.id;
            laserTargets[laser.id] = vegeId;
            return laser.id;
        }

        static bool ContinueLaser(PlanetFactory factory, int laserId, Vector3 beginPos, Mecha mecha)
        {
            if (ownerSkillSystem == null || factory != ownerFactory) return false;
            var laserPool = ownerSkillSystem.localLaserContinuous;
            var pool = laserPool?.buffer;
            if (pool == null || laserId <= 0 || laserId >= laserPool.cursor || laserId >= pool.Length) return false;
            ref LocalLaserContinuous laser = ref pool[laserId];
            // The laser continues only while its slot keeps this id, a vegetable target equal to
            // the cached plant, and this planet. On any mismatch it is dropped without calling
            // Stop, because the slot may now belong to another laser.
            if (!laserTargets.TryGetValue(laserId, out int cachedTarget) || laser.id != laserId || laser.target.type != ETargetType.Vegetable || laser.target.id != cachedTarget || laser.astroId != factory.planetId) return false;
            laser.endPos = beginPos;
            if (cachedTarget <= 0 || cachedTarget >= factory.vegePool.Length) { laser.Stop(ownerSkillSystem); return false; }
            ref VegeData veg = ref factory.vegePool[cachedTarget];
            if (veg.id == 0) { laser.Stop(ownerSkillSystem); return false; }
            laser.beginPos = veg.pos + veg.pos.normalized * SkillSystem.RoughHeightByModelIndex[veg.modelIndex] * 0.5f;
            // Comparing squared distances avoids a square root. With Range 20, a plant more than
            // 400 squared units from the mecha stops the laser.
            if (Vector3.SqrMagnitude(veg.pos - beginPos) > LocalLaser_Patch.Range * LocalLaser_Patch.Range) { laser.Stop(ownerSkillSystem); return false; }
            double useEnergy; float energyRate;
            // The mecha pays MiningPower energy each tick, and the returned rate becomes
            // damageScale, so low energy lowers the damage.
            mecha.QueryEnergy(LocalLaser_Patch.MiningPower, out useEnergy, out energyRate);
            mecha.coreEnergy -= useEnergy; mecha.MarkEnergyChange(5, -useEnergy); laser.damageScale = energyRate;
            return true;
        }

        static int ClosestPlant(PlanetFactory factory, Vector3 centerPos, float range)
        {
            // best starts at the range squared, so only plants strictly inside the range can win.
            int result = 0; VegeData[] vege = factory.vegePool; float best = range * range;
            // The active buckets are cleared before and after the search, so the shared hash
            // system's bucket list starts and ends empty.
            HashSystem hash = factory.hashSystemStatic; hash.ClearActiveBuckets();
            int[] pool = hash.hashPool, offset = hash.bucketOffsets, cursor = hash.bucketCursors;
            hash.GetBucketIdxesInArea(centerPos, range);
            int[] active = hash.activeBuckets;
            for (int a = 0; a < hash.activeBucketsCount; a++)
            {
                int bucket = active[a];
                for (int k = offset[bucket] + cursor[bucket], i = offset[bucket]; i < k; i++)
                {
                    int raw = pool[i];
                    // Each entry keeps a type in its top bits and an id in the low 28 bits. Only
                    // type 1 entries are read as vegePool ids.
                    if (raw == 0 || raw >> 28 != 1) continue;
                    int id = raw & ((1 << 28) - 1);
                    if (id <= 0 || id >= vege.Length || laserTargets.ContainsValue(id)) continue;
                    // Proto 9999 is skipped unless SpaceCapsule is on. With DropOnly, plants whose
                    // proto lists no MiningItem are skipped as well.
                    ref VegeData v = ref vege[id]; if (v.id != id || (v.protoId == 9999 && !LocalLaser_Patch.SpaceCapsule)) continue;
                    VegeProto proto = LDB.veges.Select(v.protoId);
                    if (proto == null || (LocalLaser_Patch.DropOnly && (proto.MiningItem == null || proto.MiningItem.Length == 0))) continue;
                    float sqr = Vector3.SqrMagnitude(v.pos - centerPos);
                    if (sqr < best) { result = id; best = sqr; }
                }
            }
            hash.ClearActiveBuckets(); return result;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(UI_Patch), nameof(UI_Patch.UpdateButtonStatus))]
        static bool NoButton()
        {
            // The original UpdateButtonStatus runs only when enableButton exists.
            return UI_Patch.enableButton != null;
        }
    }
}
