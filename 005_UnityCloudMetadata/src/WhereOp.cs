/*
 * Comparison kinds for a where clause: equal or not equal.
 */
namespace Unity.Cloud.Metadata
{
    internal enum WhereOp
    {
        Equals,
        NotEquals,
    }
}
