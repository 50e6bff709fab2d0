using DravoRio.Cli.Infrastructure;
using DravoRio.Core.Exceptions;

namespace DravoRio.Tests.Cli;

[Collection("Consola")]
public sealed class EjecutorTests
{
    public static TheoryData<Exception, int> Casos => new()
    {
        { new OperationCanceledException(), 255 },
        { new TaskCanceledException(), 255 },
        { new WrongPasswordException("mala"), 4 },
        { new ArchiveCorruptException("roto"), 3 },
        { new InvalidDataException("roto"), 3 },
        { new UnsupportedFormatException("raro"), 2 },
        { new UnsafeArchiveException("../x"), 2 },
        { new IOException("disco"), 2 },
        { new InvalidOperationException("fallo"), 2 },
    };

    [Theory]
    [MemberData(nameof(Casos))]
    public async Task Excepcion_DaSuCodigoYUnaLineaSinPila(Exception ex, int codigo)
    {
        var error = new StringWriter();
        var antes = Console.Error;
        Console.SetError(error);
        try
        {
            Assert.Equal(codigo, await Ejecutor.EjecutarAsync(() => throw ex));
        }
        finally
        {
            Console.SetError(antes);
        }

        var linea = Assert.Single(error.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries));
        Assert.StartsWith("dravorio: ", linea);
    }
}
