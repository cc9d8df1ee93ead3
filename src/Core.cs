/*
 * Connects the one-hand run rules to the game. GameSlotStore turns the player's first two pockets
 * into the two quick slots and moves items between them and the chosen hand. HandChoiceSound
 * decodes an embedded 24-bit WAV into a clip and plays it once through a temporary object.
 * OneHandPlugin binds the config, installs the Harmony patches and drives the session each frame:
 * Update ticks the session and reads the slot keys, LateUpdate hides the other hand again, and
 * both key presses and SwapSlot go through RequestSlot into QuickSlots.Activate, whose outcome is
 * shown as a timed notice. Pocket limits and hidden visuals are changed in place, and the
 * session's Restore puts them back; OnDestroy calls it before unpatching.
 */
using System;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WhiteKnuckle.OneHand
{
    /// <summary>Stable Inventory façade: pockets 0 and 1 are the two independent slots.</summary>
    internal sealed class GameSlotStore : IQuickSlotStore<Item>
    {
        private readonly OneHandSession session;
        private readonly OneHandPlugin plugin;
        /// <summary>
        /// Null until the session has a player; every store operation goes through this and treats
        /// null as "nothing to do".
        /// </summary>
        internal Inventory Inventory => session.Player != null ? ENT_Player.GetInventory() : null;
        /// <summary>
        /// Reads the item in the chosen hand's item slot, or null when the inventory or that hand
        /// entry is missing.
        /// </summary>
        public Item Held { get { var inv = Inventory; return inv != null && inv.itemHands != null && inv.itemHands.Length > session.HandId ? inv.itemHands[session.HandId].currentItem : null; } }
        private sealed class PocketDefaults
        {
            /// <summary>
            /// Pocket limits exactly as they were before ConfigurePockets first touched the pouch,
            /// so RestorePockets can write them back.
            /// </summary>
            internal int Capacity;
            internal int Large;
            internal bool NonPouchable;
        }
        /// <summary>
        /// Keyed by pouch; a pouch is recorded only once, so later calls never overwrite its saved
        /// defaults with already raised values.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Inventory.Pouch, PocketDefaults> originals =
            new System.Collections.Generic.Dictionary<Inventory.Pouch, PocketDefaults>();

        internal GameSlotStore(OneHandSession session, OneHandPlugin plugin)
        {
            this.session = session;
            this.plugin = plugin;
        }

        /// <summary>
        /// Only pockets 0 and 1 count as quick slots; any other index, or a player with fewer
        /// pockets, gives null.
        /// </summary>
        internal Inventory.Pouch Pocket(int slot)
        {
            var inventory = Inventory;
            return inventory != null && inventory.pockets != null && slot >= 0 && slot < 2 && inventory.pockets.Count > slot ? inventory.pockets[slot].pouch : null;
        }

        public Item Peek(int slot)
        {
            var pouch = Pocket(slot);
            if (pouch == null) return null;
            // A slot holds at most one live item in practice, so the first item not destroyed is
            // the slot's content.
            foreach (var item in pouch.pouchItems) if (item != null && !item.hasBeenDestroyed) return item;
            return null;
        }

        public bool CanEquip { get {
            var player = session.Player;
            // Needs both hands to exist, then checks that the chosen hand is unlocked and is not
            // interacting, using anything or grabbing a target.
            if (player == null || player.hands == null || player.hands.Length < 2) return false;
            var hand = player.hands[session.HandId];
            return !hand.IsLocked() && !hand.lockHand && hand.interactState == ENT_Player.InteractType.None && hand.currentInteract == null && hand.grabTarget == null;
        } }

        internal bool IsQuickPocket(Inventory.Pouch pouch) { return session.Active && (pouch == Pocket(0) || pouch == Pocket(1)); }

        /// <summary>
        /// Runs every session tick, so it must be idempotent: defaults are captured on first sight,
        /// and later passes only reapply the same raised limits.
        /// </summary>
        internal void ConfigurePockets()
        {
            if (!session.Active) return;
            for (var i = 0; i < 2; i++)
            {
                var pouch = Pocket(i);
                if (pouch == null) continue;
                if (!originals.ContainsKey(pouch)) originals[pouch] = new PocketDefaults { Capacity = pouch.maxCapacity, Large = pouch.maxLargeCapacity, NonPouchable = pouch.allowNonPouchable };
                // Raising the limits to at least 1 and allowing non-pouchable items lets any held
                // item fit a quick pocket, whatever the pocket's normal limits.
                pouch.maxCapacity = Math.Max(1, pouch.maxCapacity);
                pouch.maxLargeCapacity = Math.Max(1, pouch.maxLargeCapacity);
                pouch.allowNonPouchable = true;
            }
        }

        internal void RestorePockets()
        {
            // Writes the captured defaults back and forgets the pouches, so a later
            // ConfigurePockets captures fresh defaults.
            foreach (var pair in originals) { pair.Key.maxCapacity = pair.Value.Capacity; pair.Key.maxLargeCapacity = pair.Value.Large; pair.Key.allowNonPouchable = pair.Value.NonPouchable; }
            originals.Clear();
        }

        internal int FindPocket(Item item)
        {
            if (item == null) return -1;
            for (var i = 0; i < 2; i++) if (Pocket(i) != null && Pocket(i).pouchItems.Contains(item)) return i;
            return -1;
        }

        private void DetachFromPouches(Item item)
        {
            foreach (var pouch in Inventory.GetAllPouches()) if (pouch.pouchItems.Contains(item)) pouch.RemoveItemFromPouch(item);
        }

        private void PutInPocket(Item item, int slot)
        {
            if (slot < 0 || slot > 1 || item == null || item.hasBeenDestroyed) return;
            // Configured first so CanAddItemToPouch sees the raised limits.
            ConfigurePockets();
            var pocket = Pocket(slot);
            if (pocket == null || pocket.pouchItems.Contains(item)) return;
            // Keeps one item per slot: an occupied slot refuses the item instead of stacking.
            if (Peek(slot) != null) return;
            // The item is taken out of every other pouch first so it never sits in two pouches at
            // once.
            DetachFromPouches(item);
            if (pocket.CanAddItemToPouch(item)) pocket.AddItemToPouch(item, true);
        }

        /// <summary>
        /// Succeeds only if the item is in the chosen hand and has a hand component. It is dropped
        /// toward the pocket's position, or toward a point one unit in front of the camera when the
        /// slot is -1. Then it is pocketed. With slot -1, PutInPocket does nothing, so the item
        /// ends up outside both quick pockets.
        /// </summary>
        public bool Stow(Item item, int slot)
        {
            var inventory = Inventory;
            if (inventory == null || Held != item || item.GetHandItem() == null) return false;
            var hand = item.GetHandItem();
            hand.OnTryPocket();
            Vector3 target = slot >= 0 && inventory.pockets.Count > slot ? inventory.pockets[slot].transform.position : session.Player.cam.transform.position + session.Player.cam.transform.forward;
            if (!inventory.DropItemFromHand(target, session.HandId, true, false, true)) return false;
            // Still holding the item means the drop did not really release it, so the stow counts
            // as failed.
            if (Held == item) return false;
            // An item destroyed by the drop counts as stowed, because nothing is left to pocket.
            if (item.hasBeenDestroyed) return true;
            DetachFromPouches(item);
            PutInPocket(item, slot);
            return true;
        }

        /// <summary>
        /// Success means the chosen hand really ends up holding the item afterwards; an exception
        /// is logged and reported as failure, leaving the item where it was.
        /// </summary>
        public bool Equip(Item item, int slot)
        {
            var inventory = Inventory;
            if (inventory == null || item == null || item.hasBeenDestroyed || Held != null || !CanEquip) return false;
            try
            {
                inventory.AddItemToHand(item, session.Player.hands[session.HandId]);
                return Held == item;
            }
            catch (Exception ex) { plugin.Warn("Could not equip quick-slot item: " + ex); return false; }
        }

        /// <summary>
        /// Redirects an add-to-hand request to the chosen hand. sourceSlot is the quick pocket the
        /// item came from, found before anything moves. A true result means the add should go ahead
        /// into the chosen hand; false means it was handled here. If the item is already held, its
        /// current slot is reported. If the chosen hand is empty, the add goes ahead. If another
        /// item is held, the new item goes into the bag and then into the pocket numbered like the
        /// requested hand, so a request for hand 0 targets pocket 0.
        /// </summary>
        internal bool BeforeAdd(Item item, ref ENT_Player.Hand hand, out int sourceSlot)
        {
            sourceSlot = FindPocket(item);
            if (item == null || !session.Active || hand == null) return true;
            var requestedId = hand.id;
            hand = session.Player.hands[session.HandId];
            if (Held == item) { sourceSlot = session.Slots.EquippedSlot; return false; }
            if (Held == null) return true;
            if (!Inventory.bagItems.Contains(item)) Inventory.AddItemToInventoryCenter(item);
            PutInPocket(item, requestedId);
            return false;
        }
        /// <summary>
        /// Called after the add to record the newly held item with the pocket it came from, so a
        /// later swap returns it there.
        /// </summary>
        internal void AfterAdd(Item item, int sourceSlot) { if (session.Active && Held == item) session.Slots.Observe(item, sourceSlot); }

        /// <summary>
        /// Anything in the excluded hand is dropped and pocketed into the slot numbered like that
        /// hand. If it cannot be dropped, its hand object is deactivated instead.
        /// </summary>
        internal void MoveExcludedItem()
        {
            var inventory = Inventory;
            if (inventory == null) return;
            var item = inventory.itemHands[session.OtherId].currentItem;
            if (item == null) return;
            Vector3 target = session.Player.cam.transform.position + session.Player.cam.transform.forward;
            if (item.GetHandItem() != null && inventory.DropItemFromHand(target, session.OtherId, true, false, true)) { PutInPocket(item, session.OtherId); return; }
            if (item.GetHandItem() != null) item.GetHandItem().gameObject.SetActive(false);
        }
    }

    internal sealed class HandChoiceSound
    {
        private const string ResourceName = "WhiteKnuckle.OneHand.HandChoice.wav";
        private readonly OneHandPlugin plugin;
        private AudioClip clip;
        private AudioSource source;
        /// <summary>
        /// Frame of the last Play; Tick waits past it because isPlaying may still be false on the
        /// frame playback starts.
        /// </summary>
        private int startedFrame;
        internal HandChoiceSound(OneHandPlugin plugin) { this.plugin = plugin; }
        internal void Play()
        {
            try
            {
                // The clip is decoded once and reused by later plays; only the audio source object
                // is recreated each time.
                if (clip == null) clip = LoadClip();
                Stop();
                var owner = new GameObject("OneHand.ChoiceAudio");
                // Survives scene loads so a sound started on a menu keeps playing into the run.
                UnityEngine.Object.DontDestroyOnLoad(owner);
                source = owner.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                // Fully 2D, with reverb bypassed and routed through the UI mixer when one exists,
                // so the cue plays at the same level wherever the player is.
                source.spatialBlend = 0f;
                source.volume = 1f;
                source.pitch = 1f;
                source.ignoreListenerPause = true;
                source.bypassReverbZones = true;
                source.reverbZoneMix = 0f;
                if (AudioManager.instance != null) source.outputAudioMixerGroup = AudioManager.instance.UIMixer;
                source.clip = clip;
                startedFrame = Time.frameCount;
                source.Play();
            }
            catch (Exception ex) { Stop(); plugin.Warn("Could not play the hand-choice sound; starting without it. " + ex); }
        }

        private static AudioClip LoadClip()
        {
            using (var stream = typeof(HandChoiceSound).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream == null) throw new InvalidDataException("Embedded hand-choice WAV is missing.");
                using (var reader = new BinaryReader(stream, Encoding.ASCII))
                {
                    if (Tag(reader) != "RIFF") throw new InvalidDataException("Not a RIFF file.");
                    reader.ReadUInt32();
                    if (Tag(reader) != "WAVE") throw new InvalidDataException("Not a WAV file.");
                    int format = 0, channels = 0, sample = 0, blockAlign = 0, bits = 0;
                    byte[] data = null;
                    // Walks the RIFF chunks in order, keeps the format and data chunks, and skips
                    // the others by seeking past their declared size.
                    while (stream.Position + 8 <= stream.Length)
                    {
                        var id = Tag(reader);
                        // The checked cast throws on chunk sizes above int.MaxValue instead of
                        // wrapping to a negative length.
                        var size = checked((int)reader.ReadUInt32());
                        var next = stream.Position + size;
                        if (next > stream.Length) throw new InvalidDataException("Truncated WAV chunk.");
                        if (id == "fmt " && size >= 16) { format = reader.ReadUInt16(); channels = reader.ReadUInt16(); sample = checked((int)reader.ReadUInt32()); reader.ReadUInt32(); blockAlign = reader.ReadUInt16(); bits = reader.ReadUInt16(); }
                        else if (id == "data") data = reader.ReadBytes(size);
                        // RIFF chunks are padded to even sizes, so an odd size such as 5 skips one
                        // extra byte, to offset 6.
                        stream.Position = next + (size & 1);
                    }
                    // Only 24-bit integer PCM in mono or stereo is accepted, with whole frames of
                    // data. For stereo, blockAlign must be 6, so 6000 data bytes make 1000 frames.
                    if (format != 1 || bits != 24 || channels < 1 || channels > 2 || sample <= 0 || blockAlign != channels * 3 || data == null || data.Length == 0 || data.Length % blockAlign != 0) throw new InvalidDataException("Expected the embedded 24-bit PCM hand-choice WAV.");
                    var samples = new float[data.Length / 3];
                    for (int i = 0, offset = 0; i < samples.Length; i++, offset += 3)
                    {
                        // Little-endian 3-byte sample, sign-extended from bit 23. Bytes 00 00 80
                        // give 0x800000, which becomes -8388608 and then -1.0. Bytes FF FF 7F give
                        // 8388607, which is just under 1.0.
                        int v = data[offset] | (data[offset + 1] << 8) | (data[offset + 2] << 16);
                        if ((v & 0x800000) != 0) v -= 0x1000000;
                        samples[i] = v / 8388608f;
                    }
                    // Sample count divided by channels gives frames: 2000 stereo samples make a
                    // 1000-frame clip.
                    var result = AudioClip.Create("OneHand.HandChoice", samples.Length / channels, channels, sample, false);
                    if (!result.SetData(samples, 0)) { UnityEngine.Object.Destroy(result); throw new InvalidDataException("Unity could not fill the hand-choice AudioClip."); }
                    return result;
                }
            }
        }
        private static string Tag(BinaryReader reader) { return Encoding.ASCII.GetString(reader.ReadBytes(4)); }
        /// <summary>
        /// Frees the temporary object once playback has finished, checked every UI tick.
        /// </summary>
        internal void Tick() { if (source != null && Time.frameCount > startedFrame && !source.isPlaying) Stop(); }
        internal void Stop() { if (source != null) { source.Stop(); UnityEngine.Object.Destroy(source.gameObject); } source = null; }
        /// <summary>
        /// Unlike Stop, also releases the decoded clip, so the next Play would decode again.
        /// </summary>
        internal void Dispose() { Stop(); if (clip != null) UnityEngine.Object.Destroy(clip); clip = null; }
    }

    [BepInPlugin(Id, "OneHand", Version)]
    public sealed class OneHandPlugin : BaseUnityPlugin
    {
        public const string Id = "melrator.whiteknuckle.onehand";
        public const string Version = "0.2.5";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points to this instance.
        /// </summary>
        internal static OneHandPlugin Instance;
        internal ConfigEntry<bool> ModeEnabled;
        internal ConfigEntry<SelectedHand> HandChoice;
        internal ConfigEntry<KeyCode> SlotOneKey;
        internal ConfigEntry<KeyCode> SlotTwoKey;
        internal OneHandSession Session;
        /// <summary>
        /// Stays false when patching fails; Update and LateUpdate then skip all session work, so
        /// the mode stays off.
        /// </summary>
        internal bool PatchesReady { get; private set; }
        private Harmony harmony;
        private OneHandUi ui;
        /// <summary>
        /// Frame of the last accepted slot request; a second request in the same frame is ignored
        /// unless it is a deferred retry.
        /// </summary>
        private int lastSlotFrame = -1;
        /// <summary>
        /// Item that was held when a slot press came back Busy, and the slot that was asked for.
        /// TakeDeferredSlot hands out this slot once, for that item only.
        /// </summary>
        private Item deferredItem;
        private int deferredSlot = -1;
        private string notice = "";
        private float noticeUntil;
        /// <summary>
        /// Empty once the notice's time has passed, so readers never have to check the expiry
        /// themselves.
        /// </summary>
        internal string Notice { get { return Time.unscaledTime < noticeUntil ? notice : ""; } }

        private void Awake()
        {
            Instance = this;
            ModeEnabled = Config.Bind("Run", "Enabled", true, "Enable OneHand for the next run. Locked during a run; saved OneHand runs retain their choice.");
            HandChoice = Config.Bind("Run", "Hand", SelectedHand.Right, "Last remaining hand: Left or Right. A fresh run asks after Play; saved runs retain their choice.");
            SlotOneKey = Config.Bind("Controls", "Slot1", KeyCode.Alpha1, "Additional shortcut for quick slot 1. Native pocket controls also work.");
            SlotTwoKey = Config.Bind("Controls", "Slot2", KeyCode.Alpha2, "Additional shortcut for quick slot 2. Native pocket controls also work.");
            Session = new OneHandSession(this);
            ui = new OneHandUi(this);
            harmony = new Harmony(Id);
            try { harmony.PatchAll(typeof(OneHandPlugin).Assembly); PatchesReady = true; Logger.LogInfo("OneHand " + Version + " patches installed. Built against the supplied White Knuckle Beta 0.61 assemblies."); }
            catch (Exception ex) { harmony.UnpatchSelf(); Logger.LogError("OneHand could not install its patches; the challenge is disabled. " + ex); Tell("OneHand could not load. See LogOutput.log.", 30f); }
        }

        private void Update()
        {
            if (ui != null) ui.Tick();
            if (!PatchesReady) return;
            Session.Tick();
            if (!Session.CanUseControls) return;
            if (Input.GetKeyDown(SlotOneKey.Value)) RequestSlot(0);
            else if (Input.GetKeyDown(SlotTwoKey.Value)) RequestSlot(1);
        }

        private void LateUpdate()
        {
            // Runs after animation every frame, so any hidden part that was switched back on
            // during the frame is switched off again.
            if (PatchesReady) Session.HideOtherHand();
            if (ui != null) ui.Animate();
        }
        internal bool BeforeStart(UI_GamemodeScreen screen) { return ui == null || ui.BeforeStart(screen); }

        internal void RequestSlot(int slot, bool deferred = false)
        {
            if (!Session.CanUseControls || (!deferred && lastSlotFrame == Time.frameCount)) return;
            lastSlotFrame = Time.frameCount;
            try
            {
                var result = Session.Slots.Activate(slot);
                // On Busy, the held item and the wanted slot are remembered so the pending switch
                // can be matched to that item later.
                if (result == SlotResult.Busy) { deferredItem = Session.Store.Held; deferredSlot = deferredItem != null ? slot : -1; Tell("Let go of the hold or finish using the item first.", 3f); }
                else if (result == SlotResult.Empty) Tell("Empty slot. Pick up an item and press this slot's key to store it.", 4f);
                else if (result == SlotResult.EquipFailed) Tell("Could not equip the item. It is still in your inventory.", 3f);
                if (result != SlotResult.Busy) { deferredItem = null; deferredSlot = -1; }
                // Written after each attempt so a save made now keeps the currently equipped slot.
                Session.StoreRunFlags();
            }
            catch (Exception ex) { Logger.LogError("Quick-slot operation failed: " + ex); Tell("Could not switch items. See LogOutput.log.", 3f); }
        }

        internal void SwapSlot()
        {
            Session.Slots.Reconcile();
            // Switches to the other slot of the equipped one: equipped 0 asks for 1. If nothing is
            // known to be equipped, slot 0 is asked for unless it is empty.
            var target = Session.Slots.EquippedSlot >= 0 ? 1 - Session.Slots.EquippedSlot : Session.Store.Peek(0) == null ? 1 : 0;
            RequestSlot(target);
        }

        internal void Tell(string text, float seconds = 3f) { notice = text; noticeUntil = Time.unscaledTime + seconds; }
        internal void Warn(string text) { Logger.LogWarning(text); }
        internal void OnRunStarted() { if (ui != null) ui.OnRunStarted(); }
        /// <summary>
        /// Consumes the deferral either way. Only the matching item gets the remembered slot; any
        /// other item gets the fallback.
        /// </summary>
        internal int TakeDeferredSlot(Item item, int fallback)
        {
            var result = item == deferredItem && deferredSlot >= 0 ? deferredSlot : fallback;
            deferredItem = null;
            deferredSlot = -1;
            return result;
        }

        /// <summary>
        /// Waits two frames before checking, then takes a used piton out of the chosen hand if it
        /// is still held and clears the tracked slot, since that item no longer belongs to a slot.
        /// </summary>
        internal System.Collections.IEnumerator FinishPiton(HandItem_Piton piton)
        {
            yield return null;
            yield return null;
            if (piton != null && Session.Active && Session.IsChosen(piton.hand) && piton.used && Session.Store.Held == piton.item) { piton.RemoveItem(); Session.Slots.Observe(null, -1); Tell("Piton placed. Take out your hammer and secure it.", 3f); }
        }

        /// <summary>
        /// Session state is restored while the patches are still installed, and only then are the
        /// patches removed and the UI released.
        /// </summary>
        private void OnDestroy() { if (Session != null) Session.Restore(); if (harmony != null) harmony.UnpatchSelf(); if (ui != null) ui.Dispose(); if (Instance == this) Instance = null; }
    }
}
