/*
 * Contract for fetching a client's color entries as an InfoColores array.
 */
using IxleTec.DTO.Solicitud;
using System.Threading;
using System.Threading.Tasks;

namespace Tallenix.Business.Colores
{
    public interface IColoresProxy
    {
        Task<InfoColores[]> ColoresAsync(int idCliente, CancellationToken cancellationToken = default);
    }
}
