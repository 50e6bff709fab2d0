using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DravoRio.App.Servicios;

/// <summary>
/// Lo que la tienda publica de una build: la version, su fecha, su ficha, las novedades por idioma
/// y los paquetes o instaladores que ofrece.
/// </summary>
public sealed record VersionPublicada(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("publicada")] DateOnly? Publicada,
    [property: JsonPropertyName("ficha")] string Ficha,
    [property: JsonPropertyName("novedades")] Dictionary<string, List<string>>? Novedades,
    [property: JsonPropertyName("paquetes")] IReadOnlyList<PaquetePublicado> Paquetes);

/// <summary>Un archivo del mercado con lo que la pagina pide para bajarlo y comprobarlo.</summary>
public sealed record PaquetePublicado(
    [property: JsonPropertyName("so")] string So,
    [property: JsonPropertyName("arq")] string Arquitectura,
    [property: JsonPropertyName("formato")] string Formato,
    [property: JsonPropertyName("archivo")] string Archivo,
    [property: JsonPropertyName("bytes")] long Bytes,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("url")] string Url);

/// <summary>En que quedo la comprobacion: al dia, hay una nueva, o no se pudo saber.</summary>
public enum EstadoDeLaComprobacion { AlDia, HayVersionNueva, NoSePudo }

/// <summary>
/// Resultado de mirar el mercado en busca de una build mas nueva.
/// </summary>
public readonly record struct Comprobacion(
    EstadoDeLaComprobacion Estado,
    VersionPublicada? VersionPublicada = null,
    string? Problema = null);

/// <summary>
/// Le pregunta a la tienda de DravoRio que se puede bajar hoy. La respuesta dice, por sistema y
/// arquitectura, que paquete sigue vigente: no se copian versiones a la mano.
/// </summary>
public sealed class BuscadorDeActualizaciones
{
    /// <summary>De donde sale la informacion de la build mas nueva.</summary>
    public const string DireccionPorOmision = "https://updates.example/api/version/DRAVORIO";

    private readonly HttpClient _cliente;
    private readonly string _direccion;

    public BuscadorDeActualizaciones(HttpClient cliente, string? direccion = null)
    {
        _cliente = cliente ?? throw new ArgumentNullException(nameof(cliente));
        _direccion = direccion ?? DireccionPorOmision;
    }

    /// <summary>Cliente de uso normal: un tiempo de espera corto y un agente identificable.</summary>
    public static HttpClient ClientePorOmision()
    {
        // Twelve seconds bounds the whole request, so an unreachable store is reported as NoSePudo
        // instead of hanging the manual check.
        var cliente = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        cliente.DefaultRequestHeaders.UserAgent.ParseAdd("DravoRio");
        return cliente;
    }

    /// <summary>
    /// Pregunta por la build publicada y dice si es mas nueva que la instalada. Nunca lanza: sin
    /// conexion o sin respuesta devuelve NoSePudo, para que el buscar actualizaciones a mano pueda
    /// avisar sin crashear.
    /// </summary>
    public async Task<Comprobacion> ComprobarAsync(string versionInstalada, CancellationToken ct = default)
    {
        try
        {
            // A non-success status throws HttpRequestException and malformed JSON throws
            // JsonException; both end up in the catch below.
            var publicada = await _cliente.GetFromJsonAsync<VersionPublicada>(_direccion, ct)
                .ConfigureAwait(false);
            if (publicada is null || string.IsNullOrWhiteSpace(publicada.Version))
            {
                return new Comprobacion(EstadoDeLaComprobacion.NoSePudo, Problema: "respuesta vacia");
            }

            return EsMasNueva(publicada.Version, versionInstalada)
                ? new Comprobacion(EstadoDeLaComprobacion.HayVersionNueva, publicada)
                : new Comprobacion(EstadoDeLaComprobacion.AlDia, publicada);
        }
        catch (Exception ex) when (ex is HttpRequestException
            or TaskCanceledException
            or System.Text.Json.JsonException
            or UriFormatException
            or InvalidOperationException)
        {
            return new Comprobacion(EstadoDeLaComprobacion.NoSePudo, Problema: Motivo(ex));
        }
    }

