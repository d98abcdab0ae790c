// Stand-in for part of the Unity engine: the Unity.Profiling types this repo names (profiling records nothing).
namespace Unity.Profiling
{
    /// <summary>Category a profiler marker belongs to; a plain value here.</summary>
    public readonly struct ProfilerCategory
    {
        public ProfilerCategory(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
