/*
 * Holds the run logic that does not touch the engine directly. OneHandRules scales gains by a
 * fixed multiplier. QuickSlots<T> decides, through an IQuickSlotStore, whether a slot press
 * stores, equips or swaps, and it tracks which slot the held item came from. OneHandSession owns
 * the per-run state: the player, whether the mode is on, the chosen hand, the grip capacity, the
 * hidden visuals and the saved flags. Attach and Started begin a run. ReadSavedRun and
 * InventoryLoaded bring a saved run back. Tick keeps pockets and tracking in step. Restore undoes
 * everything when the player is gone or the plugin unloads.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace WhiteKnuckle.OneHand
{
    /// <summary>Pure scaling of positive gameplay changes.</summary>
    internal static class OneHandRules
    {
        public const float Multiplier = 2.5f;
        /// <summary>
        /// Only positive changes are boosted: Gain(2) is 5, while Gain(-1) stays -1.
        /// </summary>
        public static float Gain(float amount) { return amount > 0f ? amount * Multiplier : amount; }
        public static float Tick(float before, float proposed, float capacity)
        {
            // Drains and unchanged values pass through; only the increase over the previous value
            // is scaled, and the result is capped. With before 10 and capacity 20, proposed 12
            // gives 15, and proposed 18 would give 30, capped to 20.
            if (proposed <= before) return proposed;
            return Math.Min(capacity, before + (proposed - before) * Multiplier);
        }
    }

    internal sealed class QuickSlots<T> where T : class
    {
        private readonly IQuickSlotStore<T> store;
        /// <summary>
        /// Last held item seen; a mismatch with store.Held means the hand changed outside Activate.
        /// </summary>
        private T tracked;
        public int EquippedSlot { get; private set; } = -1;
        public bool InTransaction { get; private set; }
        public QuickSlots(IQuickSlotStore<T> store) { this.store = store; }
        /// <summary>
        /// Slot is -1 when nothing is held or the slot is out of range, so EquippedSlot is always
        /// -1, 0 or 1.
        /// </summary>
        public void Observe(T item, int slot) { tracked = item; EquippedSlot = item == null || slot < 0 || slot > 1 ? -1 : slot; }
        /// <summary>
        /// An item that appeared in hand some other way is tracked with an unknown slot, -1.
        /// </summary>
        public void Reconcile() { if (tracked != store.Held) Observe(store.Held, -1); }

        public SlotResult Activate(int slot)
        {
            if (slot < 0 || slot > 1) return SlotResult.Invalid;
            // A press that arrives while a switch is still running is refused instead of nesting.
            if (InTransaction) return SlotResult.Busy;
            Reconcile();
            var held = store.Held;
            var target = store.Peek(slot);
            if (held == null && target == null) return SlotResult.Empty;
            // Something must be equippable: with an empty hand that cannot take an item, the press
            // is Busy.
            if (held == null && !store.CanEquip) return SlotResult.Busy;
            InTransaction = true;
            try
            {
                if (held != null)
                {
                    var other = EquippedSlot;
                    // Destination for the held item: its own slot if known; else the pressed slot
                    // when that is empty; else the other slot when that is empty; else -1.
                    if (other < 0) other = target == null ? slot : (store.Peek(1 - slot) == null ? 1 - slot : -1);
                    // -1 makes Stow drop the item instead of pocketing it. For example, if slot
                    // 1's item is held and slot 0 is pressed while it holds another item, the held
                    // item goes back to 1 and slot 0's item is equipped.
                    if (other >= 0 && store.Peek(other) != null) other = -1; // occupied: drop instead
                    if (!store.Stow(held, other)) return SlotResult.Busy;
                    Observe(null, -1);
                }
                // Nothing to take out, or the target is the item just stored: the press only
                // stored.
                if (target == null || target == held) return SlotResult.Stored;
                if (!store.Equip(target, slot)) return SlotResult.EquipFailed;
                Observe(target, slot);
                return SlotResult.Equipped;
            }
            finally { InTransaction = false; }
        }
    }

    /// <summary>The entire generic forced-hand run state and its observable spawn effects.</summary>
    internal sealed class OneHandSession
    {
        private readonly OneHandPlugin plugin;
        internal ENT_Player Player { get; private set; }
        internal bool Active { get; private set; }
        internal int HandId { get; private set; }
        internal int OtherId { get { return 1 - HandId; } }
        internal GameSlotStore Store { get; private set; }
        internal QuickSlots<Item> Slots { get; private set; }
        internal bool HasPlayer { get { return Player != null; } }
        /// <summary>
        /// The slot keys work only in a live run, with no pause, loading, locks, cutscene, console,
        /// terminal or freecam.
        /// </summary>
        internal bool CanUseControls { get { return Active && started && Player != null && !Player.dead && CL_GameManager.gMan != null && !CL_GameManager.IsLoading() && !CL_GameManager.gMan.isPaused && !Player.IsInputLocked() && !Player.IsInventoryLocked() && !InCutscene(Player) && !OS_Manager.inUse && !CommandConsole.IsConsoleVisible() && !CL_GameManager.gMan.lockPlayer && !CL_GameManager.gMan.freecam; } }
        private readonly System.Collections.Generic.Dictionary<GameObject, bool> hiddenObjects = new System.Collections.Generic.Dictionary<GameObject, bool>();
        private readonly System.Collections.Generic.Dictionary<Behaviour, bool> hiddenUi = new System.Collections.Generic.Dictionary<Behaviour, bool>();
        /// <summary>
        /// Player's grip timer as it was on attach; scaling is always computed from this, so
        /// repeated applies do not compound.
        /// </summary>
        private float originalCapacity;
        /// <summary>
        /// Set by Started. Until then, hiding, flag saving and rescaling of current grip strength
        /// are skipped.
        /// </summary>
        private bool started;
        /// <summary>
        /// Slot read from a save, used once by InventoryLoaded and then reset to -1.
        /// </summary>
        private int loadedSlot = -1;
        /// <summary>
        /// Bound once through reflection to the player's non-public cutscene check.
        /// </summary>
        private static readonly Func<ENT_Player, bool> InCutscene = (Func<ENT_Player, bool>)Delegate.CreateDelegate(
            typeof(Func<ENT_Player, bool>), AccessTools.Method(typeof(ENT_Player), "IsInCutsceneMode", null, null));
        /// <summary>
        /// Run flag: state is whether the mode is on, data is the hand id. Slot flag: data is the
        /// equipped slot.
        /// </summary>
        internal const string RunFlag = "onehand.v1.run";
        internal const string SlotFlag = "onehand.v1.slot";

        internal OneHandSession(OneHandPlugin plugin) { this.plugin = plugin; Store = new GameSlotStore(this, plugin); Slots = new QuickSlots<Item>(Store); }
        /// <summary>
        /// A new player undoes everything applied to the old one, then reads the hand choice and
        /// enabled setting fresh; the mode is on only if the patches installed.
        /// </summary>
        internal void Attach(ENT_Player player)
        {
            if (Player == player) return;
            Restore();
            Player = player;
            originalCapacity = player.gripStrengthTimer;
            HandId = (int)plugin.HandChoice.Value;
            Active = plugin.PatchesReady && plugin.ModeEnabled.Value;
            started = false;
            Slots.Observe(null, -1);
            // Before Started only the timer changes; current grip strength is left alone because
            // started is false.
            ApplyCapacity();
        }
        internal void Started(ENT_Player player)
        {
            if (Player != player) Attach(player);
            started = true;
            plugin.OnRunStarted();
            Store.ConfigurePockets();
            HideOtherHand();
            // A fresh run writes its flags now; a loaded run gets its values from the save through
            // ReadSavedRun.
            if (!CL_SaveManager.loadSessionSaveOnLoad) StoreRunFlags();
        }
        private void ApplyCapacity()
        {
            if (Player == null) return;
            float before = Player.gripStrengthTimer;
            // Capacity is 2.5 times the base while active; for example, a base of 4 becomes 10.
            float after = originalCapacity * (Active ? OneHandRules.Multiplier : 1f);
            Player.gripStrengthTimer = after;
            // Each hand's current grip keeps the same fraction of the capacity: going from 10 to 4
            // scales a grip of 6 to 2.4.
            if (started && before > 0f && Player.hands != null) foreach (var hand in Player.hands) if (hand != null) hand.gripStrength *= after / before;
        }
        internal bool IsChosen(ENT_Player.Hand hand) { return Active && Player != null && Player.hands != null && Player.hands.Length > HandId && Player.hands[HandId] == hand; }
        internal bool IsExcluded(ENT_Player.Hand hand) { return Active && Player != null && Player.hands != null && Player.hands.Length > OtherId && Player.hands[OtherId] == hand; }
        internal bool IsOwner(ENT_Player player) { return Active && Player == player; }
        internal bool IsInventory(Inventory inventory) { return Active && Store.Inventory == inventory; }
        internal void Tick()
        {
            // Losing the player ends the run's changes immediately instead of leaving raised
            // pockets and a scaled timer behind.
            if (Player == null) { if (Active || started) Restore(); return; }
            if (!Active || !started) return;
            Store.ConfigurePockets();
            Slots.Reconcile();
        }

        /// <summary>Post-animation model hiding; simulation still observes the real rest hand.</summary>
        internal void HideOtherHand()
        {
            if (!Active || !started || Player == null || Player.hands == null || Player.hands.Length < 2) return;
            var hand = Player.hands[OtherId];
            Hide(hand.handModel != null ? hand.handModel.gameObject : null);
            Hide(hand.handSprite != null ? hand.handSprite.gameObject : null);
            Hide(hand.handForegroundSprite != null ? hand.handForegroundSprite.gameObject : null);
            Hide(hand.handBase != null ? hand.handBase.gameObject : null);
            Hide(hand.accessoryBase != null ? hand.accessoryBase.gameObject : null);
            HideUi(hand.uiInteract);
            HideUi(hand.uiInteractOverlay);
            // The hidden hand is kept from acting: any interaction or grab it has is stopped every
            // frame.
            if (hand.interactState != ENT_Player.InteractType.None || hand.currentInteract != null || hand.grabTarget != null) Player.StopInteraction(OtherId, "", false);
            var inventory = Store.Inventory;
            if (inventory != null && inventory.itemHands != null && inventory.itemHands.Length > OtherId && inventory.itemHands[OtherId].currentItem != null) Store.MoveExcludedItem();
        }
        /// <summary>
        /// Only the first state seen is recorded, so restoring brings back the state before hiding
        /// rather than the hidden one.
        /// </summary>
        private void Hide(GameObject obj) { if (obj == null) return; if (!hiddenObjects.ContainsKey(obj)) hiddenObjects[obj] = obj.activeSelf; if (obj.activeSelf) obj.SetActive(false); }
        private void HideUi(Behaviour obj) { if (obj == null) return; if (!hiddenUi.ContainsKey(obj)) hiddenUi[obj] = obj.enabled; obj.enabled = false; }
        private void RestoreVisuals()
        {
            foreach (var pair in hiddenObjects) if (pair.Key != null) pair.Key.SetActive(pair.Value);
            foreach (var pair in hiddenUi) if (pair.Key != null) pair.Key.enabled = pair.Value;
            hiddenObjects.Clear();
            hiddenUi.Clear();
        }

        internal void StoreRunFlags()
        {
            if (Player == null || CL_GameManager.gMan == null || !started) return;
            CL_GameManager.SetGameFlag(RunFlag, Active, HandId.ToString(), false, false);
            // EquippedSlot is saved as text, for example "-1" when nothing came from a slot.
            CL_GameManager.SetGameFlag(SlotFlag, Active, Slots.EquippedSlot.ToString(), false, false);
        }
        internal void ReadSavedRun(CL_SaveManager.SessionSave save)
        {
            if (save == null || save.sessionFlags == null || Player == null) return;
            var runFlag = save.sessionFlags.Find(f => f.name == RunFlag);
            var slotFlag = save.sessionFlags.Find(f => f.name == SlotFlag);
            // An invalid or missing slot flag leaves -1, meaning unknown.
            loadedSlot = -1;
            int saved;
            if (slotFlag != null && int.TryParse(slotFlag.data, out saved) && saved >= 0 && saved <= 1) loadedSlot = saved;
            // Without the run flag, the session keeps the settings it got on attach.
            if (runFlag == null) return;
            // Visuals are restored before the hand id may change, so a hand hidden under the old
            // choice does not stay hidden.
            RestoreVisuals();
            Active = plugin.PatchesReady && runFlag.state;
            int hand;
            // Hand data other than 0 or 1 is ignored, keeping the current hand.
            if (int.TryParse(runFlag.data, out hand) && (hand == 0 || hand == 1)) HandId = hand;
            ApplyCapacity();
            Slots.Observe(null, -1);
            // A saved run with the mode off gets its pockets put back to their defaults.
            if (Active) Store.ConfigurePockets(); else Store.RestorePockets();
        }
        /// <summary>
        /// Links the held item to the slot read from the save, then clears that slot so it is not
        /// reused.
        /// </summary>
        internal void InventoryLoaded() { if (!Active) return; Store.ConfigurePockets(); Slots.Observe(Store.Held, loadedSlot); loadedSlot = -1; HideOtherHand(); }
        internal void Restore()
        {
            RestoreVisuals();
            if (Player != null && Active)
            {
                // The reverse of ApplyCapacity: a timer of 10 back to 4 scales grip strength by
                // 0.4.
                float before = Player.gripStrengthTimer;
                Player.gripStrengthTimer = originalCapacity;
                if (started && before > 0f && Player.hands != null) foreach (var hand in Player.hands) if (hand != null) hand.gripStrength *= originalCapacity / before; // return 2.5 -> 1.0 if off
            }
            Store.RestorePockets();
            // Everything is reset to the detached state, so the next Attach starts clean.
            Active = false;
            started = false;
            Player = null;
            loadedSlot = -1;
            Slots.Observe(null, -1);
        }
    }
}
