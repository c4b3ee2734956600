/*
 * Sends SAT changes to the alert endpoint: create and update post their DTOs as JSON bodies, while
 * delete sends no body and puts the id in the URL instead. All three go through the shared base
 * sender, so a non-success status throws the service exception.
 */
using Tallenix.DTO.Solicitud;
using IxleTec.Business.Constants;
using IxleTec.DTO.Solicitud;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Tallenix.Business.SAT
{
    public class SatProxy : IxleTec.Business.Base.BaseServices, ISatProxy
    {
        public async Task<CreateSatResponse> CreateAsync(CreateSat createSAT, CancellationToken cancellationToken = default)
        {
            var path = Constants.AlertaURL;
            return await SendRequestAsync<CreateSatResponse>(path, createSAT, HttpMethod.Post, cancellationToken);
        }

        public async Task<ActualizarSatInformacion[]> ActualizarAsync(ActualizarSat actualizarSAT, CancellationToken cancellationToken = default)
        {
            var path = Constants.AlertaURL;
            return await SendRequestAsync<ActualizarSatInformacion[]>(path, actualizarSAT, HttpMethod.Post, cancellationToken);
        }

        public async Task<ActualizarSatInformacion[]> DeleteAsync(string idSAT, CancellationToken cancellationToken = default)
        {
            // The id is appended as is, with no separator added, so id 7 targets AlertaURL
            // followed directly by 7.
            var path = Constants.AlertaURL + idSAT;
            return await SendRequestAsync<ActualizarSatInformacion[]>(path, null, HttpMethod.Delete, cancellationToken);
        }
    }
}
