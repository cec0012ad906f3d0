using System.Collections.Concurrent;
using System.Collections.Generic;

namespace UniLib.Common;
/// <summary>
/// One consumable and its count. A display bar is Value / MaxValue in 20ths.
/// </summary>
public class ConsumableItem
{
    public string Name { get; set; }
    public string AbbrName { get; set; }
    public double Value { get; set; }
    public double MaxValue { get; set; }
    public double WarningValue { get; set; }
    public double AlarmValue { get; set; }
    public bool EnableWarning { get; set; }
    public bool EnableAlarm { get; set; }
}

/// <summary>
/// A panel of consumables, by name.
/// </summary>
public class ConsumablePanel
{
    public List<string> Items { get; set; } = new();
}

/// <summary>
/// The host's consumable counts, kept in memory and shared by every module.
/// </summary>
public class ConsumableManager
{
    private static readonly ConsumableManager instance = new();
    private readonly ConcurrentDictionary<string, ConsumableItem> items = new();

    public List<ConsumablePanel> Panels { get; } = new();

    public static ConsumableManager GetInstance()
    {
        return instance;
    }

    public ConsumableItem GetConsumableItem(string name)
    {
        return items.GetValueOrDefault(name);
    }

    public void SetConsumableItem(ConsumableItem item)
    {
        items[item.Name] = item;
    }
}
