// Stand-in for Plugin.Firebase: push messaging keeps the topics the app subscribes to and delivers
// the notifications the phone stand-in hands it; crash reports keep the exceptions recorded.
using Plugin.Firebase.CloudMessaging.EventArgs;

namespace Plugin.Firebase.CloudMessaging.EventArgs
{
    public class FirebaseNotification
    {
        public string? Title { get; init; }
        public string? Body { get; init; }
    }

    public class NotificationReceivedEventArgs(FirebaseNotification notification) : System.EventArgs
    {
        public FirebaseNotification Notification { get; } = notification;
    }
}

namespace Plugin.Firebase.CloudMessaging
{
    public static class CrossFirebaseCloudMessaging
    {
        public static FirebaseCloudMessaging Current { get; } = new();
    }

    public class FirebaseCloudMessaging
    {
        private readonly HashSet<string> _topics = [];

        public event EventHandler<NotificationReceivedEventArgs>? NotificationReceived;

        /// <summary>
        /// The topics subscribed to now, in order.
        /// </summary>
        public IReadOnlyList<string> Topics
        {
            get
            {
                lock (_topics)
                {
                    return [.. _topics.Order()];
                }
            }
        }

        public Task CheckIfValidAsync() => Task.CompletedTask;

        public Task SubscribeToTopicAsync(string topic)
        {
            lock (_topics)
            {
                // Subscribing only records the topic in memory, whereas the plugin registers it
                // with Firebase Cloud Messaging.
                _topics.Add(topic);
            }
            return Task.CompletedTask;
        }

        public Task UnsubscribeFromTopicAsync(string topic)
        {
            lock (_topics)
            {
                _topics.Remove(topic);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// A push message arrives on the device.
        /// </summary>
        public void Deliver(string? title, string? body) =>
            NotificationReceived?.Invoke(this, new NotificationReceivedEventArgs(new FirebaseNotification { Title = title, Body = body }));
    }
}

namespace Plugin.Firebase.Crashlytics
{
    public static class CrossFirebaseCrashlytics
    {
        public static FirebaseCrashlytics Current { get; } = new();
    }

    public class FirebaseCrashlytics
    {
        private readonly List<Exception> _recorded = [];

        public IReadOnlyList<Exception> Recorded
        {
            get
            {
                lock (_recorded)
                {
                    return [.. _recorded];
                }
            }
        }

        public void RecordException(Exception exception)
        {
            lock (_recorded)
            {
                // The exception is only kept in memory, whereas Crashlytics sends it as a
                // non-fatal report.
                _recorded.Add(exception);
            }
        }
    }
}
