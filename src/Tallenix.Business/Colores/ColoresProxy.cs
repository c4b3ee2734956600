/*
 * Asks the alert endpoint for a client's color list by posting only the kind "Colores" and the
 * client id as text, and returns the JSON reply parsed as an InfoColores array.
 */
using IxleTec.Business.Base;
using IxleTec.Business.Constants;
using IxleTec.DTO.Solicitud;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Tallenix.Business.Colores
{
    public class ColoresProxy : BaseServices, IColoresProxy
    {
        private const string SolicitudColores = "Colores";

        public async Task<InfoColores[]> ColoresAsync(int idCliente, CancellationToken cancellationToken = default)
        {
            
            var request = new SolicitudInformacion
            {
                Solicitud = SolicitudColores,
                IdCliente = idCliente.ToString()
            };

            return await SendRequestAsync<InfoColores[]>(Constants.AlertaURL, request, HttpMethod.Post, cancellationToken);
        }
    }
}
