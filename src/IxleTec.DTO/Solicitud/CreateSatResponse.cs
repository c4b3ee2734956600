/*
 * Maps an insert reply: the message object sits under key "0" and the new id under "idSAT".
 */
using Newtonsoft.Json;

namespace IxleTec.DTO.Solicitud;

public class CreateSatResponse
{
    [JsonProperty("0")]
    public CreateSatResponseMensaje Mensaje { get; set; }

    [JsonProperty("idSAT")]
    public string IdSAT { get; set; } = string.Empty;

}

public class CreateSatResponseMensaje
{
    [JsonProperty("msj")]
    public string Msj { get; set; } = string.Empty;
}
