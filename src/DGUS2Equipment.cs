/*
 * Builds framed read and write commands for the display and uses them to draw each slot's text and
 * a 20-cell bar from ConsumableManager data. Initialization must run first because it opens the
 * port that every Send and Recv uses; it then blanks each slot. Update loops forever and redraws a
 * slot when its consumable's value has risen past the slot's stored Value, while UpdatePos redraws
 * one slot on demand.
 */
using System.Buffers.Binary;
using System.IO.Ports;

using System.Text;
using UniLib.Logger;
using UniLib.DataDef;
using UniLib.Common;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UniLib.Modules;

/// <summary>
/// Talks to the display over one serial port. Every write is followed by a blocking read of the
/// reply, so each write and its read hold the object's lock.
/// </summary>
public class DGUS2Equipment
{
    public DGUS2Cfg dGUS2Cfg = new DGUS2Cfg();
    private SerialPort serialPort;

    /// <summary>
    /// Opening the port can throw; in Initialization that is logged and no slot gets painted.
    /// </summary>
    private void CreateSerialPort()
    {
        serialPort = new SerialPort(dGUS2Cfg.SerialPortCfg.portName, dGUS2Cfg.SerialPortCfg.baudRate, dGUS2Cfg.SerialPortCfg.parity, dGUS2Cfg.SerialPortCfg.dataBits, dGUS2Cfg.SerialPortCfg.stopBits);
        serialPort.Open();
        Log.Info("耗材管理端口打开成功");
    }

    public void Initialization()
    {
        try
        {
            if(dGUS2Cfg == null)
                dGUS2Cfg = new DGUS2Cfg();
            CreateSerialPort();
            // Throws when Consumables is null, for example after the config was replaced just
            // above; the catch only logs it.
            dGUS2Cfg.Consumables.ForEach(c => 
            {
                c.Value = 0;
                // Slot text is written at the base address plus 80, and the bar cells start at the
                // base address itself.
                Send((short)(c.Address + 80), c.Alias);
                // With colour 0, all 20 cells are written as 0 whatever AddressValue holds.
                Send(c.Address, c.AddressValue, 0);
            });
        }
        catch (Exception e)
        {
            Log.Error(e.Message + e.InnerException + e.StackTrace);
        }
    }
    /// <summary>
    /// 读取变量值
    /// </summary>
    /// <param name="address"></param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public short Recv(short address)
    {
        // The request is 7 bytes: header, length, 0x83, two address bytes and one data byte of 1.
        byte[] bytes = GetBytes(address, 0x83,new byte[]{ 01 });
        serialPort.Write(bytes, 0, bytes.Length);

        // The reply is read as 9 bytes, and its last two bytes are taken as the value, high byte
        // first; ReadExactly blocks until every byte arrives.
        byte[] recv = new byte[bytes.Length + 2];
        serialPort.BaseStream.ReadExactly(recv);
        if (recv[0] == 0x5A && recv[1] == 0xA5)
        {
            return BinaryPrimitives.ReadInt16BigEndian(recv.TakeLast(2).ToArray());
        }
        return -1;
    }
    /// <summary>
    /// 发数据
    /// </summary>
    /// <param name="address"></param>
    /// <param name="value"></param>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public bool Send(short address, short value)
    {
        // On a little-endian host, ReverseEndianness followed by BitConverter puts the high byte
        // first, so 3 is sent as 00 03.
        byte[] buffer = GetBytes(address, 0x82, BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(value)));
        serialPort.Write(buffer, 0, buffer.Length);

