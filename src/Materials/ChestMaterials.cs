/*
 * Harmony patches let building use materials from nearby built containers and from item drops on
 * the ground, for the local player only. Awake postfixes register every ItemDrop and every
 * Container with an inventory in static lists. While a CanBuild requirement check or the build
 * HUD's piece info runs, _countDepth is raised, and the player's CountItems then also counts what
 * nearby chests and matching drops hold. When ConsumeResources runs on the selected piece's
 * requirements or the undo history's cost, _consuming lets RemoveItem cover the shortfall, first
 * from the ground and then from chests, closest-first.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BetterHammer.Core;
using BetterHammer.History;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace BetterHammer.Materials
{
	// While building, missing materials are taken out of nearby chests.
	//
	// The game checks the player's inventory directly for every step - requirement display,
	// pickability, and consumption - so all three are covered by making the inventory count,
	// and RemoveItem find, more than it really holds. Nothing is taken from a chest until the
	// placement actually happens, where only a shortfall is covered.
	internal static class ChestMaterials
	{
		internal const string Feature = "Use nearby materials";

		/// <summary>
		/// These stay null until BindConfig runs. Active checks _enabled for null before any patch
		/// reads the other entries.
		/// </summary>
		private static ConfigEntry<bool> _enabled;
		private static ConfigEntry<float> _radius;
		private static ConfigEntry<float> _groundRange;

		/// <summary>
		/// Filled by the Container Awake postfix. Destroyed containers compare equal to null and
		/// are pruned lazily in GetNearby.
		/// </summary>
		private static readonly List<Container> Containers = new List<Container>();
		/// <summary>
		/// Reused between calls, so a list returned by GetNearby is valid only for the current
		/// frame and search origin.
		/// </summary>
		private static readonly List<Container> NearbyCache = new List<Container>();
		private static readonly AccessTools.FieldRef<Container, ZNetView> NviewRef =
			AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

		/// <summary>
		/// Starting at -1 means the first GetNearby call always rebuilds, because frameCount is
		/// never negative.
		/// </summary>
		private static int _nearbyFrame = -1;
		private static Vector3 _nearbyPos;

		/// <summary>
		/// This is a counter rather than a flag because the HUD scope increments it twice.
		/// CountItems adds outside stock only while it is positive, and each increment is undone by
		/// its own finalizer or finally.
		/// </summary>
		private static int _countDepth;
		/// <summary>
		/// Set only while the selected piece's own requirements, or the undo history's combined cost,
		/// are consumed. It lets RemoveItem draw the shortfall from outside the inventory.
		/// </summary>
		private static bool _consuming;

		public static void BindConfig(ConfigFile config)
		{
			_enabled = config.Bind("Chests", "Use Nearby Chests", true,
				new ConfigDescription(
					"When building, take any materials you are missing from your inventory out of " +
					"nearby chests. (Synced with server)",
					null, Synced()));
			_radius = config.Bind("Chests", "Radius", 30f,
				new ConfigDescription(
					"Distance in metres from the player within which chests are used for building " +
					"materials. (Synced with server)",
					new AcceptableValueRange<float>(1f, 128f), Synced()));
			// The range can be 0, which disables ground drops. Active still treats the feature as
			// on when this is positive, even if chests are turned off.
			_groundRange = config.Bind("Ground Items", "Radius", 30f,
				new ConfigDescription(
					"Distance in metres from the player within which items lying on the ground are used " +
					"for building materials. Set to 0 to disable. (Synced with server)",
					new AcceptableValueRange<float>(0f, 64f), Synced()));
		}

		private static ConfigurationManagerAttributes Synced() => new ConfigurationManagerAttributes
		{
			IsAdminOnly = true,
		};

		/// <summary>
		/// Returns true when either source is usable: chests enabled, or a positive ground range.
		/// </summary>
		private static bool Active(Player player) => _enabled != null &&
			player != null && player == Player.m_localPlayer && (_enabled.Value || _groundRange.Value > 0f);

		/// <summary>
		/// In free-fly camera mode, the distance checks for both chests and ground drops are
		/// measured from the camera instead of the player.
		/// </summary>
		private static Vector3 SearchOrigin(Player player) =>
			GameCamera.InFreeFly() && GameCamera.instance != null
				? GameCamera.instance.transform.position
				: player.transform.position;

		private static readonly List<ItemDrop> Drops = new List<ItemDrop>();
		private static readonly AccessTools.FieldRef<ItemDrop, ZNetView> DropNviewRef =
			AccessTools.FieldRefAccess<ItemDrop, ZNetView>("m_nview");

		/// <summary>
		/// A quality of -1 matches any quality. With matchWorldLevel set, drops below
		/// Game.m_worldLevel are skipped. A new list is built on every call.
		/// </summary>
		private static List<ItemDrop> GetGroundMatches(Player player, string name,
			int quality, bool matchWorldLevel)
		{
			List<ItemDrop> matches = new List<ItemDrop>();
			if (_groundRange.Value <= 0f) return matches;

			Vector3 pos = SearchOrigin(player);
			float rangeSq = _groundRange.Value * _groundRange.Value;

			Drops.RemoveAll(d => d == null);

			for (int i = 0; i < Drops.Count; i++)
			{
				ItemDrop drop = Drops[i];
				ZNetView nview = DropNviewRef(drop);
				if (nview == null || !nview.IsValid()) continue;
				// For drops owned by another peer, Load is called before m_itemData is read.
				if (!nview.IsOwner()) drop.Load();

				ItemDrop.ItemData item = drop.m_itemData;
				// Drops flagged as pieces are excluded. Items match only on their shared m_name.
				if (item == null || drop.IsPiece() || item.m_shared.m_name != name) continue;
				if (quality >= 0 && quality != item.m_quality) continue;
				if (matchWorldLevel && item.m_worldLevel < Game.m_worldLevel) continue;

				// The check compares squared distances, so a 30 m range is tested against 900.
				if ((drop.transform.position - pos).sqrMagnitude > rangeSq) continue;
				matches.Add(drop);
			}

			// Taken closest-first.
			matches.Sort((a, b) =>
			{
				Vector3 offA = a.transform.position - pos;
				Vector3 offB = b.transform.position - pos;
				return offA.sqrMagnitude.CompareTo(offB.sqrMagnitude);
			});
			return matches;
		}

		// Ownership is claimed only at the moment of taking, so nothing is disturbed while
		// merely being counted.
		private static int TakeFromGround(Player player, string name, int amount, int quality,
			bool matchWorldLevel)
		{
			// Returns the amount still missing. For example, needing 7 from piles of 5 and 4
			// destroys the 5-pile, leaves the 4-pile at 2, and returns 0.
			foreach (ItemDrop drop in GetGroundMatches(player, name, quality, matchWorldLevel))
			{
				if (amount <= 0) break;

				ZNetView nview = DropNviewRef(drop);
				nview.ClaimOwnership();

				int take = Mathf.Min(drop.m_itemData.m_stack, amount);
				amount -= take;

				if (take >= drop.m_itemData.m_stack)
				{
					// The whole pile goes.
					nview.Destroy();
				}
				else
				{
					drop.SetStack(drop.m_itemData.m_stack - take);
				}
			}

			return amount;
		}

		private static List<Container> GetNearby(Player player)
		{
			Vector3 pos = SearchOrigin(player);
			// The cache is keyed on both the frame and the origin, so several CountItems calls in
			// one frame share a single scan.
			if (_nearbyFrame == Time.frameCount && _nearbyPos == pos) return NearbyCache;

			_nearbyFrame = Time.frameCount;
			_nearbyPos = pos;
			NearbyCache.Clear();
			// With chests disabled the cache stays empty, but ground drops are still used by the
			// callers.
			if (!_enabled.Value) return NearbyCache;

			float rangeSq = _radius.Value * _radius.Value;
			Containers.RemoveAll(c => c == null);

			for (int i = 0; i < Containers.Count; i++)
			{
				Container container = Containers[i];
				if ((container.transform.position - pos).sqrMagnitude > rangeSq) continue;
				if (!CanTakeFrom(container)) continue;

				NearbyCache.Add(container);
			}

			NearbyCache.Sort((a, b) =>
			{
				Vector3 offA = a.transform.position - pos;
				Vector3 offB = b.transform.position - pos;
				return offA.sqrMagnitude.CompareTo(offB.sqrMagnitude);
			});
			return NearbyCache;
		}

		/// <summary>
		/// Only built, accessible storage qualifies. Carts, containers that destroy themselves when
		/// empty, tombstones and non-piece containers are refused. So are containers in use,
		/// containers the player has no access to, and containers protected by a guard stone the
		/// player cannot use.
		/// </summary>
		private static bool CanTakeFrom(Container container)
		{
			Inventory inventory = container.GetInventory();
			if (inventory == null) return false;
			if (container.m_wagon != null) return false;
			if (container.m_autoDestroyEmpty) return false;
			if (container.GetComponent<TombStone>() != null) return false;

			ZNetView nview = NviewRef(container);
			if (nview == null || !nview.IsValid()) return false;

			Piece piece = container.GetComponent<Piece>();
			// Only containers that are built pieces.
			if (piece == null) return false;

			// Checks both the local in-use state and the s_inUse value on the shared ZDO, so a
			// chest another player has open is skipped.
			if (container.IsInUse() || nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1) return false;
			if (!container.CheckAccess(Game.instance.GetPlayerProfile().GetPlayerID())) return false;
			if (container.m_checkGuardStone &&
				!PrivateArea.CheckAccess(container.transform.position, 0f, false, false))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Any amount still missing after the ground and every nearby chest is dropped silently,
		/// because nothing is returned.
		/// </summary>
		private static void TakeFromChests(Player player, string name, int amount, int quality,
			bool matchWorldLevel)
		{
			// Ground first.
			amount = TakeFromGround(player, name, amount, quality, matchWorldLevel);

			List<Container> nearby = GetNearby(player);
			for (int i = 0; i < nearby.Count && amount > 0; i++)
			{
				Container container = nearby[i];
				Inventory inventory = container.GetInventory();

				// The chest's own inventory is counted, so the CountItems postfix adds nothing
				// here, because it only inflates the player's inventory.
				int take = Mathf.Min(inventory.CountItems(name, quality, matchWorldLevel), amount);
				if (take <= 0) continue;

				// Ownership is claimed before removing when another peer owns the container's
				// object.
				if (!container.IsOwner()) NviewRef(container).ClaimOwnership();
				inventory.RemoveItem(name, take, quality, matchWorldLevel);
				amount -= take;
			}
		}

		[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
		[Feature(Feature)]
		private static class ItemDrop_Awake_Patch
		{
			[HarmonyPostfix]
			private static void Postfix(ItemDrop __instance)
			{
				// The Contains check keeps the list free of duplicates if Awake runs again for the
				// same instance.
				if (!Drops.Contains(__instance)) Drops.Add(__instance);
			}
		}

		[HarmonyPatch(typeof(Container), nameof(Container.Awake))]
		[Feature(Feature)]
		private static class Container_Awake_Patch
		{
			[HarmonyPostfix]
			private static void Postfix(Container __instance)
			{
				if (__instance.GetInventory() == null) return;
				if (!Containers.Contains(__instance)) Containers.Add(__instance);
			}
		}

		[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
			typeof(Piece), typeof(Player.RequirementMode))]
		[Feature(Feature)]
		private static class Player_HaveRequirements_Patch
		{
			[HarmonyPrefix]
			private static void Prefix(Player __instance, Player.RequirementMode mode, out bool __state)
			{
				// Only the CanBuild mode is widened. __state carries the decision to the
				// finalizer, so the depth is lowered only when it was raised.
				__state = mode == Player.RequirementMode.CanBuild && Active(__instance);
				if (__state) _countDepth++;
			}

			[HarmonyFinalizer]
			private static void Finalizer(bool __state) { if (__state) _countDepth--; }
		}

		[HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
		[Feature(Feature)]
		private static class Hud_SetupPieceInfo_Patch
		{
			[HarmonyPrefix]
			private static void Prefix(out bool __state)
			{
				__state = Active(Player.m_localPlayer);
				if (__state) _countDepth++;
			}

			[HarmonyPostfix]
			private static void Postfix(Hud __instance, Piece piece, bool __state)
			{
				if (!__state || piece == null) return;

				// This postfix runs while the prefix's increment is still active, because the
				// finalizer runs later.
				Player player = Player.m_localPlayer;

				_countDepth++;
				try
				{
					// The loop is bounded by both arrays, so a piece with more requirements than
					// HUD slots shows only the first ones.
					for (int i = 0; i < piece.m_resources.Length && i < __instance.m_requirementItems.Length; i++)
					{
						Piece.Requirement requirement = piece.m_resources[i];
						int need = requirement.GetAmount(0);
						if (requirement.m_resItem == null || need <= 0) continue;

						Transform amountTransform = __instance.m_requirementItems[i].transform.Find("res_amount");
						TMP_Text text = amountTransform != null ? amountTransform.GetComponent<TMP_Text>() : null;
						if (text == null) continue;

						// The shown count is the inflated total. For example, 3 carried, 10 in a
						// chest and a need of 5 display as "13/5".
						int have = player.GetInventory().CountItems(
							requirement.m_resItem.m_itemData.m_shared.m_name, -1, true);
						text.text = string.Format("{0}/{1}", have, need);
					}
				}
				finally { _countDepth--; }
			}

			[HarmonyFinalizer]
			private static void Finalizer(bool __state) { if (__state) _countDepth--; }
		}

		[HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
		[Feature(Feature)]
		private static class Inventory_CountItems_Patch
		{
			[HarmonyPostfix]
			private static void Postfix(Inventory __instance, string name, int quality,
				bool matchWorldLevel, ref int __result)
			{
				Player player = Player.m_localPlayer;
				// Outside a counting scope, or for non-local players, the game's own count is left
				// as is.
				if (_countDepth <= 0 || name == null || !Active(player)) return;
				// Only the player's inventory is inflated. Chest inventories counted below stay
				// raw, which also prevents recursion.
				if (__instance != player.GetInventory()) return;

				foreach (Container container in GetNearby(player))
					__result += container.GetInventory().CountItems(name, quality, matchWorldLevel);

				foreach (ItemDrop drop in GetGroundMatches(player, name, quality, matchWorldLevel))
					__result += drop.m_itemData.m_stack;
			}
		}

		[HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
		[Feature(Feature)]
		private static class Player_ConsumeResources_Patch
		{
			[HarmonyPrefix]
			private static void Prefix(Player __instance, Piece.Requirement[] requirements, out bool __state)
			{
				// This is a reference check: only consuming the selected piece's own requirement
				// array, or the undo history's combined cost, is redirected. Other ConsumeResources
				// calls are left alone.
				__state = Active(__instance) && (UndoHistory.IsCost(requirements) ||
					__instance.InPlaceMode() && __instance.GetSelectedPiece() != null &&
					__instance.GetSelectedPiece().m_resources == requirements);
				// This prefix does not touch _countDepth, so counts made while consuming stay
				// uninflated.
				if (__state) _consuming = true;
			}

			[HarmonyFinalizer]
			private static void Finalizer(bool __state) { if (__state) _consuming = false; }
		}

		[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem),
			typeof(string), typeof(int), typeof(int), typeof(bool))]
		[Feature(Feature)]
		private static class Inventory_RemoveItem_Patch
		{
			// Only the shortfall is taken from the ground and chests; the rest comes out of the
			// player's inventory.
			[HarmonyPrefix]
			private static bool Prefix(Inventory __instance, string name, ref int amount,
				int itemQuality, bool worldLevelBased)
			{
				Player player = Player.m_localPlayer;
				if (!_consuming || !Active(player) || __instance != player.GetInventory()) return true;

				// Because _countDepth is zero outside counting scopes, this is normally the
				// inventory's real holding.
				int have = __instance.CountItems(name, itemQuality, worldLevelBased);
				if (have >= amount) return true;

				// For example, needing 10 with 4 carried takes 6 from outside. The amount is then
				// lowered to 4 so the original removes only what the player holds. With nothing
				// carried, the original is skipped.
				TakeFromChests(player, name, amount - have, itemQuality, worldLevelBased);

				if (have <= 0) return false;
				amount = have;
				return true;
			}
		}
	}
}
