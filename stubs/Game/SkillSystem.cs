// Stand-in for the game's SkillSystem, SkillTarget(Local), ETargetType(Mask) and CombatStat (Assembly-CSharp): combat stats, damage calls,
// and the laser / plasma / cannonade pools that its GameTick moves on (projectiles reach their target on a later tick and deal their damage then).
using System;
using UnityEngine;

// Entities (buildings) are ETargetType.None.
public enum ETargetType { None = 0, Enemy = 4 }

// One bit per target type: bit (1 << ETargetType).
[Flags]
public enum ETargetTypeMask { None = 0, Enemy = 1 << 4 }

public struct SkillTarget
{
    public ETargetType type;
    public int id;
    public int astroId;
}

public struct SkillTargetLocal
{
    public ETargetType type;
    public int id;
}

public struct CombatStat
{
    public int id;
    public int astroId;
    public ETargetType objectType;
    public int objectId;
    public int hp;
    public int hpMax;
    public int hpIncoming;
}

public class SkillSystem
{
    public static float[] RoughRadiusByModelIndex;
    public static float[] RoughWidthByModelIndex;
    public static float[] RoughHeightByModelIndex;
    public static float[] BarWidthByModelIndex;
    public static float[] BarHeightByModelIndex;

    public SpaceSector sector;
    public DataPool<CombatStat> combatStats = new DataPool<CombatStat>();
    public DataPoolRenderer<LocalLaserContinuous> turretLaserContinuous = new DataPoolRenderer<LocalLaserContinuous>();
    public DataPoolRenderer<GeneralProjectile> turretPlasmas = new DataPoolRenderer<GeneralProjectile>();
    public DataPoolRenderer<LocalCannonade> mechaLocalCannonades = new DataPoolRenderer<LocalCannonade>();

    public SkillSystem(SpaceSector _sector)
    {
        sector = _sector;
    }

    // One logic tick (1/60 s): stopped lasers go away, plasma shots fly and hit, cannonade shells fall and blast.
    public void GameTick(long time)
    {
        LocalLaserContinuous[] lasers = turretLaserContinuous.buffer;
        for (int i = 1; i < turretLaserContinuous.cursor; i++)
            if (lasers[i].id == i && lasers[i].fade < 0f) turretLaserContinuous.Remove(i);

        for (int i = 1; i < turretPlasmas.cursor; i++)
        {
            ref GeneralProjectile p = ref turretPlasmas.buffer[i];
            if (p.id != i) continue;
            VectorLF3 targetPos = default(VectorLF3);
            Vector3 targetVel = default(Vector3);
            bool alive = GetObjectUPositionAndVelocity(ref p.target, ref targetPos, ref targetVel);
            VectorLF3 step = (VectorLF3)p.uVel * (1.0 / 60.0);
            if (alive && (targetPos - p.uPos).magnitude <= step.magnitude + 0.5)
            {
                UndoIncoming(p.targetCombatStatId, p.damageIncoming);
                SkillTarget target = p.target;
                SkillTarget caster = p.caster;
                int damage = p.damage;
                turretPlasmas.Remove(i);
                DamageObject(damage, 1, ref target, ref caster);
                continue;
            }
            p.uPos = p.uPos + step;
            p.life--;
            if (p.life <= 0)
            {
                UndoIncoming(p.targetCombatStatId, p.damageIncoming);
                turretPlasmas.Remove(i);
            }
        }

        for (int i = 1; i < mechaLocalCannonades.cursor; i++)
        {
            ref LocalCannonade c = ref mechaLocalCannonades.buffer[i];
            if (c.id != i) continue;
            c.distance -= c.speed / 60f;
            if (c.distance > 0f) continue;
            LocalCannonade shell = c;
            mechaLocalCannonades.Remove(i);
            Blast(ref shell);
        }
    }

    private void Blast(ref LocalCannonade c)
    {
        PlanetFactory factory = FactoryOf(c.astroId);
        if (factory == null || factory.enemyPool == null || (c.mask & ETargetTypeMask.Enemy) == 0) return;
        float r0 = c.blastRadius0, r1 = Mathf.Max(c.blastRadius0, c.blastRadius1);
        int end = Mathf.Min(factory.enemyCursor, factory.enemyPool.Length);
        for (int e = 1; e < end; e++)
        {
            if (factory.enemyPool[e].id != e || factory.enemyPool[e].isInvincible) continue;
            float d = ((Vector3)factory.enemyPool[e].pos - c.targetPos).magnitude;
            if (d > r1) continue;
            float k = d <= r0 || r1 <= r0 ? 1f : Mathf.Pow(1f - (d - r0) / (r1 - r0), c.blastFalloff);
            int dmg = Mathf.RoundToInt(c.damage * k);
            if (dmg > 0) Damage(factory, ETargetType.Enemy, e, dmg);
        }
    }

    public void DamageGroundObjectByLocalCaster(PlanetFactory factory, int damage, int slice, ref SkillTargetLocal target, ref SkillTargetLocal caster)
    {
        if (factory == null || damage <= 0) return;
        Damage(factory, target.type, target.id, damage);
    }

    public void DamageObject(int damage, int slice, ref SkillTarget target, ref SkillTarget caster)
    {
        if (damage <= 0) return;
        PlanetFactory factory = FactoryOf(target.astroId);
        if (factory != null) Damage(factory, target.type, target.id, damage);
        else if (target.type == ETargetType.Enemy) Damage(null, ETargetType.Enemy, target.id, damage);
    }

    public int CalculateDamageIncoming(ref SkillTarget target, int damage, int slice)
    {
        return damage;
    }

