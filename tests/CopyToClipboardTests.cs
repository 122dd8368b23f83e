/*
 * Invokes the CopyToClipboard program's non-public static Main by reflection with two paths, one
 * holding a space, and expects the clipboard's file drop list to hold both in order.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class CopyToClipboardTests
{
    [Fact]
    public void PutsTheArgumentsOnTheClipboardAsAFileDropList()
    {
        MethodInfo main = Assembly.Load("CopyToClipboard").GetType("CopyToClipboard.Program")
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        main.Invoke(null, new object[] { new[] { "/tmp/a.txt", "/tmp/b c.txt" } });

        Assert.Equal(new[] { "/tmp/a.txt", "/tmp/b c.txt" }, Clipboard.GetFileDropList().Cast<string>());
    }
}
