/*
 * Carries login credentials as JSON keys "user" and "pwd", and both must be set.
 */
using Newtonsoft.Json;

namespace IxleTec.DTO.Login;

public class LoginDto
{
    [JsonProperty("user")]
    public required string User { get; set; }
    
    [JsonProperty("pwd")]
    public required string Password { get; set; }
}
