/*
 * Shows a pre-run hand selector over the game-mode screen, then starts the run once a hand is
 * chosen. BeforeStart runs from the Play prefix and parks the native start in a RunStartGate. Tick
 * and Animate are driven every frame: they handle keyboard and mouse focus, keep the menu
 * underneath disabled, fade the confirmation, and hold scene activation until that fade ends.
 * Choose and Cancel each defer their work by one frame through a coroutine. CloseSelection is the
 * single teardown path; it resets the gate, the canvas, the blocked menu controls and the cursor
 * state. A separate notice canvas shows the plugin's current notice whenever the selector is
 * closed.
 */
namespace WhiteKnuckle.OneHand
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    using TMPro;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.SceneManagement;
    using UnityEngine.UI;

    sealed partial class OneHandUi
    {
        /// <summary>
        /// Timing of the confirmation text in seconds. It stays fully opaque for ConfirmationHold,
        /// then fades over ConfirmationFade, so the run scene may activate 1.7 s after the choice.
        /// </summary>
        const float ConfirmationHold = 0.2f;
        const float ConfirmationFade = 1.5f;

        readonly OneHandPlugin plugin;
        /// <summary>
        /// Index 0 is the right-hand button and index 1 the left. FocusedControl uses 2 to mean the
        /// back button.
        /// </summary>
        readonly Button[] buttons = new Button[2];
        readonly HandChoiceLetterMotion[] motion = new HandChoiceLetterMotion[2];
        readonly RunStartGate start = new RunStartGate();
        readonly HandChoiceSound choiceSound;
        /// <summary>
        /// Non-null only after a choice. While set, Animate fades this text instead of animating
        /// the buttons.
        /// </summary>
        HandChoiceLetterMotion confirmationMotion;
        float confirmationStarted;
        /// <summary>
        /// Control under the pointer, or -1. FocusedControl reads it only while keyboardNavigation
        /// is false.
        /// </summary>
        int hovered = -1;
        AsyncOperation sceneLoad;
        Button backButton;
        TextMeshProUGUI backText;
        GameObject root, content, previousSelection, noticeRoot;
        EventSystem eventSystem;
        UI_GamemodeScreen screen;
        TMP_FontAsset font;
        Material fontMaterial;
        TextMeshProUGUI noticeText;
        bool closing, keyboardNavigation, capturedCursor, oldShowCursor;
        CursorLockMode oldCursorLock;
        /// <summary>
        /// Frame in which the selector opened. Choose, Cancel and the keyboard handling ignore
        /// input until a later frame.
        /// </summary>
        int openedFrame;
        Vector3 previousMouse;
        /// <summary>
        /// Menu controls that are forced non-interactable while the selector is up. RestoreMenu
        /// re-enables them.
        /// </summary>
        readonly List<Selectable> blockedControls = new List<Selectable>();

        internal OneHandUi(OneHandPlugin plugin)
        {
            this.plugin = plugin;
            choiceSound = new HandChoiceSound(plugin);
            SceneManager.sceneLoaded += SceneLoaded;
        }

        /// <summary>
        /// Returns true when the native LoadGamemode should go ahead and false when the Play action
        /// is consumed here.
        /// </summary>
        internal bool BeforeStart(UI_GamemodeScreen target)
        {
            // While this class's own scene load is still pending, repeated Play presses are
            // swallowed.
            if (sceneLoad != null && !sceneLoad.isDone) return false;
            // When the gate is resuming, the scene load starts here with activation held back.
            // Tick then releases activation once the confirmation fade has finished.
            if (start.Resuming)
            {
                M_Gamemode gamemode = target.GetGamemode();
                if (gamemode == null) throw new InvalidOperationException("No gamemode selected.");
                CL_GameManager.gamemode = gamemode;
                sceneLoad = SceneManager.LoadSceneAsync(gamemode.gamemodeScene);
                if (sceneLoad == null) throw new InvalidOperationException("Scene loading did not start.");
                sceneLoad.allowSceneActivation = false;
                if (target.loadingText != null) target.loadingText.SetActive(true);
                return false;
            }
            // Read before Hold so that a press which arrives while already waiting is consumed
            // without opening a second selector.
            bool resumed = start.Waiting;
            // Hold gets the mode switch, the session-save flag, and a callback that re-invokes
            // LoadGamemode. A false result lets the game start normally, but the font is still
            // remembered for later notices.
            if (!start.Hold(plugin.PatchesReady && plugin.ModeEnabled.Value,
                CL_SaveManager.loadSessionSaveOnLoad, () => target.LoadGamemode()))
            {
                RememberFont(target);
                return true;
            }
            if (resumed) return false;
            // If the selector fails to open, it is torn down and the native start proceeds with
            // the configured hand.
            try { screen = target; RememberFont(target); OpenSelection(); return false; }
            catch (Exception exception) { CloseSelection(true); plugin.Warn("Could not open the hand selector; using the configured hand. " + exception); return true; }
        }

        /// <summary>
        /// Prefers the font of an active UI_GamemodeText, then any active TMP_Text on the screen,
        /// so that built text matches the menu.
        /// </summary>
        void RememberFont(UI_GamemodeScreen target)
        {
            if (target == null) return;
            foreach (UI_GamemodeText text in target.GetComponentsInChildren<UI_GamemodeText>(true))
                if (text.gameObject.activeInHierarchy && UseFont(text.GetComponent<TMP_Text>())) return;
            foreach (TMP_Text text in target.GetComponentsInChildren<TMP_Text>(true))
                if (text.gameObject.activeInHierarchy && UseFont(text)) return;
        }

        bool UseFont(TMP_Text source)
        {
            if (source == null || source.font == null) return false;
            font = source.font;
            fontMaterial = source.fontSharedMaterial;
            return true;
        }

        /// <summary>
        /// Fallback order: the remembered font, then any TMP_Text found in the scene, then the
        /// TextMeshPro default font. It returns false only when all three fail.
        /// </summary>
        bool EnsureFont()
        {
            if (font != null) return true;
            foreach (TMP_Text text in UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None))
                if (UseFont(text)) return true;
            font = TMP_Settings.defaultFontAsset;
            if (font == null) return false;
            fontMaterial = font.material;
            return true;
        }

        /// <summary>
        /// The overlay canvas scales against 1920x1080 with width and height weighted equally.
        /// Sizes passed to Rect and Text are therefore in reference pixels.
        /// </summary>
        static GameObject CanvasRoot(string name, int order)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            Canvas canvas = gameObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = order;
            CanvasScaler scaler = gameObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f); scaler.matchWidthOrHeight = 0.5f;
            return gameObject;
        }

        static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 position)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rect.SetParent(parent, false); rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size; rect.anchoredPosition = position;
            return rect;
        }

        /// <summary>
        /// The GameObject is named after its initial text. The text is centred, does not wrap, is
        /// not auto-sized, and does not block raycasts.
        /// </summary>
        TextMeshProUGUI Text(Transform parent, string value, float size, Vector2 bounds, Vector2 position)
        {
            TextMeshProUGUI text = Rect(value, parent, bounds, position).gameObject.AddComponent<TextMeshProUGUI>();
            text.font = font;
            if (fontMaterial != null) text.fontSharedMaterial = fontMaterial;
            text.text = value; text.fontSize = size; text.fontStyle = FontStyles.Normal;
            text.color = Color.white; text.alignment = TextAlignmentOptions.Center;
            text.enableAutoSizing = false; text.textWrappingMode = TextWrappingModes.NoWrap; text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// On exit, hover is cleared only if this control is still the hovered one. An exit event
        /// arriving after a neighbour's enter therefore does not wipe the new hover.
        /// </summary>
        internal void Pointer(int control, bool entered)
        {
            keyboardNavigation = false;
            if (entered) hovered = control; else if (hovered == control) hovered = -1;
        }

        internal void Navigate() { keyboardNavigation = true; }

        /// <summary>
        /// Returns 0 or 1 for a hand button, 2 for the back button, and -1 for none. In keyboard
        /// mode the value comes from the EventSystem selection; otherwise it comes from the hover.
        /// </summary>
        int FocusedControl()
        {
            if (!keyboardNavigation) return hovered;
            if (eventSystem == null) return -1;
            for (int index = 0; index < buttons.Length; index++)
                if (buttons[index] != null && eventSystem.currentSelectedGameObject == buttons[index].gameObject) return index;
            return backButton != null && eventSystem.currentSelectedGameObject == backButton.gameObject ? 2 : -1;
        }

        internal void Tick()
        {
            choiceSound.Tick();
            // If the selector canvas or the game-mode screen has vanished while waiting, the gate
            // and menu state are reset.
            if (start.Waiting && (root == null || screen == null)) CloseSelection(false);
            // The blocked controls are switched off again every frame rather than once while
            // waiting or loading.
            if (root != null && (start.Waiting || sceneLoad != null))
                foreach (Selectable selectable in blockedControls)
                    if (selectable != null) selectable.interactable = false;
            // With ConfirmationHold 0.2 and ConfirmationFade 1.5, activation is released 1.7 s
            // after Choose. That is when Animate reaches zero opacity.
            if (sceneLoad != null && !sceneLoad.allowSceneActivation && Time.unscaledTime - confirmationStarted >= ConfirmationHold + ConfirmationFade)
                sceneLoad.allowSceneActivation = true;
            if (root != null && start.Waiting && !closing)
            {
                // Any mouse movement of more than one pixel returns focus handling to hover mode.
                if ((Input.mousePosition - previousMouse).sqrMagnitude > 1f) keyboardNavigation = false;
                previousMouse = Input.mousePosition;
                if (Time.frameCount > openedFrame)
                {
                    if (Input.GetKeyDown(KeyCode.Tab))
                    {
                        int current = FocusedControl();
                        bool reverse = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                        // The three controls cycle modulo 3, and adding 2 steps backwards. For
                        // example, Shift+Tab from control 0 gives (0+2)%3 = 2, the back button,
                        // and Tab from 2 gives 0. With nothing focused, Tab picks 0 and Shift+Tab
                        // picks 2.
                        int next = current < 0 ? (reverse ? 2 : 0) : (current + (reverse ? 2 : 1)) % 3;
                        keyboardNavigation = true; eventSystem.SetSelectedGameObject(next == 2 ? backButton.gameObject : buttons[next].gameObject);
                    }
                    if (Input.GetKeyDown(KeyCode.Escape) || InputManager.GetButton("UIBackButton").Down) Cancel();
                }
            }
            UpdateNotice();
        }

        internal void Animate()
        {
            if (root != null && confirmationMotion != null)
            {
                // For example, 0.95 s after the choice progress is (0.95-0.2)/1.5 = 0.5, and
                // SmoothStep gives an opacity of 0.5.
                float progress = Mathf.Clamp01((Time.unscaledTime - confirmationStarted - ConfirmationHold) / ConfirmationFade);
                float opacity = 1f - Mathf.SmoothStep(0f, 1f, progress);
                confirmationMotion.Animate(0, opacity);
                return;
            }
            if (root == null || !start.Waiting || closing) return;
            int focused = FocusedControl();
            for (int index = 0; index < buttons.Length; index++)
            {
                // State 0 is neutral (nothing or the back button focused), 1 is the focused
                // button, and 2 is the other button.
                int state = focused < 0 || focused == 2 ? 0 : focused == index ? 1 : 2;
                motion[index].Animate(state);
            }
            if (backText != null)
                backText.color = Color.Lerp(backText.color, focused == 2 ? Color.yellow : Color.white, 1f - Mathf.Exp(-18f*Time.unscaledDeltaTime));
        }

        void Choose(int hand)
        {
            if (!start.Waiting || closing || Time.frameCount <= openedFrame) return;
            // Button 0 stores Right and any other index stores Left.
            closing = true; plugin.HandChoice.Value = hand == 0 ? SelectedHand.Right : SelectedHand.Left;
            foreach (Button button in buttons) if (button != null) button.interactable = false;
            if (backButton != null) backButton.gameObject.SetActive(false);
            // The selector canvas is kept across the scene load so the confirmation keeps fading
            // during loading.
            UnityEngine.Object.DontDestroyOnLoad(root);
            content.SetActive(false);
            TextMeshProUGUI confirmation = Text(root.transform, "Choice made", 52f, new Vector2(1060f,100f), Vector2.zero);
            confirmationMotion = new HandChoiceLetterMotion(confirmation, 98327);
            confirmationStarted = Time.unscaledTime;
            choiceSound.Play();
            plugin.StartCoroutine(StartAfterInput(root));
        }

        /// <summary>
        /// Waits one frame, then aborts if the selector was closed or replaced meanwhile. Otherwise
        /// it resumes the held start, which re-enters BeforeStart in resuming mode.
        /// </summary>
        IEnumerator StartAfterInput(GameObject choiceScreen)
        {
            yield return null;
            if (choiceScreen == null || root != choiceScreen) yield break;
            if (!start.Waiting || screen == null) { CloseSelection(false); yield break; }
            try { start.Resume(); }
            catch (Exception exception) { CloseSelection(true); plugin.Warn("The native Play action failed: " + exception); plugin.Tell("Could not start the run. See LogOutput.log.", 3f); }
        }

        void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Reacts only while this class has its own load pending and a single-mode load
            // completes.
            if (sceneLoad != null && mode == LoadSceneMode.Single) OnRunStarted();
        }

        internal void OnRunStarted()
        {
            // Cleared first so that RestoreMenu does not put the menu's cursor state back inside
            // the new run. The choice sound is also left playing.
            capturedCursor = false;
            CloseSelection(false, false);
        }

        void Cancel()
        {
            if (!start.Waiting || closing || Time.frameCount <= openedFrame) return;
            closing = true;
            foreach (Button button in buttons) if (button != null) button.interactable = false;
            if (backButton != null) backButton.interactable = false;
            plugin.StartCoroutine(CancelAfterInput());
        }

        IEnumerator CancelAfterInput()
        {
            yield return null;
            CloseSelection(true, true);
        }

        void RestoreMenu(bool restoreFocus)
        {
            foreach (Selectable selectable in blockedControls)
                if (selectable != null) selectable.interactable = true;
            blockedControls.Clear();
            if (capturedCursor)
            {
                Cursor.lockState = oldCursorLock;
                CL_GameManager.showCursor = oldShowCursor;
                capturedCursor = false;
            }
            // Focus goes back to the previously selected menu control only if that control is
            // still active.
            if (restoreFocus && eventSystem != null && previousSelection != null && previousSelection.activeInHierarchy)
                eventSystem.SetSelectedGameObject(previousSelection);
        }

        /// <summary>
        /// Safe to call repeatedly. Each step checks for null, and the gate is cancelled first so
        /// that Tick and Animate stop treating the selector as open.
        /// </summary>
        internal void CloseSelection(bool restoreFocus, bool stopSound = true)
        {
            start.Cancel();
            if (stopSound) choiceSound.Stop();
            // A pending load is allowed to activate rather than being left suspended before the
            // reference is dropped.
            if (sceneLoad != null && !sceneLoad.isDone) sceneLoad.allowSceneActivation = true;
            sceneLoad = null;
            // Deactivated before Destroy because Destroy takes effect only at the end of the
            // frame.
            if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
            root = null; content = null; backButton = null; backText = null; confirmationMotion = null;
            RestoreMenu(restoreFocus);
            screen = null; closing = false; hovered = -1;
            for (int index = 0; index < buttons.Length; index++) { buttons[index] = null; motion[index] = null; }
        }

        void UpdateNotice()
        {
            string notice = plugin.Notice;
            // The notice is hidden while the selector is open or when the notice text is empty.
            if (root != null || notice.Length == 0) { if (noticeRoot != null) noticeRoot.SetActive(false); return; }
            if (noticeRoot == null)
            {
                // Built lazily. Without any usable font, nothing is built and the attempt repeats
                // on the next Tick.
                if (!EnsureFont()) return;
                noticeRoot = CanvasRoot("OneHand.Notice", 32760);
                noticeText = Text(noticeRoot.transform, "", 25f, new Vector2(1250f,80f), Vector2.zero);
                // Anchored at bottom centre, 142 reference pixels above the lower edge, with
                // wrapping enabled for long notices.
                noticeText.rectTransform.anchorMin = noticeText.rectTransform.anchorMax = new Vector2(0.5f,0f);
                noticeText.rectTransform.anchoredPosition = new Vector2(0f,142f); noticeText.textWrappingMode = TextWrappingModes.Normal;
            }
            noticeText.text = notice; noticeRoot.SetActive(true);
        }

        internal void Dispose()
        {
            SceneManager.sceneLoaded -= SceneLoaded;
            CloseSelection(true);
            choiceSound.Dispose();
            if (noticeRoot != null) UnityEngine.Object.Destroy(noticeRoot);
        }
    }

    /// <summary>Applies a restrained per-letter noise field without enlarging a centred word.</summary>
    sealed class HandChoiceLetterMotion
    {
        readonly TextMeshProUGUI text;
        /// <summary>
        /// Sixteen shared random offsets. Characters beyond the sixteenth reuse them by index
        /// modulo 16.
        /// </summary>
        readonly Vector2[] offsets = new Vector2[16];
        readonly System.Random random;
        float amplitude = 1.6f, nextNoise;

        internal HandChoiceLetterMotion(TextMeshProUGUI text, int seed)
        {
            this.text = text;
            // A fixed seed makes each instance produce the same jitter sequence.
            random = new System.Random(seed);
        }

        internal void Animate(int state, float opacity = 1f)
        {
            if (text == null) return;
            float target = state == 2 ? 8f : state == 1 ? 0.12f : 1.6f;
            // Eases towards the target amplitude at 48 units per second. Going from 1.6 to 8
            // therefore takes about 0.13 s.
            amplitude = Mathf.MoveTowards(amplitude, target, Time.unscaledDeltaTime * 48f);
            Color color = Color.Lerp(text.color, state == 2 ? Color.red : state == 1 ? Color.yellow : Color.white,
                1f - Mathf.Exp(-18f*Time.unscaledDeltaTime));
            color.a = Mathf.Clamp01(opacity);
            text.color = color;
            if (Time.unscaledTime >= nextNoise)
            {
                // Offsets are re-rolled at most 30 times a second, independent of the frame rate.
                nextNoise = Time.unscaledTime + 1f / 30f;
                for (int index = 0; index < offsets.Length; index++)
                    offsets[index] = new Vector2((float)random.NextDouble()*2f-1f,(float)random.NextDouble()*2f-1f);
            }
            // Rebuilds the mesh from the text so that translations are applied to fresh vertices
            // each call instead of accumulating.
            text.ForceMeshUpdate();
            TMP_TextInfo info = text.textInfo;
            for (int index = 0; index < info.characterCount; index++)
            {
                TMP_CharacterInfo character = info.characterInfo[index];
                if (!character.isVisible) continue;
                // Every corner of a glyph moves by the same vector. Letters shift but never scale,
                // so a centred word keeps its size.
                Vector3 translation = offsets[index % offsets.Length] * amplitude;
                Vector3[] vertices = info.meshInfo[character.materialReferenceIndex].vertices;
                for (int corner = 0; corner < 4; corner++) vertices[character.vertexIndex+corner] += translation;
            }
            text.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices);
        }
    }

    /// <summary>
    /// Attached to each selector control, this forwards pointer enter and exit events with the
    /// control's index, and move events, to the owning UI.
    /// </summary>
    sealed class HandChoiceInput : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IMoveHandler
    {
        internal OneHandUi Owner;
        internal int Control;
        public void OnPointerEnter(PointerEventData data) { Owner?.Pointer(Control, true); }
        public void OnPointerExit(PointerEventData data) { Owner?.Pointer(Control, false); }
        public void OnMove(AxisEventData data) { Owner?.Navigate(); }
    }
}
