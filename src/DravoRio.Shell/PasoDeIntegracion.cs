/*
 * One recorded integration step: what was done and where.
 */
namespace DravoRio.Shell;

public readonly record struct PasoDeIntegracion(string Que, string Donde);
