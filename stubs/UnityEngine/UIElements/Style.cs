// Stand-in for part of the Unity engine: UI Toolkit's inline style values (display, sizes, margins, radii, opacity, background image, alignment, font style), kept as data.
using System;
using System.Globalization;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Style values are held here as plain data: each Style struct pairs a value with a
    /// StyleKeyword, and InlineStyle starts every property at keyword Null, so reading a property
    /// nobody set gives Null with a default value. Implicit conversions let callers assign a raw
    /// value (keyword Undefined) or a keyword, and equality compares both parts. Unlike Unity,
    /// nothing here resolves these values or applies them to layout or drawing.
    /// </summary>
    public enum DisplayStyle
    {
        Flex = 0,
        None = 1,
    }

    public enum Align
    {
        Auto = 0,
        FlexStart = 1,
        Center = 2,
        FlexEnd = 3,
        Stretch = 4,
    }

    public enum LengthUnit
    {
        Pixel = 0,
        Percent = 1,
    }

    /// <summary>
    /// How a style value is given: Undefined means "set to the value", Null means "not set on this
    /// element" (a style read before anything set it).
    /// </summary>
    public enum StyleKeyword
    {
        Undefined = 0,
        Null = 1,
        Auto = 2,
        None = 3,
        Initial = 4,
    }

    public struct Length : IEquatable<Length>
    {
        public Length(float value) : this(value, LengthUnit.Pixel) { }

        public Length(float value, LengthUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public float value { get; set; }

        public LengthUnit unit { get; set; }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);

        public static implicit operator Length(float value) => new Length(value);

        public static bool operator ==(Length lhs, Length rhs) => lhs.value == rhs.value && lhs.unit == rhs.unit;
        public static bool operator !=(Length lhs, Length rhs) => !(lhs == rhs);

        public bool Equals(Length other) => this == other;
        public override bool Equals(object obj) => obj is Length other && this == other;
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public override string ToString() => value.ToString(CultureInfo.InvariantCulture) + (unit == LengthUnit.Percent ? "%" : "px");
    }

    /// <summary>A style value of an enum type.</summary>
    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public StyleEnum(T v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleEnum(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public T value { get; set; }

        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);

        /// <summary>Equal when both keyword and value are: an unset style equals no value.</summary>
        public static bool operator ==(StyleEnum<T> lhs, StyleEnum<T> rhs) => lhs.keyword == rhs.keyword && lhs.value.Equals(rhs.value);
        public static bool operator !=(StyleEnum<T> lhs, StyleEnum<T> rhs) => !(lhs == rhs);

        public bool Equals(StyleEnum<T> other) => this == other;
        public override bool Equals(object obj) => obj is StyleEnum<T> other && this == other;
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleFloat : IEquatable<StyleFloat>
    {
        public StyleFloat(float v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleFloat(StyleKeyword keyword)
        {
            value = 0f;
            this.keyword = keyword;
        }

        public float value { get; set; }

        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);

        public static bool operator ==(StyleFloat lhs, StyleFloat rhs) => lhs.keyword == rhs.keyword && lhs.value == rhs.value;
        public static bool operator !=(StyleFloat lhs, StyleFloat rhs) => !(lhs == rhs);

        public bool Equals(StyleFloat other) => this == other;
        public override bool Equals(object obj) => obj is StyleFloat other && this == other;
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString(CultureInfo.InvariantCulture) : keyword.ToString();
    }

    public struct StyleLength : IEquatable<StyleLength>
    {
        public StyleLength(float v) : this(new Length(v)) { }

        public StyleLength(Length v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleLength(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Length value { get; set; }

        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);

        public static bool operator ==(StyleLength lhs, StyleLength rhs) => lhs.keyword == rhs.keyword && lhs.value == rhs.value;
        public static bool operator !=(StyleLength lhs, StyleLength rhs) => !(lhs == rhs);

        public bool Equals(StyleLength other) => this == other;
        public override bool Equals(object obj) => obj is StyleLength other && this == other;
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleColor : IEquatable<StyleColor>
    {
        public StyleColor(Color v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleColor(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Color value { get; set; }

        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);

        public static bool operator ==(StyleColor lhs, StyleColor rhs) => lhs.keyword == rhs.keyword && lhs.value == rhs.value;
        public static bool operator !=(StyleColor lhs, StyleColor rhs) => !(lhs == rhs);

        public bool Equals(StyleColor other) => this == other;
        public override bool Equals(object obj) => obj is StyleColor other && this == other;
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    /// <summary>An image shown behind an element.</summary>
    public struct Background
    {
        /// <summary>
        /// Background here holds only a texture, unlike Unity's, which can also hold a sprite, a
        /// render texture or a vector image, so backgrounds made from those cannot be expressed in
        /// this stub.
        /// </summary>
        public Texture2D texture { get; set; }

        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
    }

    public struct StyleBackground : IEquatable<StyleBackground>
    {
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }

        public StyleBackground(Background v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleBackground(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Background value { get; set; }

        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword keyword) => new StyleBackground(keyword);

        /// <summary>
        /// Equality looks only at the keyword and the texture reference, since the texture is all
        /// this stub's Background carries.
        /// </summary>
        public static bool operator ==(StyleBackground lhs, StyleBackground rhs) => lhs.keyword == rhs.keyword && ReferenceEquals(lhs.value.texture, rhs.value.texture);
        public static bool operator !=(StyleBackground lhs, StyleBackground rhs) => !(lhs == rhs);

        public bool Equals(StyleBackground other) => this == other;
        public override bool Equals(object obj) => obj is StyleBackground other && this == other;
        public override int GetHashCode() => HashCode.Combine(value.texture, keyword);
    }

    /// <summary>The inline style of an element: every property starts unset (keyword Null).</summary>
    public interface IStyle
    {
        /// <summary>
        /// Only these properties exist in this stub; Unity's IStyle has many more (for example
        /// position, flexDirection and the border widths), which code here cannot set.
        /// </summary>
        StyleEnum<DisplayStyle> display { get; set; }
        StyleFloat opacity { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
    }

    sealed class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        public StyleFloat flexGrow { get; set; } = StyleKeyword.Null;
        public StyleFloat flexShrink { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength marginTop { get; set; } = StyleKeyword.Null;
        public StyleLength marginBottom { get; set; } = StyleKeyword.Null;
        public StyleLength marginLeft { get; set; } = StyleKeyword.Null;
        public StyleLength marginRight { get; set; } = StyleKeyword.Null;
        public StyleLength paddingTop { get; set; } = StyleKeyword.Null;
        public StyleLength paddingBottom { get; set; } = StyleKeyword.Null;
        public StyleLength paddingLeft { get; set; } = StyleKeyword.Null;
        public StyleLength paddingRight { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopRightRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomRightRadius { get; set; } = StyleKeyword.Null;
        public StyleEnum<Align> alignSelf { get; set; } = StyleKeyword.Null;
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;
    }
}

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3,
    }
}
