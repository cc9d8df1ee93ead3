/*
 * Builds the pre-run hand selector that BeforeStart opens over the game-mode screen: the right and
 * left hand buttons and a back button on their own canvas. The menu's interactable controls are
 * blocked and the cursor is shown until CloseSelection puts both back.
 */
namespace WhiteKnuckle.OneHand
{
    using System;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    sealed partial class OneHandUi
    {
        void OpenSelection()
        {
            if (!EnsureFont()) throw new InvalidOperationException("No font for the hand selector.");
            foreach (Selectable selectable in screen.GetComponentsInChildren<Selectable>(false))
                if (selectable.interactable) { blockedControls.Add(selectable); selectable.interactable = false; }
            eventSystem = EventSystem.current;
            previousSelection = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            oldCursorLock = Cursor.lockState; oldShowCursor = CL_GameManager.showCursor; capturedCursor = true;
            Cursor.lockState = CursorLockMode.None; CL_GameManager.showCursor = true;
            root = CanvasRoot("OneHand.HandChoice", 32761);
            content = Rect("OneHand.Content", root.transform, new Vector2(1920f,1080f), Vector2.zero).gameObject;
            for (int index = 0; index < buttons.Length; index++)
            {
                // Button 0 is the right hand, on the right of the screen.
                int hand = index;
                RectTransform rect = Rect(index == 0 ? "OneHand.Right" : "OneHand.Left", content.transform, new Vector2(420f,160f), new Vector2(index == 0 ? 260f : -260f, 0f));
                buttons[index] = rect.gameObject.AddComponent<Button>();
                buttons[index].onClick.AddListener(() => Choose(hand));
                motion[index] = new HandChoiceLetterMotion(Text(rect, index == 0 ? "RIGHT" : "LEFT", 64f, new Vector2(420f,160f), Vector2.zero), 7919 * (index + 1));
                HandChoiceInput input = rect.gameObject.AddComponent<HandChoiceInput>(); input.Owner = this; input.Control = index;
            }
            RectTransform back = Rect("OneHand.Back", content.transform, new Vector2(300f,80f), new Vector2(0f,-300f));
            backButton = back.gameObject.AddComponent<Button>();
            backButton.onClick.AddListener(Cancel);
            backText = Text(back, "Back", 36f, new Vector2(300f,80f), Vector2.zero);
            HandChoiceInput backInput = back.gameObject.AddComponent<HandChoiceInput>(); backInput.Owner = this; backInput.Control = 2;
            openedFrame = Time.frameCount; previousMouse = Input.mousePosition; hovered = -1; keyboardNavigation = false;
        }
    }
}
