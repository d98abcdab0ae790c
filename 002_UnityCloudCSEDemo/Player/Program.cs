// The start program of the demo (002): does the engine's part (builds the scenes in code, runs the player loop)
// and takes typed commands on standard input, one a line, answering on standard output; logs go to standard
// error. CloudService must be running (README). Usage: dotnet run --project 002_UnityCloudCSEDemo/Player
using Unity.Cloud.CSEDemo.Player;
using UnityEngine;

var repositoryRoot = new DirectoryInfo(AppContext.BaseDirectory);
while (!File.Exists(Path.Combine(repositoryRoot.FullName, "UnityCloudCSE.slnx")))
    repositoryRoot = repositoryRoot.Parent!;

// Frames run on this thread and awaited work comes back to it, as on the engine's main thread.
SynchronizationContext.SetSynchronizationContext(PlayerLoop.SynchronizationContext);
Application.targetFrameRate = 60;
MainScene.Start(repositoryRoot.FullName);
PlayerLoop.RunFrame();

var commands = new Commands(Console.Out);
while (Console.ReadLine() is { } line && commands.Execute(line))
{
}

// Quitting destroys every object, as the engine does on exit.
PlayerLoop.Reset();
return 0;
