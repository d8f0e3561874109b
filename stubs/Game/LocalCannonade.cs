// Stand-in for the game's LocalCannonade (Assembly-CSharp): a shell falling on a planet point; it covers distance at speed (m/s) and then blasts the enemies around targetPos.
using UnityEngine;

public struct LocalCannonade
{
    public int id;
    public int astroId;
    public int hitIndex;
    public int minorHitIndex;
    public SkillTargetLocal caster;
    public Vector3 targetPos;
    public float distance;
    public float speed;
    public int damage;
    public float blastRadius0;
    public float blastRadius1;
    public float blastFalloff;
    public ETargetTypeMask mask;
    public int life;
}
