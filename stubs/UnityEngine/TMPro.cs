// Stand-in for TextMesh Pro (TMPro): texts that keep their string and style, and a dropdown whose
// caption shows the chosen option. Text is measured plainly: half the font size per character.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro;

public class TMP_FontAsset : UnityEngine.Object
{
}

[Flags]
public enum FontStyles
{
    Normal = 0,
    Bold = 1,
    Italic = 2,
}

public enum TextAlignmentOptions
{
    TopLeft,
    Center,
    MidlineLeft,
    Top,
    BottomLeft,
}

public enum TextOverflowModes
{
    Overflow,
    Ellipsis,
    Truncate,
}

public enum TextWrappingModes
{
    NoWrap,
    Normal,
}

public abstract class TMP_Text : MaskableGraphic
{
    public string text { get; set; } = string.Empty;
    public TMP_FontAsset? font { get; set; }
    public Material? fontSharedMaterial { get; set; }
    public float fontSize { get; set; } = 36f;
    public FontStyles fontStyle { get; set; }
    public TextAlignmentOptions alignment { get; set; }
    public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    public TextOverflowModes overflowMode { get; set; }

    /// <summary>The colour's opacity.</summary>
    public float alpha
    {
        get => color.a;
        set => color = new Color(color.r, color.g, color.b, value);
    }

    public float preferredWidth => GetPreferredValues(text).x;

    public RectTransform rectTransform => (RectTransform)transform;

    /// <summary>Width and height the string takes on one line.</summary>
    public Vector2 GetPreferredValues(string text) => new(text.Length * fontSize * 0.5f, fontSize);
}

public class TextMeshProUGUI : TMP_Text
{
}

public class TMP_Dropdown : Selectable
{
    [Serializable]
    public class OptionData
    {
        public OptionData()
        {
        }

        public OptionData(string text) => this.text = text;

        public string text { get; set; } = string.Empty;
    }

    [Serializable]
    public class DropdownEvent : UnityEvent<int>
    {
    }

    public DropdownEvent onValueChanged = new();

    private int m_value;

    public List<OptionData> options { get; set; } = new();

    public TMP_Text? captionText { get; set; }

    /// <summary>Kept within the options; the caption follows.</summary>
    public int value
    {
        get => m_value;
        set
        {
            var old = m_value;
            SetValueWithoutNotify(value);
            if (old != m_value) onValueChanged.Invoke(m_value);
        }
    }

    public void SetValueWithoutNotify(int input)
    {
        m_value = Math.Max(0, Math.Min(options.Count - 1, input));
        RefreshShownValue();
    }

    public void ClearOptions()
    {
        options.Clear();
        m_value = 0;
        RefreshShownValue();
    }

    /// <summary>
    /// Unlike TMP_Dropdown, whose AddOptions refreshes the shown value, this stub leaves the
    /// caption as it was until value is set or RefreshShownValue is called.
    /// </summary>
    public void AddOptions(List<string> options) => this.options.AddRange(options.Select(option => new OptionData(option)));

    public void RefreshShownValue()
    {
        if (captionText != null) captionText.text = options.Count > 0 ? options[m_value].text : string.Empty;
    }
}
