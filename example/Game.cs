/*
 * The start: does what BepInEx and the game do around the plug-in, on the stand-ins in stubs/. It
 * adds OneHandPlugin to a kept GameObject as the loader would, builds the game-mode screen ("Menu")
 * and the run ("Run": game manager, player with two hands and an inventory, one hold), and runs
 * frames. Do takes one typed command, runs one frame or more, and returns the state lines that
 * changed; every line is read from what the plug-in and the game stand-in hold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace WhiteKnuckle.OneHand.Example
{
    public sealed class Game : IDisposable
    {
        /// <summary>
        /// Do returns this text whenever Run rejects a command or its argument word, for example
        /// "key f1" or "pick rope".
        /// </summary>
        internal const string Commands = "commands: play | continue | save | menu | click right|left|back | key tab|shift+tab|enter|escape|back|1|2 | frames N | pick hammer|piton|flare left|right | use|grab|release|interact|pocket left|right | grip left|right AMOUNT | swap | unload | show | quit";
        /// <summary>
        /// Inactive, kept prefabs keyed by the item word. The pick command looks items up here, and
        /// State reuses the flare prefab to test whether a pouch has room.
        /// </summary>
        readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Created once and given to the title text on each build of the menu scene.
        /// </summary>
        readonly TMP_FontAsset menuFont = new TMP_FontAsset { name = "MenuFont", material = new Material() };
        /// <summary>
        /// Name of the last scene Build saw; it stays empty until the first load reaches Build.
        /// </summary>
        string scene = "";
        /// <summary>
        /// Replaced with each run scene that is built; it is the only object the grab command hangs
        /// a hand from.
        /// </summary>
        GameObject hold;
        internal OneHandPlugin Plugin { get; }
        /// <summary>
        /// Null until the first run scene is built. Run and State use that null to reject player
        /// commands and to stop before the player lines.
        /// </summary>
        internal ENT_Player Player { get; private set; }
        /// <summary>
        /// Reads the game's static inventory rather than a component found on Player, and gives
        /// null while no player has been built.
        /// </summary>
        internal Inventory Inventory { get { return Player != null ? ENT_Player.GetInventory() : null; } }

        public Game(string configPath)
        {
            EngineLoop.Reset();
            // Must be set before the plug-in is added: the BaseUnityPlugin constructor reads
            // Paths.ConfigPath to place the plug-in's settings file.
            Paths.ConfigPath = configPath;
            // With no saved session, the Continue button does nothing until a save command has
            // run.
            CL_SaveManager.loadSessionSaveOnLoad = false; CL_SaveManager.savedSession = null;
            CL_GameManager.showCursor = false;
            // The piton gets HandItem_Piton so that using it marks it as used; the hammer and the
            // flare get a plain HandItem.
            foreach (var item in new[] { "hammer", "piton", "flare" })
            {
                var prefab = new GameObject(item + "Prefab");
                prefab.SetActive(false);
                prefab.AddComponent(item == "piton" ? typeof(HandItem_Piton) : typeof(HandItem));
                UnityEngine.Object.DontDestroyOnLoad(prefab);
                prefabs[item] = prefab;
            }
            // Subscribed before any load is requested, so Build also sees the first menu scene.
            SceneManager.sceneLoaded += Build;
            // Like the loader's own object, this one is kept across scene loads, so the plug-in on
            // it lives through menu and run changes.
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            Plugin = manager.AddComponent<OneHandPlugin>();
            SceneManager.LoadSceneAsync("Menu");
            // One frame is run so the requested menu load can go ahead before the first command.
            EngineLoop.Step();
        }

        /// <summary>
        /// Called for each scene load. A scene named Menu gets the game-mode screen with Play and
        /// Continue; any other name gets the run's game manager, the player with its inventory, and
        /// a hold.
        /// </summary>
        void Build(Scene loaded, LoadSceneMode mode)
        {
            scene = loaded.name;
            if (scene == "Menu")
            {
                var events = new GameObject("EventSystem").AddComponent<EventSystem>();
                new GameObject("AudioManager").AddComponent<AudioManager>();
                var screen = new GameObject("GamemodeScreen").AddComponent<UI_GamemodeScreen>();
                // gamemodeScene is what LoadGamemode loads, so Play leads to the run branch below.
                screen.gamemode = new M_Gamemode { name = "Endless", gamemodeScene = "Run" };
                screen.loadingText = Child(screen.transform, "Loading");
                // Hidden at first; LoadGamemode shows it, and State then adds ", loading".
                screen.loadingText.SetActive(false);
                var title = Child(screen.transform, "Title");
                title.AddComponent<TextMeshProUGUI>().font = menuFont;
                title.AddComponent<UI_GamemodeText>();
                var play = Child(screen.transform, "Play").AddComponent<Button>();
                play.onClick.AddListener(screen.LoadGamemode);
                // Without a save this returns at once. With one, it sets loadSessionSaveOnLoad so
                // the new run's game manager applies the save, and then starts the mode just as
                // Play does.
                Child(screen.transform, "Continue").AddComponent<Button>().onClick.AddListener(() => { if (CL_SaveManager.savedSession == null) return; CL_SaveManager.loadSessionSaveOnLoad = true; screen.LoadGamemode(); });
                // Play starts with focus, so State reports "focus: Play" until something moves the
                // selection.
                events.SetSelectedGameObject(play.gameObject);
            }
            else
            {
                new GameObject("GameManager").AddComponent<CL_GameManager>();
                var player = new GameObject("Player");
                Player = player.AddComponent<ENT_Player>();
                // The inventory's Awake sets Inventory.instance, and that is what the Inventory
                // property reads.
                player.AddComponent<Inventory>();
                hold = new GameObject("Hold");
            }
        }
        static GameObject Child(Transform parent, string name) { var child = new GameObject(name); child.transform.SetParent(parent, false); return child; }

        /// <summary>
        /// Searches every Button in the scene, so it also finds the plug-in's OneHand.* controls.
        /// It gives null when no button has that name.
        /// </summary>
        static GameObject Control(string name) { return UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Select(b => b.gameObject).FirstOrDefault(o => o.name == name); }

        void Click(string name)
        {
            // A missing button throws ArgumentException, which Do reports as "cannot: no NAME
            // button on screen".
            var target = Control(name) ?? throw new ArgumentException("no " + name + " button on screen");
            var rect = target.transform as RectTransform;
            // The pointer goes to the control's place on a 1920x1080 screen whose centre is (960,
            // 540). For example, OneHand.Right, anchored at (260, 0), gives (1220, 540, 0), and
            // OneHand.Back, at (0, -300), gives (960, 240, 0). A button without a RectTransform
            // gives (0, 0, 0).
            Input.mousePosition = rect != null ? new Vector3(960f + rect.anchoredPosition.x, 540f + rect.anchoredPosition.y, 0f) : Vector3.zero;
            EventSystem.current.Click(target);
            EngineLoop.Step();
        }

        /// <summary>
        /// Every key in the combination is held down for the same single frame and released after
        /// it. So shift+tab arrives as one chord, and the keys are up again before the next
        /// command.
        /// </summary>
        static void Press(params KeyCode[] keys)
        {
            foreach (var key in keys) Input.SetKey(key, true);
            EngineLoop.Step();
            foreach (var key in keys) Input.SetKey(key, false);
        }

        /// <summary>
        /// Maps "left" to 0 and "right" to 1, the indices of Player.hands and itemHands. Any other
        /// word throws, and Do reports "cannot: hand is left or right".
        /// </summary>
        static int Hand(string word) { return word == "left" ? 0 : word == "right" ? 1 : throw new ArgumentException("hand is left or right"); }

        /// <summary>Runs one command and returns the state lines it changed, or the whole state for show.</summary>
        public string Do(string line)
        {
            // Lower-cased and split on runs of spaces, so "PICK  Hammer Left" works.
            var words = line.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "";
            var before = State();
            // A false result means an unknown command or word and gives the help text. The listed
            // exceptions come from bad arguments: "grip left" with no amount raises
            // IndexOutOfRangeException and "frames x" raises FormatException. Any other exception
            // reaches the caller.
            try { if (!Run(words)) return Commands; }
            catch (Exception ex) when (ex is ArgumentException || ex is IndexOutOfRangeException || ex is FormatException || ex is NullReferenceException) { return "cannot: " + ex.Message; }
            var after = State();
            if (words[0] == "show") return string.Join("\n", after);
            // Each line's key is the text before its first colon, so every State line must contain
            // a colon. A key that was present before and is absent after is reported as gone; for
            // example, clearing the plug-in's notice gives "notice: gone".
            var gone = before.Select(l => l.Substring(0, l.IndexOf(':'))).Where(k => !after.Any(l => l.StartsWith(k + ":"))).Select(k => k + ": gone");
            // Except keeps each after-line with no identical before-line. A changed value is
            // therefore shown in full, and unchanged lines are dropped.
            return string.Join("\n", after.Except(before).Concat(gone));
        }

        /// <summary>The keys each key command presses together.</summary>
        static readonly Dictionary<string, KeyCode[]> Keys = new Dictionary<string, KeyCode[]> {
            { "tab", new[] { KeyCode.Tab } }, { "shift+tab", new[] { KeyCode.LeftShift, KeyCode.Tab } }, { "enter", new[] { KeyCode.Return } },
            { "escape", new[] { KeyCode.Escape } }, { "back", new[] { KeyCode.Backspace } }, { "1", new[] { KeyCode.Alpha1 } }, { "2", new[] { KeyCode.Alpha2 } } };

        /// <summary>
        /// Menu-level commands are handled first and work without a player. The rest need a built
        /// run. Returning false gives the help text; a bad hand word or a bad number throws
        /// instead.
        /// </summary>
        bool Run(string[] words)
        {
            switch (words[0])
            {
                case "show": return true;
                case "play": Click("Play"); return true;
                case "continue": Click("Continue"); return true;
                case "menu": SceneManager.LoadSceneAsync("Menu"); EngineLoop.Step(); return true;
                // Any word other than back or right clicks the left button, so "click up" presses
                // OneHand.Left.
                case "click": Click(words[1] == "back" ? "OneHand.Back" : words[1] == "right" ? "OneHand.Right" : "OneHand.Left"); return true;
                case "key": if (!Keys.TryGetValue(words[1], out var pressed)) return false; Press(pressed); return true;
                // Runs N frames; zero or a negative N runs none.
                case "frames": for (var i = int.Parse(words[1], CultureInfo.InvariantCulture); i > 0; i--) EngineLoop.Step(); return true;
                case "unload": UnityEngine.Object.Destroy(Plugin); EngineLoop.Step(); return true;
            }
            if (Player == null) throw new ArgumentException("no player: press play first");
            var inventory = Inventory;
            switch (words[0])
            {
                // Each pick makes a new Item, and only the hammer is unpouchable. AddItemToHand
                // moves the hand's old item to the bag first.
                case "pick": if (!prefabs.ContainsKey(words[1])) return false; inventory.AddItemToHand(new Item { itemName = words[1], handItemAsset = prefabs[words[1]], pouchable = words[1] != "hammer" }, Player.hands[Hand(words[2])]); break;
                // On an empty hand, or an item with no hand item, nothing is used, but a frame
                // still runs.
                case "use": inventory.itemHands[Hand(words[1])].currentItem?.GetHandItem()?.TryUse(); break;
                case "grab": Player.hands[Hand(words[1])].GrabHold(hold); break;
                case "release": Player.StopInteraction(Hand(words[1]), "", false); break;
                case "interact": Player.StartInteraction(Hand(words[1])); break;
                case "pocket": inventory.TryPocketItemInHand(Hand(words[1])); break;
                // The amount is parsed with the invariant culture, so "0.5" works and "0,5" throws
                // FormatException.
                case "grip": Player.hands[Hand(words[1])].AddGripStrength(float.Parse(words[2], CultureInfo.InvariantCulture)); break;
                case "swap": inventory.SwapHands(); break;
                // Save returns without a frame. Every other player command falls through to the
                // single Step below.
                case "save": CL_SaveManager.SaveSession(); return true;
                default: return false;
            }
            // One frame after each player action lets effects that run on update, such as a
            // requested pocket, happen before State is read.
            EngineLoop.Step();
            return true;
        }

        /// <summary>
        /// Green below 0.5 reads red; otherwise blue below 0.5 reads yellow; otherwise white. Alpha
        /// below 0.995 adds a percentage: (1, 0.9, 0.2, 0.5) gives "yellow 50%", and (1, 1, 1, 1)
        /// gives "white".
        /// </summary>
        static string Tint(Color c) { return (c.g < 0.5f ? "red" : c.b < 0.5f ? "yellow" : "white") + (c.a < 0.995f ? " " + (int)Math.Round(c.a * 100) + "%" : ""); }
        static string Name(Item item) { return item == null ? "-" : item.itemName; }

        /// <summary>One line per thing a player would see or the plug-in keeps.</summary>
        internal List<string> State()
        {
            // The first three lines are always present. The patch count includes only methods
            // whose Harmony patch info lists the plug-in's Id among its owners.
            var lines = new List<string> { "scene: " + scene, "settings: enabled " + Plugin.ModeEnabled.Value + ", hand " + Plugin.HandChoice.Value, "patched methods: " + Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(OneHandPlugin.Id)) };
            // One line per canvas, naming only the TMP texts that are active in the hierarchy,
            // each with its tint.
            foreach (var canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                lines.Add(canvas.gameObject.name + ": " + string.Join(", ", canvas.GetComponentsInChildren<TMP_Text>(false).Select(t => "\"" + t.text + "\" " + Tint(t.color))));
            var menu = UnityEngine.Object.FindObjectsByType<UI_GamemodeScreen>(FindObjectsSortMode.None).FirstOrDefault();
            if (menu != null) lines.Add("menu: play " + (Control("Play").GetComponent<Button>().interactable ? "enabled" : "blocked") + (menu.loadingText.activeSelf ? ", loading" : "") + ", cursor " + (CL_GameManager.showCursor ? "shown" : "hidden"));
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null) lines.Add("focus: " + EventSystem.current.currentSelectedGameObject.name);
            if (!string.IsNullOrEmpty(Plugin.Notice)) lines.Add("notice: " + Plugin.Notice);
            // Nothing about the run is reported before the first play.
            if (Player == null) return lines;
            var session = Plugin.Session;
            // Capacity uses "0.##", so 4 prints "4" and 2.5 prints "2.5".
            lines.Add("one-hand: " + (session.Active ? "on, " + (session.HandId == 0 ? "left" : "right") + " hand" : "off") + ", grip capacity " + Player.gripStrengthTimer.ToString("0.##", CultureInfo.InvariantCulture));
            lines.Add("grip reported: lowest " + Player.GetLowestGripStrength().ToString("0.00", CultureInfo.InvariantCulture) + ", average " + Player.GetAverageGripStrength(false).ToString("0.00", CultureInfo.InvariantCulture));
            foreach (var hand in Player.hands)
            {
                // Counts five inactive parts and two disabled UI images, so a fully hidden hand
                // reads "7 parts hidden".
                var hidden = new[] { hand.handModel, hand.handSprite, hand.handForegroundSprite, hand.handBase, hand.accessoryBase }.Count(t => !t.gameObject.activeSelf) + new Behaviour[] { hand.uiInteract, hand.uiInteractOverlay }.Count(b => !b.enabled);
                lines.Add((hand.id == 0 ? "left" : "right") + " hand: grip " + hand.gripStrength.ToString("0.00", CultureInfo.InvariantCulture) + ", holds " + Name(Inventory.itemHands[hand.id].currentItem) + (hand.IsHanging() ? ", hanging" : "") + (hand.interactState != ENT_Player.InteractType.None ? ", interacting" : "") + (hidden > 0 ? ", " + hidden + " parts hidden" : ""));
            }
            for (var i = 0; i < Inventory.pockets.Count; i++)
            {
                var pouch = Inventory.pockets[i].pouch;
                // Fullness is tested with a fresh small flare, so "full" means the pouch would
                // refuse a flare. Pockets are numbered from 1, while EquippedSlot is compared with
                // the 0-based index.
                lines.Add("pocket " + (i + 1) + ": [" + string.Join(", ", pouch.pouchItems.Select(Name)) + "]" + (pouch.CanAddItemToPouch(new Item { itemName = "flare", handItemAsset = prefabs["flare"] }) ? "" : ", full") + (session.Slots.EquippedSlot == i ? ", its item is in hand" : ""));
            }
            lines.Add("bag: [" + string.Join(", ", Inventory.bagItems.Select(Name)) + "]");
            return lines;
        }

        /// <summary>
        /// The constructor resets the loop too; this reset clears what this game left behind.
        /// </summary>
        public void Dispose() { EngineLoop.Reset(); }
    }

    static class Program
    {
        static void Main()
        {
            // Uses the default settings folder, which the constructor assigns back to
            // Paths.ConfigPath unchanged.
            using (var game = new Game(Paths.ConfigPath))
            {
                Console.WriteLine(Game.Commands);
                Console.WriteLine(game.Do("show"));
                string line;
                // Reading stops at end of input or at "quit". Because that test is case-sensitive,
                // "QUIT" goes to Do, which has no quit command. Each input is echoed with "> " so
                // piped transcripts show each command above its output.
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit") { Console.WriteLine("> " + line); var output = game.Do(line); if (output.Length > 0) Console.WriteLine(output); }
            }
        }
    }
}
