/*
 * Maps one login result record: client id, tws count, SAT id, zoom, coordinates, type, shapes,
 * validity and a tws string.
 */
using Newtonsoft.Json;

namespace Tallenix.DTO.Login;
public class LoginInfoDto
{
    [JsonProperty("id_cliente")]
    public int IdCliente { get; set; }

    [JsonProperty("ctd_tws")]
    public int CtdTws { get; set; }

    [JsonProperty("id_sat")]
    public int IdSat { get; set; }

    [JsonProperty("zoom")]
    public int Zoom { get; set; }

    [JsonProperty("lat")]
    public string Lat { get; set; } = string.Empty;

    [JsonProperty("lon")]
    public string Lon { get; set; } = string.Empty;

    [JsonProperty("tipo")]
    public string Tipo { get; set; } = string.Empty;

    [JsonProperty("shapes")]
    public string Shapes { get; set; } = string.Empty;

    /// <summary>
    /// Validity is typed as a string rather than a bool, so its text is kept as sent.
    /// </summary>
    [JsonProperty("valido")]
    public string Valido { get; set; } = string.Empty;

    [JsonProperty("tws")]
    public string Tws { get; set; } = string.Empty;

}
