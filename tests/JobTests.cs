// One short test per job in shared/PLAN.md, through the plug-in as the example host loads it.
using System;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using WhiteKnuckle.OneHand.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WhiteKnuckle.OneHand.Tests
{
    /// <summary>
    /// Tests each job of the plug-in by driving a Game host with text commands passed to Do, then
    /// checking the plug-in, the player, the inventory and the written config file. Each test
    /// builds its own Game on a fresh temporary config folder, and Dispose closes that game and
    /// deletes the folder. The assembly attribute runs tests one at a time, and several tests touch
    /// process-wide state: Harmony's patch list and the static CL_SaveManager.savedSession. Start
    /// is the common way into a run: open the selector, click a hand, then let the fade finish.
    /// </summary>
    public sealed class JobTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new class instance for every test, so each test gets its own folder name
        /// here.
        /// </summary>
        readonly string config = Path.Combine(Path.GetTempPath(), "onehand-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Stays null in a test that never builds a Game, which Dispose allows for.
        /// </summary>
        Game game;

        /// <summary>
        /// The 110 frames cover the fade. SelectorChoosesByKeyboardAndStartsTheRunAfterTheFade
        /// shows there is no player after 95 frames and there is one after 15 more.
        /// </summary>
        Game Start(string hand = "right")
        {
            game = new Game(config);
            game.Do("play");
            game.Do("click " + hand);
            game.Do("frames 110");
            return game;
        }
        /// <summary>
        /// Index 0 is the left hand and 1 the right. The result is null when that hand holds
        /// nothing.
        /// </summary>
        string Holds(int hand) { return game.Inventory.itemHands[hand].currentItem?.itemName; }
        /// <summary>
        /// Joins item names with commas, so an empty pocket gives an empty string and one item
        /// gives just its name.
        /// </summary>
        string Pocket(int slot) { return string.Join(",", game.Inventory.pockets[slot].pouch.pouchItems.Select(i => i.itemName)); }

        /// <summary>
        /// The game is disposed before its folder is removed. The Exists check covers a test that
        /// never wrote a config.
        /// </summary>
        public void Dispose() { game?.Dispose(); if (Directory.Exists(config)) Directory.Delete(config, true); }

        [Fact]
        public void LoadBindsSettingsAndInstallsEveryPatch()
        {
            game = new Game(config);
            // Building the Game alone loads the plug-in. So the settings file and the HandStamina
            // patch must exist before any command runs.
            Assert.True(game.Plugin.PatchesReady);
            Assert.Contains("Hand = Right", File.ReadAllText(Path.Combine(config, OneHandPlugin.Id + ".cfg")));
            Assert.Contains(AccessTools.Method(typeof(ENT_Player), "HandStamina"), Harmony.GetAllPatchedMethods());
        }

        /// <summary>
        /// A Harmony transpiler for HandStamina. It swaps only the first store to Hand.gripStrength
        /// for two pops and keeps every later store.
        /// </summary>
        static System.Collections.Generic.IEnumerable<CodeInstruction> DropOneStore(System.Collections.Generic.IEnumerable<CodeInstruction> code)
        {
            var field = AccessTools.Field(typeof(ENT_Player.Hand), "gripStrength");
            var dropped = false;
            foreach (var instruction in code)
            {
                // stfld takes the object and the value off the stack. Two pops remove the same two
                // entries, so the stack stays balanced.
                if (!dropped && instruction.opcode == OpCodes.Stfld && Equals(instruction.operand, field)) { dropped = true; yield return new CodeInstruction(OpCodes.Pop); yield return new CodeInstruction(OpCodes.Pop); continue; }
                yield return instruction;
            }
        }

        [Fact]
        public void FailingPatchLeavesTheModeOffWithTheNotice()
        {
            var other = new Harmony("tests.changed-game");
            // Patching under another Harmony id before Start changes HandStamina's instructions,
            // so the plug-in's own patch no longer applies there.
            other.Patch(AccessTools.Method(typeof(ENT_Player), "HandStamina"), transpiler: new HarmonyMethod(typeof(JobTests), nameof(DropOneStore)));
            try
            {
                Start();
                Assert.False(game.Plugin.PatchesReady);
                Assert.Contains("OneHand could not load", game.Plugin.Notice);
                Assert.False(game.Plugin.Session.Active);
                // 4 is the timer when the mode is not applied. In chosen-hand mode
                // StaminaOfTheChosenHandIsScaled expects 10.
                Assert.Equal(4f, game.Player.gripStrengthTimer);
            }
            finally { other.UnpatchAll(other.Id); }
        }

        [Fact]
        public void SelectorChoosesByKeyboardAndStartsTheRunAfterTheFade()
        {
            game = new Game(config);
            game.Do("play");
            Assert.Null(game.Player);
            // Two backward focus steps and then Enter pick Left.
            game.Do("key shift+tab");
            game.Do("key shift+tab");
            game.Do("key enter");
            Assert.Equal(SelectedHand.Left, game.Plugin.HandChoice.Value);
            // 95 + 15 = 110 frames, the same wait that Start uses.
            game.Do("frames 95");
            Assert.Null(game.Player);
            game.Do("frames 15");
            Assert.NotNull(game.Player);
            Assert.Contains("Hand = Left", File.ReadAllText(Path.Combine(config, OneHandPlugin.Id + ".cfg")));
        }

        [Fact]
        public void BackAndEscapeCancelAndGiveTheMenuBack()
        {
            game = new Game(config);
            // One Game serves all three cancel paths, so each round also checks that the previous
            // cancel left the menu usable again.
            foreach (var cancel in new[] { "click back", "key escape", "key back" })
            {
                game.Do("play");
                Assert.Contains("menu: play blocked, cursor shown", game.State());
                game.Do(cancel);
                game.Do("frames 2");
                Assert.Contains("menu: play enabled, cursor hidden", game.State());
                // After a cancel, no selector line should be left in the host's state dump.
                Assert.DoesNotContain(game.State(), l => l.StartsWith("OneHand.HandChoice"));
            }
        }

        [Fact]
        public void ModeOffStartsAtOnce()
        {
            game = new Game(config);
            // With the mode off, play skips the selector and the player exists after a single
            // frame.
            game.Plugin.ModeEnabled.Value = false;
            game.Do("play");
            game.Do("frames 1");
            Assert.NotNull(game.Player);
            Assert.False(game.Plugin.Session.Active);
        }

        [Fact]
        public void RunHidesAndBlocksTheOtherHand()
        {
            Start();
            var left = game.Player.hands[0];
            // Picking with the left hand puts the hammer in the right hand, the one chosen.
            game.Do("pick hammer left");
            Assert.Equal("hammer", Holds(1));
            game.Do("interact left");
            game.Do("grab left");
            // The left hand's interact and grab have no effect. Its model and interact UI are off,
            // while the right hand can still hang.
            Assert.Equal(ENT_Player.InteractType.None, left.interactState);
            Assert.False(left.IsHanging());
            Assert.False(left.handModel.gameObject.activeSelf);
            Assert.False(left.uiInteract.enabled);
            game.Do("grab right");
            Assert.True(game.Player.hands[1].IsHanging());
        }

        [Fact]
        public void ItemInTheOtherHandMovesToItsPocket()
        {
            game = new Game(config);
            // The run starts with the mode off so the left hand can hold a flare. Restore followed
            // by Started then brings the mode on in the middle of the run.
            game.Plugin.ModeEnabled.Value = false;
            game.Do("play");
            game.Do("frames 1");
            game.Do("pick flare left");
            game.Plugin.Session.Restore();
            game.Plugin.ModeEnabled.Value = true;
            game.Plugin.Session.Started(game.Player);
            game.Do("frames 1");
            // One frame after Started, the left hand's flare has moved to pocket 0.
            Assert.Null(Holds(0));
            Assert.Equal("flare", Pocket(0));
        }

        [Fact]
        public void StaminaOfTheChosenHandIsScaled()
        {
            Start();
            // The grip timer is 10 here, against the 4 seen when the mode is off.
            Assert.Equal(10f, game.Player.gripStrengthTimer);
            game.Do("grab right");
            game.Do("frames 119");
            // Precision 2 compares the values after rounding to two decimals.
            Assert.Equal(8f, game.Player.hands[1].gripStrength, 2);
            game.Do("grip right 0.4");
            Assert.Equal(9f - 1f / 60f, game.Player.hands[1].gripStrength, 2);
            game.Do("release right");
            game.Do("frames 29");
            // 29 free frames add 1.25 / 2 on top of the value left by the grip command.
            Assert.Equal(9f - 1f / 60f + 1.25f / 2f, game.Player.hands[1].gripStrength, 2);
            // The hidden left hand gets a lower strength, yet both the lowest and the average
            // reading return the right hand's value. So the other hand is left out of both.
            game.Player.hands[0].gripStrength = 1f;
            Assert.Equal(game.Player.hands[1].gripStrength, game.Player.GetLowestGripStrength());
            Assert.Equal(game.Player.hands[1].gripStrength, game.Player.GetAverageGripStrength(false));
        }

        [Fact]
        public void QuickSlotsStoreEquipAndSwapWithNotices()
        {
            Start();
            // Key N uses pocket N − 1: key 1 maps to pocket 0 and key 2 to pocket 1.
            game.Do("key 1");
            Assert.StartsWith("Empty slot", game.Plugin.Notice);
            game.Do("pick hammer right");
            game.Do("key 1");
            Assert.Equal("hammer", Pocket(0));
            game.Do("pick piton right");
            // swap trades the held item with the pocketed one. Here the piton goes to pocket 1 and
            // the hammer comes back to the hand.
            game.Do("swap");
            Assert.Equal("hammer", Holds(1));
            Assert.Equal("piton", Pocket(1));
            game.Do("pocket right");
            Assert.Equal("piton", Holds(1));
            Assert.Equal("hammer", Pocket(0));
        }

        [Fact]
        public void BusyHandDefersTheSwitchUntilItIsFree()
        {
            Start();
            game.Do("pick hammer right");
            game.Do("grab right");
            // While the hand is hanging, the switch is refused with a notice. After the release
            // and one frame it runs on its own, pocketing the hammer in pocket 1.
            game.Do("key 2");
            Assert.StartsWith("Let go of the hold", game.Plugin.Notice);
            Assert.Equal("hammer", Holds(1));
            game.Do("release right");
            game.Do("frames 1");
            Assert.Null(Holds(1));
            Assert.Equal("hammer", Pocket(1));
        }

        [Fact]
        public void QuickPocketsHoldOneItemEach()
        {
            Start();
            game.Do("pick flare right");
            game.Do("key 1");
            var pouch = game.Inventory.pockets[0].pouch;
            // The pouch capacity reads 2, yet a second item is refused, so each quick pocket keeps
            // one item.
            Assert.Equal(2, pouch.maxCapacity);
            Assert.False(pouch.CanAddItemToPouch(new Item { itemName = "piton", handItemAsset = pouch.pouchItems[0].handItemAsset }));
            // Pocket 1 is empty and accepts a hammer marked not pouchable.
            Assert.True(game.Inventory.pockets[1].pouch.CanAddItemToPouch(new Item { itemName = "hammer", pouchable = false, handItemAsset = pouch.pouchItems[0].handItemAsset }));
        }

        [Fact]
        public void AddToTheOtherHandGoesToTheChosenHandOrItsPocket()
        {
            Start("left");
            game.Do("pick hammer right");
            // With Left chosen, an item picked into the right hand lands in the left. Once the
            // left is full, the next item goes to pocket 1.
            Assert.Equal("hammer", Holds(0));
            game.Do("pick piton right");
            Assert.Equal("hammer", Holds(0));
            Assert.Equal("piton", Pocket(1));
        }

        [Fact]
        public void SavedRunComesBackWithItsHandAndSlot()
        {
            Start("left");
            game.Do("pick hammer left");
            // Pressing key 2 twice ends with slot 1 equipped, and the save then keeps that state.
            game.Do("key 2");
            game.Do("key 2");
            game.Do("save");
            game.Do("menu");
            // The setting is changed to Right before continue. The loaded run must still use the
            // saved left hand (HandId 0) and slot 1.
            game.Plugin.HandChoice.Value = SelectedHand.Right;
            game.Do("continue");
            game.Do("frames 2");
            Assert.Equal(0, game.Plugin.Session.HandId);
            Assert.Equal(1, game.Plugin.Session.Slots.EquippedSlot);
            Assert.False(game.Player.hands[1].handModel.gameObject.activeSelf);
            Assert.True(game.Player.hands[0].handModel.gameObject.activeSelf);
        }

        [Fact]
        public void SavedRunWithoutTheFlagKeepsItsSettings()
        {
            game = new Game(config);
            // A blank SessionSave carries no OneHand data, so continue falls back to the current
            // settings: the mode on and HandId 1, the right hand.
            CL_SaveManager.savedSession = new CL_SaveManager.SessionSave();
            game.Do("continue");
            game.Do("frames 2");
            Assert.True(game.Plugin.Session.Active);
            Assert.Equal(1, game.Plugin.Session.HandId);
        }

        [Fact]
        public void PlacedPitonLeavesTheHandTwoFramesLater()
        {
            Start();
            game.Do("pick piton right");
            game.Do("use right");
            // The piton is still held in the frame of use and is gone one frame later.
            Assert.Equal("piton", Holds(1));
            game.Do("frames 1");
            Assert.Null(Holds(1));
            Assert.StartsWith("Piton placed", game.Plugin.Notice);
        }

        [Fact]
        public void NoticeShowsOnItsCanvasOnlyWhileTheSelectorIsClosed()
        {
            game = new Game(config);
            game.Plugin.Tell("hello", 3f);
            game.Do("frames 1");
            // The notice draws on its own canvas one frame after Tell.
            Assert.Contains("OneHand.Notice: \"hello\" white", game.State());
            game.Do("play");
            game.Do("frames 1");
            // Opening the selector takes the notice line out of the state dump.
            Assert.DoesNotContain(game.State(), l => l.StartsWith("OneHand.Notice"));
        }

        [Fact]
        public void LosingThePlayerOrUnloadingRestoresEverything()
        {
            Start();
            // This pouch reference is taken during the run, so the check after menu reads the same
            // object.
            var pouch = game.Inventory.pockets[0].pouch;
            game.Do("menu");
            Assert.False(pouch.allowNonPouchable);
            game.Do("play");
            // A second run with the left hand checks that restoring after menu did not stop the
            // mode from applying again.
            game.Do("click left");
            game.Do("frames 110");
            var right = game.Player.hands[1];
            Assert.False(right.handModel.gameObject.activeSelf);
            // Unloading puts back the right hand's model and UI, the base grip timer of 4 and the
            // pouch flag. It also leaves no method with a patch owned by the plug-in's id.
            game.Do("unload");
            Assert.True(right.handModel.gameObject.activeSelf);
            Assert.True(right.uiInteract.enabled);
            Assert.Equal(4f, game.Player.gripStrengthTimer);
            Assert.False(game.Inventory.pockets[0].pouch.allowNonPouchable);
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(OneHandPlugin.Id));
        }
    }
}
