using System;
using System.Windows;
using System.Windows.Controls;
using IPCamReader.Controllers;

namespace IPCamReader.Example
{
    /// <summary>
    /// Shows one camera in a window: Example IP PORT USER PASSWORD. The window's title tells the
    /// play state.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            Grid container = new Grid();
            Window window = new Window { Title = args[0], Content = container };
            VideoControllerBase controller = null;

            window.Loaded += async (sender, e) =>
            {
                controller = await VideoControllerBase.CreateVideoController(CameraType.HikVision, null, args[0], ushort.Parse(args[1]), args[2], args[3],
                    (s, a) => window.Title = "Failed", (s, a) => window.Title = "Playing", (s, a) => window.Title = "Paused", (s, a) => window.Title = "Stopped",
                    true, container);
            };

            // The application ends only after StopVideo has logged out and cleaned up the SDK.
            window.Closed += async (sender, e) =>
            {
                if (controller != null)
                {
                    await controller.StopVideo();
                }

                app.Shutdown();
            };

            app.Run(window);
        }
    }
}
