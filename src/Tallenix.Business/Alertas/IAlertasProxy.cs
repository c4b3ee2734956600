/*
 * Contract for three alert queries, each taking a client id and an optional token; in the shown
 * implementation a default token gets the base sender's two-minute limit.
 */
using GeoJSON.Net.Feature;
using System.Threading;
using System.Threading.Tasks;
using IxleTec.DTO.Solicitud;

namespace Tallenix.Business.Alertas
{
    public interface IAlertasProxy
    {
        Task<FeatureCollection> AlertasAsync(int idCliente, string tws, CancellationToken cancellationToken = default);
        Task<FeatureCollection> AlertaSatAsync(int idCliente, string idSat, CancellationToken cancellationToken = default);
        Task<SolicitudAlerta[]> AlertasDataAsync(int idCliente, string tws, CancellationToken cancellationToken = default);
    }
}
