/*
 * Names the command kinds: allocate, deallocate, update, visibility update, and the begin and end
 * markers of an atomic group.
 */
namespace Unity.Cloud.DataStreaming.Processing
{
    internal enum CommandType
    {
        Allocate, Deallocate, Update, UpdateVisibility, BeginAtomic, EndAtomic
    }
}
