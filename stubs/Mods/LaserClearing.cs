// Stand-in for the LaserClearing add-on (not served): its plug-in, settings, per-tick laser logic and
// its own hook on the game's KillVegeFinally, applied in Awake as in the game.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LaserClearing
{
    [BepInPlugin("starfi5h.plugin.LaserClearing", "LaserClearing", "1.0.8")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            new Harmony("starfi5h.plugin.LaserClearing").Patch(AccessTools.Method(typeof(PlanetFactory), nameof(PlanetFactory.KillVegeFinally)),
                prefix: new HarmonyMethod(typeof(LocalLaser_Patch), nameof(LocalLaser_Patch.KillVegeFinally_Prefix)));
        }
    }

    public static class LocalLaser_Patch
    {
        public static bool Enable = true, SpaceCapsule, DropOnly, EnableLoot = true, EnableDestructionSFX = true;
        public static int maxLaserCount = 3, checkIntervalTick = 10, tickToClear = 60;
        public static float Range = 20f;
        public static double MiningPower = 60000;

        /// <summary>Runs after the player's mining tick: aims a laser at each plant in range.</summary>
        public static void GameTick(PlayerAction_Mine __instance)
        {
            if (!Enable || __instance.player.factory == null) return;
            PlanetFactory factory = __instance.player.factory;
            SkillSystem skills = GameMain.data.spaceSector.skillSystem;
            for (int id = 1; id < factory.vegeCursor && skills.localLaserContinuous.count < maxLaserCount; id++)
            {
                if (factory.vegePool[id].id != id || Vector3.SqrMagnitude(factory.vegePool[id].pos - __instance.player.mecha.skillCastRightL) > Range * Range) continue;
                ref LocalLaserContinuous laser = ref skills.localLaserContinuous.Add();
                laser.Start();
                laser.astroId = factory.planetId;
                laser.target = new SkillTarget { type = ETargetType.Vegetable, id = id };
            }
        }

        /// <summary>There is room when the package has an empty slot.</summary>
        public static bool CheckPlayerInventorySpace()
        {
            StorageComponent package = GameMain.mainPlayer.package;
            for (int i = 0; i < package.size; i++) if (package.grids[i].itemId == 0) return true;
            return false;
        }

        public static void ClearAll()
        {
            SkillSystem skills = GameMain.data.spaceSector.skillSystem;
            for (int id = 1; id < skills.localLaserContinuous.cursor; id++)
                if (skills.localLaserContinuous.buffer[id].id == id && skills.localLaserContinuous.buffer[id].target.type == ETargetType.Vegetable)
                    skills.localLaserContinuous.buffer[id].Stop(skills);
        }

        /// <summary>The add-on's prefix on the game's KillVegeFinally: a plant it cleared is collected by the player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool KillVegeFinally_Prefix(PlanetFactory __instance, int id)
        {
            if (!Enable) return true;
            __instance.gameData.mainPlayer.vegetableCollection.AddVegeToPlayer(__instance.vegePool[id].protoId);
            __instance.RemoveVegeWithComponents(id);
            return false;
        }

        /// <summary>Puts the plant's mining items into the player's package.</summary>
        public static void GetVegLoot(PlanetFactory factory, ref VegeData vege, VegeProto proto)
        {
            for (int i = 0; i < proto.MiningItem.Length; i++)
                factory.gameData.mainPlayer.package.AddItem(proto.MiningItem[i], proto.MiningCount.Length > i ? proto.MiningCount[i] : 1, 0);
        }
    }

    public static class UI_Patch
    {
        public enum ButtonStatus { Success, Fail }

        public static UnityEngine.UI.Button enableButton;
        public static ButtonStatus status;

        public static void UpdateButtonStatus(ButtonStatus newStatus) { status = newStatus; enableButton.gameObject.SetActive(true); }
    }
}
