/*
 * Keeps the signed-in session in device preferences and the secure store. Login saves the server
 * ids that IsAuthenticated later checks, and LogOff wipes them and writes back defaults. It also
 * reports exceptions to Crashlytics and converts channel lists to and from a pipe-delimited
 * string.
 */
using Microsoft.Maui.Storage;
using Plugin.Firebase.Crashlytics;
using Tallenix.Business.Login;
using Tallenix.DTO.Login;
using IxleTec.Business.Constants;
using IxleTec.DTO.Login;

namespace IxleTec.Code
{
    public static class Common
    {
        /// <summary>
        /// Numeric format with nine decimal places for latitude and longitude text.
        /// </summary>
        public const string FormatoLatLong = "0.000000000";

        // Propiedad pública
        public static bool IsAuthenticated
        {
            get
            {
                // Signed in only when user, password and both server ids are stored; -1 marks an
                // id as absent. The password is kept in the secure store, not in the preferences.
                string Username = Preferences.Get(Constants.User, string.Empty);
                // Waits synchronously on the async secure-store read, so the getter blocks until
                // it returns.
                string Password = SecureStorage.Default.GetAsync(Constants.Password).GetAwaiter().GetResult();
                int SatMovil = Preferences.Get(Constants.SATMovil, -1);
                int IdCliente = Preferences.Get(Constants.IdCliente, -1);

                if (!string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password) && SatMovil != -1 && IdCliente != -1)
                {
                    return true;
                }

                return false;
            }
        }

        public static async Task<LoginInfoDto> Login(string username, string password)
        {
            LoginProxy loginProxy = new();

            LoginInfoDto[] loginInfoDtos = await loginProxy.LoginAsync(new() { User = username, Password = password });

            if (loginInfoDtos != null)
            {
                // The response mixes rows: the first row with a non-empty Valido holds the status,
                // and only "SI", in any case, counts as success.
                LoginInfoDto login = loginInfoDtos.FirstOrDefault(x => !string.IsNullOrEmpty(x.Valido));

                if (login != null && login.Valido.Equals("SI", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The ids come from the first row with an empty Valido. IdSat is saved under
                    // the SATMovil key. The user name and password are not stored here.
                    LoginInfoDto info = loginInfoDtos.FirstOrDefault(x => string.IsNullOrEmpty(x.Valido));

                    if (info != null)
                    {
                        Preferences.Set(Constants.SATMovil, info.IdSat);
                        Preferences.Set(Constants.IdCliente, info.IdCliente);
                        return info;
                    }
                }
            }

            // Null covers a null response, a failed or missing status row, and a missing data row.
            return null;
        }

        public static void LogOff()
        {
            // Clear removes every preference. The defaults are then written back: -1 ids so
            // IsAuthenticated reports false, and the map filter flags are reset.
            Preferences.Clear();
            Preferences.Set(Constants.User, string.Empty);
            SecureStorage.Default.Remove(Constants.Password);
            Preferences.Set(Constants.IdCliente, -1);
            Preferences.Set(Constants.SATMovil, -1);
            Preferences.Set(Constants.IdTWS, string.Empty);
            Preferences.Set(Constants.FilterShowShapes, false);
            Preferences.Set(Constants.FilterShapes, true);
            Preferences.Set(Constants.FilterThunder, true);
            Preferences.Set(Constants.FilterShapesThunder, true);
        }

        public static void ErrorRegister(Exception exp)
        {
            // Any failure while reporting is swallowed, so error logging never throws to the
            // caller.
            try
            {
                if (exp == null)
                {
                    return;
                }

                CrossFirebaseCrashlytics.Current.RecordException(exp);
            }
            catch (Exception) { }
        }

        public static string ConvertChannels(List<string> channels)
        {
            if (channels == null || channels.Count == 0)
            {
                return string.Empty;
            }

            // Duplicates are dropped in first-seen order, so ["a","b","a"] becomes "a|b".
            return string.Join("|", channels.Distinct());
        }

        public static List<string> ConvertChannels(string channels)
        {
            if (string.IsNullOrWhiteSpace(channels))
            {
                return [];
            }

            // Empty segments and duplicates are dropped, so "a||b|a" gives ["a","b"].
            return [.. channels.Split('|', StringSplitOptions.RemoveEmptyEntries).Distinct()];
        }
    }
}
