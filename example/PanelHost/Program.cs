using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using ScriptPortal.Vegas;
using ScriptPortal.Vegas.TransitionWPF;

// The panels size their thumbnail bitmaps from the host's UI scale (1 here), so the example runs
// at 96 DPI and Windows scales its window.
[assembly: System.Windows.Media.DisableDpiAwareness]

namespace PanelHost
{
    /// <summary>
    /// Does the host's part for one panel: creates the stand-in host and a dock view, the panel
    /// with those two, and docks it in a window.
    /// Usage: PanelHost transitions|videofx|generators|compositors [plug-in list]
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            Application application = new Application();
            string plugInList = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PlugIns.xml");
            Vegas vegas = new Vegas(plugInList);
            // One selected video track holding one selected video event, at 0 s and 10 s long.
            Track track = vegas.Project.AddVideoTrack();
            track.Selected = true;
            track.Events.Add(new VideoEvent(new Timecode("00:00:00.000"), new Timecode("00:00:10.000")) { Selected = true });
            DockableControl view = new DockableControl();

            PlugInWindowBase panel;
            switch (args.Length > 0 ? args[0] : "")
            {
                case "transitions":
                    panel = new TransitionWPF(vegas, view);
                    break;

                case "videofx":
                    panel = new VideoFXWPF(vegas, view);
                    break;

                case "generators":
                    panel = new MediaGeneratorWPF(vegas, view);
                    break;

                case "compositors":
                    panel = new CompositorsWPF(vegas, view);
                    break;

                default:
                    Console.Error.WriteLine("Usage: PanelHost transitions|videofx|generators|compositors [plug-in list]");
                    return 2;
            }

            Window window = new Window { Title = args[0], Content = panel, Width = 900, Height = 600 };
            view.ParentWindow = new WindowInteropHelper(window);
            window.Activated += (sender, e) => view.RaiseSetFocus();
            window.Deactivated += (sender, e) => view.RaiseKillFocus();
            window.Closed += (sender, e) => panel.Dispose();
            return application.Run(window);
        }
    }
}
