/*
 * Contract for updating, creating and deleting SAT entries; update and delete both answer with an
 * ActualizarSatInformacion array, create with a single CreateSatResponse.
 */
using Tallenix.DTO.Solicitud;
using System.Threading;
using System.Threading.Tasks;
using IxleTec.DTO.Solicitud;

namespace Tallenix.Business.SAT
{
    public interface ISatProxy
    {
        Task<ActualizarSatInformacion[]> ActualizarAsync(ActualizarSat actualizarSAT, CancellationToken cancellationToken = default);
        Task<CreateSatResponse> CreateAsync(CreateSat createSAT, CancellationToken cancellationToken = default);
        Task<ActualizarSatInformacion[]> DeleteAsync(string idSAT, CancellationToken cancellationToken = default);
    }
}
