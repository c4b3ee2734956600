/*
 * Holds fixed text keys and the two service URLs; each key property returns its own name as text,
 * while LoginURL and AlertaURL are built on ServerURL.
 */
namespace IxleTec.Business.Constants
{
    public static class Constants
    {
        public static string User
        {
            get => "User";
        }

        public static string Password
        {
            get => "Password";
        }

        public static string IdCliente
        {
            get => "IdCliente";
        }

        public static string SATMovil
        {
            get => "SATMovil";
        }

        /// <summary>
        /// Root of the alert service; the environment variable IXLETEC_SERVER_URL points it elsewhere.
        /// </summary>
        private static string ServerURL => System.Environment.GetEnvironmentVariable("IXLETEC_SERVER_URL") ?? "https://data.alerts.example/";

        /// <summary>
        /// ServerURL is read from the environment on every access, so both URLs follow a variable
        /// changed while running. The suffix is appended as is, so the root needs a trailing slash:
        /// a root ending in /api would give one ending in /apiApiAPP/.
        /// </summary>
        public static string LoginURL
        {
            get => ServerURL + "loginAPP/";
        }

        public static string AlertaURL
        {
            get => ServerURL + "ApiAPP/";
        }

        public static string FilterShapes
        {
            get => "FilterShapes";
        }

        public static string FilterShapesThunder
        {
            get => "FilterShapesThunder";
        }

        public static string FilterThunder
        {
            get => "FilterThunder";
        }

        public static string FilterShowShapes
        {
            get => "FilterShowShapes";
        }

        public static string IdTWS
        {
            get => "IdTWS";
        }

        public static string CantidadTWS
        {
            get => "CantidadTWS";
        }

        public static string MapType
        {
            get => "MapType";
        }

        public static string FirstRun
        {
            get => "FirstRun";
        }

        public static string Channel
        {
            get => "Channel";
        }

    }
}
