// Stand-in for Unity's AppUI package: the size enums its controls take.
namespace Unity.AppUI.UI
{
    /// <summary>Size of a control (Small is the name some callers use for S).</summary>
    public enum Size
    {
        S = 0,
        M = 1,
        L = 2,
        Small = S,
    }

    /// <summary>Size of a text element.</summary>
    public enum TextSize
    {
        S = 0,
        M = 1,
        L = 2,
    }
}
