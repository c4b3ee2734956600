/*
 * Maps a numeric level to a color by taking that position from a comma-separated list of color
 * strings. If no list covers the level, it falls back to green. Named properties give shortcuts to
 * the standard MAUI colors.
 */
using Microsoft.Maui.Graphics;
using IxleTec.DTO.Solicitud;

namespace IxleTec.Code
{
    public static class ColoresUtility
    {
        public static Color ObtenerColor(InfoColores[] infoColores, string nivel)
        {
            // int.Parse throws on text that is not an integer, before any list is searched.
            return ObtenerColor(infoColores, int.Parse(nivel));
        }

        public static Color ObtenerColor(InfoColores[] infoColores, int nivel)
        {
            foreach (InfoColores info in infoColores)
            {
                string[] colores = info.Colores.Split(',');

                // The first entry long enough for the level wins. For example, level 2 over
                // "#F00,#0F0,#00F" returns "#00F". Spaces after commas are not trimmed.
                if (nivel >= 0 && nivel < colores.Length && colores[nivel] != null)
                {
                    return Color.FromArgb(colores[nivel]);
                }
            }

            // Reached for an empty array or a level that no entry covers.
            return ColoresUtility.Green;
        }

        public static Color Blue { get => Colors.Blue; }
        public static Color Gray { get => Colors.Gray; }
        public static Color Green { get => Colors.Green; }
        public static Color Orange { get => Colors.Orange; }
        public static Color Yellow { get => Colors.Yellow; }
        public static Color Red { get => Colors.Red; }
        public static Color Purple { get => Colors.Purple; }
        public static Color Black { get => Colors.Black; }
        public static Color White { get => Colors.White; }
    }
}
