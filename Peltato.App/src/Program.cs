/*
 * The process entry point. Velopack gets the first word (it handles its install, update and
 * uninstall hooks and may exit the process), then the WPF application runs until Quit.
 */
using Velopack;

namespace Peltato.App;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        VelopackApp.Build().Run();
        new App().Run();
    }
}
