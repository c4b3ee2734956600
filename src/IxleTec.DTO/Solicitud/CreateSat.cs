/*
 * Request body that adds coordinates and SAT text to the shared request fields.
 */
using Newtonsoft.Json;

namespace IxleTec.DTO.Solicitud;

public class CreateSat : SolicitudInformacion
{
    [JsonProperty("lat")]
    public string Lat { get; set; } = string.Empty;

    [JsonProperty("lon")]
    public string Lon { get; set; } = string.Empty;

    [JsonProperty("SAT")]
    public string Sat { get; set; } = string.Empty;

    public CreateSat()
    {
        // Presets the request kind, so the serialized JSON carries "solicitud":"insertSAT".
        Solicitud = "insertSAT";
    }
}
