/*
 * BepInEx entry point. Awake loads settings, applies each Harmony patch class in this assembly one
 * at a time, installs the Nebula hooks, registers strings, attaches proto registration to LDBTool
 * and creates the turret host. Each step has its own try/catch, so a failure is logged and the
 * following steps still run. Update then polls every frame: it applies the icon once item data
 * exists, and runs registration and preload once GameMain.data exists if they have not happened
 * yet.
 */
using BepInEx;
using BepInEx.Logging;
using CommonAPI;
using HarmonyLib;
using xiaoye97;

namespace LogisticsHub;

[BepInPlugin(C.Guid, C.Name, C.Version)]
[BepInDependency("dsp.common-api.CommonAPI", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool", BepInDependency.DependencyFlags.HardDependency)]
[CommonAPISubmoduleDependency(new string[] { "ProtoRegistry" })]
public class Plugin : BaseUnityPlugin
{
    // Assigned first in Awake, because every later step and every patch class logs through
    // Plugin.Log.
    public static ManualLogSource Log;
    public static Plugin Instance;
    public static bool UseLdbToolIds;
    public static bool AttackRelay;
    private static Harmony _harmony;
    private static bool _iconApplied;

    // These initializers are the values in effect until Settings.Load changes them, and they stay
    // in place if Load throws first.
    public static float DamageMul = 1f;
    public static float MinePowerMw = 26.46f;
    public static float GasCollectSpeed = 10f;
    public static bool PurgeAuto = true;
    public static bool RepairEnable = true;
    public static float RepairPercentPerSec = 2f;
    public static float RepairEnergyPerPercentMj = 10f;
    public static float EmpDamage = 500f;
    public static float EmpShotInterval = 0.45f;
    public static float EmpSlow = 0.75f;
    public static float EmpSweepDegPerSec = 150f;
    public static float EmpEnergyMw = 30f;
    public static bool PanelExpandRows = true;
    public static bool AllowMagmaSupply = true;
    public static string BodyRenderMode = "auto";

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        Log.LogInfo("空中采矿机物流运输站 v0.9.56 启动中…");

        try
        {
            Settings.Load(Config);
        }
        catch (System.Exception e) { Log.LogError("配置读取失败（全部按默认值运行）: " + e); }

        try
        {
            _harmony = new Harmony(C.Guid);
            int patched = 0;
            int skipped = 0;
            // Patching class by class, instead of patching the whole assembly at once, means a
            // class whose target cannot be resolved throws alone. That class is counted as skipped
            // and the remaining classes are still applied.
            foreach (System.Type t in typeof(Plugin).Assembly.GetTypes())
            {
                if (t.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) { continue; }
                try
                {
                    _harmony.CreateClassProcessor(t).Patch();
                    patched++;
                }
                catch (System.Exception e)
                {
                    skipped++;
                    Log.LogWarning("补丁 " + t.Name + " 跳过（目标方法不存在？）: " + e.Message);
                }
            }
            int targets = 0;
            // Counts distinct methods patched under this Harmony id. This can be lower than the
            // class count, since several classes patch the same method, for example three
            // postfixes on GameMain.FixedUpdate.
            foreach (var m in _harmony.GetPatchedMethods()) { targets++; }
            Log.LogInfo("Harmony patch 完成: " + patched + " 个补丁类 / " + targets + " 个目标"
                + (skipped > 0 ? "（跳过 " + skipped + " 个）" : ""));
        }
        catch (System.Exception e) { Log.LogError("Harmony patch 失败: " + e); }

        try
        {
            NebulaCompat.Install(_harmony);
        }
        catch (System.Exception e) { Log.LogWarning("Nebula 兼容挂载失败（不影响单机）: " + e); }

        try
        {
            if (ModCompat.HasOrbitalRing && AllowMagmaSupply)
            {
                Log.LogInfo("星环兼容: 本站的岩浆 / 深层熔岩 / 熔融金属 允许设为「星际供应」（星环默认会把它们静默改成仓储；要按它的设计玩就改 Compat/AllowMagmaSupply=false）");
            }
        }
        catch (System.Exception e) { Log.LogWarning("星环岩浆兼容状态输出失败（不影响功能）: " + e); }

        try
        {
            Protos.EnsureStrings();
        }
        catch (System.Exception e) { Log.LogError("字符串注册失败: " + e); }

        try
        {
            // RegisterAll runs at LDBTool's pre-add stage and PreloadAll at its post-add stage.
            LDBTool.PreAddDataAction += Protos.RegisterAll;
            LDBTool.PostAddDataAction += Protos.PreloadAll;
        }
        catch (System.Exception e) { Log.LogError("proto 注册失败: " + e); }

        try
        {
            StationTurrets.Ensure();
        }
        catch (System.Exception e) { Log.LogError("炮塔/护盾宿主创建失败: " + e); }
    }

    private void Update()
    {
        // _iconApplied latches, so EnsureIcon runs exactly once, on the first frame LDB.items has
        // a non-empty dataArray.
        if (!_iconApplied)
        {
            if (LDB.items?.dataArray != null && LDB.items.dataArray.Length != 0)
            {
                _iconApplied = true;
                Protos.EnsureIcon();
            }
        }
        // As long as Protos.Registered or IsPreloaded stays false while GameMain.data exists, the
        // matching call is retried every frame.
        if (!Protos.Registered && GameMain.data != null)
        {
            Protos.RegisterAll();
        }
        if (!Protos.IsPreloaded && GameMain.data != null)
        {
            Protos.PreloadAll();
        }
        try
        {
            // Any exception from NebulaCompat.Tick is swallowed without logging.
            NebulaCompat.Tick();
        }
        catch { }
    }

    private void OnDestroy()
    {
        // Removes every patch applied under this Harmony id.
        _harmony?.UnpatchSelf();
    }
}
