/*
 * Runs the module from a console. Main registers the host's one panel with the shared
 * ConsumableManager, hands the Host to DGUS2Module as its SysCtrl, and calls Init with the config
 * path from args[0], then Run. Each typed line is split into words and passed to Do. Do defines or
 * counts items in the manager, sets the button states that GetData reports, reads a display word
 * through the module's equipment, or calls SetPosID. Parse and lookup errors print an error line,
 * and the loop goes on until input ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using UniLib.Common;
using UniLib.DataDef;

namespace UniLib.Modules.Example;
/// <summary>
/// The host program's part: loads DGUS2Module, hands it this ISysCtrl, keeps the consumable
/// counts on one panel and turns typed commands into the host's calls.
/// </summary>
public class Host : ISysCtrl
{
    /// <summary>
    /// Maps a button name to 1 while held or 0 when released; only the press and release commands
    /// write it.
    /// </summary>
    private readonly ConcurrentDictionary<string, double> buttons = new();
    private readonly ConsumableManager manager = ConsumableManager.GetInstance();
    private readonly ConsumablePanel panel = new();
    private readonly DGUS2Module module = new();

    /// <summary>
    /// A slot button's state: Value 1 while it is held, else 0.
    /// </summary>
    public DataStruct GetData(string key)
    {
        // A name never pressed is absent from the dictionary and reads as 0, the released state.
        return new DataStruct { Name = key, Value = buttons.GetValueOrDefault(key) };
    }

    public static int Main(string[] args)
    {
        var host = new Host();
        host.manager.Panels.Add(host.panel);
        host.module.SysCtrl = host;
        // A false Init ends the program with exit code 1 before Run is ever called.
        if (!host.module.Init(args[0], null))
        {
            return 1;
        }
        host.module.Run();
        // Initialization's writes go first, as the module's own refresh waits for them.
        Thread.Sleep(3000);
        Console.WriteLine("commands: item NAME ABBR MAX WARNING ALARM, count NAME VALUE, press BUTTON, release BUTTON, pos NAME SLOT, redraw NAME, read ADDRESS");
        string line;
        // ReadLine returns null at end of input, which ends the loop.
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                Console.WriteLine(words.Length == 0 ? "" : host.Do(words));
            }
            catch (Exception e) when (e is FormatException or OverflowException or IndexOutOfRangeException or KeyNotFoundException)
            {
                Console.WriteLine($"error: {e.Message}");
            }
        }
        // One more refresh, so that the last counts are drawn.
        Thread.Sleep((host.module.dGUS2Equipment.dGUS2Cfg.SerialPortCfg.interval + 1) * 1000);
        return 0;
    }

    private string Do(string[] words)
    {
        switch (words[0])
        {
            case "item":
                // Reusing a stored item keeps its count; a new item starts at 0.
                var item = manager.GetConsumableItem(words[1]) ?? new ConsumableItem { Name = words[1] };
                item.AbbrName = words[2];
                item.MaxValue = double.Parse(words[3]);
                item.WarningValue = double.Parse(words[4]);
                item.AlarmValue = double.Parse(words[5]);
                item.EnableWarning = item.EnableAlarm = true;
                manager.SetConsumableItem(item);
                // Redefining an item does not list it on the panel a second time.
                if (!panel.Items.Contains(item.Name))
                {
                    panel.Items.Add(item.Name);
                }
                return $"{item.Name}: {item.AbbrName}, max {item.MaxValue}, warning {item.WarningValue}, alarm {item.AlarmValue}";
            case "press":
            case "release":
                buttons[words[1]] = words[0] == "press" ? 1 : 0;
                return $"{words[1]}: {(words[0] == "press" ? "held" : "released")}";
            case "read":
                // The address is bare hex, so "read 1150" reads word 0x1150.
                var address = short.Parse(words[1], NumberStyles.HexNumber);
                return $"{address:X4} = {module.dGUS2Equipment.Recv(address)}";
            case "count":
                var counted = Find(words[1]);
                counted.Value = double.Parse(words[2]);
                manager.SetConsumableItem(counted);
                return $"{counted.Name}: count {counted.Value}";
            case "pos":
                var slot = int.Parse(words[2]);
                module.SetPosID(Find(words[1]), slot);
                // A slot of 0 or less is reported as a removal.
                return slot > 0 ? $"{words[1]}: slot {slot}" : $"{words[1]}: removed";
            case "redraw":
                module.SetPosID(Find(words[1]));
                return $"{words[1]}: redrawn";
        }
        return $"error: unknown command {words[0]}";
    }

    private ConsumableItem Find(string name)
    {
        // The exception turns an unknown name into an "error:" line in Main.
        return manager.GetConsumableItem(name) ?? throw new KeyNotFoundException($"unknown consumable {name}");
    }
}
