// Stand-in for the alert service (sign-in and all data): a small server that answers the app's
// proxies from its own data (data.json), kept in memory, with the levels computed from the strikes.
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using IxleTec.Server;

AlertServer.Create(args).Run();

namespace IxleTec.Server
{
    public static class AlertServer
    {
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var app = builder.Build();
            var datos = Datos.Load(Path.Combine(AppContext.BaseDirectory, "data.json"));

            app.MapPost("/loginAPP/", async (HttpRequest request) =>
            {
                var body = await ReadBody(request);
                lock (datos)
                {
                    return Results.Json(datos.Login(Text(body, "user"), Text(body, "pwd")));
                }
            });

            app.MapPost("/ApiAPP/", async (HttpRequest request) =>
            {
                var body = await ReadBody(request);
                lock (datos)
                {
                    // AlertaSatAsync names its fields Info, IdCliente and IdTws; the rest send solicitud.
                    if (Text(body, "Info") == "PuntosM")
                    {
                        var cliente = datos.Cliente(Text(body, "IdCliente"));
                        return Results.Json(datos.Puntos(cliente.Sats.Where(s => s.Id.ToString(CultureInfo.InvariantCulture) == Text(body, "IdTws"))));
                    }

                    var c = datos.Cliente(Text(body, "idCliente"));
                    var sats = c.Sats.Where(s => Text(body, "tws") == "" || s.Segmento == Text(body, "tws")).ToList();
                    return Text(body, "solicitud") switch
                    {
                        "Colores" => Results.Json(new[] { new { colores = c.Colores } }),
                        "PuntosG" => Results.Json(datos.Puntos(sats)),
                        "LINET" => Results.Json(datos.RayosCerca(sats)),
                        "Alertas" => Results.Json(sats.Select(datos.Alerta)),
                        "shpCliente" => Results.Json(Coleccion(c.Shapes)),
                        "RayosFormas" => Results.Json(Coleccion(c.RayosFormas)),
                        "insertSAT" => Results.Json(datos.Crear(c, Text(body, "SAT"), Text(body, "lat"), Text(body, "lon"))),
                        "UPDSAT" => Results.Json(datos.Mover(c, Text(body, "idSAT"), Text(body, "lat"), Text(body, "lon"))),
                        _ => Results.BadRequest(new { msj = "Solicitud desconocida" })
                    };
                }
            });

            app.MapDelete("/ApiAPP/{idSAT}", (string idSAT) =>
            {
                lock (datos)
                {
                    return Results.Json(datos.Borrar(idSAT));
                }
            });

            return app;
        }

        private static async Task<JsonObject> ReadBody(HttpRequest request) =>
            await JsonNode.ParseAsync(request.Body) as JsonObject ?? [];

        private static string Text(JsonObject body, string name) => body[name]?.ToString().Trim() ?? string.Empty;

        private static JsonObject Coleccion(IEnumerable<JsonNode> features) => new()
        {
            ["type"] = "FeatureCollection",
            ["features"] = new JsonArray([.. features.Select(f => f.DeepClone())])
        };

        private sealed class Datos
        {
            public int MinutosAlerta { get; set; }
            public string[] Riesgos { get; set; } = [];
            public List<Rayo> Rayos { get; set; } = [];
            public List<Cliente> Clientes { get; set; } = [];

            public static Datos Load(string path) =>
                JsonSerializer.Deserialize<Datos>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

            public Cliente Cliente(string id) =>
                Clientes.FirstOrDefault(c => c.Id.ToString(CultureInfo.InvariantCulture) == id) ?? new Cliente();

            public object[] Login(string user, string pwd)
            {
                var (cliente, usuario) = Clientes.SelectMany(c => c.Usuarios.Select(u => (c, u)))
                    .FirstOrDefault(x => x.u.User == user && x.u.Pwd == pwd);
                if (usuario == null)
                {
                    return [new { valido = "NO" }];
                }

                return
                [
                    new { valido = "SI" },
                    new
                    {
                        id_cliente = cliente.Id,
                        ctd_tws = usuario.CtdTws,
                        id_sat = usuario.IdSat,
                        zoom = usuario.Zoom,
                        lat = usuario.Lat,
                        lon = usuario.Lon,
                        tipo = usuario.Tipo,
                        shapes = usuario.Shapes,
                        tws = usuario.Tws,
                        valido = ""
                    }
                ];
            }

            /// <summary>
            /// 3 within raoc of the nearest strike, 2 within rma, 1 within rca, else 0 with no strike.
            /// </summary>
            public (int Nivel, Rayo? Rayo) Nivel(Sat sat)
            {
                var cercano = Rayos.MinBy(r => Km(sat.Lat, sat.Lon, r.Lat, r.Lon));
                var km = cercano == null ? double.MaxValue : Km(sat.Lat, sat.Lon, cercano.Lat, cercano.Lon);
                var nivel = km <= sat.Raoc ? 3 : km <= sat.Rma ? 2 : km <= sat.Rca ? 1 : 0;
                return (nivel, nivel == 0 ? null : cercano);
            }

            public JsonObject Puntos(IEnumerable<Sat> sats) => Coleccion(sats.Select(sat =>
            {
                var (nivel, rayo) = Nivel(sat);
                var propiedades = new JsonObject
                {
                    ["TWS"] = sat.Nombre,
                    ["id_sat"] = sat.Id,
                    ["nivel"] = nivel,
                    ["raoc"] = sat.Raoc,
                    ["rma"] = sat.Rma,
                    ["rca"] = sat.Rca,
                    ["latitud"] = sat.Lat,
                    ["longitud"] = sat.Lon
                };
                if (rayo != null)
                {
                    propiedades["fecha"] = rayo.Fecha;
                }
                return Feature(sat.Lat, sat.Lon, propiedades);
            }));

