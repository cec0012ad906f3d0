/*
 * Runs DGUS2Module against a pty pair as its host would. Start inits the module in the pty's
 * folder, points its port at the pty, sets a 1-second interval, names slots and runs it. Put
 * stores an item with max 100, warning 50 and alarm 80 in the shared manager. Text reads the
 * six-byte alias at a slot's address plus 80. Bar checks the 20 cells at every second word, and
 * tests wait on the display with Pty.Until.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using UniLib.Common;
using UniLib.DataDef;
using Xunit;

namespace UniLib.Modules.Tests;
/// <summary>
/// DGUS2Module as its host joins it: Init, SysCtrl, Run, over the pty pair and the display stand-in.
/// </summary>
public class ModuleTests : System.IDisposable
{
    private class SysCtrl : ISysCtrl
    {
        /// <summary>
        /// Keys never set read as 0, the released state.
        /// </summary>
        public readonly ConcurrentDictionary<string, double> Buttons = new();

        public DataStruct GetData(string key)
        {
            return new DataStruct { Name = key, Value = Buttons.GetValueOrDefault(key) };
        }
    }

    private readonly Pty pty = new();
    private readonly SysCtrl sysCtrl = new();
    private readonly DGUS2Module module = new();
    /// <summary>
    /// The singleton is never cleared, so each test uses its own item name.
    /// </summary>
    private readonly ConsumableManager manager = ConsumableManager.GetInstance();

    /// <summary>
    /// Inits the module in the pty's folder, puts each of names in its slot (slot 1 first,
    /// null leaves a slot as it is), and runs it.
    /// </summary>
    private void Start(params string[] names)
    {
        module.SysCtrl = sysCtrl;
        Assert.True(module.Init(Path.Combine(pty.Folder, "DGUS2.xml"), null));
        var cfg = module.dGUS2Equipment.dGUS2Cfg;
        // The port and interval change in memory after Init has written the default file and
        // before Run.
        cfg.SerialPortCfg.portName = pty.PortName;
        cfg.SerialPortCfg.interval = 1;
        for (int i = 0; i < names.Length; i++)
        {
            // Index i is slot i+1, so Start(null, "ResetPaper") names slot 2.
            cfg.Consumables[i].Name = names[i] ?? cfg.Consumables[i].Name;
        }
        module.Run();
    }

    private ConsumableItem Put(string name, double value)
    {
        // AbbrName is the first three letters, such as "Ref" from "RefreshInk", which shows padded
        // as "Ref   ".
        var item = new ConsumableItem { Name = name, AbbrName = name[..3], Value = value, MaxValue = 100, WarningValue = 50, AlarmValue = 80, EnableWarning = true, EnableAlarm = true };
        manager.SetConsumableItem(item);
        manager.Panels.Add(new ConsumablePanel { Items = { name } });
        return item;
    }

    private string Text(int address)
    {
        return Encoding.GetEncoding("GBK").GetString(pty.Display.Read(address, 3));
    }

    private bool Bar(int address, int cells, int colour)
    {
        for (int i = 0; i < 20; i++)
        {
            if (pty.Display.Memory.GetValueOrDefault(address + i * 2) != (i < cells ? colour : 0))
            {
                return false;
            }
        }
        return true;
    }

    public void Dispose()
    {
        pty.Dispose();
    }

    [Fact]
    public void RunShowsEachSlotsAliasAndClearsItsBar()
    {
        for (int address = 0x1100; address <= 0x1600; address += 0x100)
        {
            // Puts 3 in the fourth cell of each slot's bar, so the test can see Run clear it.
            pty.Display.Memory[address + 6] = 3;
        }
        Start();

        for (int address = 0x1100; address <= 0x1600; address += 0x100)
        {
            Pty.Until(() => Text(address + 80) == "------" && Bar(address, 0, 0));
        }
    }

    [Fact]
    public void RefreshDrawsARisingCountInItsColour()
    {
        Start("RefreshInk");
        var item = Put("RefreshInk", 45);

        // A count of 45 out of 100 is 9 of 20 cells in colour 1. At 60 the count passes warning 50
        // and shows 12 cells in colour 2; at 90 it passes alarm 80 and shows 18 cells in colour 3.
        Pty.Until(() => Text(0x1100 + 80) == "Ref   " && Bar(0x1100, 9, 1));
        item.Value = 60;
        Pty.Until(() => Bar(0x1100, 12, 2));
        item.Value = 90;
        Pty.Until(() => Bar(0x1100, 18, 3));
        item.Value = 30;
        // After two and a half 1-second intervals, the falling count of 30 must still show the bar
        // for 90.
        Thread.Sleep(2500);
        Assert.True(Bar(0x1100, 18, 3));
    }

    [Fact]
    public void HoldingTheButtonResetsTheCount()
    {
        Start(null, "ResetPaper");
        var item = Put("ResetPaper", 45);
        Pty.Until(() => Bar(0x1200, 9, 1));

        sysCtrl.Buttons["Button_2"] = 1;
        // A 1.5-second hold must leave the count at 45.
        Thread.Sleep(1500);
        sysCtrl.Buttons["Button_2"] = 0;
        Thread.Sleep(2000);
        Assert.Equal(45, manager.GetConsumableItem("ResetPaper").Value);

        sysCtrl.Buttons["Button_2"] = 1;
        Pty.Until(() => manager.GetConsumableItem("ResetPaper").Value == 0);
        sysCtrl.Buttons["Button_2"] = 0;
        Pty.Until(() => Bar(0x1200, 0, 0) && Text(0x1200 + 80) == "Res   ");
    }

    [Fact]
    public void SetPosIdMovesTheConsumable()
    {
        Start(null, null, "MoveFilter");
        var item = Put("MoveFilter", 45);
        Pty.Until(() => Bar(0x1300, 9, 1));

        module.SetPosID(item, 5);
        // These are asserted at once, without Until, so the move is drawn before SetPosID returns.
        Assert.True(Text(0x1300 + 80) == "------" && Bar(0x1300, 0, 0));
        Assert.True(Text(0x1500 + 80) == "Mov   " && Bar(0x1500, 9, 1));
        var consumables = mConfig.XmlRead<DGUS2Cfg>(module._sysCfg, true).Consumables;
        // The saved file has slot 3 cleared to an empty name and slot 5 holding the item.
        Assert.Equal(new[] { "", "MoveFilter" }, new[] { consumables[2].Name, consumables[4].Name });

        // Slot 0 takes the item off the display and out of the file.
        module.SetPosID(item, 0);
        Assert.True(Text(0x1500 + 80) == "------" && Bar(0x1500, 0, 0));
        consumables = mConfig.XmlRead<DGUS2Cfg>(module._sysCfg, true).Consumables;
        Assert.DoesNotContain(consumables, c => c.Name == "MoveFilter");
    }

    [Fact]
    public void SetPosIdRedrawsAChangedAbbrName()
    {
        Start(null, null, null, "RedrawTape");
        var item = Put("RedrawTape", 45);
        Pty.Until(() => Text(0x1400 + 80) == "Red   ");

        item.AbbrName = "Tape";
        manager.SetConsumableItem(item);
        module.SetPosID(item);
        // The one-argument SetPosID redraws the slot with the new AbbrName at once.
        Assert.Equal("Tape  ", Text(0x1400 + 80));
    }

    [Fact]
    public void ReadsDuringARefreshGetTheirOwnReply()
    {
        Start("ReadInk");
        var item = Put("ReadInk", 5);
        // A count of 5 is one cell in colour 1.
        Pty.Until(() => Bar(0x1100, 1, 1));

        // The count rises on every read, so each refresh redraws the slot while the host reads
        // the alias's first word, "Re".
        for (var end = DateTime.Now.AddSeconds(3); DateTime.Now < end; item.Value += 0.01)
        {
            Assert.Equal(0x5265, module.dGUS2Equipment.Recv(0x1100 + 80));
        }
    }
}
