/*
 * Drives LaserClearing's tick, clear-all and kill hooks against a small world. The constructor
 * builds one planet with three vegetation protos, puts the laser's cast point at zero and sets the
 * add-on's static switches. Dispose clears the add-on's lasers and restores those switches and the
 * game tick, because every test shares them. Plant adds vegetation on the x axis, Tick runs the
 * add-on's GameTick once per game tick, and Targets and LaserOn read the skill system's
 * continuous-laser pool to see which plants are being cut.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LaserClearing;
using UnityEngine;
using Xunit;

namespace ModsPatch.Tests
{
    /// <summary>LaserClearing's tick, clear-all and kill handling as the fix takes them over.</summary>
    public class LaserClearingTests : IDisposable
    {
        readonly GameData data;
        readonly PlanetFactory f;
        readonly PlayerAction_Mine action;
        /// <summary>
        /// The static switches and game tick as they were before the test, put back in Dispose.
        /// </summary>
        readonly (bool, bool, bool, bool, bool, long) saved = (LocalLaser_Patch.Enable, LocalLaser_Patch.SpaceCapsule,
            LocalLaser_Patch.DropOnly, LocalLaser_Patch.EnableLoot, LocalLaser_Patch.EnableDestructionSFX, GameMain.gameTick);

        /// <summary>
        /// The cast point is the origin, so a removed (zeroed) plant stays in Range. Proto 1 drops item
        /// 1101, proto 2 drops nothing, 9999 is a space capsule.
        /// </summary>
        public LaserClearingTests()
        {
            data = World.New();
            // Drops any lasers and targets that an earlier test left in the add-on's static state.
            LocalLaser_Patch.ClearAll();
            f = data.factories[0];
            LDB.veges.dataArray = new[]
            {
                new VegeProto { ID = 1, MiningEffect = 7, MiningAudio = 8, MiningItem = new[] { 1101 }, MiningCount = new[] { 2 } },
                new VegeProto { ID = 2 }, new VegeProto { ID = 9999, MiningItem = new[] { 1 } },
            };
            data.mainPlayer.mecha.skillCastRightL = new Vector3(0, 0, 0);
            // Gives enough core energy that no test runs out; the first test checks that it falls
            // by MiningPower per laser per tick.
            data.mainPlayer.mecha.coreEnergy = 1e7;
            action = new PlayerAction_Mine { player = data.mainPlayer };
            LocalLaser_Patch.Enable = LocalLaser_Patch.EnableLoot = LocalLaser_Patch.EnableDestructionSFX = true;
            LocalLaser_Patch.SpaceCapsule = LocalLaser_Patch.DropOnly = false;
            // The recorders are shared, so they are emptied before each test counts effects and
            // sounds.
            VFEffectEmitter.Emitted.Clear();
            VFAudio.Played.Clear();
        }

        public void Dispose()
        {
            LocalLaser_Patch.ClearAll();
            (LocalLaser_Patch.Enable, LocalLaser_Patch.SpaceCapsule, LocalLaser_Patch.DropOnly, LocalLaser_Patch.EnableLoot,
                LocalLaser_Patch.EnableDestructionSFX, GameMain.gameTick) = saved;
            // Leaves no button behind, so the button-status test starts without one.
            UI_Patch.enableButton = null;
        }

        int Plant(short proto, float x) => f.AddVegeData(new VegeData { protoId = proto, pos = new Vector3(x, 0, 0) });

        DataPool<LocalLaserContinuous> Pool => data.spaceSector.skillSystem.localLaserContinuous;

        /// <summary>Runs the add-on's tick for game ticks from..to-1.</summary>
        void Tick(long from, long to)
        {
            // Sets GameMain.gameTick before each call, so the add-on sees the ticks in order; tick
            // "to" itself is not run.
            for (GameMain.gameTick = from; GameMain.gameTick < to; GameMain.gameTick++) LocalLaser_Patch.GameTick(action);
        }

        /// <summary>The plants that live lasers aim at, in plant id order.</summary>
        int[] Targets() => Enumerable.Range(1, Pool.cursor - 1).Where(i => Pool.buffer[i].id == i)
            .Select(i => Pool.buffer[i].target.id).OrderBy(t => t).ToArray();

        /// <summary>
        /// A pool slot counts as live only while its id equals its index. Single throws unless
        /// exactly one live laser aims at the plant.
        /// </summary>
        int LaserOn(int plant) => Enumerable.Range(1, Pool.cursor - 1).Single(i => Pool.buffer[i].id == i && Pool.buffer[i].target.id == plant);

        [Fact]
        public void TickStartsOneLaserPerIntervalOnTheClosestPlantAndKeepsItWhileValid()
        {
            LocalLaser_Patch.DropOnly = true;
            // The capsule (9999) and bare proto 2 are nearest but are skipped while SpaceCapsule
            // is off and DropOnly is on, which makes a at 5 the closest plant.
            int capsule = Plant(9999, 1), bare = Plant(2, 3), a = Plant(1, 5), g = Plant(1, 8), b = Plant(1, 12), h = Plant(1, 15);
            Plant(1, 25);
            // Ticks 0 to 9 start one laser, on a, and it costs MiningPower on each of the 10
            // ticks.
            Tick(0, 10);
            Assert.Equal(new[] { a }, Targets());
            Assert.Equal(1e7 - 10 * LocalLaser_Patch.MiningPower, data.mainPlayer.mecha.coreEnergy);
            // Ticks 10 to 30 add one laser each at 10, 20 and 30, always on the closest plant not
            // yet targeted: g, then b, leaving h for later.
            Tick(10, 31);
            Assert.Equal(new[] { a, g, b }, Targets());

            f.vegePool[g].pos = new Vector3(-9, 0, 0);
            f.vegePool[a].pos = new Vector3(30, 0, 0);
            f.RemoveVegeWithComponents(b);
            // After g moves to -9, a moves out to 30 and b is removed, one tick keeps only g's
            // laser and moves its beginPos to g's new x.
            Tick(31, 32);
            Assert.Equal(-9, Pool.buffer[LaserOn(g)].beginPos.x);
            Assert.Equal(new[] { g }, Targets());
            Tick(32, 41);
            // Tick 40 starts the next laser on h, the closest untargeted plant.
            Assert.Equal(new[] { g, h }, Targets());

            f.RemoveVegeWithComponents(g);
            LocalLaser_Patch.SpaceCapsule = true;
            LocalLaser_Patch.DropOnly = false;
            // With g gone and both switches flipped, ticks 50 and 60 start lasers on the capsule
            // at 1 and the bare plant at 3, both closer than the plant at 25.
            Tick(50, 51);
            Tick(60, 61);
            Assert.Equal(new[] { capsule, bare, h }, Targets());
        }

        [Fact]
        public void ANewLaserGivenTheIdOfOneTheGameEndedIsPaidForOnce()
        {
            int a = Plant(1, 5);
            Plant(1, 6);
            // Tick 0 starts a laser on a, the closest plant.
            Tick(0, 1);
            // The game ends the laser on the dead plant; the next laser gets its freed slot.
            f.RemoveVegeWithComponents(a);
            Pool.Remove(LaserOn(a));
            double energy = data.mainPlayer.mecha.coreEnergy;
            Tick(10, 11);
            // At tick 10 only the laser on the plant at 6, which reuses the freed slot, is
            // charged, and only once.
            Assert.Equal(energy - LocalLaser_Patch.MiningPower, data.mainPlayer.mecha.coreEnergy);
        }

        [Theory]
        [InlineData("planet")]
        [InlineData("full")]
        [InlineData("none")]
        public void ClearAllStopsOnlySlotsThatStillHoldItsLasers(string cause)
        {
            UI_Patch.enableButton = new UnityEngine.UI.Button();
            int a = Plant(1, 5), b = Plant(1, 8);
            Tick(0, 11);
            int laserA = LaserOn(a);
            // Another laser takes a's slot after the game ended a's laser.
            Pool.Remove(laserA);
            ref LocalLaserContinuous other = ref Pool.Add();
            other.astroId = f.planetId;
            other.target = new SkillTarget { type = ETargetType.Vegetable, id = 99 };
            // Pool.Add hands out the freed id, so the slot that held a's laser now holds a laser
            // the add-on did not start.
            Assert.Equal(laserA, other.id);

            StorageComponent package = data.mainPlayer.package;
            // Each cause is one reason to stop all lasers: the player is on another planet, every
            // package grid is taken, or there is no factory at all.
            if (cause == "planet") data.mainPlayer.factory = new PlanetFactory(data, new PlanetData { id = 102 }, 1);
            if (cause == "full") for (int i = 0; i < package.size; i++) World.Put(package, i, 1101, 1);
            if (cause == "none") data.mainPlayer.factory = null;
            Assert.Equal(UI_Patch.ButtonStatus.Success, UI_Patch.status);
            Tick(11, 12);
            // Tick 11 stops the add-on's laser on b but keeps the foreign laser on 99 in a's old
            // slot.
            Assert.Equal(new[] { 99 }, Targets());
            // Only the full package reports Fail on the button.
            if (cause == "full") Assert.Equal(UI_Patch.ButtonStatus.Fail, UI_Patch.status);

            // Its lasers and targets are forgotten: a, whose laser the game ended, is the closest plant again.
            data.mainPlayer.factory = f;
            package.grids[0].itemId = 0;
            // Back on the planet with one free grid, tick 20 starts a laser on a again, and 99
            // stays.
            Tick(20, 21);
            Assert.Equal(new[] { a, 99 }, Targets());
        }

        [Fact]
        public void PlayerKillOfATargetedPlantIsCollectedAndOthersAreLeftToTheGame()
        {
            int enemyKilled = Plant(1, 5), killed = Plant(1, 6), quiet = Plant(1, 7), untargeted = Plant(1, 30);
            // Ticks 0, 10 and 20 put lasers on the plants at 5, 6 and 7; the plant at 30 gets
            // none.
            Tick(0, 21);
            var byEnemy = new CombatStat { lastCaster = new SkillTarget { type = ETargetType.Enemy } };
            var byPlayer = new CombatStat { lastCaster = new SkillTarget { type = ETargetType.Player } };
            Dictionary<int, int> collection = data.mainPlayer.vegetableCollection.playerVegeDict;
            StorageComponent package = data.mainPlayer.package;

            // A kill by an enemy removes the plant with no loot, no collection entry and no
            // effect.
            f.KillVegeFinally(enemyKilled, ref byEnemy);
            Assert.Equal(0, f.vegePool[enemyKilled].id);
            Assert.Empty(collection);
            Assert.Empty(VFEffectEmitter.Emitted);

            // A player kill of a targeted plant plays effect 7 and sound 8 from proto 1, puts its
            // two 1101 items in the first grid and credits one proto-1 plant.
            f.KillVegeFinally(killed, ref byPlayer);
            Assert.Equal(0, f.vegePool[killed].id);
            Assert.Equal(new[] { 7 }, VFEffectEmitter.Emitted);
            Assert.Equal(new[] { 8 }, VFAudio.Played);
            Assert.Equal((1101, 2), (package.grids[0].itemId, package.grids[0].count));
            Assert.Equal(1, collection[1]);

            // The add-on's hook as the game's kill calls it next (the caster was the player).
            LocalLaser_Patch.EnableLoot = LocalLaser_Patch.EnableDestructionSFX = false;
            // The prefix returns false and so takes over the game's kill. With loot and sound off
            // the plant is still removed, the effect still plays and the collection still counts
            // it.
            Assert.False(LocalLaser_Patch.KillVegeFinally_Prefix(f, quiet));
            Assert.Equal(0, f.vegePool[quiet].id);
            Assert.Equal(new[] { 7, 7 }, VFEffectEmitter.Emitted);
            Assert.Equal(new[] { 8 }, VFAudio.Played);
            Assert.Equal(2, package.grids[0].count);
            Assert.Equal(2, collection[1]);

            // For a plant that no laser aims at, the prefix returns true and leaves the kill to
            // the game.
            Assert.True(LocalLaser_Patch.KillVegeFinally_Prefix(f, untargeted));
            Assert.Equal(untargeted, f.vegePool[untargeted].id);
            Assert.Equal(2, collection[1]);
        }

        [Fact]
        public void ButtonStatusIsUpdatedOnlyWhenTheButtonExists()
        {
            // With no button the update is ignored, and the old Fail stays.
            UI_Patch.status = UI_Patch.ButtonStatus.Fail;
            UI_Patch.UpdateButtonStatus(UI_Patch.ButtonStatus.Success);
            Assert.Equal(UI_Patch.ButtonStatus.Fail, UI_Patch.status);

            UI_Patch.enableButton = new UnityEngine.UI.Button();
            UI_Patch.enableButton.gameObject.SetActive(false);
            // With a button, even a hidden one, the status changes and the button is shown.
            UI_Patch.UpdateButtonStatus(UI_Patch.ButtonStatus.Success);
            Assert.Equal(UI_Patch.ButtonStatus.Success, UI_Patch.status);
            Assert.True(UI_Patch.enableButton.gameObject.activeSelf);
        }
    }
}
