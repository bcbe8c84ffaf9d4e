/*
 * The --render-ui switch: builds the settings window under the app theme, renders it off screen
 * to render-ui.png in the program's folder and closes it. It returns 0 when the picture is
 * written, else it prints the exception to standard error and returns 1.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorvaNo;

internal static class UiSmokeTest
{
    public static int Run()
    {
        try
        {
            var app = new System.Windows.Application();
            DesktopTheme.Install(app);
            var window = new SettingsWindow
            {
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -10000,
                Top = -10000,
                ShowActivated = false,
                ShowInTaskbar = false
            };
            window.Show();
            window.UpdateLayout();
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(window.ActualWidth), (int)Math.Ceiling(window.ActualHeight),
                96, 96, PixelFormats.Pbgra32);
            bitmap.Render(window);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            Directory.CreateDirectory(State.Root);
            using (var file = File.Create(Path.Combine(State.Root, "render-ui.png"))) encoder.Save(file);
            window.Close();
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception);
            return 1;
        }
    }
}
