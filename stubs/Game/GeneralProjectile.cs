// Stand-in for the game's GeneralProjectile (Assembly-CSharp): a projectile in universe space that the skill system moves each tick until it reaches its target.
using UnityEngine;

public struct GeneralProjectile
{
    public int id;
    public int astroId;
    public int hitIndex;
    public VectorLF3 uPos;
    public Vector3 uVel;
    public Vector3 uVelObj;
    public SkillTarget target;
    public SkillTarget caster;
    public int damage;
    public float damageRange;
    public float damageFalloff;
    public ETargetTypeMask mask;
    public int life;
    public int lifemax;
    public int damageIncoming;
    public int targetCombatStatId;
}
