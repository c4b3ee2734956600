using IxleTec.Phone;

namespace IxleTec.Tests;

/// <summary>
/// The phone stand-in's device and main thread, installed once in this test process, for the rules
/// that need Essentials but no screen.
/// </summary>
internal static class DeviceInProcess
{
    private static readonly Lazy<MainLoop> Loop = new(() =>
    {
        Environment.SetEnvironmentVariable("IXLETEC_PHONE_DATA", Path.Combine(Path.GetTempPath(), $"ixletec-rules-{Guid.NewGuid():N}.json"));
        var loop = new MainLoop(_ => { });
        new IxleTec.Phone.Device(_ => { }).Install(loop);
        return loop;
    });

    public static void Install()
    {
        _ = Loop.Value;
        Preferences.Clear();
    }

    /// <summary>
    /// Runs the work on the phone's main thread, where the app's main-thread work runs inline.
    /// </summary>
    public static void OnMainThread(Action work) => Loop.Value.Invoke(() => { work(); return Task.CompletedTask; });
}
