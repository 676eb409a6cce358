namespace MiviVel.Tests;

public class DesktopCommandsTests
{
    [Fact]
    public void OnlyHarmlessCommandsAreRoutineAndLeaveNoEvent()
    {
        Assert.Equal(["ping", "lock", "volume_up", "volume_down", "volume_mute", "media_play_pause"],
            DesktopCommands.Catalog.Where(command => command.Routine).Select(command => command.Id));
        Assert.Equal(["power_cancel", "clipboard", "sleep", "restart", "shutdown"],
            DesktopCommands.Catalog.Where(command => !command.Routine).Select(command => command.Id));
    }

    [Fact]
    public void BytesUseBinaryUnitsWithOneDecimalAndATurkishComma()
    {
        Assert.Equal("512,0 B", NativeDesktop.Bytes(512));
        Assert.Equal("1,5 KB", NativeDesktop.Bytes(1536));
        Assert.Equal("3,2 GB", NativeDesktop.Bytes(3_435_973_837));
        Assert.Equal("2048,0 TB", NativeDesktop.Bytes(2048L << 40));
    }
}
