/*
 * Wraps update entries under "Informacion"; the array stays null if the key is absent.
 */
using Newtonsoft.Json;

namespace IxleTec.DTO.Solicitud;

public class ActualizarSatResponse
{
    [JsonProperty("Informacion")]
    public ActualizarSatInformacion[] Informacion { get; set; }
}
