/*
 * Central table of fixed constants and run-time-adjustable settings for the LogisticsHub mod,
 * grouped by feature: ids, build and grid placement, model geometry, mining, berthing rings,
 * beams, drilling, storage, energy, purge, repair, EMP, docks, signals, turrets, fuel, shield,
 * tech, localization keys and recipe. The const members are inlined into any code that reads them
 * when that code is compiled, so changing one needs a rebuild of every user. The plain static
 * fields can be reassigned by any code at run time. BuildIndex, GridIndex and PurgeEnergyCost pick
 * a value from ModCompat flags each time they are read.
 */
using System;
using UnityEngine;

namespace LogisticsHub
{
    internal static class C
    {
        /// <summary>
        /// Identity strings; Name is a Chinese display string kept as written.
        /// </summary>
        public const string Guid    = "com.lanravo.logisticshub";
        public const string Name    = "空中采矿机物流运输站";
        public const string Version = "0.9.56";

        /// <summary>
        /// Fixed numeric ids; unlike BuildIndex and GridIndex they do not change with ModCompat
        /// flags.
        /// </summary>
        public const int ModelId  = 673;
        public const int ItemId   = 8100;
        public const int RecipeId = 320;

        // 建造栏号:原版 608, 兼容 OrbitalRing 时改用 611
        public const int BuildIndexVanilla      = 608;
        public const int BuildIndexOrbitalRing  = 611;
        /// <summary>
        /// Recomputed on every read, so it reflects whatever ModCompat.HasOrbitalRing reports at
        /// that moment: 611 when it is true, 608 otherwise.
        /// </summary>
        public static int BuildIndex
        {
            get { return ModCompat.HasOrbitalRing ? BuildIndexOrbitalRing : BuildIndexVanilla; }
        }
        // 建造栏页上限
        public const int BuildBarMaxPage = 9;

        // 格子号:原版 2801, 兼容 Genesis 时改用 2701, 兼容 OrbitalRing 时改用 2610
        public const int GridIndexVanilla   = 2801;
        public const int GridIndexGenesis   = 2701;
        public const int GridIndexOrbitalRing = 2610;
        /// <summary>
        /// OrbitalRing is checked before Genesis. Both present gives 2610, only Genesis gives 2701,
        /// neither gives 2801.
        /// </summary>
        public static int GridIndex
        {
            get { return ModCompat.HasOrbitalRing ? GridIndexOrbitalRing : (ModCompat.HasGenesis ? GridIndexGenesis : GridIndexVanilla); }
        }
        public const int  GridType  = 2;
        public const int  GridRows = 8;
        public const int  GridCols = 14;
        /// <summary>
        /// The safe area is one row smaller than the full grid (7 against 8) and has the same width
        /// of 14.
        /// </summary>
        public const int  GridSafeRows = 7;
        public const int  GridSafeCols = 14;

        public const float BaseRadius = 8.15f;
        public const float BuildHalf  = 7.9f;
        public const float BaseTop   = 4.05f;
        public const float Height    = 4.05f;

        // 建筑主体缩放:y ≤ 25 的部分不动
        public const float BodyY      = 50f;
        public const float BodyScale  = 1.18f;
        public const float TotalHeight = 91.3f;
        public const float PickCenterY = 70.06f;
        public const float PickHeight  = 47.199997f;
        public const float PickHalf    = 33.747997f;
        public const float SelectDistance = 90f;
        /// <summary>
        /// Points at or below y = 25 come back untouched in all three axes. Any point above it has
        /// x and z scaled too. For a point between 25 and BodyY the height moves down, not up: y =
        /// 30 becomes 50 + (30 - 50) * 1.18 = 26.4.
        /// </summary>
        public static Vector3 ScaleBody(Vector3 v)
        {
            if (v.y <= 25f) return v;
            // Above y = 25 the point is scaled by BodyScale around the height BodyY (50). Example:
            // (1, 60, 2) becomes (1.18, 61.8, 2.36).
            return new Vector3(v.x * BodyScale, BodyY + (v.y - BodyY) * BodyScale, v.z * BodyScale);
        }

        public const int   PortCount      = 12;
        public const float PortPoseRadius = 8.6f;
        public const float PortPoseY      = 0.2f;

