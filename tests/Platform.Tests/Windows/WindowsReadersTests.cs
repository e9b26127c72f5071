/*
 * Checks that the start-up inventory will not switch or restore an item stored under the
 * machine-wide 64-bit Run location, and that the switch error names the item.
 */
using Platform.Windows;

namespace Platform.Tests.Windows;

public sealed class WindowsReadersTests
{
    [Fact]
    public void Startup_switch_refuses_an_all_users_entry_before_touching_the_registry()
    {
        // The security page's start-up fix reports exactly this exception as "not switched".
        var item = new StartupItem("Updater", @"C:\Tools\updater.exe", @"C:\Tools\updater.exe", null, true,
            StartupLocation.RunHklm64, "Unsigned", false, "");

        var set = Assert.Throws<InvalidOperationException>(() => StartupInventory.SetUserItemEnabled(item, false));
        Assert.Contains("Updater", set.Message);
        // Restoring with a null second argument is refused in the same way for this item.
        Assert.Throws<InvalidOperationException>(() => StartupInventory.RestoreUserItem(item, null));
    }
}
