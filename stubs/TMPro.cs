// Stand-in for TextMeshPro (TMPro), not TextMeshPro itself: the text property is a real setter,
// the settings keep what is set, and text is measured by a simple rule: a line is its character
// count times the font size wide, and the font size high.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, Right = 516 }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public Material material { get; set; }
        public Texture2D[] atlasTextures { get; set; }
        public bool isMultiAtlasTexturesEnabled { get; set; }

        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            if (!File.Exists(fontFilePath)) return null;
            string name = Path.GetFileNameWithoutExtension(fontFilePath);
            return new TMP_FontAsset { name = name, material = new Material { name = name + " Material" }, atlasTextures = new[] { new Texture2D() } };
        }

        /// <summary>
        /// Always reports success with nothing missing. TextMeshPro returns false and lists the
        /// characters the font has no glyphs for.
        /// </summary>
        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false)
        {
            missingCharacters = "";
            return true;
        }
    }

    public class TMP_Text : MaskableGraphic
    {
        protected string m_text = "";
        public virtual string text { get { return m_text; } set { m_text = value ?? ""; } }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableVertexGradient { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool isRightToLeftText { get; set; }
        public Vector4 margin { get; set; }
        public Bounds textBounds { get; private set; }

        public void SetText(string sourceText) { m_text = sourceText ?? ""; }
        public void SetCharArray(char[] sourceText) { m_text = new string(sourceText); }

        /// <summary>
        /// Width and height are ignored, so nothing wraps: "Day: 5" at size 36 measures 216 by 36.
        /// TextMeshPro uses glyph metrics and wraps within the width.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string[] lines = (text ?? "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * fontSize, lines.Length * fontSize);
        }

        public void ForceMeshUpdate()
        {
            textBounds = new Bounds(new Vector3(0f, 0f, 0f), GetPreferredValues(m_text, 0f, 0f));
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        protected override void OnEnable() { base.OnEnable(); }
    }

    public class TextMeshPro : TMP_Text
    {
        protected override void OnEnable() { base.OnEnable(); }
    }

    // Setting text does what a typed character does: onValueChanged is raised, then the text is
    // written to the text component through its setter.
    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        private string m_Text = "";
        public TMP_Text textComponent;
        public TMP_FontAsset fontAsset { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public string text
        {
            get { return m_Text; }
            set
            {
                if (m_Text == (value ?? "")) return;
                m_Text = value ?? "";
                onValueChanged.Invoke(m_Text);
                if (textComponent != null) textComponent.text = m_Text;
            }
        }
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }
        public class DropdownEvent : UnityEvent<int> { }

        private int m_Value;
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        /// <summary>
        /// Raises onValueChanged on every set, even for an unchanged or out-of-range index.
        /// TMP_Dropdown skips an unchanged value and clamps to the options.
        /// </summary>
        public int value { get { return m_Value; } set { m_Value = value; onValueChanged.Invoke(value); } }
        public void SetValueWithoutNotify(int input) { m_Value = input; }
        public void AddOptions(List<string> optionList) { options.AddRange(optionList.Select(o => new OptionData(o))); }
    }
}
