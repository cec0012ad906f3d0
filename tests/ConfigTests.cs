/*
 * Checks DGUS2Module's config handling against a file in a fresh temp folder. With no file, Init
 * writes six default slots. With a file, Init loads it, and Save writes edits back to the same
 * path.
 */
using System.IO;
using UniLib.Common;
using Xunit;

namespace UniLib.Modules.Tests;
public class ConfigTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test starts with no file at this path.
    /// </summary>
    private readonly string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "DGUS2.xml");

    [Fact]
    public void InitWritesTheDefaultSlotsWhenThereIsNoFile()
    {
        Assert.True(new DGUS2Module().Init(path, null));

        var consumables = mConfig.XmlRead<DGUS2Cfg>(path, true).Consumables;
        Assert.Equal(6, consumables.Count);
        for (int i = 0; i < 6; i++)
        {
            // Slot addresses step by 0x100: slot 1 is at 0x1100 and slot 6 at 0x1600.
            Assert.Equal(0x1100 + i * 0x100, consumables[i].Address);
            Assert.Equal($"Button_{i + 1}", consumables[i].ButtonName);
            Assert.Equal("------", consumables[i].Alias);
        }
    }

    [Fact]
    public void InitReadsAnExistingFile()
    {
        new DGUS2Module().Init(path, null);
        var cfg = mConfig.XmlRead<DGUS2Cfg>(path, true);
        // The file is edited outside the module, so the second Init must read it instead of
        // writing defaults.
        cfg.Consumables[2].Alias = "Ink";
        mConfig.XmlWrite(path, cfg, null);

        var module = new DGUS2Module();
        Assert.True(module.Init(path, null));
        Assert.Equal("Ink", module.dGUS2Equipment.dGUS2Cfg.Consumables[2].Alias);
    }

    [Fact]
    public void SaveWritesBackToTheSamePath()
    {
        var module = new DGUS2Module();
        module.Init(path, null);
        module.dGUS2Equipment.dGUS2Cfg.SerialPortCfg.portName = "/dev/ttyUSB0";
        module.Save();

        Assert.Equal("/dev/ttyUSB0", mConfig.XmlRead<DGUS2Cfg>(path, true).SerialPortCfg.portName);
    }
}
