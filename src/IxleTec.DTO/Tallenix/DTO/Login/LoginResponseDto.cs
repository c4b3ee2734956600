/*
 * Wraps login records under "Values"; the array is null if the key is missing.
 */
using Newtonsoft.Json;

namespace Tallenix.DTO.Login;
public class LoginResponseDto
{
    [JsonProperty("Values")]
    public LoginInfoDto[] Values { get; set; }
}
