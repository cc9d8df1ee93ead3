/*
 * Harmony patches route player, hand and inventory calls through the active one-hand session.
 * PatchContext fetches the session from the plugin instance each time, and its predicates return
 * false when there is no session, so patched methods fall through to the game's behaviour.
 * Prefixes that return false skip the original method and supply their own result, while postfixes
 * adjust results after it runs. Stamina changes for the chosen hand pass through OneHandRules.
 * Pocket and swap input is redirected to the plugin's slot handling.
 */
namespace WhiteKnuckle.OneHand
{
    using System;
    using System.Collections.Generic;
    using System.Reflection.Emit;
    using HarmonyLib;
    using UnityEngine;

    static class PatchContext
    {
        internal static OneHandSession Session { get { return OneHandPlugin.Instance == null ? null : OneHandPlugin.Instance.Session; } }
        internal static bool Owner(ENT_Player player) { return Session != null && Session.IsOwner(player); }
        internal static bool Inventory(Inventory inv) { return Session != null && Session.IsInventory(inv); }
        internal static bool Excluded(ENT_Player.Hand hand) { return Session != null && Session.IsExcluded(hand); }
        /// <summary>
        /// Takes the place of each gripStrength field store in HandStamina. The stack already holds
        /// the hand and then the value, which matches this (Hand, float) signature. Only the chosen
        /// hand's new value is passed through OneHandRules.Tick.
        /// </summary>
        public static void StaminaWrite(ENT_Player.Hand hand, float next)
        {
            if (Session != null && Session.IsChosen(hand)) next = OneHandRules.Tick(hand.gripStrength, next, hand.GetGripStrengthMax());
            hand.gripStrength = next;
        }
    }

    [HarmonyPatch(typeof(UI_GamemodeScreen), "LoadGamemode")]
    static class PreRunChoicePatch
    {
        /// <summary>
        /// Without a plugin instance, the native start runs unchanged.
        /// </summary>
        static bool Prefix(UI_GamemodeScreen __instance) { return OneHandPlugin.Instance == null || OneHandPlugin.Instance.BeforeStart(__instance); }
    }

    [HarmonyPatch(typeof(ENT_Player), "Awake")]
    static class AttachPlayerPatch { static void Prefix(ENT_Player __instance) { PatchContext.Session?.Attach(__instance); } }

    [HarmonyPatch(typeof(ENT_Player), "Start")]
    static class StartPlayerPatch { static void Postfix(ENT_Player __instance) { PatchContext.Session?.Started(__instance); } }

    [HarmonyPatch(typeof(ENT_Player), "StartInteraction")]
    static class OneInteractionPatch { static bool Prefix(ENT_Player __instance, int hand) { return !PatchContext.Owner(__instance) || hand == PatchContext.Session.HandId; } }

    [HarmonyPatch(typeof(ENT_Player.Hand), "CanInteract")]
    static class HandCanInteractPatch { static void Postfix(ENT_Player.Hand __instance, ref bool __result) { if (PatchContext.Excluded(__instance)) __result = false; } }

