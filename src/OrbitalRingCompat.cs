/*
 * Adjusts this mod's values when the orbital ring mod is present, as reported by
 * ModCompat.HasOrbitalRing. It supplies a fixed energy capacity, fixed sets of build-bar slots,
 * grid cells and tech ids reported as reserved, an optional magma item lookup, and a top-up of the
 * station warper cap. Each query gives the neutral answer (C.MaxEnergyAcc, false or an empty list)
 * when that mod is absent.
 */
using System;
using System.Collections.Generic;

namespace LogisticsHub
{
	internal static class OrbitalRingCompat
	{
		public const int TechIdReservedLo = 1900;
		public const int TechIdReservedHi = 1992;
		public const int MagmaItemId = 6251;

		/// <summary>
		/// These lists are only tested for membership and counted in LogState; nothing here
		/// interprets the values.
		/// </summary>
		private static readonly int[] ReservedBuildSlots = new int[] { 103, 110, 122, 123, 124, 125, 126, 304, 321, 404, 405, 406, 407, 408, 409, 509, 523, 524, 525, 526, 527, 528, 530, 604, 606, 607, 608, 610, 805, 807, 809 };
		private static readonly int[] ReservedGridCells = new int[] { 2108, 2211, 2405, 2409, 2411, 2501, 2502, 2601, 2604, 2606, 2608, 2609, 2611, 2614, 2701, 2702, 2703, 2705, 2706, 2707, 2708, 2709, 2710, 2711, 2712, 2714, 2801, 2802, 2804, 2807, 2808, 2809 };
		private static readonly int[] Empty = new int[0];

		/// <summary>
		/// Built on first lookup from the arrays above.
		/// </summary>
		private static HashSet<int> _buildSet;
		private static HashSet<int> _gridSet;
		/// <summary>
		/// -1 means not resolved yet, 0 means the item is missing, and MagmaItemId means it was
		/// found.
		/// </summary>
		private static int _magma = -1;
		private static bool _loggedWarpers;
		private static bool _logged;

		public static bool Present
		{
			get { return ModCompat.HasOrbitalRing; }
		}

		public static long EnergyAcc
		{
			get
			{
				if (!Present)
					return C.MaxEnergyAcc;
				return 12000000000L;
			}
		}

		public static string EnergyText
		{
			// Divides by 1e9 and formats with an optional single decimal, e.g. 12000000000 → 12 →
			// "12 GJ".
			get { return (EnergyAcc / 1e9).ToString("0.#") + " GJ"; }
		}

		private static HashSet<int> BuildSet
		{
			get { return _buildSet ?? (_buildSet = new HashSet<int>(ReservedBuildSlots)); }
		}

		private static HashSet<int> GridSet
		{
			get { return _gridSet ?? (_gridSet = new HashSet<int>(ReservedGridCells)); }
		}

		public static bool BuildSlotReserved(int buildIndex)
		{
			// Index 0 and negative indexes are never reserved.
			return Present && buildIndex > 0 && BuildSet.Contains(buildIndex);
		}

		public static bool GridCellReserved(int gridIndex)
		{
			return Present && gridIndex > 0 && GridSet.Contains(gridIndex);
		}

		public static bool TechIdReserved(int techId)
		{
			return Present && techId >= TechIdReservedLo && techId <= TechIdReservedHi;
		}

		public static IList<int> ReservedGridCellList
		{
			get { return Present ? ReservedGridCells : Empty; }
		}

		public static IList<int> ReservedBuildSlotList
		{
			get { return Present ? ReservedBuildSlots : Empty; }
		}

		public static bool HasMagma
		{
			get
			{
				if (!Present)
					return false;
				if (_magma >= 0)
					return _magma > 0;
				// Returns false without caching while the item table is unloaded, so a call after
				// loading resolves it.
				if (LDB.items == null || LDB.items.dataArray == null || LDB.items.dataArray.Length == 0)
					return false;
				try
				{
					_magma = LDB.items.Select(MagmaItemId) != null ? MagmaItemId : 0;
					if (_magma > 0)
						Plugin.Log.LogInfo("星环兼容: 已识别它的「岩浆」物品（id=" + MagmaItemId + "），熔岩海的海洋格按它配货");
				}
				catch
				{
					_magma = 0;
				}
				return _magma > 0;
			}
		}

		public static void EnsureWarpers(StationComponent sc)
		{
			if (!Present || sc == null || sc.id <= 0)
				return;
			// Only stellar stations whose energyMax equals the fixed capacity above are touched.
			if (sc.energyMax != 12000000000L || !sc.isStellar)
				return;
			try
			{
				// The target is 50 once the history has logisticShipWarpDrive and 0 otherwise; the
				// cap is only raised, never lowered.
				int wanted = GameMain.history != null && GameMain.history.logisticShipWarpDrive ? 50 : 0;
				if (sc.warperMaxCount >= wanted)
					return;
				int previous = sc.warperMaxCount;
				sc.warperMaxCount = wanted;
				if (!_loggedWarpers)
				{
					_loggedWarpers = true;
					Plugin.Log.LogInfo("星环兼容: 站 id=" + sc.id + " 的翘曲器上限 " + previous + " → " + wanted + "（星环的 StationComponent.Init 后置补丁按建站那一刻的 energyMax 判定，我们的能量池是运行期才对齐到 " + EnergyText + " 的，所以要补回来）");
				}
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("星环兼容: 补翘曲器上限失败（站 id=" + sc.id + "）: " + ex.Message);
			}
		}

		public static void LogState()
		{
			// Logs a single summary per process, and only when the ring mod is present.
			if (_logged || !Present)
				return;
			_logged = true;
			Plugin.Log.LogInfo("星环兼容: 能量池 " + EnergyText
				+ " · 建造栏 " + C.BuildIndexOrbitalRing + "（让开它的 " + ReservedBuildSlots.Length + " 个预定格，含 608 超空间中继器基座）"
				+ " · 制造页 " + C.GridIndexOrbitalRing + "（让开它的 " + ReservedGridCells.Length + " 个预定格）"
				+ " · 科技号避开 " + TechIdReservedLo + "~" + TechIdReservedHi + "，本站用 " + C.TechId
				+ " · 熔岩海→岩浆(" + MagmaItemId + ")=" + (HasMagma ? "已识别" : "未找到该物品")
				+ " · 跨星系需带 ≥2 个空间翘曲器");
		}
	}
}