            public JsonObject RayosCerca(List<Sat> sats) => Coleccion(Rayos
                .Where(r => sats.Any(s => Km(s.Lat, s.Lon, r.Lat, r.Lon) <= s.Rca))
                .Select(r => Feature(r.Lat, r.Lon, new JsonObject { ["fecha"] = r.Fecha })));

            public object Alerta(Sat sat)
            {
                var (nivel, rayo) = Nivel(sat);
                return new
                {
                    id_sat = sat.Id,
                    nivel,
                    punto = sat.Nombre,
                    fecha_on = rayo?.Fecha ?? string.Empty,
                    fecha_off = FechaOff(rayo),
                    latitud = Invariant(sat.Lat),
                    longitud = Invariant(sat.Lon),
                    riesgo = Riesgos[nivel]
                };
            }

            public object Crear(Cliente cliente, string nombre, string lat, string lon)
            {
                if (nombre == "" || !TryPosition(lat, lon, out var latitud, out var longitud))
                {
                    return new Dictionary<string, object> { ["0"] = new { msj = "Faltan datos para crear el SAT" }, ["idSAT"] = "" };
                }

                var sat = new Sat
                {
                    Id = Clientes.SelectMany(c => c.Sats).Select(s => s.Id).DefaultIfEmpty(0).Max() + 1,
                    Nombre = nombre,
                    Lat = latitud,
                    Lon = longitud,
                    Raoc = cliente.Raoc,
                    Rma = cliente.Rma,
                    Rca = cliente.Rca
                };
                cliente.Sats.Add(sat);
                return new Dictionary<string, object> { ["0"] = new { msj = "SAT creado" }, ["idSAT"] = Invariant(sat.Id) };
            }

            public object[] Mover(Cliente cliente, string idSat, string lat, string lon)
            {
                var sat = cliente.Sats.FirstOrDefault(s => Invariant(s.Id) == idSat);
                if (sat == null || !TryPosition(lat, lon, out var latitud, out var longitud))
                {
                    return [];
                }

                sat.Lat = latitud;
                sat.Lon = longitud;
                return [Informacion(sat)];
            }

            public object[] Borrar(string idSat)
            {
                var cliente = Clientes.FirstOrDefault(c => c.Sats.Any(s => Invariant(s.Id) == idSat));
                if (cliente == null)
                {
                    return [];
                }

                cliente.Sats.RemoveAll(s => Invariant(s.Id) == idSat);
                return [.. cliente.Sats.Select(Informacion)];
            }

            private object Informacion(Sat sat)
            {
                var (nivel, rayo) = Nivel(sat);
                return new { nivel, sat = sat.Nombre, fecha_on = rayo?.Fecha ?? string.Empty, fecha_off = FechaOff(rayo) };
            }

            private string FechaOff(Rayo? rayo) => rayo == null ? string.Empty :
                DateTime.ParseExact(rayo.Fecha, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    .AddMinutes(MinutosAlerta).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private sealed class Cliente
        {
            public int Id { get; set; }
            public string Colores { get; set; } = string.Empty;
            public double Raoc { get; set; }
            public double Rma { get; set; }
            public double Rca { get; set; }
            public List<Usuario> Usuarios { get; set; } = [];
            public List<Sat> Sats { get; set; } = [];
            public List<JsonNode> Shapes { get; set; } = [];
            public List<JsonNode> RayosFormas { get; set; } = [];
        }

        private sealed class Usuario
        {
            public string User { get; set; } = string.Empty;
            public string Pwd { get; set; } = string.Empty;
            public string Tipo { get; set; } = string.Empty;
            public int CtdTws { get; set; }
            public int IdSat { get; set; }
            public int Zoom { get; set; }
            public string Lat { get; set; } = string.Empty;
            public string Lon { get; set; } = string.Empty;
            public string Shapes { get; set; } = string.Empty;
            public string Tws { get; set; } = string.Empty;
        }

        private sealed class Sat
        {
            public int Id { get; set; }
            public string Nombre { get; set; } = string.Empty;
            public string Segmento { get; set; } = string.Empty;
            public double Lat { get; set; }
            public double Lon { get; set; }
            public double Raoc { get; set; }
            public double Rma { get; set; }
            public double Rca { get; set; }
        }

        private sealed class Rayo
        {
            public double Lat { get; set; }
            public double Lon { get; set; }
            public string Fecha { get; set; } = string.Empty;
        }

        private static JsonObject Feature(double lat, double lon, JsonObject propiedades) => new()
        {
            ["type"] = "Feature",
            ["geometry"] = new JsonObject { ["type"] = "Point", ["coordinates"] = new JsonArray(lon, lat) },
            ["properties"] = propiedades
        };

        /// <summary>
        /// Great-circle distance in kilometres.
        /// </summary>
        private static double Km(double lat1, double lon1, double lat2, double lon2)
        {
            static double Rad(double grados) => grados * Math.PI / 180;
            var h = Math.Pow(Math.Sin(Rad(lat2 - lat1) / 2), 2)
                + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Pow(Math.Sin(Rad(lon2 - lon1) / 2), 2);
            return 2 * 6371 * Math.Asin(Math.Sqrt(h));
        }

        private static string Invariant(double value) => value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// A position on the globe: latitude within 90 degrees, longitude within 180.
        /// </summary>
        private static bool TryPosition(string lat, string lon, out double latitud, out double longitud) =>
            double.TryParse(lat, NumberStyles.Float, CultureInfo.InvariantCulture, out latitud)
            & double.TryParse(lon, NumberStyles.Float, CultureInfo.InvariantCulture, out longitud)
            && Math.Abs(latitud) <= 90 && Math.Abs(longitud) <= 180;
    }
}
