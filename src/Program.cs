using Avalonia;

namespace ObreTro;

/// <summary>Entrada do EvvoTro DocMark: o App no ciclo de vida clássico de desktop.</summary>
public static class Program
{
    /// <summary>
    /// Runs the UI thread as a single-threaded apartment, which desktop UI on Windows requires.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
