/*
 * Detects the multiplayer mod and, once its two UI patch classes are loaded, hooks a Harmony
 * prefix onto each of their _OnUpdate_Prefix methods. A max-slider change whose storage index lies
 * past the UI row array is then applied here instead of reaching that method. Install tries at
 * once and otherwise waits for an AssemblyLoad of NebulaWorld or NebulaPatcher, while Tick retries
 * every 60 frames until both hooks are in or 200 attempts are used. The guards read the pending
 * storage index through a reflected chain Multiplayer.Session → StationsUI → StorageMaxChangeId,
 * caching each PropertyInfo and latching _chainBroken when a link is missing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace LogisticsHub
{
	internal static class NebulaCompat
	{
		private const string NebulaGuid = "NebulaMultiplayerMod";
		private const string TypeMultiplayer = "NebulaWorld.Multiplayer";
		private const string TypeInspectorPatch = "NebulaPatcher.Patches.Dynamic.UIControlPanelStationInspector_Patch";
		private const string TypeWindowPatch = "NebulaPatcher.Patches.Dynamic.UIStationWindow_Patch";
		private const string MethodGuard = "_OnUpdate_Prefix";

		private static Harmony _harmony;
		/// <summary>
		/// Probe state: 0 means not checked yet, 1 means checked and not found, 2 means found; once
		/// 2 it is never checked again.
		/// </summary>
		private static int _probe;
		private static int _probeFrame = -1000;
		private static bool _installed;
		private static bool _inspectorPatched;
		private static bool _windowPatched;
		/// <summary>
		/// Counts every TryInstall call, whether from Install, Tick or an assembly load; Tick stops
		/// retrying at 200.
		/// </summary>
		private static int _tries;
		private static int _nextTryFrame;
		/// <summary>
		/// Shared by Note and Warn, so successful takeovers and errors draw from one log budget.
		/// </summary>
		private static int _tookOver;
		private static bool _warnedOnce;
		private static PropertyInfo _pSession;
		private static PropertyInfo _pStationsUI;
		private static PropertyInfo _pMaxChangeId;
		private static PropertyInfo _pLocalPlayer;
		private static PropertyInfo _pIsHost;
		/// <summary>
		/// Once set, Session returns null for the rest of the process, so every guard lets the
		/// original method run.
		/// </summary>
		private static bool _chainBroken;

		internal static bool Present
		{
			get
			{
				if (_probe == 2)
					return true;
				int frame = Time.frameCount;
				// A miss is remembered for 30 frames, so a caller polling every frame rescans the
				// plugin list and all assemblies at most once per 30 frames.
				if (_probe == 1 && frame - _probeFrame < 30)
					return false;
				_probeFrame = frame;
				_probe = 1;
				try
				{
					Dictionary<string, PluginInfo> infos = Chainloader.PluginInfos;
					if (infos != null && infos.ContainsKey(NebulaGuid))
						_probe = 2;
				}
				catch
				{
				}
				// Falls back to scanning loaded assemblies when the plugin list lacks the GUID or
				// threw.
				if (_probe == 1 && FindType(TypeMultiplayer) != null)
					_probe = 2;
				return _probe == 2;
			}
		}

		internal static bool Guarded
		{
			get { return _installed; }
		}

		internal static void Install(Harmony harmony)
		{
			_harmony = harmony;
			if (_harmony == null)
				return;
			if (Present)
			{
				TryInstall();
				if (_installed)
					return;
			}
			try
			{
				// A later load of the mod's assemblies triggers TryInstall through this handler;
				// it is removed again once both hooks are installed.
				AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("Nebula 兼容: 挂 AssemblyLoad 回调失败: " + ex.Message);
			}
		}

		internal static void Tick()
		{
			if (_installed || _harmony == null || !Present)
				return;
			if (_tries >= 200)
				return;
			int frame = Time.frameCount;
			if (frame < _nextTryFrame)
				return;
			_nextTryFrame = frame + 60;
			TryInstall();
		}

		private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs e)
		{
			if (_installed)
				return;
			string name = null;
			try
			{
				name = e.LoadedAssembly.GetName().Name;
			}
			catch
			{
			}
			// If GetName threw, name stays null and matches neither, so the load is ignored.
			if (name == "NebulaWorld" || name == "NebulaPatcher")
				TryInstall();
		}

		private static void TryInstall()
		{
			if (_installed || _harmony == null)
				return;
			_tries++;
			try
			{
				Type inspectorType = FindType(TypeInspectorPatch);
				Type windowType = FindType(TypeWindowPatch);
				// Both classes must be loaded before either is patched; returning here still
				// counts as a try.
				if (inspectorType == null || windowType == null)
					return;
				MethodInfo inspectorGuard = inspectorType.GetMethod(MethodGuard, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				MethodInfo windowGuard = windowType.GetMethod(MethodGuard, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				// Each method is patched at most once thanks to its flag, so a retry after only
				// one method was found patches only the other.
				if (inspectorGuard != null && !_inspectorPatched)
				{
					_harmony.Patch(inspectorGuard, PrefixOf("InspectorGuard"));
					_inspectorPatched = true;
				}
				if (windowGuard != null && !_windowPatched)
				{
					_harmony.Patch(windowGuard, PrefixOf("WindowGuard"));
					_windowPatched = true;
				}
				if (_inspectorPatched && _windowPatched)
				{
					_installed = true;
					Plugin.Log.LogInfo("Nebula 兼容: 已在总控面板 / 站体窗口的 _OnUpdate_Prefix 上挂越界保护（原版 6 行 vs 本站 20 格，多人联机下拖最大量滑块必崩）");
					try
					{
						AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
					}
					catch
					{
					}
					return;
				}
				if (!_warnedOnce)
				{
					_warnedOnce = true;
					Plugin.Log.LogWarning("Nebula 兼容: 没找到 _OnUpdate_Prefix（版本变了？）—— 面板会退回只显示原版行数以免崩溃");
				}
			}
			catch (Exception ex)
			{
				if (!_warnedOnce)
				{
					_warnedOnce = true;
					Plugin.Log.LogWarning("Nebula 兼容: 挂保护失败（稍后自动重试）: " + ex.Message);
				}
			}
		}

		private static HarmonyMethod PrefixOf(string name)
		{
			// Resolves the private static guard methods below by name; a wrong name would give a
			// HarmonyMethod with no method.
			return new HarmonyMethod(typeof(NebulaCompat).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));
		}

		private static Type FindType(string fullName)
		{
			try
			{
				Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
				for (int i = 0; i < assemblies.Length; i++)
				{
					try
					{
						// Passing false makes GetType return null instead of throwing; the
						// per-assembly catch keeps one failing assembly from ending the scan.
						Type type = assemblies[i].GetType(fullName, false);
						if (type != null)
							return type;
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Prefix on the inspector's _OnUpdate_Prefix; __0 is that method's first argument. It
		/// returns true, letting it run, except on a left-mouse-up frame where the pending index is
		/// at or past the row array length. Then it writes the slider value itself, resets the
		/// pending index and returns false to skip it. An exception also returns false.
		/// </summary>
		private static bool InspectorGuard(UIControlPanelStationInspector __0)
		{
			try
			{
				UIControlPanelStationInspector inspector = __0;
				if (inspector == null)
					return true;
				if (!Input.GetMouseButtonUp(0))
					return true;
				int idx = MaxChangeId;
				if (idx < 0)
					return true;
				UIControlPanelStationStorage[] rows = Patch_ControlPanelInspectorShowAutoSlots.Rows(inspector);
				// For example, with 6 rows a pending index of 3 goes to the original, while 7 is
				// taken over here.
				if (rows == null || idx < rows.Length)
					return true;
				float value = -1f;
				// Rows are matched by their index field, not array position; if none matches,
				// value stays -1 and Apply writes nothing.
				for (int i = 0; i < rows.Length; i++)
				{
					UIControlPanelStationStorage row = rows[i];
					if (row != null && row.index == idx && row.maxSlider != null)
					{
						value = row.maxSlider.value;
						break;
					}
				}
				Apply(inspector.transport, inspector.stationId, idx, value);
				ResetMaxChangeId();
				Note("总控面板", rows.Length, idx, value);
				return false;
			}
			catch (Exception ex)
			{
				Warn(ex);
				return false;
			}
		}

		/// <summary>
		/// Same takeover as InspectorGuard for the station window, whose rows are read through the
		/// reflected StationPanel.SlotsField.
		/// </summary>
		private static bool WindowGuard(UIStationWindow __0)
		{
			try
			{
				UIStationWindow window = __0;
				if (window == null)
					return true;
				if (!Input.GetMouseButtonUp(0))
					return true;
				int idx = MaxChangeId;
				if (idx < 0)
					return true;
				UIStationStorage[] rows = StationPanel.SlotsField != null ? StationPanel.SlotsField.GetValue(window) as UIStationStorage[] : null;
				if (rows == null || idx < rows.Length)
					return true;
				float value = -1f;
				for (int i = 0; i < rows.Length; i++)
				{
					UIStationStorage row = rows[i];
					if (row != null && row.index == idx && row.maxSlider != null)
					{
						value = row.maxSlider.value;
						break;
					}
				}
				Apply(window.transport, window.stationId, idx, value);
				ResetMaxChangeId();
				Note("站体窗口", rows.Length, idx, value);
				return false;
			}
			catch (Exception ex)
			{
				Warn(ex);
				return false;
			}
		}

		private static void Apply(PlanetTransport transport, int stationId, int idx, float value)
		{
			if (transport == null || idx < 0 || value < 0f)
				return;
			StationComponent[] pool = transport.stationPool;
			// Station ids must lie in 1..pool.Length-1; 0 and out-of-range ids are ignored.
			if (pool == null || stationId <= 0 || stationId >= pool.Length)
				return;
			StationComponent station = pool[stationId];
			if (station == null || station.storage == null || idx >= station.storage.Length)
				return;
			StationStore store = station.storage[idx];
			// Only the max count changes: item id and both logic values are passed back from the
			// current store. The slider value is scaled by 100 and rounded half up, e.g. 0.374 →
			// 37.9 → 37 and 0.375 → 38.
			transport.SetStationStorage(stationId, idx, store.itemId, (int)(value * 100f + 0.5f), store.localLogic, store.remoteLogic, GameMain.mainPlayer);
		}

		private static void Note(string where, int rowCount, int idx, float value)
		{
			_tookOver++;
			// Only the first five takeovers are logged, but the counter keeps rising.
			if (_tookOver > 5)
				return;
			string result = value < 0f ? "未找到对应行（已丢弃本次改动）" : ((int)(value * 100f + 0.5f)).ToString() + "%";
			Plugin.Log.LogInfo("Nebula 兼容: " + where + " 第 " + idx + " 格最大量 → " + result + "（下标超出原版 " + rowCount + " 行，已接管，否则 Nebula 会数组越界）");
		}

		private static void Warn(Exception e)
		{
			// Errors are logged until the shared counter passes 20, after which it also stops
			// growing.
			if (_tookOver > 20)
				return;
			_tookOver++;
			Plugin.Log.LogWarning("Nebula 兼容: 接管面板滑块时出错（本次改动丢弃，已跳过 Nebula 以免崩溃）: " + e);
		}

		private static int MaxChangeId
		{
			get
			{
				object stationsUI = StationsUI;
				if (stationsUI == null || _pMaxChangeId == null)
					return -1;
				try
				{
					return (int)_pMaxChangeId.GetValue(stationsUI, null);
				}
				catch
				{
					return -1;
				}
			}
		}

		private static void ResetMaxChangeId()
		{
			object stationsUI = StationsUI;
			if (stationsUI == null || _pMaxChangeId == null)
				return;
			try
			{
				// A host gets -1 and any other player -2; IsHost answers true when it cannot tell.
				_pMaxChangeId.SetValue(stationsUI, IsHost ? -1 : -2, null);
			}
			catch
			{
			}
		}

		private static object StationsUI
		{
			get
			{
				object session = Session;
				if (session == null)
					return null;
				if (_pStationsUI == null)
				{
					_pStationsUI = session.GetType().GetProperty("StationsUI");
					if (_pStationsUI == null)
					{
						_chainBroken = true;
						return null;
					}
				}
				object stationsUI;
				try
				{
					stationsUI = _pStationsUI.GetValue(session, null);
				}
				catch
				{
					return null;
				}
				// StorageMaxChangeId is resolved from the first non-null StationsUI and reused
				// after that.
				if (stationsUI != null && _pMaxChangeId == null)
				{
					_pMaxChangeId = stationsUI.GetType().GetProperty("StorageMaxChangeId");
					if (_pMaxChangeId == null)
						_chainBroken = true;
				}
				return stationsUI;
			}
		}

		private static object Session
		{
			get
			{
				if (_chainBroken)
					return null;
				if (_pSession == null)
				{
					// If the type is not loaded yet, this returns null without latching
					// _chainBroken, so a later call can try again.
					Type multiplayer = FindType(TypeMultiplayer);
					if (multiplayer == null)
						return null;
					_pSession = multiplayer.GetProperty("Session", BindingFlags.Static | BindingFlags.Public);
					if (_pSession == null)
					{
						_chainBroken = true;
						return null;
					}
				}
				try
				{
					return _pSession.GetValue(null, null);
				}
				catch
				{
					return null;
				}
			}
		}

		private static bool IsHost
		{
			get
			{
				object session = Session;
				// Every unknown step falls back to true, so ResetMaxChangeId then writes -1.
				if (session == null)
					return true;
				try
				{
					if (_pLocalPlayer == null)
						_pLocalPlayer = session.GetType().GetProperty("LocalPlayer");
					object localPlayer = _pLocalPlayer != null ? _pLocalPlayer.GetValue(session, null) : null;
					if (localPlayer == null)
						return true;
					if (_pIsHost == null)
						_pIsHost = localPlayer.GetType().GetProperty("IsHost");
					if (_pIsHost == null)
						return true;
					return (bool)_pIsHost.GetValue(localPlayer, null);
				}
				catch
				{
					return true;
				}
			}
		}
	}
}
