using System.Buffers.Binary;

namespace DravoRio.Core.Sfx;

/// <summary>
/// Cambia el icono de un ejecutable de Windows (PE) en su sitio: las imagenes de un .ico
/// sustituyen a las de los recursos RT_ICON del primer RT_GROUP_ICON, sin mover nada. Las que no
/// caben en ningun hueco existente se descartan.
/// </summary>
public static class IconoDePe
{
    /// <summary>Lo que paso con el icono.</summary>
    /// <param name="Cambiado">se escribio al menos una imagen.</param>
    /// <param name="ImagenesEscritas">imagenes del .ico que quedaron en el ejecutable.</param>
    /// <param name="ImagenesDescartadas">imagenes que no cabian.</param>
    /// <param name="Motivo">por que no cambio nada o por que se descarto algo; <c>null</c> si todo entro.</param>
    public sealed record Resultado(bool Cambiado, int ImagenesEscritas, int ImagenesDescartadas, string? Motivo);

    private const int RtIcon = 3;
    private const int RtGroupIcon = 14;
    private const int EntradaDeGrupo = 14;

    private sealed record Hueco(ushort Id, int EntradaDeDatos, int Posicion, int Capacidad);

    private sealed record Imagen(byte[] Cabecera, byte[] Datos);

    /// <summary>Pone en el ejecutable las imagenes del .ico que quepan.</summary>
    public static Resultado Aplicar(string rutaEjecutable, string rutaIcono)
    {
        var imagenes = LeerIco(File.ReadAllBytes(rutaIcono));
        if (imagenes is null)
            return new(false, 0, 0, $"'{Path.GetFileName(rutaIcono)}' no es un icono .ico valido.");

        var pe = File.ReadAllBytes(rutaEjecutable);
        var recursos = LeerRecursos(pe);
        if (recursos is not var (huecos, grupo, capacidadDelGrupo) || huecos.Count == 0 || capacidadDelGrupo == 0)
            return new(false, 0, imagenes.Count, "El extractor no tiene recursos de icono que se puedan reemplazar.");

        // Largest images first, each into the smallest free slot that holds it.
        var libres = huecos.OrderBy(h => h.Capacidad).ToList();
        var puestas = new List<(Imagen Imagen, Hueco Hueco)>();
        foreach (var imagen in imagenes.OrderByDescending(i => i.Datos.Length))
        {
            if (puestas.Count == capacidadDelGrupo) break;
            var hueco = libres.FirstOrDefault(h => h.Capacidad >= imagen.Datos.Length);
            if (hueco is null) continue;
            libres.Remove(hueco);
            puestas.Add((imagen, hueco));
        }

        var descartadas = imagenes.Count - puestas.Count;
        if (puestas.Count == 0)
            return new(false, 0, descartadas,
                $"Ninguna imagen del icono cabe en los huecos del extractor (el mayor admite {huecos.Max(h => h.Capacidad)} bytes).");

        foreach (var (imagen, hueco) in puestas)
        {
            pe.AsSpan(hueco.Posicion, hueco.Capacidad).Clear();
            imagen.Datos.CopyTo(pe, hueco.Posicion);
            BinaryPrimitives.WriteUInt32LittleEndian(pe.AsSpan(hueco.EntradaDeDatos + 4), (uint)imagen.Datos.Length);
        }

        // The group directory is rewritten with only the images written, pointing at their slots.
        var g = grupo.Posicion;
        pe.AsSpan(g, grupo.Capacidad).Clear();
        BinaryPrimitives.WriteUInt16LittleEndian(pe.AsSpan(g + 2), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(pe.AsSpan(g + 4), (ushort)puestas.Count);
        for (var i = 0; i < puestas.Count; i++)
        {
            var e = g + 6 + i * EntradaDeGrupo;
            puestas[i].Imagen.Cabecera.CopyTo(pe, e);
            BinaryPrimitives.WriteUInt16LittleEndian(pe.AsSpan(e + 12), puestas[i].Hueco.Id);
        }
        BinaryPrimitives.WriteUInt32LittleEndian(pe.AsSpan(grupo.EntradaDeDatos + 4), (uint)(6 + puestas.Count * EntradaDeGrupo));

        File.WriteAllBytes(rutaEjecutable, pe);
        return new(true, puestas.Count, descartadas,
            descartadas == 0 ? null : $"{descartadas} imagen(es) no cabian en los huecos del extractor.");
    }

    /// <summary>Las imagenes de un .ico: la cabecera de 12 bytes que comparte con RT_GROUP_ICON y sus datos.</summary>
    private static List<Imagen>? LeerIco(byte[] ico)
    {
        if (ico.Length < 6 || U16(ico, 0) != 0 || U16(ico, 2) != 1 || U16(ico, 4) == 0) return null;
        var imagenes = new List<Imagen>();
        for (var i = 0; i < U16(ico, 4); i++)
        {
            var e = 6 + i * 16;
            if (e + 16 > ico.Length) return null;
            long tamano = U32(ico, e + 8), posicion = U32(ico, e + 12);
            if (tamano == 0 || posicion + tamano > ico.Length) return null;
            imagenes.Add(new Imagen(ico[e..(e + 12)], ico[(int)posicion..(int)(posicion + tamano)]));
        }
        return imagenes;
    }

    /// <summary>Los huecos RT_ICON y el primer RT_GROUP_ICON (con cuantas entradas admite), o null si no hay.</summary>
    private static (List<Hueco> Huecos, Hueco Grupo, int CapacidadDelGrupo)? LeerRecursos(byte[] pe)
    {
        // DOS header → PE signature → COFF header → optional header (PE32 or PE32+) → data directory 2.
        if (pe.Length < 0x40 || pe[0] != 'M' || pe[1] != 'Z') return null;
        var firma = (int)U32(pe, 0x3C);
        if (firma < 0 || firma + 24 > pe.Length || U32(pe, firma) != 0x00004550) return null;
        var coff = firma + 4;
        int secciones = U16(pe, coff + 2), opcional = coff + 20, tamanoOpcional = U16(pe, coff + 16);
        var directorios = U16(pe, opcional) switch { 0x20B => opcional + 112, 0x10B => opcional + 96, _ => -1 };
        if (directorios < 0 || directorios + 24 > pe.Length || U32(pe, directorios - 4) < 3) return null;
        var rvaDeRecursos = U32(pe, directorios + 16);
        var tabla = opcional + tamanoOpcional;

        int APosicion(uint rva)
        {
            for (var i = 0; i < secciones; i++)
            {
                var s = tabla + i * 40;
                if (s + 40 > pe.Length) break;
                uint va = U32(pe, s + 12), crudo = U32(pe, s + 16), puntero = U32(pe, s + 20);
                if (rva >= va && rva - va < crudo && puntero + (rva - va) < pe.Length) return (int)(puntero + (rva - va));
            }
            return -1;
        }

        var raiz = rvaDeRecursos == 0 ? -1 : APosicion(rvaDeRecursos);
        if (raiz < 0) return null;

        // Directory entries: [Name/Id][offset, high bit = subdirectory], relative to the root.
        IEnumerable<(uint Id, int Destino)> Entradas(int directorio)
        {
            if (directorio + 16 > pe.Length) yield break;
            var total = U16(pe, directorio + 12) + U16(pe, directorio + 14);
            for (var i = 0; i < total; i++)
            {
                var e = directorio + 16 + i * 8;
                if (e + 8 > pe.Length) yield break;
                yield return (U32(pe, e), raiz + (int)(U32(pe, e + 4) & 0x7FFFFFFF));
            }
        }

        // Type → name → language → data entry {RVA, size}; the first language of each name is used.
        IEnumerable<Hueco> DelTipo(int tipo)
        {
            foreach (var (id, nombres) in Entradas(raiz).Where(t => t.Id == tipo))
            foreach (var (nombre, idiomas) in Entradas(nombres))
            {
                var datos = Entradas(idiomas).Select(t => t.Destino).FirstOrDefault(-1);
                if (datos < 0 || datos + 16 > pe.Length) continue;
                var posicion = APosicion(U32(pe, datos));
                var capacidad = (int)U32(pe, datos + 4);
                if (posicion >= 0 && posicion + capacidad <= pe.Length)
                    yield return new Hueco((ushort)nombre, datos, posicion, capacidad);
            }
        }

        var grupo = DelTipo(RtGroupIcon).FirstOrDefault();
        if (grupo is null || grupo.Capacidad < 6) return null;
        return (DelTipo(RtIcon).ToList(), grupo, Math.Min(U16(pe, grupo.Posicion + 4), (grupo.Capacidad - 6) / EntradaDeGrupo));
    }

    private static ushort U16(byte[] b, int i) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(i));

    private static uint U32(byte[] b, int i) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(i));
}
