using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DgusDisplay;
using Xunit;

// The module tests share ConsumableManager's one instance and time their polls, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UniLib.Modules.Tests;
/// <summary>
/// A socat pty pair in a temp folder: the display stand-in runs on DisplayName, the module opens PortName.
/// </summary>
public sealed class Pty : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    public readonly Display Display;
    private readonly Process socat;

    public string PortName => Path.Combine(Folder, "module");
    public string DisplayName => Path.Combine(Folder, "display");

    public Pty(bool display = true)
    {
        socat = Process.Start("socat", $"pty,raw,echo=0,link={DisplayName} pty,raw,echo=0,link={PortName}");
        Until(() => File.Exists(DisplayName) && File.Exists(PortName));
        if (display)
        {
            Display = new Display(DisplayName);
            Task.Run(Display.Run);
        }
    }

    public static void Until(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++)
        {
            Thread.Sleep(100);
        }
        Assert.True(condition());
    }

    public void Dispose()
    {
        socat.Kill();
        socat.WaitForExit();
        Directory.Delete(Folder, true);
    }
}
