/*
 * Posts the login DTO as JSON to LoginURL rather than the alert endpoint and returns the reply
 * parsed as a LoginInfoDto array; a non-success status throws the shared service exception.
 */
using Tallenix.DTO.Login;
using IxleTec.Business.Base;
using IxleTec.Business.Constants;
using IxleTec.DTO.Login;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Tallenix.Business.Login
{
    public class LoginProxy : BaseServices, ILoginProxy
    {
        public async Task<LoginInfoDto[]> LoginAsync(LoginDto loginDTO, CancellationToken cancellationToken = default)
        {
            return await SendRequestAsync<LoginInfoDto[]>(Constants.LoginURL, loginDTO, method: HttpMethod.Post, cancellationToken);
        }

    }
}
