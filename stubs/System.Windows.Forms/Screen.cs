/*
 * Stand-in for System.Windows.Forms.Screen of the Windows desktop, used only by the tests on
 * Linux. A machine with no display has no primary screen, so PrimaryScreen is null.
 */
using System.Drawing;

namespace System.Windows.Forms;

public sealed class Screen
{
    public static Screen? PrimaryScreen => null;

    public Rectangle Bounds { get; } = Rectangle.Empty;
}
