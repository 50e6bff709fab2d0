/*
 * Holds install settings: the executable path is required, the interface path and icon folder are
 * optional, and associations and the context menu default to on.
 */
namespace DravoRio.Shell;

public sealed record OpcionesDeIntegracion
{
	public required string RutaDelEjecutable { get; init; }

	public string? RutaDeLaInterfaz { get; init; }

	public string? CarpetaDeIconos { get; init; }

	public bool Asociaciones { get; init; } = true;

	public bool MenuContextual { get; init; } = true;

	public bool ParaTodos { get; init; }

	public bool Simular { get; init; }
}
