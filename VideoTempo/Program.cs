/*
 * Runs Velopack startup handling without auto-applying updates, then starts the WPF App.
 */
using Velopack;

namespace VideoTempo;

static class Program
{
    [STAThread]
    public static void Main()
    {
        VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
