// Stand-in for the game's skill system (Assembly-CSharp): the mecha's continuous lasers and their sounds.
using UnityEngine;

/// <summary>
/// Continuous mecha lasers and their planet sound holders sit in pools on SkillSystem; Stop removes
/// the laser's sound by its sfxId, then frees the laser's own slot by id.
/// </summary>
[System.Flags]
public enum ETargetTypeMask { None = 0, Vegetable = 1, Vein = 2, Enemy = 4, Craft = 8, All = 15 }

public struct LocalLaserContinuous : IPoolNode
{
    public int id, astroId, hitIndex, damage, sfxId, life;
    public Vector3 beginPos, endPos;
    public SkillTarget target;
    public float damageScale;
    public ETargetTypeMask mask;

    public int GetId() => id;
    public void SetId(int value) { id = value; }

    public void Start() { life = 1; }

    /// <summary>Ends the laser: its sound and its pool slot are freed.</summary>
    public void Stop(SkillSystem skillSystem)
    {
        skillSystem.audio.RemovePlanetAudio(sfxId);
        skillSystem.localLaserContinuous.Remove(id);
    }
}

public struct SkillSFXHolder : IPoolNode
{
    public int id, protoId, astroId;
    public Vector3 pos;
    public int GetId() => id;
    public void SetId(int value) { id = value; }
}

public class SkillAudio
{
    public DataPool<SkillSFXHolder> planetAudios = new DataPool<SkillSFXHolder>();

    public ref SkillSFXHolder AddPlanetAudio(int protoId, float volume, int astroId, Vector3 pos, int flags)
    {
        ref SkillSFXHolder sfx = ref planetAudios.Add();
        sfx.protoId = protoId;
        sfx.astroId = astroId;
        sfx.pos = pos;
        return ref sfx;
    }

    public void RemovePlanetAudio(int id) { planetAudios.Remove(id); }
}

public class SkillSystem
{
    public static float[] RoughHeightByModelIndex = new float[64];
    public static int[] HpMaxByModelIndex = new int[64];
    public static int[] HpRecoverByModelIndex = new int[64];

    public DataPool<LocalLaserContinuous> localLaserContinuous = new DataPool<LocalLaserContinuous>();
    public SkillAudio audio = new SkillAudio();
}

public class PlayerAction_Mine
{
    public Player player;
}
