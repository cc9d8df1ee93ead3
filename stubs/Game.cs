// Stand-in for the climbing game's own classes that the plug-in reads, writes or patches: the
// player and its hands, grip stamina, the inventory with its pockets, items and hand items (the
// piton among them), the game-mode screen, the game manager with its session flags, the session
// save, and the input and console checks. Each body does the plain thing its name says; methods the
// plug-in patches are NoInlining so the patches take hold.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class ENT_Player : MonoBehaviour
{
    public enum InteractType { None, Interact }

    /// <summary>hands[0] is the left hand and hands[1] the right.</summary>
    public Hand[] hands;
    public Camera cam;
    /// <summary>Grip capacity: how long a hand can hang from full grip, in seconds.</summary>
    public float gripStrengthTimer = 4f;
    public bool dead, grounded, inputLocked, inventoryLocked, cutscene;

    [Serializable]
    public class Hand
    {
        public int id;
        public ENT_Player player;
        public float gripStrength;
        public bool lockHand;
        public InteractType interactState;
        public GameObject currentInteract, grabTarget;
        public Transform handModel, handSprite, handForegroundSprite, handBase, accessoryBase;
        public Image uiInteract, uiInteractOverlay;

        public bool IsLocked() { return player.inputLocked; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanInteract() { return !IsLocked() && !lockHand && !player.dead; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GrabHold(GameObject hold) { if (CanInteract()) GrabTarget(hold); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GrabTarget(GameObject target) { grabTarget = target; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddGripStrength(float amount) { gripStrength = Math.Min(GetGripStrengthMax(), gripStrength + amount); }
        public bool IsHanging() { return grabTarget != null; }
        public float GetGripStrengthMax() { return player.gripStrengthTimer; }
    }

    public static Inventory GetInventory() { return Inventory.instance; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        cam = new GameObject("Camera").AddComponent<Camera>();
        cam.transform.SetParent(transform, false);
        hands = new Hand[2];
        for (var i = 0; i < 2; i++)
        {
            var side = i == 0 ? "Left" : "Right";
            var hand = hands[i] = new Hand { id = i, player = this };
            hand.handModel = Part(side + "HandModel");
            hand.handSprite = Part(side + "HandSprite");
            hand.handForegroundSprite = Part(side + "HandForeground");
            hand.handBase = Part(side + "HandBase");
            hand.accessoryBase = Part(side + "Accessories");
            hand.uiInteract = Part(side + "Interact").gameObject.AddComponent<Image>();
            hand.uiInteractOverlay = Part(side + "InteractOverlay").gameObject.AddComponent<Image>();
        }
    }
    Transform Part(string name) { var part = new GameObject(name).transform; part.SetParent(transform, false); return part; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { foreach (var hand in hands) hand.gripStrength = gripStrengthTimer; }

    void Update() { HandStamina(); }

    /// <summary>
    /// Hanging drains grip (half as fast with both hands on), resting refills it (fast on the
    /// ground), and a hand at zero lets go. Eight stores of gripStrength.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandStamina()
    {
        var both = hands.All(h => h.IsHanging());
        foreach (var hand in hands)
        {
            if (dead) { hand.gripStrength = 0f; continue; }
            if (IsInCutsceneMode()) { hand.gripStrength = gripStrengthTimer; continue; }
            if (hand.IsHanging() && both) hand.gripStrength -= Time.deltaTime * 0.5f;
            else if (hand.IsHanging()) hand.gripStrength -= Time.deltaTime;
            else if (grounded) hand.gripStrength += Time.deltaTime * 2f;
            else hand.gripStrength += Time.deltaTime * 0.5f;
            if (hand.gripStrength > gripStrengthTimer) hand.gripStrength = gripStrengthTimer;
            if (hand.gripStrength < 0f) { hand.gripStrength = 0f; StopInteraction(hand.id, "grip", false); }
        }
    }

    bool IsInCutsceneMode() { return cutscene; }
    public bool IsInputLocked() { return inputLocked; }
    public bool IsInventoryLocked() { return inventoryLocked; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartInteraction(int hand) { if (hands[hand].CanInteract()) hands[hand].interactState = InteractType.Interact; }
    public void StopInteraction(int hand, string reason, bool silent)
    {
        hands[hand].interactState = InteractType.None;
        hands[hand].currentInteract = null;
        hands[hand].grabTarget = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetLowestGripStrength() { return hands.Min(h => h.gripStrength); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetLowestGripStrength(out int handID) { handID = hands[0].gripStrength <= hands[1].gripStrength ? 0 : 1; return hands[handID].gripStrength; }
    /// <summary>Without a counted hand, the capacity is reported.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAverageGripStrength(bool onlyHangingHands)
    {
        var counted = hands.Where(h => !onlyHangingHands || h.IsHanging()).ToArray();
        return counted.Length == 0 ? gripStrengthTimer : counted.Average(h => h.gripStrength);
    }
    public float GetCurrentGripStrengthTimer(int hand) { return hands[hand].GetGripStrengthMax(); }
}

public class Item
{
    public string itemName;
    public List<string> tags = new List<string>();
    /// <summary>Inactive prefab whose HandItem type is made when the item is held.</summary>
    public GameObject handItemAsset;
    public bool hasBeenDestroyed, pouchable = true, large;
    internal HandItem handItem;
    public bool HasTag(string tag) { return tags.Contains(tag); }
    public HandItem GetHandItem() { return handItem; }
}

public class HandItem : MonoBehaviour
{
    public ENT_Player.Hand hand;
    public Item item;
    bool pocketRequested;

    /// <summary>Asks to pocket the item once the hand is free.</summary>
    public void OnTryPocket() { pocketRequested = true; }
    void Update()
    {
        if (pocketRequested && hand.interactState == ENT_Player.InteractType.None && !hand.IsHanging()) { pocketRequested = false; PocketHandItem(); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PocketHandItem() { ENT_Player.GetInventory().TryPocketItemInHand(hand.id); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryUse() { Use(); }
    public virtual void Use() { }
}

public class HandItem_Piton : HandItem
{
    public bool used;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Use() { used = true; }
    /// <summary>The piton stays in the wall: it leaves the hand and the inventory for good.</summary>
    public void RemoveItem()
    {
        var inventory = ENT_Player.GetInventory();
        if (inventory != null && inventory.itemHands[hand.id].currentItem == item) inventory.itemHands[hand.id].currentItem = null;
        item.hasBeenDestroyed = true;
        item.handItem = null;
        Destroy(gameObject);
    }
}

public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    public ItemHand[] itemHands;
    public List<Pocket> pockets = new List<Pocket>();
    public List<Item> bagItems = new List<Item>();

    public class ItemHand { public Item currentItem; }
    public class Pocket : MonoBehaviour { public Pouch pouch = new Pouch(); }

    public class Pouch
    {
        public int maxCapacity = 2, maxLargeCapacity;
        public bool allowNonPouchable;
        public List<Item> pouchItems = new List<Item>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanAddItemToPouch(Item item)
        {
            if (item == null || (!item.pouchable && !allowNonPouchable)) return false;
            return item.large ? pouchItems.Count(i => i.large) < maxLargeCapacity : pouchItems.Count < maxCapacity;
        }
        public void AddItemToPouch(Item item, bool silent) { if (!pouchItems.Contains(item)) pouchItems.Add(item); }
        public void RemoveItemFromPouch(Item item) { pouchItems.Remove(item); }
    }

    void Awake() { instance = this; Initialize(); }
    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Initialize()
    {
        itemHands = new[] { new ItemHand(), new ItemHand() };
        for (var i = 0; i < 2; i++)
        {
            var pocket = new GameObject("Pocket" + (i + 1)).AddComponent<Pocket>();
            pocket.transform.SetParent(transform, false);
            pocket.transform.position = new Vector3(i == 0 ? -0.3f : 0.3f, -0.5f, 0.2f);
            pockets.Add(pocket);
        }
    }

    public IEnumerable<Pouch> GetAllPouches() { return pockets.Select(p => p.pouch); }

    /// <summary>Takes the item out of the bag and the pouches and puts it in the hand, whose old item goes to the bag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddItemToHand(Item item, ENT_Player.Hand hand)
    {
        if (item == null || item.hasBeenDestroyed || hand == null) return;
        var old = itemHands[hand.id].currentItem;
        if (old == item) return;
        if (old != null) DropItemFromHand(transform.position, hand.id, true, false, true);
        bagItems.Remove(item);
        foreach (var pouch in GetAllPouches()) pouch.RemoveItemFromPouch(item);
        Hold(item, hand);
    }

    void Hold(Item item, ENT_Player.Hand hand)
    {
        var holder = new GameObject(item.itemName);
        holder.transform.SetParent(transform, false);
        var handItem = (HandItem)holder.AddComponent(item.handItemAsset.GetComponent<HandItem>().GetType());
        handItem.item = item;
        handItem.hand = hand;
        item.handItem = handItem;
        itemHands[hand.id].currentItem = item;
    }

    /// <summary>Puts the held item into the bag; a hand that is hanging or busy keeps it.</summary>
    public bool DropItemFromHand(Vector3 position, int handID, bool toInventory, bool thrown, bool silent)
    {
        var item = itemHands[handID].currentItem;
        var hand = item?.handItem?.hand;
        if (item == null || (hand != null && (hand.IsHanging() || hand.interactState != ENT_Player.InteractType.None))) return false;
        itemHands[handID].currentItem = null;
        Unhold(item);
        AddItemToInventoryCenter(item);
        return true;
    }

    /// <summary>The hand object goes at once, so it runs no more this frame.</summary>
    static void Unhold(Item item) { if (item.handItem == null) return; item.handItem.gameObject.SetActive(false); Destroy(item.handItem.gameObject); item.handItem = null; }

    public void AddItemToInventoryCenter(Item item) { if (!bagItems.Contains(item)) bagItems.Add(item); PushItemsApart(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void PushItemsApart() { }

    /// <summary>The game's pocket input: the hand's item goes into the first pouch that takes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryPocketItemInHand(int handID)
    {
        var item = itemHands[handID].currentItem;
        var pouch = GetAllPouches().FirstOrDefault(p => p.CanAddItemToPouch(item));
        if (pouch != null && DropItemFromHand(transform.position, handID, true, false, true)) pouch.AddItemToPouch(item, true);
    }

    /// <summary>The game's swap input: the two hands trade items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwapHands()
    {
        var player = FindObjectsByType<ENT_Player>(FindObjectsSortMode.None).FirstOrDefault();
        if (player == null) return;
        var items = itemHands.Select(h => h.currentItem).ToArray();
        for (var i = 0; i < 2; i++) if (items[i] != null) { itemHands[i].currentItem = null; Unhold(items[i]); }
        for (var i = 0; i < 2; i++) if (items[i] != null) Hold(items[i], player.hands[1 - i]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadFromSave(CL_SaveManager.SessionSave save)
    {
        var player = FindObjectsByType<ENT_Player>(FindObjectsSortMode.None).FirstOrDefault();
        bagItems = new List<Item>(save.bagItems);
        for (var i = 0; i < pockets.Count && i < save.pocketItems.Length; i++) pockets[i].pouch.pouchItems = new List<Item>(save.pocketItems[i]);
        for (var i = 0; i < 2; i++) { itemHands[i].currentItem = null; if (save.handItems[i] != null && player != null) Hold(save.handItems[i], player.hands[i]); }
    }
}

public class M_Gamemode : UnityEngine.Object { public string gamemodeScene; }
public class UI_GamemodeText : MonoBehaviour { }

public class UI_GamemodeScreen : MonoBehaviour
{
    public M_Gamemode gamemode;
    public GameObject loadingText;
    public M_Gamemode GetGamemode() { return gamemode; }
    /// <summary>Play: shows the loading text and loads the mode's scene.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGamemode()
    {
        CL_GameManager.gamemode = gamemode;
        if (loadingText != null) loadingText.SetActive(true);
        SceneManager.LoadSceneAsync(gamemode.gamemodeScene);
    }
}

[Serializable]
public class SessionFlag { public string name; public bool state; public string data; }

public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    public static M_Gamemode gamemode;
    public static bool showCursor;
    public bool isPaused, lockPlayer, freecam, loading;
    public List<SessionFlag> sessionFlags = new List<SessionFlag>();

    void Awake() { gMan = this; }
    void OnDestroy() { if (gMan == this) gMan = null; }
    public static bool IsLoading() { return gMan != null && gMan.loading; }

    public static void SetGameFlag(string name, bool state, string data, bool saveNow, bool silent)
    {
        if (gMan == null) return;
        var flag = gMan.sessionFlags.Find(f => f.name == name);
        if (flag == null) gMan.sessionFlags.Add(flag = new SessionFlag { name = name });
        flag.state = state;
        flag.data = data;
    }

    /// <summary>A run started from a save loads it once the scene's objects have started.</summary>
    void Update()
    {
        if (!CL_SaveManager.loadSessionSaveOnLoad || CL_SaveManager.savedSession == null) return;
        var save = CL_SaveManager.savedSession;
        CL_SaveManager.LoadSessionSave(save);
        if (Inventory.instance != null) Inventory.instance.LoadFromSave(save);
        CL_SaveManager.loadSessionSaveOnLoad = false;
    }
}

public static class CL_SaveManager
{
    public static bool loadSessionSaveOnLoad;
    public static SessionSave savedSession;

    [Serializable]
    public class SessionSave
    {
        public List<SessionFlag> sessionFlags = new List<SessionFlag>();
        public Item[] handItems = new Item[2];
        public List<Item>[] pocketItems = new List<Item>[0];
        public List<Item> bagItems = new List<Item>();
    }

    /// <summary>Keeps the session flags and the inventory for a later Continue.</summary>
    public static void SaveSession()
    {
        var inventory = Inventory.instance;
        savedSession = new SessionSave
        {
            sessionFlags = Copy(CL_GameManager.gMan.sessionFlags),
            handItems = inventory.itemHands.Select(h => h.currentItem).ToArray(),
            pocketItems = inventory.pockets.Select(p => new List<Item>(p.pouch.pouchItems)).ToArray(),
            bagItems = new List<Item>(inventory.bagItems),
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadSessionSave(SessionSave save)
    {
        if (CL_GameManager.gMan != null) CL_GameManager.gMan.sessionFlags = Copy(save.sessionFlags);
    }
    static List<SessionFlag> Copy(List<SessionFlag> flags) { return flags.Select(f => new SessionFlag { name = f.name, state = f.state, data = f.data }).ToList(); }
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup UIMixer = new AudioMixerGroup();
    void Awake() { instance = this; }
}

public static class OS_Manager { public static bool inUse; }
public static class CommandConsole { public static bool visible; public static bool IsConsoleVisible() { return visible; } }

public static class InputManager
{
    public sealed class Button { public bool Down; }
    /// <summary>The game's named buttons and the key each is bound to.</summary>
    public static readonly Dictionary<string, KeyCode> bindings = new Dictionary<string, KeyCode> { { "UIBackButton", KeyCode.Backspace } };
    public static Button GetButton(string name) { return new Button { Down = bindings.TryGetValue(name, out var key) && Input.GetKeyDown(key) }; }
}
