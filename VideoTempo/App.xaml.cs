/*
 * Sets up the WPF application: the constructor forces software-only rendering, and ThemeTitleBar
 * lets a window opt into a title bar styled through DwmSetWindowAttribute.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace VideoTempo;

public partial class App : Application
{
    [System.Runtime.InteropServices.DllImport("dwmapi.dll", PreserveSig = true)]
    static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    public App() => RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;

    /// <summary>
    /// Subscribing to SourceInitialized delays the calls until the window has a native handle; the
    /// DWM return codes are ignored.
    /// </summary>
    internal static void ThemeTitleBar(Window window) => window.SourceInitialized += (_, _) =>
    {
        int immersiveDark = 1;
        DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, 20, ref immersiveDark, sizeof(int));
        int caption = 0x001C1917, text = 0x00F6F4F3;
        DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, 35, ref caption, sizeof(int));
        DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, 36, ref text, sizeof(int));
    };
}
