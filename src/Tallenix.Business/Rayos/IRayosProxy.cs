/*
 * Contract for a client's Rayos query with a tws value, answered as a GeoJSON feature collection.
 */
using GeoJSON.Net.Feature;
using System.Threading;
using System.Threading.Tasks;

namespace Tallenix.Business.Rayos
{
    public interface IRayosProxy
    {
        Task<FeatureCollection> RayosAsync(int idCliente, string tws, CancellationToken cancellationToken = default);
    }
}
