/*
 * Contract for logging in with a LoginDto and getting back an array of LoginInfoDto entries.
 */
using IxleTec.DTO.Login;
using System.Threading;
using Tallenix.DTO.Login;
using System.Threading.Tasks;

namespace Tallenix.Business.Login
{
    public interface ILoginProxy
    {
        Task<LoginInfoDto[]> LoginAsync(LoginDto loginDTO, CancellationToken cancellationToken = default);
    }
}
