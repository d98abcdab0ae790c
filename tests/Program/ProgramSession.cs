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

    public ProgramSession()
    {
        PlayerLoop.Reset();
        SceneManager.Reset();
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

    public void Dispose()
    {
        PlayerLoop.Reset();
        SceneManager.Reset();
        SynchronizationContext.SetSynchronizationContext(null);
    }
}