        // The six-byte reply must be consumed even when the caller ignores the result, or it would
        // be read as the start of the next command's reply.
        byte[] recv = new byte[6];
        serialPort.BaseStream.ReadExactly(recv);
        if (recv[0] == 0x5A && recv[1] == 0xA5)
        {
            if (recv[4] == 0x4F && recv[5] == 0x4B)
            {
                return true;
            }
        }
        return false;
    }
     /// <summary>
    /// 发数据
    /// </summary>
    /// <param name="address"></param>
    /// <param name="value"></param>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public bool Send(short address, string value)
    {
        // Text is fixed at six characters: "AB" becomes "AB    " and longer names are cut.
        if (value.Length > 6)
        {
            value = value.Substring(0, 6);
        }
        else
        {
            value = value.PadRight(6);
        }

        // GBK exists only after DGUS2Module.Run registers the code-pages provider; non-ASCII
        // characters take two bytes each, so the payload is 6 to 12 bytes.
        byte[] buffer = GetBytes(address, 0x82, Encoding.GetEncoding("GBK").GetBytes(value));
        serialPort.Write(buffer, 0, buffer.Length);

        byte[] recv = new byte[6];
        serialPort.BaseStream.ReadExactly(recv);
        if (recv[0] == 0x5A && recv[1] == 0xA5)
        {
            if (recv[4] == 0x4F && recv[5] == 0x4B)
            {
                return true;
            }
        }
        return false;
    }


    /// <summary>
    /// Draws a 20-cell bar in which cell i sits at address + 2i and gets color when i is below
    /// value, else 0. For example, 0x1100, value 7 and color 3 give 3 at 0x1100 to 0x110C and 0 at
    /// 0x110E to 0x1126. The lock is taken per cell, not for the whole bar.
    /// </summary>
    public  void Send(short address, short value, short color)
    {
        for (int i = 0; i < 20; i++)
        {
            var calcAddress = Convert.ToInt16(address + i * 2);
            if (i < value)
            {
                Send(calcAddress, color);
            }
            else
            {
                Send(calcAddress, 0);
            }
        }
    }
    /// <param name="address"></param>
    /// <param name="instruction">发送字符指令0x82，读取字符指令0x83</param>
    /// <param name="values"></param>
    /// <returns></returns>
    public byte[] GetBytes(short address, byte instruction, byte[] values)
    {
        var buffer = new List<byte>();
        buffer.Add(0x5A);
        buffer.Add(0xA5);
        buffer.Add(instruction);
        buffer.AddRange(BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(address)));
        buffer.AddRange(values);

        // The length byte goes after the header and counts the instruction, the two address bytes
        // and the data. Writing 5 to 0x1100 gives 5A A5 05 82 11 00 00 05. Convert.ToByte throws
        // if the count exceeds 255.
        buffer.Insert(2,Convert.ToByte(buffer.Count - 2));
        return buffer.ToArray();
    }

    /// <summary>
    /// 定时更新数据
    /// </summary>
    /// <returns></returns>
    public async Task Update()
    {
        try
        {
            // Run does not await this method, so this first delay is where control returns to Run.
            await Task.Delay(3000);
            TimeSpan interval = new TimeSpan(0, 0, dGUS2Cfg.SerialPortCfg.interval);
            while (true)
            {
                // This inner catch keeps the loop running after a failed pass; any slots left in
                // that pass wait for the next interval.
                try
                {
                    var consumableService = ConsumableManager.GetInstance();
                    consumableService.Panels.ForEach(x =>
                    {
                        x.Items.ForEach(y =>
                        {
                            var consumableItem = consumableService.GetConsumableItem(y);
                            var item = dGUS2Cfg.Consumables.FirstOrDefault(z => z.Name == consumableItem.Name);
                            // Only a rise past the stored Value redraws, so an equal or lower
                            // value sends nothing. After a reset sets Value to -1, a value of 0
                            // redraws.
                            if (item != null && consumableItem.Value > item.Value)
                            {
                                item.Value = consumableItem.Value;
                                Send((short)(item.Address+80), consumableItem.AbbrName);
                                // Alarm colour 3 takes precedence over warning colour 2. Colour 1
                                // is used when no enabled threshold is exceeded.
                                if (consumableItem.Value > consumableItem.AlarmValue && consumableItem.EnableAlarm)
                                {
                                    // The cell count is truncated to a 20-cell scale: Value 45 of
                                    // MaxValue 100 gives 9, and 110 of 100 gives 22, which fills
                                    // all 20.
                                    var cells = (short)((consumableItem.Value / consumableItem.MaxValue) * 20);
                                    Send(item.Address, cells, 3);
                                }
                                else if (consumableItem.Value > consumableItem.WarningValue && consumableItem.EnableWarning)
                                {
                                    var cells = (short)((consumableItem.Value / consumableItem.MaxValue) * 20);
                                    Send(item.Address, cells, 2);
                                }
                                else
                                {
                                    var cells = (short)((consumableItem.Value / consumableItem.MaxValue) * 20);
                                    Send(item.Address, cells, 1);
                                }
                            }
                        });
                    });
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
               
                await Task.Delay(interval);
            }
        }
        catch (Exception e)
        {
            Log.Error(e);
        }
    }

    /// <summary>
    /// Redraws one slot from the consumable's current value, using the slot's own Alias as text. It
    /// returns true at the first matching panel item and false when no panel lists the name. Unlike
    /// Update, it leaves consumable.Value unchanged.
    /// </summary>
    public bool UpdatePos(Consumable consumable)
    {
        var consumableService = ConsumableManager.GetInstance();
        foreach (var panel in consumableService.Panels)
        {
            foreach (var name in panel.Items)
            {
                var consumableItem = consumableService.GetConsumableItem(name);
                if (consumable.Name == consumableItem.Name)
                {
                    Send((short)(consumable.Address + 80), consumable.Alias);
                    if (consumableItem.Value > consumableItem.AlarmValue && consumableItem.EnableAlarm)
                    {
                        var cells = (short)((consumableItem.Value / consumableItem.MaxValue) * 20);
                        Send(consumable.Address, cells, 3);
                    }
                    else if (consumableItem.Value > consumableItem.WarningValue && consumableItem.EnableWarning)
                    {
                        var cells = (short)((consumableItem.Value / consumableItem.MaxValue) * 20);
                        Send(consumable.Address, cells, 2);
                    }
                    else
                    {
                        var cells = (short)((consumableItem.Value / consumableItem.MaxValue) * 20);
                        Send(consumable.Address, cells, 1);
                    }
                    return true;
                }
            }
        }

        return false;
    }
   

}
