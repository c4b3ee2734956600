/*
 * Base request fields shared by request types; each shown subclass sets Solicitud in its
 * constructor to pick the operation.
 */
using Newtonsoft.Json;

namespace IxleTec.DTO.Solicitud;

public class SolicitudInformacion
{
    [JsonProperty("solicitud")]
    public string Solicitud { get; set; } = string.Empty;

    [JsonProperty("idCliente")]
    public string IdCliente { get; set; } = string.Empty;

    [JsonProperty("tws")]
    public string Tws { get; set; } = string.Empty;

}