        // 吸附采矿
        public const int   AdvMinerItemId      = 2301;
        public const int   MineBaseVeins       = 12;
        public const float MineMachineSpeed    = 3f;
        public const float MineMachinePowerMw  = 26.46f;
        public const int   MineCapMax          = 8192;
        public const bool  EnableGasCollect    = true;
        public const float GasCollectSpeed     = 10f;

        /// <summary>
        /// From here the settings are plain static fields, not const, so they hold run-time values
        /// that other code may overwrite. EnableSurfaceMining is switchable this way, while
        /// EnableGasCollect above is fixed at compile time.
        /// </summary>
        public static string BodyRenderMode      = "auto";
        public static bool  EnableSurfaceMining  = true;
        public static float MineRadius           = 40f;
        public static float MinePeriod           = 1f;
        public static float MineBaseVeinPerSec   = 1f;
        public static int   MineMachineBase      = 3;
        public static int   MineMachinePerTechLevel  = 1;
        public static bool  MinePerKindFull      = true;
        public static float KindPowerPercent     = 30f;

        // 停泊环
        public const float RingDeckY  = 28.9f;
        public const float RingOuterR = 28.2f;
        /// <summary>
        /// Parallel per-ring arrays, each with two entries. Index 0 and index 1 must describe the
        /// same ring across RingY, RingR, RingTube, RingBerths and ShipY. The readonly modifier
        /// only fixes the array reference; its elements can still be written.
        /// </summary>
        public static readonly float[] RingY      = { 79.028f, 70.768f };
        public static readonly float[] RingR      = { 29.499998f, 29.499998f };
        public static readonly float[] RingTube   = { 3.7759998f, 0.354f };
        public static readonly int[]   RingBerths = { 25, 25 };
        public static readonly float[] ShipY      = { 86.108f, 72.656f };
        /// <summary>
        /// Indexes ShipY directly with no range check, so a ring outside 0..1 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static float ShipYOn(int ring)
        {
            return ShipY[ring];
        }

        // 光束
        public const float BeamRBot      = 0.36f;
        public const float BeamRMid      = 0.44f;
        public const float BeamY0        = 6.4f;
        public const float BeamY1        = 54.05f;
        public const float ReceiverR     = 2.05f;
        public const int   BeamRingCount = 5;
        public const float BeamRingGap   = 7.6f;
        public const float BeamRingSpeed = 13f;
        public const float BeamRingR     = 0.86f;
        public const float BeamRingTube  = 0.075f;

        // 钻探
        public const bool  EnableDrill     = true;
        public const float GeoPeriod       = 2f;
        public const float GeoMinStrength  = 0.25f;
        public const float GeoMaxStrength  = 3f;
        public const float GeoTechMulMax   = 4f;
        public const float GeoGridConnect  = 30f;
        public const float GeoGridCover    = 0f;
        public const bool  EnableOceanMining = true;
        public static float GeoMineBoostMax = 3f;
        /// <summary>
        /// Written in float exponent form; 1e+07 is 10,000,000, which float represents exactly.
        /// </summary>
        public static float GeoPowerPerSec  = 1e+07f;
        public static float GeoTechPerLevel = 0.15f;
        public static float GeoSelfPowerMin = 1.05f;

        // 存储格位
        public const int   MaxItemKinds     = 20;
        public const int   ManualSlots      = 10;
        public const int   AutoSlotStart    = 10;
        public const int   AutoSlotsDefault = 10;
        public const int   MaxAutoSlots     = 30;
        public const int   HardMaxItemKinds = 40;
        public const float SlotPitch        = 54f;
        public const float SlotScale        = 0.7f;
        public const float MineColW         = 440f;
        public const float MineColGap       = 16f;
        /// <summary>
        /// MaxItemCount and AutoCapMax are separate constants that share the value 500000; changing
        /// one does not change the other.
        /// </summary>
        public const int   MaxItemCount     = 500000;
        public const int   AutoCapMax       = 500000;

        // 能量
        public const long StarGateEnergyAcc  = 12000000000L;
        public const long WorkEnergyPerTick  = 2000000L;
        public const long IdleEnergyPerTick  = 100000L;

        public static int  MaxShips        = 50;
        public static int  MaxDrones       = 200;
        public static int  AutoCapBase     = 20000;
        public static int  AutoCapPerLevel = 30000;
        /// <summary>
        /// MaxEnergyAcc (30,000,000,000) is likewise beyond int and is kept as long even though it
        /// is a mutable static.
        /// </summary>
        public static long MaxEnergyAcc    = 30000000000L;
        public static long LogiEnergyFloor = 20000000L;

