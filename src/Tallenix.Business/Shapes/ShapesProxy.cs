/*
 * Posts one of two request kinds, "shpCliente" or "RayosFormas", with only the client id to the
 * alert endpoint, and returns the reply as a GeoJSON feature collection. Neither method sets a tws
 * value.
 */
using GeoJSON.Net.Feature;
using IxleTec.Business.Base;
using IxleTec.Business.Constants;
using IxleTec.DTO.Solicitud;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Tallenix.Business.Shapes
{
    public class ShapesProxy : BaseServices, IShapesProxy
    {
        private const string ShapesRequestType = "shpCliente";
        private const string RayosRequestType = "RayosFormas";

        public async Task<FeatureCollection> ShapesAsync(int idCliente, CancellationToken cancellationToken = default)
        {
            var request = new SolicitudInformacion() { Solicitud = ShapesRequestType, IdCliente = idCliente.ToString() };
            return await SendRequestAsync<FeatureCollection>(Constants.AlertaURL, request, HttpMethod.Post, cancellationToken);
        }

        /// <summary>
        /// Shares its name with RayosProxy.RayosAsync but sends the kind "RayosFormas" without a
        /// tws, so the two ask for different request kinds.
        /// </summary>
        public async Task<FeatureCollection> RayosAsync(int idCliente, CancellationToken cancellationToken = default)
        {
            var request = new SolicitudInformacion() { Solicitud = RayosRequestType, IdCliente = idCliente.ToString() };
            return await SendRequestAsync<FeatureCollection>(Constants.AlertaURL, request, HttpMethod.Post, cancellationToken);
        }
    }
}
