/*
 * Settings read and written as XML by DGUS2Module; DGUS2Equipment opens the port from
 * SerialPortCfg and draws the Consumables slots.
 */
using System.Collections.Generic;
using System.IO.Ports;
using UniLib.Logger;

namespace UniLib.Modules;
public class SerialPortCfg
{
    public bool sava = true;
    /// <summary>
    /// Seconds between display refresh passes in Update.
    /// </summary>
    public int interval = 30;
    public string portName = "/dev/ttyAMA4";
    public int baudRate = 115200;
    public Parity parity = Parity.None;
    public int dataBits = 8;
    public StopBits stopBits = StopBits.One;
}
public class DGUS2Cfg 
{
    public bool enable = true;
    public SerialPortCfg SerialPortCfg = new SerialPortCfg();
    public List<Consumable> Consumables { get; set; }
}
