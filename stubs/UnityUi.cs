// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems) and TextMeshPro (TMPro):
// only the members the plug-in and the game stand-in use. The EventSystem takes the host's clicks
// (pointer exit, enter, then the Button's onClick) and submits its selected Button on Return;
// TextMeshPro lays each character out as a quad so per-letter motion has vertices to move.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }
    public sealed class Image : Graphic { }
    public class Selectable : Behaviour { public bool interactable = true; }
    public sealed class Button : Selectable { public UnityEvent onClick { get; } = new UnityEvent(); }

    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { public PointerEventData(EventSystem eventSystem) { } }
    public class AxisEventData { }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IMoveHandler { void OnMove(AxisEventData eventData); }

    public sealed class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        readonly Queue<GameObject> clicks = new Queue<GameObject>();
        GameObject hovered;
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
        /// <summary>Host side: the pointer moves onto the object and clicks it in the next frame.</summary>
        public void Click(GameObject target) { clicks.Enqueue(target); }

        void Awake() { current = this; }
        void OnDestroy() { if (current == this) current = null; }

        void Update()
        {
            while (clicks.Count > 0)
            {
                var target = clicks.Dequeue();
                var data = new PointerEventData(this);
                // Exit and enter go to handlers on the object and its children here; Unity sends
                // them to the object and its parents.
                if (hovered != target && hovered != null) foreach (var handler in hovered.GetComponentsInChildren<IPointerExitHandler>(false)) handler.OnPointerExit(data);
                if (hovered != target && target != null) foreach (var handler in target.GetComponentsInChildren<IPointerEnterHandler>(false)) handler.OnPointerEnter(data);
                hovered = target;
                Press(target);
            }
            if (Input.GetKeyDown(KeyCode.Return)) Press(currentSelectedGameObject);
        }

        static void Press(GameObject target)
        {
            var button = target != null && target.activeInHierarchy ? target.GetComponent<UI.Button>() : null;
            if (button != null && button.enabled && button.interactable) button.onClick.Invoke();
        }
    }
}

namespace TMPro
{
    public sealed class TMP_FontAsset : Object { public Material material; }
    public static class TMP_Settings { public static TMP_FontAsset defaultFontAsset { get; set; } }

    public enum FontStyles { Normal, Bold }
    public enum TextAlignmentOptions { Center }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow }
    public enum TMP_VertexDataUpdateFlags { None, Vertices }

    public struct TMP_CharacterInfo { public char character; public bool isVisible; public int materialReferenceIndex, vertexIndex; }
    public struct TMP_MeshInfo { public Vector3[] vertices; }
    public sealed class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_MeshInfo[] meshInfo = { new TMP_MeshInfo { vertices = new Vector3[0] } };
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public string text = "";
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public bool enableAutoSizing;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        /// <summary>Lays the text out again: one quad of four corners per visible character, side by side.</summary>
        public void ForceMeshUpdate()
        {
            var characters = text.ToCharArray();
            textInfo.characterCount = characters.Length;
            textInfo.characterInfo = new TMP_CharacterInfo[characters.Length];
            var vertices = new List<Vector3>();
            for (var i = 0; i < characters.Length; i++)
            {
                var visible = !char.IsWhiteSpace(characters[i]);
                textInfo.characterInfo[i] = new TMP_CharacterInfo { character = characters[i], isVisible = visible, vertexIndex = vertices.Count };
                if (!visible) continue;
                // A fixed width of 0.6 font size per character on one line: rich-text tags count
                // as plain characters, and alignment, wrapping and auto-sizing are not read.
                float left = i * fontSize * 0.6f, right = left + fontSize * 0.6f;
                vertices.AddRange(new[] { new Vector3(left, 0f, 0f), new Vector3(left, fontSize, 0f), new Vector3(right, fontSize, 0f), new Vector3(right, 0f, 0f) });
            }
            textInfo.meshInfo[0].vertices = vertices.ToArray();
        }
        /// <summary>
        /// Empty in this stub, so moved vertices stay only in textInfo; TextMeshPro uploads them to
        /// the rendered mesh.
        /// </summary>
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags) { }
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
}
