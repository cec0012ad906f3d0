/*
 * Holds one display slot: its base address, bound consumable name, shown text, last drawn value
 * and reset-button press count.
 */
using System.Text.Json;

namespace UniLib.Modules;
public class Consumable
{
    public short Address { get; set; }
    public string Name { get; set; }
    public string Alias { get; set; }
    public double Value { get; set; }
    public short AddressValue { get; set; }
    public int ButtonCount { get; set; }
    public string ButtonName { get; set; }
}
