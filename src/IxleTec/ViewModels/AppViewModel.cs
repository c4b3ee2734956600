/*
 * Exposes sign-in state, app version and stored user name for binding. A MyAutenticar message
 * copies the flag from Common, and LogOff signs out through Common and returns to the main page.
 * Each change raises notifications for the flag, its inverse and the user name together, because
 * all three move as one.
 */
using CommunityToolkit.Mvvm.Messaging;
using IxleTec.Business.Constants;
using IxleTec.Code;

namespace IxleTec.ViewModels;

public class AppViewModel : BaseViewModel
{
    private bool _IsAuthenticated;

    public AppViewModel()
    {
        WeakReferenceMessenger.Default.Register<MyAutenticar>(this, (r, m) =>
        {
            IsAuthenticated = Common.IsAuthenticated;
            OnPropertyChangedApp();
        });
    }

    public bool IsAuthenticated
    {
        get => _IsAuthenticated;
        set {
            _IsAuthenticated = value;
            OnPropertyChangedApp();
        }
    }

    public bool IsNotAuthenticated => !_IsAuthenticated;

    public string Version => VersionTracking.CurrentVersion;

    public string Usuario => Preferences.Get(Constants.User, string.Empty);

    public async Task LogOff()
    {
        Common.LogOff();
        OnPropertyChangedApp();
        // Popping the stack without animation first removes pushed pages before the absolute route
        // switches to the main page.
        await Shell.Current.Navigation.PopToRootAsync(false);
        await Shell.Current.GoToAsync($"//{nameof(Views.MainPage)}");
    }

    private void OnPropertyChangedApp()
    {
        OnPropertyChanged(nameof(IsAuthenticated));
        OnPropertyChanged(nameof(IsNotAuthenticated));
        OnPropertyChanged(nameof(Usuario));
    }
}
