/*
 * Holds the "colores" value as one raw string, which defaults to empty.
 */
using Newtonsoft.Json;

namespace IxleTec.DTO.Solicitud;

public class InfoColores
{
    [JsonProperty("colores")]
    public string Colores { get; set; } = string.Empty;
}