    // Adds value to the target's expected hp change; returns its combat stat id (0 when the target is gone).
    public int AddCombatStatHPIncoming(ref SkillTarget target, int value)
    {
        PlanetFactory factory = FactoryOf(target.astroId);
        int sid = StatOf(factory, target.type, target.id);
        if (sid > 0) combatStats.buffer[sid].hpIncoming += value;
        return sid;
    }

    public bool GetObjectUPositionAndVelocity(ref SkillTarget target, ref VectorLF3 uPos, ref Vector3 uVel)
    {
        PlanetFactory factory = FactoryOf(target.astroId);
        int id = target.id;
        if (factory != null)
        {
            Vector3 local;
            if (target.type == ETargetType.Enemy)
            {
                if (factory.enemyPool == null || id <= 0 || id >= factory.enemyPool.Length || factory.enemyPool[id].id != id) return false;
                local = (Vector3)factory.enemyPool[id].pos;
            }
            else
            {
                if (factory.entityPool == null || id <= 0 || id >= factory.entityPool.Length || factory.entityPool[id].id != id) return false;
                local = factory.entityPool[id].pos;
            }
            VectorLF3 lpos = local;
            if (sector == null) { uPos = lpos; uVel = Vector3.zero; return true; }
            sector.TransformFromAstro_ref(target.astroId, ref uPos, ref lpos);
            AstroData astro = sector.AstroById(target.astroId);
            astro.VelocityU(ref local, ref uVel);
            return true;
        }
        if (target.type != ETargetType.Enemy || sector == null || sector.enemyPool == null) return false;
        if (id <= 0 || id >= sector.enemyPool.Length || sector.enemyPool[id].id != id) return false;
        VectorLF3 epos = sector.enemyPool[id].pos;
        sector.TransformFromAstro_ref(sector.enemyPool[id].astroId, ref uPos, ref epos);
        uVel = Vector3.zero;
        return true;
    }

    // The loaded factory whose planet has this astro id (null for space).
    private static PlanetFactory FactoryOf(int astroId)
    {
        GameData data = GameMain.data;
        if (data == null || data.factories == null || astroId <= 0) return null;
        int n = Math.Min(data.factoryCount, data.factories.Length);
        for (int i = 0; i < n; i++)
        {
            PlanetFactory f = data.factories[i];
            if (f != null && f.planet != null && f.planet.astroId == astroId) return f;
        }
        return null;
    }

    private void UndoIncoming(int sid, int damageIncoming)
    {
        if (sid > 0 && sid < combatStats.cursor && combatStats.buffer[sid].id == sid) combatStats.buffer[sid].hpIncoming += damageIncoming;
    }

    private static int HpOfModel(int modelIndex)
    {
        ModelProto model = LDB.models != null ? LDB.models.Select(modelIndex) : null;
        return model != null && model.HpMax > 0 ? model.HpMax : 1;
    }

    // The target's combat stat id, made (full hp from its model) on first need; 0 when the target is not there.
    // factory null: a space enemy of the sector.
    private int StatOf(PlanetFactory factory, ETargetType type, int id)
    {
        if (id <= 0) return 0;
        int sid, modelIndex, astroId;
        if (factory == null)
        {
            if (type != ETargetType.Enemy || sector == null || sector.enemyPool == null || id >= sector.enemyPool.Length || sector.enemyPool[id].id != id) return 0;
            sid = sector.enemyPool[id].combatStatId;
            modelIndex = sector.enemyPool[id].modelIndex;
            astroId = sector.enemyPool[id].astroId;
        }
        else if (type == ETargetType.Enemy)
        {
            if (factory.enemyPool == null || id >= factory.enemyPool.Length || factory.enemyPool[id].id != id) return 0;
            sid = factory.enemyPool[id].combatStatId;
            modelIndex = factory.enemyPool[id].modelIndex;
            astroId = factory.planet != null ? factory.planet.astroId : 0;
        }
        else
        {
            if (factory.entityPool == null || id >= factory.entityPool.Length || factory.entityPool[id].id != id) return 0;
            sid = factory.entityPool[id].combatStatId;
            modelIndex = factory.entityPool[id].modelIndex;
            astroId = factory.planet != null ? factory.planet.astroId : 0;
        }
        if (sid > 0 && sid < combatStats.cursor && combatStats.buffer[sid].id == sid) return sid;
        ref CombatStat cs = ref combatStats.Add();
        cs.astroId = astroId;
        cs.objectType = type;
        cs.objectId = id;
        cs.hpMax = HpOfModel(modelIndex);
        cs.hp = cs.hpMax;
        sid = cs.id;
        if (factory == null) sector.enemyPool[id].combatStatId = sid;
        else if (type == ETargetType.Enemy) factory.enemyPool[id].combatStatId = sid;
        else factory.entityPool[id].combatStatId = sid;
        return sid;
    }

    // Lowers the target's hp; at 0 an enemy is removed, an entity goes through factory.KillEntityFinally.
    private void Damage(PlanetFactory factory, ETargetType type, int id, int damage)
    {
        int sid = StatOf(factory, type, id);
        if (sid <= 0) return;
        combatStats.buffer[sid].hp -= damage;
        if (combatStats.buffer[sid].hp > 0) return;
        combatStats.buffer[sid].hp = 0;
        if (factory == null)
        {
            sector.enemyPool[id] = default(EnemyData);
            combatStats.Remove(sid);
        }
        else if (type == ETargetType.Enemy)
        {
            int unitId = factory.enemyPool[id].unitId;
            if (unitId > 0 && factory.enemySystem != null && factory.enemySystem.units != null) factory.enemySystem.units.Remove(unitId);
            factory.enemyPool[id] = default(EnemyData);
            combatStats.Remove(sid);
        }
        else
        {
            factory.KillEntityFinally(id, ref combatStats.buffer[sid]);
            if (factory.entityPool[id].id != id) combatStats.Remove(sid);
        }
    }
}
