/*
 * Builds the "sfx" command (alias "autoextraible"), which turns an existing compressed archive
 * into a self-extracting executable for a chosen platform. Crear declares the argument and options
 * and registers them alongside the shared JSON and quiet options. It then attaches an action that
 * reads the parsed values, fills an SfxConfiguracion, lets CreadorDeSfx complete it from the
 * archive, and only then calls CreadorDeSfx.CrearAsync. The outcome is reported either as one JSON
 * object or as readable lines followed by platform-specific warnings.
 */
using System.CommandLine;
using DravoRio.Cli.Infrastructure;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Sfx;

namespace DravoRio.Cli.Comandos;

/// <summary>Fabrica ejecutables autoextraibles a partir de un paquete ya comprimido.</summary>
internal static class ComandoSfx
{
    /// <summary>
    /// Each call returns a fresh command object; nothing touches files until the parser invokes the
    /// action set below.
    /// </summary>
    public static Command Crear()
    {
        Argument<string> archivo = new("archivo")
        {
            Description = "Archivo comprimido que se quiere convertir en autoextraible.",
        };

        Option<string?> salidaRuta = new("--salida", "-o")
        {
            Description = "Ejecutable que se crea. Por omision, el mismo nombre con la "
                          + "extension de la plataforma.",
        };

        // When the option is omitted, the value comes from LocalizadorDeStub.PlataformaActual; the
        // listed names are not validated in this method.
        Option<string> plataforma = new("--target", "--plataforma")
        {
            Description = "Plataforma destino: win-x64, win-arm64, linux-x64, linux-arm64, osx-x64, osx-arm64.",
            DefaultValueFactory = _ => LocalizadorDeStub.PlataformaActual,
        };

        Option<string?> titulo = new("--titulo") { Description = "Titulo que vera quien lo ejecute." };
        Option<string?> mensaje = new("--mensaje") { Description = "Mensaje que se muestra antes de extraer." };
        Option<string?> destinoPorOmision = new("--destino") { Description = "Carpeta donde extraera por omision. Admite variables de entorno." };
        Option<bool> silencioso = new("--sin-preguntas") { Description = "El autoextraible extrae sin preguntar nada al ejecutarse." };
        Option<string?> ejecutar = new("--ejecutar") { Description = "Programa a proponer tras extraer, relativo a la carpeta destino." };
        Option<string?> icono = new("--icono") { Description = "Archivo .ico propio para el ejecutable (solo plataformas Windows)." };
        // A flag: when set it maps to OverwritePolicy.Sobrescribir, otherwise to
        // OverwritePolicy.Preguntar.
        Option<bool> sobrescribir = new("--sobrescribir") { Description = "El autoextraible sobrescribe sin preguntar lo que ya exista." };

        // The same OpcionesComunes instance must be used both to register its options and to read
        // them back with GetValue, because the values are looked up by option object.
        OpcionesComunes comunes = new();

        Command comando = new Command("sfx", "Crea un ejecutable autoextraible a partir de un archivo comprimido.")
        {
            Aliases = { "autoextraible" },
            Arguments = { archivo },
        };
        OpcionesComunes.Agregar(comando,
            salidaRuta, plataforma, titulo, mensaje, destinoPorOmision,
            silencioso, ejecutar, icono, sobrescribir, comunes.Json, comunes.Silencioso);

        // The action returns Resultados.Exito on both the JSON path and the text path, and the
        // cancellation token is passed to both CreadorDeSfx calls.
        comando.SetAction((resultado, ct) => Ejecutor.EjecutarAsync(async () =>
        {
            // The null-forgiving reads depend on the argument being supplied and on plataforma
            // always having its default factory.
            string rutaArchivo = resultado.GetValue(archivo)!;
            string plataformaElegida = resultado.GetValue(plataforma)!;
            Salida salida = new(resultado.GetValue(comunes.Json), resultado.GetValue(comunes.Silencioso));

            // Without --salida, only the last extension is replaced. For example,
            // "datos/paquete.zip" becomes "datos/paquete" plus the platform extension, and
            // "x.tar.gz" becomes "x.tar" plus that extension.
            string rutaSalida = resultado.GetValue(salidaRuta)
                ?? Path.ChangeExtension(rutaArchivo, null)
                       + LocalizadorDeStub.ExtensionDelEjecutable(plataformaElegida);

            SfxConfiguracion configuracion = new()
            {
                Titulo = resultado.GetValue(titulo),
                Mensaje = resultado.GetValue(mensaje),
                CarpetaDestino = resultado.GetValue(destinoPorOmision),
                Silencioso = resultado.GetValue(silencioso),
                EjecutarDespues = resultado.GetValue(ejecutar),
                PoliticaDeSobrescritura = resultado.GetValue(sobrescribir)
                    ? OverwritePolicy.Sobrescribir : OverwritePolicy.Preguntar,
            };

            // The completed configuration replaces the local one. This must happen before
            // CrearAsync and before either report, because both use it and the reports read
            // configuracion.Entradas.
            configuracion = await CreadorDeSfx.CompletarConfiguracionAsync(
                configuracion, rutaArchivo, ct).ConfigureAwait(false);

            salida.Info($"Creando autoextraible para {plataformaElegida} a partir de "
                        + $"{Path.GetFileName(rutaArchivo)}...");

            ResultadoDeSfx hecho = await CreadorDeSfx.CrearAsync(new OpcionesDeSfx(
                ArchivoComprimido: rutaArchivo,
                RutaSalida: rutaSalida,
                Plataforma: plataformaElegida,
                Configuracion: configuracion,
                RutaIcono: resultado.GetValue(icono)), ct).ConfigureAwait(false);

            // In JSON mode only the object is written, so the icon line and the platform warnings
            // are skipped. Paths are made absolute against the current directory, and icono is
            // null when no icon result came back.
            if (salida.Json)
            {
                Salida.EscribirJson(new
                {
                    archivo = Path.GetFullPath(rutaArchivo),
                    salida = Path.GetFullPath(hecho.Ruta),
                    plataforma = plataformaElegida,
                    tamano = hecho.TamanoTotal,
                    stub = hecho.TamanoDelStub,
                    comprimido = hecho.TamanoDelArchivo,
                    entradas = configuracion.Entradas,
                    icono = hecho.Icono is { } fichaDelIcono
                        ? new
                        {
                            cambiado = fichaDelIcono.Cambiado,
                            tamanos = fichaDelIcono.ImagenesEscritas,
                            descartados = fichaDelIcono.ImagenesDescartadas,
                            motivo = fichaDelIcono.Motivo,
                        }
                        : null,
                });
                return Resultados.Exito;
            }

            salida.Linea(
                $"Autoextraible creado: {Path.GetFileName(hecho.Ruta)} "
                + $"({Formato.Tamano(hecho.TamanoTotal)}).");
            salida.Linea(
                $"  Extractor: {Formato.Tamano(hecho.TamanoDelStub)} - "
                + $"contenido: {Formato.Tamano(hecho.TamanoDelArchivo)} "
                + $"({configuracion.Entradas} entrada(s)).");

            InformarDelIcono(salida, hecho.Icono);

            // Warns only for a non-Windows target built on a Windows host. The output then carries
            // no Unix execute permission, so the recipient has to add it with chmod.
            if (!LocalizadorDeStub.EsDeWindows(plataformaElegida) && OperatingSystem.IsWindows())
            {
                salida.Linea("  Aviso: creado desde Windows, asi que llega sin permiso de "
                             + "ejecucion. Quien lo reciba tendra que hacer: chmod +x "
                             + Path.GetFileName(hecho.Ruta));
            }

            // The case-insensitive "osx" prefix matches both osx-x64 and osx-arm64.
            if (plataformaElegida.StartsWith("osx", StringComparison.OrdinalIgnoreCase))
            {
                salida.Linea("  Aviso: en macOS habra que firmarlo con 'codesign' antes de "
                             + "distribuirlo; anadirle el archivo invalida cualquier firma anterior.");
            }

            return Resultados.Exito;
        }));

        return comando;
    }

    /// <summary>Cuenta, en una linea, si el icono cambio y que paso con el.</summary>
    private static void InformarDelIcono(Salida salida, IconoDePe.Resultado? icono)
    {
        // A null icon result prints nothing at all, not even a warning.
        if (icono is not { } hecho)
        {
            return;
        }

        if (!hecho.Cambiado)
        {
            salida.Linea("  Aviso: no se cambio el icono. " + hecho.Motivo);
            return;
        }

        // For example, 3 written and 1 discarded prints "Icono cambiado (3 tamano(s)); 1 no cabian
        // y se descartaron.", while 0 discarded prints only the first clause.
        salida.Linea(hecho.ImagenesDescartadas == 0
                         ? $"  Icono cambiado ({hecho.ImagenesEscritas} tamano(s))."
                         : $"  Icono cambiado ({hecho.ImagenesEscritas} tamano(s)); "
                           + $"{hecho.ImagenesDescartadas} no cabian y se descartaron.");
    }
}
