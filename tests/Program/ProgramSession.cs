using Unity.Cloud.CSEDemo.Player;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Tests.Program;

/// <summary>
/// The program started as its start program starts it (fresh PlayerPrefs in a folder of its own), driven by the
/// same typed commands; each command's answer is returned.
/// </summary>
public sealed class ProgramSession : IDisposable
{
    readonly StringWriter m_Output = new();
    readonly Commands m_Commands;

    /// <summary>Starts the program; with <paramref name="keepPlayerPrefs"/> it keeps the previous session's settings.</summary>
    public ProgramSession(bool keepPlayerPrefs = false)
    {
        PlayerLoop.Reset();
        SceneManager.Reset();
        if (!keepPlayerPrefs)
            PlayerPrefs.Folder = Directory.CreateTempSubdirectory("prefs").FullName;
        SynchronizationContext.SetSynchronizationContext(PlayerLoop.SynchronizationContext);
        MainScene.Start(CloudServiceFixture.RepositoryRoot);
        PlayerLoop.RunFrame();
        m_Commands = new Commands(m_Output);
    }

    /// <summary>Runs the commands and returns what they printed.</summary>
    public string Run(params string[] lines)
    {
        m_Output.GetStringBuilder().Clear();
        foreach (var line in lines)
            m_Commands.Execute(line);
        return m_Output.ToString();
    }

    /// <summary>Runs frames until the condition holds.</summary>
    public static void Until(Func<bool> condition) => Assert.True(PlayerLoop.RunUntil(condition, 20), "timed out");

    /// <summary>
    /// Opens a layout as a new user does: signs in (or enters as a guest and shows all the project's assets), streams
    /// the Office Building and places the Chair (two variants) <paramref name="chairs"/> times, each step given the
    /// frames it takes.
    /// </summary>
    public void OpenLayout(int chairs = 2, bool guest = false)
    {
        var context = Unity.Cloud.CSEDemo.ProjectContext.Instance;
        Run(guest ? "click GuestButton" : "click LoginButton");
        if (guest)
        {
            Until(() => context.AssetService.SelectedCollection != null);
            Run("click All Collections");
        }

        Until(() => Shown("GridItem_65a1b2c3d4e5f6a7b8c9d0e1"));
        Run("click GridItem_65a1b2c3d4e5f6a7b8c9d0e1");
        Until(() => Shown("StreamButton"));
        Run("click StreamButton");
        Until(() => UnityEngine.Object.FindAnyObjectByType<Unity.Cloud.CSEDemo.TransformController>()?.transform.childCount == 1);
        for (var count = 1; count <= chairs; count++)
        {
            Run("click AssetManagerButton", "click GridItem_66b2c3d4e5f6a7b8c9d0e1f2");
            Until(() => Shown("AddButton"));
            Run("click AddButton");
            Until(() => context.LayoutService.Current.PlaceableObjects.Count == count);
        }

        Run("wait 0.1");
    }

    static bool Shown(string name) => UnityEngine.UIElements.UIHost.Find(name)?.IsDisplayedInHierarchy() == true;

    /// <summary>Runs frames until the task is done (its awaits come back through the frames) and returns its result.</summary>
    public static T Wait<T>(Task<T> task)
    {
        Assert.True(PlayerLoop.RunUntil(() => task.IsCompleted, 20), "timed out");
        return task.GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        PlayerLoop.Reset();
        SceneManager.Reset();
        SynchronizationContext.SetSynchronizationContext(null);
    }
}