    [HarmonyPatch]
    static class BlockScriptedGrabPatch
    {
        /// <summary>
        /// One prefix covers both grab methods, blocking scripted grabs by the excluded hand.
        /// </summary>
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return typeof(ENT_Player.Hand).GetMethod("GrabHold"); yield return typeof(ENT_Player.Hand).GetMethod("GrabTarget");
        }
        static bool Prefix(ENT_Player.Hand __instance) { return !PatchContext.Excluded(__instance); }
    }

    [HarmonyPatch(typeof(HandItem), "TryUse")]
    static class BlockGhostItemPatch { static bool Prefix(HandItem __instance) { return !PatchContext.Excluded(__instance.hand); } }

    [HarmonyPatch(typeof(ENT_Player.Hand), "AddGripStrength")]
    static class StaminaGainPatch { static void Prefix(ENT_Player.Hand __instance, ref float amount) { if (PatchContext.Session != null && PatchContext.Session.IsChosen(__instance)) amount = OneHandRules.Gain(amount); } }

    [HarmonyPatch(typeof(ENT_Player), "HandStamina")]
    static class StaminaTickPatch
    {
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var field = typeof(ENT_Player.Hand).GetField("gripStrength");
            var write = typeof(PatchContext).GetMethod("StaminaWrite", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            int rewritten = 0; var result = new List<CodeInstruction>();
            foreach (var instruction in instructions)
            {
                // Each field store becomes a static call with the same operands left on the stack.
                if (instruction.opcode == OpCodes.Stfld && Equals(instruction.operand, field)) { instruction.opcode = OpCodes.Call; instruction.operand = write; rewritten++; }
                result.Add(instruction);
            }
            // Any count other than eight throws, so Harmony fails the patch instead of rewriting
            // only some of the stores.
            if (rewritten != 8) throw new InvalidOperationException("OneHand expected 8 stamina writes in Beta 0.61, found " + rewritten + ". Refusing a partial stamina patch.");
            return result;
        }
    }

    [HarmonyPatch(typeof(ENT_Player), "GetLowestGripStrength", new Type[] { })]
    static class LowestGripPatch { static bool Prefix(ENT_Player __instance, ref float __result) { if (!PatchContext.Owner(__instance)) return true; __result = __instance.hands[PatchContext.Session.HandId].gripStrength; return false; } }

    /// <summary>
    /// The out handID is set to the chosen hand, so callers act on it.
    /// </summary>
    [HarmonyPatch(typeof(ENT_Player), "GetLowestGripStrength", new Type[] { typeof(int) }, new ArgumentType[] { ArgumentType.Out })]
    static class LowestGripWithIdPatch { static bool Prefix(ENT_Player __instance, ref int handID, ref float __result) { if (!PatchContext.Owner(__instance)) return true; handID = PatchContext.Session.HandId; __result = __instance.hands[handID].gripStrength; return false; } }

    [HarmonyPatch(typeof(ENT_Player), "GetAverageGripStrength")]
    static class AverageGripPatch
    {
        static bool Prefix(ENT_Player __instance, bool onlyHangingHands, ref float __result)
        {
            if (!PatchContext.Owner(__instance)) return true; var hand = __instance.hands[PatchContext.Session.HandId];
            // When only hanging hands count and the chosen hand is not hanging, the grip timer for
            // that hand is returned instead.
            __result = !onlyHangingHands || hand.IsHanging() ? hand.gripStrength : __instance.GetCurrentGripStrengthTimer(hand.id); return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), "Initialize")]
    static class InventoryInitPatch { static void Postfix(Inventory __instance) { if (PatchContext.Inventory(__instance)) PatchContext.Session.Store.ConfigurePockets(); } }

    [HarmonyPatch(typeof(Inventory), "PushItemsApart")]
    static class PocketSizePatch { static void Postfix(Inventory __instance) { if (PatchContext.Inventory(__instance)) PatchContext.Session.Store.ConfigurePockets(); } }

    [HarmonyPatch(typeof(Inventory.Pouch), "CanAddItemToPouch")]
    static class QuickPocketCapacityPatch
    {
        static bool Prefix(Inventory.Pouch __instance, Item item, ref bool __result)
        {
            // The quick pocket takes one item only, and only if it is live, has a hand-item asset
            // and is not tagged unpurchased.
            if (PatchContext.Session == null || !PatchContext.Session.Store.IsQuickPocket(__instance)) return true;
            __result = item != null && !item.hasBeenDestroyed && item.handItemAsset != null &&
                !item.HasTag("unpurchased") && __instance.pouchItems.Count == 0;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), "TryPocketItemInHand")]
    static class QuickPocketInputPatch { static bool Prefix(Inventory __instance, int handID) { if (!PatchContext.Inventory(__instance)) return true; OneHandPlugin.Instance.RequestSlot(handID, false); return false; } }

    [HarmonyPatch(typeof(Inventory), "SwapHands")]
    static class SwapInputPatch { static bool Prefix(Inventory __instance) { if (!PatchContext.Inventory(__instance)) return true; OneHandPlugin.Instance.SwapSlot(); return false; } }

    [HarmonyPatch(typeof(HandItem), "PocketHandItem")]
    static class DeferredPocketPatch
    {
        static bool Prefix(HandItem __instance)
        {
            var session = PatchContext.Session;
            if (session == null || !session.IsChosen(__instance.hand)) return true;
            // The slots are reconciled before EquippedSlot is read. When no slot is equipped (a
            // negative value), the chosen hand id is used as the fallback.
            session.Slots.Reconcile();
            OneHandPlugin.Instance.RequestSlot(OneHandPlugin.Instance.TakeDeferredSlot(__instance.item,
                session.Slots.EquippedSlot >= 0 ? session.Slots.EquippedSlot : session.HandId), true);
            return false;
        }
    }

    /// <summary>
    /// An add aimed at either hand goes to the chosen hand, or into the pocket numbered like the
    /// requested hand when the chosen hand is full. The quick pocket the item came from is handed
    /// from prefix to postfix through __state.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "AddItemToHand")]
    static class ChosenHandAddPatch
    {
        static bool Prefix(Inventory __instance, Item item, ref ENT_Player.Hand hand, out int __state) { __state = -1; return !PatchContext.Inventory(__instance) || PatchContext.Session.Store.BeforeAdd(item, ref hand, out __state); }
        static void Postfix(Inventory __instance, Item item, int __state) { if (PatchContext.Inventory(__instance)) PatchContext.Session.Store.AfterAdd(item, __state); }
    }

    [HarmonyPatch(typeof(HandItem_Piton), "Use")]
    static class PitonPlacedPatch { static void Postfix(HandItem_Piton __instance) { var plugin = OneHandPlugin.Instance; if (plugin != null && plugin.Session.Active) plugin.StartCoroutine(plugin.FinishPiton(__instance)); } }

    [HarmonyPatch(typeof(CL_SaveManager), "LoadSessionSave")]
    static class SavedRunPatch { static void Postfix(CL_SaveManager.SessionSave save) { PatchContext.Session?.ReadSavedRun(save); } }

    [HarmonyPatch(typeof(Inventory), "LoadFromSave")]
    static class InventoryLoadedPatch { static void Postfix(Inventory __instance) { if (PatchContext.Inventory(__instance)) PatchContext.Session.InventoryLoaded(); } }
}
