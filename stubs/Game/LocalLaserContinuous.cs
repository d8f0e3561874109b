// Stand-in for the game's LocalLaserContinuous (Assembly-CSharp): a continuous laser beam on a planet; Stop fades it out and the skill system's tick then drops it.
using UnityEngine;

public struct LocalLaserContinuous
{
    public int id;
    public int astroId;
    public int hitIndex;
    public Vector3 beginPos;
    public Vector3 endPos;
    public Vector3 finalPos;
    public int damage;
    public float damageScale;
    public ETargetTypeMask mask;
    public SkillTargetLocal target;
    public SkillTargetLocal caster;
    public float fade;

    public void Start()
    {
        fade = 1f;
    }

    public void Stop(SkillSystem skillSystem)
    {
        fade = -1f;
    }
}
