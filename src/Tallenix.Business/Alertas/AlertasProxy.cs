/*
 * Builds bodies for three alert queries and posts each to the alert endpoint through the shared
 * base sender, which sends the body as JSON and parses the reply. All three use the same URL and
 * differ only in the request kind and the reply type: GeoJSON feature collections for the two map
 * queries and an alert array for the data query.
 */
using GeoJSON.Net.Feature;
using IxleTec.Business.Base;
using IxleTec.Business.Constants;
using IxleTec.DTO.Solicitud;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Tallenix.Business.Alertas
{
    public class AlertasProxy : BaseServices, IAlertasProxy
    {
        private const string SolicitudPuntosG = "PuntosG";
        private const string SolicitudPuntosM = "PuntosM";
        private const string SolicitudAlertas = "Alertas";

        public async Task<FeatureCollection> AlertasAsync(int idCliente, string tws, CancellationToken cancellationToken = default)
        {
            var request = new SolicitudInformacion() { Solicitud = SolicitudPuntosG, IdCliente = idCliente.ToString(), Tws = tws };
            return await SendRequestAsync<FeatureCollection>(Constants.AlertaURL, request, HttpMethod.Post, cancellationToken);
        }

        public async Task<FeatureCollection> AlertaSatAsync(int idCliente, string idSat, CancellationToken cancellationToken = default)
        {
            // Unlike the other two methods, this body is an anonymous object with properties Info,
            // IdCliente and IdTws, so its JSON field names differ from those of the request DTO.
            var request = new { Info = SolicitudPuntosM, IdCliente = idCliente.ToString(), IdTws = idSat };
            return await SendRequestAsync<FeatureCollection>(Constants.AlertaURL, request, HttpMethod.Post, cancellationToken);
        }

        public async Task<SolicitudAlerta[]> AlertasDataAsync(int idCliente, string tws, CancellationToken cancellationToken = default)
        {
            var request = new SolicitudInformacion() { Solicitud = SolicitudAlertas, IdCliente = idCliente.ToString(), Tws = tws };
            return await SendRequestAsync<SolicitudAlerta[]>(Constants.AlertaURL, request, HttpMethod.Post, cancellationToken);
        }
    }
}
