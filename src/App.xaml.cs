using System;
using System.IO;
using System.Reflection;
using System.Windows;
using log4net;
using DentalShareCommunication;
using DentalShareUtils;

namespace DentalShareDownload
{
    /// <summary>
    /// Interaction logic for App.xaml: the program's start, its login session and its log.
    /// </summary>
    public partial class App : Application
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly DentalShareDownload.Properties.Settings cfg = DentalShareDownload.Properties.Settings.Default;

        /// <summary>
        /// The earliest Windows file time; AppStatus uses it as "no date filter".
        /// </summary>
        public static readonly DateTime MinFileTime = DateTime.FromFileTimeUtc(0);

        private LogWindow logWindow;
        private Session session;

        public AppStatus AppStatus { get; } = new AppStatus();

        public bool UseDentalCadCred
        {
            get { return cfg.UseDentalCadCred; }
        }

        /// <summary>
        /// Logs in to the server at the ServerUrl setting, with the CAD program's stored login when
        /// useDentalCadCred is set. False when the server refuses or can't be reached.
        /// </summary>
        public bool Login(string loginName, string password, bool useDentalCadCred, bool savePassword)
        {
            DentalShareSettingsUtil dsCfg = DentalShareSettingsUtil.Instance;
            if (useDentalCadCred)
            {
                loginName = dsCfg.DentalCadLoginName;
                password = dsCfg.DentalCadPassword;
            }

            var newSession = new Session(cfg.ServerUrl);
            try
            {
                if (!newSession.Login(dsCfg.DefaultUserDomain, loginName, password))
                {
                    AddLogMessage("Login of '" + loginName + "' refused by " + cfg.ServerUrl);
                    return false;
                }
            }
            catch (Exception ex)
            {
                log.Error("Login failed", ex);
                AddLogMessage("Login failed: " + ex.Message);
                return false;
            }

            session = newSession;
            AppStatus.Recipient = loginName;
            cfg.UseDentalCadCred = useDentalCadCred;
            cfg.LoginName = loginName;
            cfg.Password = savePassword ? password : string.Empty;
            cfg.Save();
            return true;
        }

        /// <summary>
        /// Ends the session; with forgetPassword the saved password is cleared too.
        /// </summary>
        public void Logout(bool forgetPassword)
        {
            if (session != null)
            {
                try
                {
                    session.Logout();
                }
                catch (Exception ex)
                {
                    log.Warn("Logout failed", ex);
                }
                session = null;
            }

            if (forgetPassword)
            {
                cfg.Password = string.Empty;
                cfg.Save();
            }
        }

        public void AddLogMessage(string message)
        {
            log.Info(message);
            Dispatcher.Invoke(() => ((LogItemCollection)logWindow.FindResource("LogMessages")).Add(new LogItem(message, null)));
        }

        /// <summary>
        /// A changed file is uploaded again under a new id: of two jobs of the same file from the
        /// same sender, the one created earlier is the older version and is cancelled.
        /// </summary>
        public static void CancelIfOlderChangedDownloadJob(DownloadJob job, DownloadJobList jobs)
        {
            foreach (DownloadJob other in jobs.FindFilesFromUser(new FileFromUser(job)))
            {
                if (other.CreationDate < job.CreationDate)
                {
                    other.RequestCancel = true;
                }
                else if (job.CreationDate < other.CreationDate)
                {
                    job.RequestCancel = true;
                }
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            logWindow = new LogWindow();
            AppStatus.Recipient = cfg.LoginName;

            bool loggedIn = !string.IsNullOrEmpty(cfg.Password) && Login(cfg.LoginName, cfg.Password, cfg.UseDentalCadCred, true);
            if (!loggedIn && new LoginWindow().ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            string jobDataDir = Path.Combine(Environment.ExpandEnvironmentVariables(cfg.JobDataDir), AppStatus.Recipient);
            int imported = new JobDataFileImportV10().ImportOldData(AppStatus.Recipient, jobDataDir);
            AddLogMessage(imported + " jobs imported from " + jobDataDir);

            MainWindow = logWindow;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            logWindow.IsVisibleChanged += (sender, args) =>
            {
                if (!logWindow.IsVisible)
                {
                    Shutdown();
                }
            };
            logWindow.Show();
        }
    }
}
