/*
 * Contract for two per-client GeoJSON queries, shapes and Rayos, each needing only the client id
 * and an optional token.
 */
using GeoJSON.Net.Feature;
using System.Threading;
using System.Threading.Tasks;

namespace Tallenix.Business.Shapes
{
    public interface IShapesProxy
    {
        Task<FeatureCollection> RayosAsync(int idCliente, CancellationToken cancellationToken = default);
        Task<FeatureCollection> ShapesAsync(int idCliente, CancellationToken cancellationToken = default);
    }
}
