/*
 * Maps one alert record: a numeric SAT id and level, plus the point, dates, coordinates and risk,
 * all kept as strings.
 */
using Newtonsoft.Json;

namespace IxleTec.DTO.Solicitud;

public class SolicitudAlerta
{

    [JsonProperty("id_sat")]
    public int IdSat { get; set; }

    [JsonProperty("nivel")]
    public int Nivel { get; set; }

    [JsonProperty("punto")]
    public string Punto { get; set; } = string.Empty;

    [JsonProperty("fecha_on")]
    public string FechaOn { get; set; } = string.Empty;

    [JsonProperty("fecha_off")]
    public string FechaOff { get; set; } = string.Empty;

    /// <summary>
    /// Coordinates are typed as strings, so Newtonsoft stores either a JSON number or text here
    /// without numeric parsing.
    /// </summary>
    [JsonProperty("latitud")]
    public string Latitud { get; set; } = string.Empty;

    [JsonProperty("longitud")]
    public string Longitud { get; set; } = string.Empty;

    [JsonProperty("riesgo")]
    public string Riesgo { get; set; } = string.Empty;

}