        // 清场
        public const long  PurgeEnergyCostVanilla     = 15000000000L;
        public const long  PurgeEnergyCostOrbitalRing = 10000000000L;
        /// <summary>
        /// Re-read on each access: 10,000,000,000 with OrbitalRing present, otherwise
        /// 15,000,000,000.
        /// </summary>
        public static long PurgeEnergyCost
        {
            get { return ModCompat.HasOrbitalRing ? PurgeEnergyCostOrbitalRing : PurgeEnergyCostVanilla; }
        }
        public const int   PurgeDuration       = 1800;
        public const float PurgeSeconds        = 30f;
        public const float PurgeOfflineTimeout = 300f;
        public const float PurgeBlastInner     = 14f;
        public const float PurgeBlastOuter     = 34f;
        public const float PurgeBlastFalloff   = 1.6f;
        public const int   PurgeHitIndex       = 18;
        public const int   PurgeMinorHitIndex  = 17;
        /// <summary>
        /// Tunable purge settings; PurgeHpTrigger is a fraction (0.4), not a percentage like
        /// KindPowerPercent.
        /// </summary>
        public static float PurgeHpTrigger  = 0.4f;
        public static float PurgeCooldown   = 60f;
        public static int   PurgeBombDamage = 200000;

        // 修复
        public const float RepairPercentPerSec     = 2f;
        public const float RepairEnergyPerPercentMj = 10f;
        public const float RepairCriticalBoost     = 2f;

        // 电磁脉冲
        public const float EmpDamage         = 500f;
        public const float EmpShotInterval   = 0.45f;
        public const float EmpSlow           = 0.75f;
        public const float EmpSweepDegPerSec = 150f;
        public const int   EmpArms           = 3;
        public const float EmpEnergyMw       = 30f;
        public const int   EmpMaxTargets     = 48;
        public const int   EmpBeamMax        = 12;

        // 船坞与无人机平台
        public const float ShipDockY  = 79.028f;
        public const float DroneDockY = 57.906f;
        public const float DroneDeckY = 57.434f;
        public const float DroneDeckR = 12.2f;
        public const int   DroneBays  = 16;

        // 信号灯
        public const int   SignalCount      = 4;
        public const float SignalR          = 3.8f;
        public const float SignalY0         = 4.3f;
        public const float SignalY1         = 51.6f;
        public const float SignalWidthScale = 0.34f;
        public const float SignalSpeed      = 9f;
        public const float CargoScale       = 0.26f;
        public const float CargoPerBand     = 2f;

        // 炮台
        public const int   TurretCount       = 22;
        public const float TurretTurnSpeed   = 55f;
        public const float TurretSweepSpeed  = 9f;
        /// <summary>
        /// The Boost, Glow and Scale constants are unitless multipliers. TurretMetallicScale is 0,
        /// so anything multiplied by it becomes zero.
        /// </summary>
        public const float TurretHullBoost   = 1.06f;
        public const float TurretDarkBoost = 1.85f;
        public const float TurretWeaponBoost = 2.1f;
        public const float TurretHullGlow = 0.62f;
        public const float TurretDarkGlow = 0.44f;
        public const float TurretWeaponGlow = 0.44f;
        public const float TurretWarnGlow = 2.6f;
        public const float TurretMetallicScale = 0f;
        public const float TurretSmoothScale   = 0.55f;
        public const float TurretAlbedoScale   = 1.1f;
        public const bool  TurretCombat        = true;
        /// <summary>
        /// TurretHullRadius repeats the value of ShieldRadius (43); they are independent constants.
        /// </summary>
        public const float TurretRange         = 83f;
        public const float TurretHullRadius    = 43f;
        public const float TurretRangeAir      = 490f;
        public const float TurretRangeSpace    = 6500f;
        public const float TurretGiveUpSeconds = 8f;
        public const float TurretGiveUpHold    = 6f;
        public static float TurretRangeScale        = 3.5f;
        public static int   TurretDamage            = 520;
        public static float TurretFireInterval      = 0.18f;
        public static int   TurretDamageSpace       = 1800;
        public static float TurretFireIntervalSpace = 1.1f;
        /// <summary>
        /// Shot energies are long statics, consistent with the other long energy values above.
        /// </summary>
        public static long  LaserShotEnergy         = 18000000L;
        public static long  PlasmaShotEnergy        = 20000000L;

