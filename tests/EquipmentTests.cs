/*
 * Tests DGUS2Equipment on its own. Open points the config at the pty's module end with no
 * consumables and calls Initialization. The Display on the other end keeps the written words. The
 * tests cover a write frame's bytes, a word sent and read back, six-character text, the 20-cell
 * bar, and failure on malformed replies.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace UniLib.Modules.Tests;
public class EquipmentTests
{
    static EquipmentTests()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    private static DGUS2Equipment Open(Pty pty)
    {
        var equipment = new DGUS2Equipment();
        equipment.dGUS2Cfg.SerialPortCfg.portName = pty.PortName;
        equipment.dGUS2Cfg.Consumables = new();
        equipment.Initialization();
        return equipment;
    }

    [Fact]
    public void GetBytesBuildsAWriteFrame()
    {
        // The header is 5A A5, then length 05, which counts the command, two address bytes and two
        // data bytes. Then come 82, address 11 00 and data 00 03.
        Assert.Equal(new byte[] { 0x5A, 0xA5, 0x05, 0x82, 0x11, 0x00, 0x00, 0x03 }, new DGUS2Equipment().GetBytes(0x1100, 0x82, new byte[] { 0x00, 0x03 }));
    }

    [Fact]
    public void SendWritesAWordThatRecvReadsBack()
    {
        using var pty = new Pty();
        var equipment = Open(pty);

        Assert.True(equipment.Send(0x1100, 3));
        Assert.Equal(3, pty.Display.Memory[0x1100]);
        Assert.Equal(3, equipment.Recv(0x1100));
    }

    [Fact]
    public void SendTextCutsOrPadsToSixCharacters()
    {
        using var pty = new Pty();
        var equipment = Open(pty);
        var gbk = Encoding.GetEncoding("GBK");

        Assert.True(equipment.Send(0x1150, "ABCDEFGH"));
        Assert.Equal("ABCDEF", gbk.GetString(pty.Display.Read(0x1150, 3)));
        Assert.True(equipment.Send(0x1150, "耗材"));
        Assert.Equal(4, gbk.GetBytes("耗材").Length);
        // Two GBK characters take four bytes and get four spaces of padding, so the six counts
        // characters, not bytes.
        Assert.Equal("耗材    ", gbk.GetString(pty.Display.Read(0x1150, 4)));
    }

    [Fact]
    public void SendBarColoursTheFirstCells()
    {
        using var pty = new Pty();
        var equipment = Open(pty);

        // Cells are every second word from the address. A value of 25 fills all 20 cells; the
        // later 3 colours three cells and clears the rest.
        equipment.Send(0x1100, 25, 2);
        for (int i = 0; i < 20; i++)
        {
            Assert.Equal(2, pty.Display.Memory[0x1100 + i * 2]);
        }
        equipment.Send(0x1100, 3, 1);
        for (int i = 0; i < 20; i++)
        {
            Assert.Equal(i < 3 ? 1 : 0, pty.Display.Memory[0x1100 + i * 2]);
        }
    }

    [Fact]
    public async Task BadRepliesFail()
    {
        // With no Display running, the test answers on DisplayName itself.
        using var pty = new Pty(display: false);
        var equipment = Open(pty);
        using var display = new FileStream(pty.DisplayName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);

        var send = Task.Run(() => equipment.Send(0x1100, 3));
        display.ReadExactly(new byte[8]);
        // The reply carries two bytes other than the 4F 4B that the Display sends after a write.
        display.Write(new byte[] { 0x5A, 0xA5, 0x03, 0x82, 0x45, 0x52 });
        Assert.False(await send);

        var recv = Task.Run(() => equipment.Recv(0x1100));
        display.ReadExactly(new byte[7]);
        // A frame starting 00 00 instead of 5A A5 makes Recv return -1.
        display.Write(new byte[] { 0x00, 0x00, 0x06, 0x83, 0x11, 0x00, 0x01, 0x00, 0x03 });
        Assert.Equal(-1, await recv);
    }
}
