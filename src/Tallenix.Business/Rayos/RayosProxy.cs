/*
 * Posts a request of kind "LINET" with the client id and tws to the alert endpoint and returns the
 * reply as a GeoJSON feature collection. The client id is sent as text, so 42 goes out as "42".
 */
using GeoJSON.Net.Feature;
using IxleTec.Business.Base;
using IxleTec.Business.Constants;
using IxleTec.DTO.Solicitud;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Tallenix.Business.Rayos
{
    public class RayosProxy : BaseServices, IRayosProxy
    {
        private const string SolicitudLinet = "LINET";
        public async Task<FeatureCollection> RayosAsync(int idCliente, string tws, CancellationToken cancellationToken = default)
        {
            var request = new SolicitudInformacion() { Solicitud = SolicitudLinet, IdCliente = idCliente.ToString(), Tws = tws };
            return await SendRequestAsync<FeatureCollection>(Constants.AlertaURL, request, HttpMethod.Post, cancellationToken);
        }
    }
}