        // 燃料
        public const int  FuelSlot              = 9;
        public const int  FuelSlotMax           = 100;
        public const int  FusionPowerStepLevels = 3;
        public const long FallbackRodHeat       = 600000000L;
        public const float WeaponMulMax         = 100f;
        public static float FusionPowerBaseMw = 100f;
        public static float FusionPowerStepMw = 200f;

        // 等离子炮
        public const string PlasmaModelName = "turret-plasma";
        public const float PlasmaScale = 0.26f;
        public const float PlasmaLift  = 0.156f;
        /// <summary>
        /// PlasmaPivotY and PlasmaPivotZ are declared together on one line.
        /// </summary>
        public const float PlasmaPivotY = 5.865f, PlasmaPivotZ = -0.85f;
        public const float PlasmaMuzzleY = 0.75f;
        public const float PlasmaMuzzleZ = -4.784f;
        public const int   PlasmaTopCount = 18;
        public const float PlasmaAirHeight = 95f;
        /// <summary>
        /// TurretMuzzleY and TurretMuzzleZ duplicate the first entry of TurretMuzzles; editing the
        /// array does not update them.
        /// </summary>
        public const float TurretMuzzleY = 1.07f;
        public const float TurretMuzzleZ = 3.30f;
        /// <summary>
        /// Three muzzle offsets: one centered on x, two mirrored at x = -0.92 and x = 0.92. Only
        /// the array reference is readonly.
        /// </summary>
        public static readonly Vector3[] TurretMuzzles = new Vector3[]
        {
            new Vector3( 0.00f, 1.07f, 3.30f),
            new Vector3(-0.92f, 0.51f, 3.112f),
            new Vector3( 0.92f, 0.51f, 3.112f),
        };

        // 护盾
        public const float ShieldRadius   = 43f;
        /// <summary>
        /// ShieldBaseY has the same value as BodyY (50) but is a separate constant.
        /// </summary>
        public const float ShieldBaseY    = 50f;
        public const int   ShieldSeg      = 48;
        public const int   ShieldRings    = 16;
        public const int   ShieldLatLines = 9;
        public const float ShieldPulse    = 0.55f;

        // 科技
        public const int   TechIdMin          = 1900;
        public const int   TechIdMax          = 1999;
        public const int   VanillaTechCount   = 143;
        public const long  TechHashNeeded     = 36000L;
        public const int   TechGridStep       = 4;
        public const int   TechRowScanMax     = 16;
        public const int   TechRowFallbackMax = 8;
        public const int   MineralTechId      = 3606;
        public const float MineTechSpeedPer   = 0.1f;
        public const float MineTechCostPer    = 0.06f;
        public const float MineTechCostMin    = 0.05f;
        public static int  TechId      = 1997;
        /// <summary>
        /// TechItemPoints has three entries. The six EnergyWeaponSteps add up to 1.2 (0.1 + 0.1 +
        /// 0.2 + 0.3 + 0.3 + 0.2), subject to float rounding.
        /// </summary>
        public static readonly int[] TechItemPoints = { 20, 10, 10 };
        public static readonly float[] EnergyWeaponSteps = { 0.1f, 0.1f, 0.2f, 0.3f, 0.3f, 0.2f };

        // 本地化键
        public const string LTechName       = "LogisticsHub.Tech.Name";
        public const string LTechDesc       = "LogisticsHub.Tech.Desc";
        public const string LTechConclusion = "LogisticsHub.Tech.Conclusion";
        public const string LItemName       = "LogisticsHub.Item.Name";
        public const string LItemDesc       = "LogisticsHub.Item.Desc";
        public const string LRecipeName     = "LogisticsHub.Recipe.Name";
        public const string LRecipeDesc     = "LogisticsHub.Recipe.Desc";

        // 配方
        public const string RecipeItemName1 = "星际物流运输站";
        public const int    RecipeItemCount1 = 2;
        public const string RecipeItemName2 = "处理器";
        public const int    RecipeItemCount2 = 20;
        public const string RecipeItemName3 = "钛合金";
        public const int    RecipeItemCount3 = 40;
        public const string RecipeItemName4 = "空间翘曲器";
        public const int    RecipeItemCount4 = 2;
        public const int    RecipeTimeSpend = 600;
    }
}
