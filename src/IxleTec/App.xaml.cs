/*
 * Sets up app-wide error logging, version tracking and the main window, and on start subscribes
 * the device to push messages and shows each received notification as an alert. Unhandled
 * exceptions, unobserved task faults, first-chance exceptions and failed push calls are all passed
 * to Code.Common.ErrorRegister.
 */
namespace IxleTec
{
    public partial class App : Application
    {
        /// <summary>
        /// Each thread has its own flag, so a report running on one thread does not stop exceptions
        /// on other threads from being logged at the same time.
        /// </summary>
        [ThreadStatic]
        private static bool reportando;

        public App()
        {
            InitializeComponent();

            // Records the current version and build so VersionTracking can later report the first
            // launch and earlier versions.
            Microsoft.Maui.ApplicationModel.VersionTracking.Track();

            // ExceptionObject is not always an Exception; in that case the as cast passes null.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => Code.Common.ErrorRegister(e.ExceptionObject as Exception);

            TaskScheduler.UnobservedTaskException += (sender, e) => Code.Common.ErrorRegister(e.Exception);

            // Fires for every thrown exception, including ones caught and handled later, so the
            // log also records errors that were recovered from. What the report itself throws is
            // not reported again, or the handler would call itself without end.
            AppDomain.CurrentDomain.FirstChanceException +=
                (sender, e) =>
                {
                    if (reportando)
                    {
                        return;
                    }
                    reportando = true;
                    try
                    {
                        Code.Common.ErrorRegister(e.Exception);
                    }
                    finally
                    {
                        reportando = false;
                    }
                };



        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            return new Window(new AppShell());
        }

        protected override void OnStart()
        {
            base.OnStart();

            try
            {
                // Neither push call is awaited, so the catch below only sees exceptions thrown
                // synchronously. Later failures are logged by the continuations.
                Plugin.Firebase.CloudMessaging.CrossFirebaseCloudMessaging.Current.CheckIfValidAsync()
                    .ContinueWith((task) =>
                    {
                        if (task.IsFaulted)
                        {
                            Code.Common.ErrorRegister(task.Exception);
                        }
                    });

                Plugin.Firebase.CloudMessaging.CrossFirebaseCloudMessaging.Current.SubscribeToTopicAsync("keraunos")
                    .ContinueWith((task) =>
                    {
                        if (task.IsFaulted)
                        {
                            Code.Common.ErrorRegister(task.Exception);
                        }
                    });

                Plugin.Firebase.CloudMessaging.CrossFirebaseCloudMessaging.Current
                    .NotificationReceived += (s, p) =>
                    {
                        // Title and body may be null, so fixed fallbacks keep the alert from
                        // showing empty text.
                        DisplayAlertAsync(p.Notification.Title ?? "Notification", p.Notification.Body ?? "No message body");
                    };
            }
            catch (Exception ex)
            {
                Code.Common.ErrorRegister(ex);
                Console.WriteLine("Error initializing Firebase Push Notifications: " + ex.Message);
            }
        }

        private static void DisplayAlertAsync(string title, string message)
        {
            // The alert is posted to the main thread, and the page is looked up only when the
            // callback runs.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                var mainPage = Current?.Windows.FirstOrDefault()?.Page;
                if (mainPage != null)
                {
                    await mainPage.DisplayAlert(title, message, "OK");
                }
                else
                {
                    // This throw happens inside the posted callback on the main thread, not in the
                    // caller, which has already returned.
                    throw new InvalidOperationException("MainPage is not available.");
                }
            });
        }
    }
}
