/*
 * The small types the run logic and the selector share. IQuickSlotStore is what QuickSlots<T>
 * reads and moves items through; GameSlotStore implements it on the game's inventory. SlotResult
 * is the outcome of one slot press. SelectedHand is the configured hand, in the order of the
 * player's hands. RunStartGate parks the game's own start while the hand selector is open and
 * replays it once a hand is chosen.
 */
namespace WhiteKnuckle.OneHand
{
    using System;

    internal interface IQuickSlotStore<T> where T : class
    {
        /// <summary>The item in the chosen hand, or null.</summary>
        T Held { get; }
        /// <summary>The item in quick slot 0 or 1, or null.</summary>
        T Peek(int slot);
        /// <summary>Whether the chosen hand is free to take an item.</summary>
        bool CanEquip { get; }
        /// <summary>Moves the held item into the slot; -1 drops it outside both slots.</summary>
        bool Stow(T item, int slot);
        /// <summary>Moves the slot's item into the chosen hand.</summary>
        bool Equip(T item, int slot);
    }

    internal enum SlotResult { Invalid, Busy, Empty, Stored, Equipped, EquipFailed }

    /// <summary>Left is 0 and Right is 1, so the value indexes the player's hands.</summary>
    public enum SelectedHand { Left, Right }

    sealed class RunStartGate
    {
        Action resume;
        /// <summary>True while a start is parked.</summary>
        internal bool Waiting { get { return resume != null; } }
        /// <summary>True only while Resume runs the parked start.</summary>
        internal bool Resuming { get; private set; }

        /// <summary>
        /// False lets the game start at once: the mode is off or a saved run is loading. Otherwise
        /// the start is parked, and a second Hold while waiting keeps the first one.
        /// </summary>
        internal bool Hold(bool enabled, bool loadingSave, Action resume)
        {
            if (!enabled || loadingSave) return false;
            if (!Waiting) this.resume = resume;
            return true;
        }

        internal void Resume()
        {
            Action action = resume;
            resume = null;
            if (action == null) return;
            Resuming = true;
            try { action(); }
            finally { Resuming = false; }
        }

        internal void Cancel() { resume = null; Resuming = false; }
    }
}
