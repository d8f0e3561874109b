/*
 * Harmony patches that make the custom station's model, item and prefab data available wherever
 * the game may read them, and that spread its ship berths over rings. Several hooks share the same
 * helpers, namely Protos.PreloadAll, Patch_ModelArray.Ensure, StaticTables.Ensure and
 * StationPrefab.GetDesc. Whichever load path runs first, the model is placed in modelArray at
 * C.ModelId with a prefabDesc attached. One guard keeps HasEnemyBuildingNear from running for
 * models that still have no prefab description.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LogisticsHub
{
	[HarmonyPatch(typeof(xiaoye97.LDBTool), "Bind")]
	[HarmonyPriority(Priority.VeryHigh)]
	internal static class Patch_LdbToolNoBind
	{
		/// <summary>
		/// Returning false skips the original Bind whenever Plugin.UseLdbToolIds is off; the very
		/// high priority orders this prefix ahead of lower-priority ones.
		/// </summary>
		private static bool Prefix()
		{
			return Plugin.UseLdbToolIds;
		}
	}

	[HarmonyPatch(typeof(VFPreload), "InvokeOnLoadWorkEnded")]
	[HarmonyAfter(new string[] { "me.xiaoye97.plugin.Dyson.LDBTool" })]
	internal static class Patch_PostProtoPreload
	{
		// Ordered after the patch registered under the named Harmony id; a failure is logged so
		// loading continues.
		private static void Postfix()
		{
			try
			{
				Protos.PreloadAll();
			}
			catch (Exception ex)
			{
				Plugin.Log.LogError("PreloadAll 异常: " + ex);
			}
		}
	}

	[HarmonyPatch(typeof(SkillSystem), MethodType.Constructor, new Type[] { typeof(SpaceSector) })]
	internal static class Patch_SkillSystemCtor
	{
		// A second chance to preload, just before a SkillSystem is constructed for a sector.
		private static void Prefix()
		{
			try
			{
				Protos.PreloadAll();
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("SkillSystem 兜底预加载异常: " + ex.Message);
			}
		}
	}

	[HarmonyPatch(typeof(ModelProto), "Preload")]
	internal static class Patch_ModelPreload
	{
		private static void Postfix(ModelProto __instance)
		{
			// Only the station's model is touched; every other ModelProto preloads unchanged.
			if (__instance == null || __instance.ID != C.ModelId)
				return;
			try
			{
				PrefabDesc desc = StationPrefab.GetDesc();
				__instance.prefabDesc = desc;
				Mesh mesh = desc != null ? desc.mesh : null;
				if (mesh != null)
					__instance.meshBounds = mesh.bounds;
				Material material = desc != null && desc.materials != null && desc.materials.Length != 0 ? desc.materials[0] : null;
				Plugin.Log.LogInfo("prefabDesc 挂载完成: mesh顶点=" + (mesh != null ? mesh.vertexCount : 0)
					+ " 接口=" + (desc != null && desc.portPoses != null ? desc.portPoses.Length : 0)
					+ " 泊位=" + (desc != null ? desc.stationMaxShipCount : 0)
					+ " shader=" + (material != null && material.shader != null ? material.shader.name : "none"));
			}
			catch (Exception ex)
			{
				Plugin.Log.LogError("挂载 prefabDesc 失败: " + ex);
			}
			finally
			{
				try
				{
					Patch_ModelArray.Ensure();
				}
				catch (Exception ex)
				{
					Plugin.Log.LogWarning("Ensure modelArray 失败: " + ex.Message);
				}
			}
		}
	}

	[HarmonyPatch(typeof(GPUInstancingManager), "Init")]
	internal static class Patch_GPUInstancingInit
	{
		private static void Prefix()
		{
			try
			{
				PrefabDesc desc = StationPrefab.GetDesc();
				ModelProto model = LDB.models.Select(C.ModelId);
				// Re-attaches whenever the model holds no description or a different description
				// object than GetDesc returns.
				if (model != null && desc != null && model.prefabDesc != desc)
				{
					model.prefabDesc = desc;
					if (desc.mesh != null)
						model.meshBounds = desc.mesh.bounds;
					Plugin.Log.LogInfo("GPU 实例化初始化前补挂 prefabDesc（lodCount=" + desc.lodCount + "）");
				}
				Patch_ModelArray.Ensure();
				StaticTables.Ensure();
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("GPU 实例化初始化前挂 prefabDesc 失败: " + ex.Message);
			}
		}
	}

	[HarmonyPatch(typeof(PlanetFactory), "HasEnemyBuildingNear")]
	internal static class Patch_HasEnemyBuildingNearGuard
	{
		private static readonly HashSet<int> _warned = new HashSet<int>();

		private static bool Prefix(PlanetFactory __instance, int objectId, ref bool __result)
		{
			try
			{
				if (__instance == null || objectId == 0)
					return true;
				int modelIndex;
				// A positive objectId indexes entityPool; a negative one is a negated prebuild id
				// indexing prebuildPool.
				if (objectId > 0)
				{
					EntityData[] entities = __instance.entityPool;
					if (entities == null || objectId >= entities.Length)
						return true;
					modelIndex = entities[objectId].modelIndex;
				}
				else
				{
					int prebuildId = -objectId;
					PrebuildData[] prebuilds = __instance.prebuildPool;
					if (prebuilds == null || prebuildId >= prebuilds.Length)
						return true;
					modelIndex = prebuilds[prebuildId].modelIndex;
				}
				if (HasDesc(modelIndex))
					return true;
				// A missing description triggers one rebuild of the static tables before giving
				// up.
				StaticTables.Ensure();
				if (HasDesc(modelIndex))
					return true;
				// HashSet.Add is true only the first time, so each model index is warned about
				// once.
				if (modelIndex >= 0 && _warned.Add(modelIndex))
					Plugin.Log.LogWarning("HasEnemyBuildingNear: 模型 " + modelIndex + " 没有 prefabDesc（运行时注册的模型常见），本次跳过判定，避免 NRE");
				// Reports no enemy building nearby and skips the original so it never reads a null
				// description.
				__result = false;
				return false;
			}
			catch
			{
				return true;
			}
		}

		private static bool HasDesc(int modelIndex)
		{
			PrefabDesc[] descs = PlanetFactory.PrefabDescByModelIndex;
			return descs != null && modelIndex >= 0 && modelIndex < descs.Length && descs[modelIndex] != null;
		}
	}

	[HarmonyPatch(typeof(SpaceSector), "Init")]
	internal static class Patch_SpaceSectorInitTables
	{
		private static void Postfix()
		{
			try
			{
				StaticTables.Ensure();
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("补 SkillSystem 尺寸表失败: " + ex.Message);
			}
		}
	}

	[HarmonyPatch(typeof(ModelProtoSet), "OnAfterDeserialize")]
	internal static class Patch_ModelArray
	{
		/// <summary>
		/// Low priority puts this postfix after other postfixes on OnAfterDeserialize.
		/// </summary>
		[HarmonyPriority(Priority.Low)]
		private static void Postfix()
		{
			Ensure();
		}

		public static void Ensure()
		{
			try
			{
				ModelProtoSet models = LDB.models;
				if (models == null || models.dataArray == null)
					return;
				ModelProto station = null;
				ModelProto[] data = models.dataArray;
				// The station is found by scanning dataArray by ID, because modelArray may not
				// hold it yet.
				for (int i = 0; i < data.Length; i++)
				{
					if (data[i] != null && data[i].ID == C.ModelId)
					{
						station = data[i];
						break;
					}
				}
				if (station == null)
					return;
				ModelProto[] modelArray = models.modelArray;
				if (modelArray == null || modelArray.Length <= C.ModelId)
				{
					// Grows to at least ModelId+1 and at least 64 past the old length, e.g. length
					// 400 and ModelId 450 give max(451, 464) = 464.
					ModelProto[] grown = new ModelProto[Math.Max(C.ModelId + 1, (modelArray != null ? modelArray.Length : 0) + 64)];
					if (modelArray != null)
						Array.Copy(modelArray, grown, modelArray.Length);
					models.modelArray = grown;
					modelArray = grown;
				}
				// An existing entry at that slot is never overwritten.
				if (modelArray[C.ModelId] == null)
					modelArray[C.ModelId] = station;
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("修正 modelArray 失败: " + ex.Message);
			}
		}
	}

	[HarmonyPatch(typeof(ItemProto), "Preload")]
	internal static class Patch_ItemPreload
	{
		/// <summary>
		/// Before the station item preloads, this makes sure the model is registered; a description
		/// is attached only if the model has none.
		/// </summary>
		private static void Prefix(ItemProto __instance)
		{
			if (__instance == null || __instance.ID != C.ItemId)
				return;
			Patch_ModelArray.Ensure();
			ModelProto model = LDB.models.Select(C.ModelId);
			if (model != null && model.prefabDesc == null)
			{
				model.prefabDesc = StationPrefab.GetDesc();
				if (model.prefabDesc?.mesh != null)
					model.meshBounds = model.prefabDesc.mesh.bounds;
			}
		}
	}

	[HarmonyPatch(typeof(StationComponent), "Init")]
	internal static class Patch_StationInit
	{
		private static void Postfix(StationComponent __instance, PrefabDesc _desc)
		{
			try
			{
				// Only stellar station descriptions with exactly C.MaxShips berths are rearranged.
				if (_desc == null || !_desc.isStellarStation || _desc.stationMaxShipCount != C.MaxShips)
					return;
				// Capped by the berth array length, so a shorter array only fills what fits.
				int count = Mathf.Min(C.MaxShips, __instance.shipDiskPos.Length);
				int berth = 0;
				for (int ring = 0; ring < C.RingR.Length && berth < count; ring++)
				{
					// Each ring takes up to its RingBerths count, and the last ring used takes
					// whatever remains.
					int onRing = Mathf.Min(C.RingBerths[ring], count - berth);
					float y = C.ShipYOn(ring) - C.ShipDockY;
					float radius = C.RingR[ring];
					for (int k = 0; k < onRing; k++, berth++)
					{
						// Odd rings are offset by half a step, e.g. with 12 berths the step is 30°
						// and the offset 15°.
						float angle = 360f / C.RingBerths[ring] * k + (ring % 2 == 0 ? 0f : 180f / C.RingBerths[ring]);
						float rad = angle * Mathf.Deg2Rad;
						Vector3 local = new Vector3(Mathf.Cos(rad) * radius, y, Mathf.Sin(rad) * radius);
						// The local ring offset is rotated into the dock frame and added to the
						// dock position; the berth rotation turns by the same angle.
						__instance.shipDiskPos[berth] = __instance.shipDockPos + __instance.shipDockRot * local;
						__instance.shipDiskRot[berth] = __instance.shipDockRot * Quaternion.Euler(0f, angle, 0f);
					}
				}
				// Logs only station id 1 and every id divisible by 20.
				if (__instance.id == 1 || __instance.id % 20 == 0)
					Plugin.Log.LogInfo("物流站泊位已铺开: id=" + __instance.id + " 泊位=" + berth + " 环=" + C.RingR.Length);
			}
			catch (Exception ex)
			{
				Plugin.Log.LogError("重排泊位失败: " + ex);
			}
		}
	}
}
