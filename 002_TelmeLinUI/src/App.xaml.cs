using System.Linq;
using System.Reflection;
using System.Windows;
using VD.Core;
using VD.Core.Protocols;
using VD.Core.Tasks;

namespace TelmeLin
{
    /// <summary>
    /// The program's start: registers the protocol handlers, loads the settings, starts the task
    /// queue, reports the start and shows the main window.
    /// </summary>
    public partial class App : Application
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        protected override void OnStartup(StartupEventArgs e)
        {
            logger.Trace("OnStartup");
            base.OnStartup(e);

            HttpFtpProtocolExtension.InitProtocolHandlers();
            ApplicationSettings settings = ApplicationSettings.Instance;
            // The queue's timer starts with its first use, here on the UI thread that owns the
            // tasks it loads.
            TaskManager taskManager = TaskManager.Instance;

            ActivityMonitor.Instance.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            ActivityMonitor.Instance.LogUserAction(UserActions.ApplicationStarted);

            MainWindow window = new MainWindow();
            if (e.Args.Contains(ApplicationSettings.PARAM_SILENTMODE))
            {
                window.WindowState = WindowState.Minimized;
            }
            window.Show();
        }
    }
}
