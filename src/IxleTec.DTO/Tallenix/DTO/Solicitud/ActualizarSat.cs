/*
 * Update request that reuses the shared request base and names an existing SAT by its id string.
 */
using Newtonsoft.Json;
using IxleTec.DTO.Solicitud;

namespace Tallenix.DTO.Solicitud;

public class ActualizarSat: SolicitudInformacion
{
    [JsonProperty("lat")]
    public string Lat { get; set; } = string.Empty;

    [JsonProperty("lon")]
    public string Lon { get; set; } = string.Empty;

    [JsonProperty("idSAT")]
    public string IdSAT { get; set; } = string.Empty;

    public ActualizarSat()
    {
        // Sets the operation name sent as "solicitud".
        Solicitud = "UPDSAT";
    }

}
