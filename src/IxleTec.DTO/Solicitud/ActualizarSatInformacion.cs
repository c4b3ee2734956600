/*
 * Holds one SAT update entry: a numeric level, the SAT text and on/off dates, all taken from JSON
 * keys.
 */
using Newtonsoft.Json;

namespace IxleTec.DTO.Solicitud;

public class ActualizarSatInformacion
{
    [JsonProperty("nivel")]
    public int Nivel { get; set; }

    [JsonProperty("sat")]
    public string Sat { get; set; } = string.Empty;

    /// <summary>
    /// The dates stay plain strings, and a missing key leaves them empty rather than null.
    /// </summary>
    [JsonProperty("fecha_on")]
    public string FechaOn { get; set; } = string.Empty;

    [JsonProperty("fecha_off")]
    public string FechaOff { get; set; } = string.Empty;

}
