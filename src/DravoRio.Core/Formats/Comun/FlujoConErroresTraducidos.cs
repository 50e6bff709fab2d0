using DravoRio.Core.Exceptions;

namespace DravoRio.Core.Formats.Comun;

/// <summary>
/// Flujo de lectura que convierte los fallos de la biblioteca al leer (CRC, formato, cifrado) en
/// las excepciones del Core, con el nombre de la entrada.
/// </summary>
internal sealed class FlujoConErroresTraducidos : Stream
{
    private readonly Stream _interno;
    private readonly string _entrada;
    private readonly bool _falloEsContrasena;

    private FlujoConErroresTraducidos(Stream interno, string entrada, bool falloEsContrasena)
    {
        _interno = interno;
        _entrada = entrada;
        _falloEsContrasena = falloEsContrasena;
    }

    /// <summary>
    /// Envuelve el flujo de datos de una entrada. Con <paramref name="falloEsContrasena"/> (entrada cifrada en un
    /// formato sin comprobacion de contrasena) cualquier fallo de datos es una contrasena incorrecta.
    /// </summary>
    public static Stream Envolver(Stream interno, string entrada, bool falloEsContrasena = false)
    {
        ArgumentNullException.ThrowIfNull(interno);
        return new FlujoConErroresTraducidos(interno, entrada, falloEsContrasena);
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => _interno.Length;
    public override long Position { get => _interno.Position; set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        try { return _interno.Read(buffer); }
        catch (Exception ex) when (Traducible(ex)) { throw Traducir(ex); }
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        try { return await _interno.ReadAsync(buffer, ct).ConfigureAwait(false); }
        catch (Exception ex) when (Traducible(ex)) { throw Traducir(ex); }
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

    private static bool Traducible(Exception ex) => ex is not DravoRioException && ErroresDeDatos.EsDanoDeDatos(ex);

    private DravoRioException Traducir(Exception ex)
        => ex is System.Security.Cryptography.CryptographicException or SharpCompress.Common.CryptographicException || _falloEsContrasena
            ? new WrongPasswordException($"La contrasena no es correcta para '{_entrada}'.") { Entrada = _entrada }
            : new ArchiveCorruptException($"Los datos de '{_entrada}' estan danados: {ex.Message}", ex) { Entrada = _entrada };

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        // Closing a library entry stream may skip its unread data, which can fail just like a read.
        try { if (disposing) _interno.Dispose(); }
        catch (Exception ex) when (Traducible(ex)) { throw Traducir(ex); }
        finally { base.Dispose(disposing); }
    }
}