    /// <summary>True si la publicada es de una version posterior a la instalada. Si alguna no se
    /// entiende como numero, no se considera nueva: ante la duda no se molesta a nadie.</summary>
    public static bool EsMasNueva(string publicada, string instalada)
    {
        // Anything after the first '-' or '+' is dropped before parsing, so "2.4.1-beta+7"
        // compares as "2.4.1"; a prerelease therefore counts the same as its final release.
        static string SoloNumeros(string texto) => texto.Split(['-', '+'])[0].Trim();

        // Both sides must parse, or the answer is false; e.g. "2.4" against "2.4.0" is false too,
        // because Version treats the missing build part as lower than zero.
        return Version.TryParse(SoloNumeros(publicada), out var nueva)
            && Version.TryParse(SoloNumeros(instalada), out var actual)
            && nueva > actual;
    }

    /// <summary>
    /// De las novedades que entrega la tienda, las de este idioma; si no estan, las de cualquiera,
    /// para que el aviso de actualizacion no llegue en blanco.
    /// </summary>
    public static IReadOnlyList<string> NovedadesDe(VersionPublicada? publicada, string idioma)
    {
        var novedades = publicada?.Novedades;
        if (novedades is null || novedades.Count == 0)
        {
            return Array.Empty<string>();
        }

        // An empty list for this language counts as missing, so the fallback takes the first
        // non-empty list in whatever order the dictionary yields.
        return novedades.TryGetValue(idioma, out var lista) && lista.Count > 0
            ? lista
            : novedades.Values.FirstOrDefault(l => l.Count > 0) ?? (IReadOnlyList<string>)Array.Empty<string>();
    }

    /// <summary>
    /// El paquete de la build publicada que corresponde a este sistema y a su procesador; en Windows
    /// se prefiere el instalador cuando lo hay y si no el portable.
    /// </summary>
    public static PaquetePublicado? PaqueteParaEsteEquipo(VersionPublicada? publicada)
    {
        var paquetes = publicada?.Paquetes;
        if (paquetes is null || paquetes.Count == 0)
        {
            return null;
        }

        // Any system that is not Windows, macOS or Android is treated as Linux; on macOS the
        // fallback list is used, so only "tar.gz" or "portable" packages can match.
        var so = OperatingSystem.IsWindows() ? "windows"
            : OperatingSystem.IsMacOS() ? "macos"
            : OperatingSystem.IsAndroid() ? "android"
            : "linux";
        // Orden de preferencia: la forma instalable del propio sistema, y, si la pagina todavia no la
        // publica, el archivo portable (que no pide nada) para que el aviso no se quede sin boton.
        var preferencia = so switch
        {
            "windows" => new[] { "instalador", "msi", "portable" },
            "android" => new[] { "apk" },
            _ => new[] { "deb", "tar.gz", "portable" },
        };
        // The enum name lowercased, e.g. X64 becomes "x64" and Arm64 "arm64"; the store's "arq"
        // values must use the same spelling or the package never matches.
        var arquitectura = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

        // Formats are tried in preference order, and for each one a package for this exact
        // architecture or "universal" is accepted, whichever comes first in the store's list.
        foreach (var formato in preferencia)
        {
            var encontrado = paquetes.FirstOrDefault(p =>
                string.Equals(p.So, so, StringComparison.OrdinalIgnoreCase)
                && string.Equals(p.Formato, formato, StringComparison.OrdinalIgnoreCase)
                && (string.Equals(p.Arquitectura, arquitectura, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(p.Arquitectura, "universal", StringComparison.OrdinalIgnoreCase)));
            if (encontrado is not null)
            {
                return encontrado;
            }
        }

        // Null means nothing fits this system, even when the version itself is newer.
        return null;
    }

    private static string Motivo(Exception ex) => ex switch
    {
        TaskCanceledException => "no contesto a tiempo",
        HttpRequestException { StatusCode: HttpStatusCode code }
            => string.Create(CultureInfo.InvariantCulture, $"el sitio contesto {(int)code}"),
        HttpRequestException => "no se pudo conectar",
        System.Text.Json.JsonException => "la respuesta no se entendio",
        _ => ex.Message,
    };
}
