using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DgusDisplay;
/// <summary>
/// Stand-in for the DGUS II touch display, a device that is not rebuilt here. On one end of a
/// serial line it keeps the display's 16-bit words by address, answers write (0x82) and read
/// (0x83) frames, and prints each write.
/// </summary>
public class Display
{
    public readonly ConcurrentDictionary<int, ushort> Memory = new();
    private readonly FileStream port;

    static Display()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public Display(string portName)
    {
        port = new FileStream(portName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
    }

    public static void Main(string[] args)
    {
        new Display(args[0]).Run();
    }

    /// <summary>
    /// The words from address on, big-endian, 2 bytes a word. A word never written is 0.
    /// </summary>
    public byte[] Read(int address, int count)
    {
        return Enumerable.Range(address, count).SelectMany(a => new[] { (byte)(Memory.GetValueOrDefault(a) >> 8), (byte)Memory.GetValueOrDefault(a) }).ToArray();
    }

    /// <summary>
    /// Answers frames 5A A5 len cmd AH AL data until the line closes.
    /// </summary>
    public void Run()
    {
        int previous = 0, current;
        while ((current = port.ReadByte()) >= 0)
        {
            if (previous == 0x5A && current == 0xA5)
            {
                var frame = new byte[port.ReadByte()];
                port.ReadExactly(frame);
                Answer(frame[0], frame[1] << 8 | frame[2], frame[3..]);
                current = 0;
            }
            previous = current;
        }
    }

    private void Answer(byte command, int address, byte[] data)
    {
        var reply = new List<byte> { 0x5A, 0xA5, 0, command };
        if (command == 0x82)
        {
            for (int i = 0; i < data.Length; i += 2)
            {
                Memory[address + i / 2] = (ushort)(data[i] << 8 | (i + 1 < data.Length ? data[i + 1] : 0));
            }
            Console.WriteLine(data.Length == 2 ? $"{address:X4} = {Memory[address]}" : $"{address:X4} \"{Encoding.GetEncoding("GBK").GetString(data)}\"");
            reply.AddRange(new byte[] { 0x4F, 0x4B });
        }
        else if (command == 0x83)
        {
            reply.AddRange(new[] { (byte)(address >> 8), (byte)address, data[0] });
            reply.AddRange(Read(address, data[0]));
        }
        else
        {
            return;
        }
        reply[2] = (byte)(reply.Count - 3);
        port.Write(reply.ToArray());
    }
}
