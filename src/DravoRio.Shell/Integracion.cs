/*
 * Chooses the desktop integration for the running operating system, finds the folder of file-type
 * icons, and defines the table of file types that can be associated with the program. DelSistema
 * checks Windows, then Linux, then macOS, and returns null on any other platform, so callers must
 * handle that case. BuscarCarpetaDeIconos goes through candidate folders in a fixed order and
 * returns the first one that has a "filetypes" subfolder, as a full path. ArchivoDeIcono turns an
 * entry's icon name into an .ico file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using DravoRio.Shell.Windows;
using DravoRio.Shell.Linux;
using DravoRio.Shell.Mac;
namespace DravoRio.Shell;

public static class Integraciones
{
	public static IIntegracionDeEscritorio? DelSistema()
	{
		if (OperatingSystem.IsWindows())
		{
			return new IntegracionDeWindows();
		}
		if (OperatingSystem.IsLinux())
		{
			return new IntegracionDeLinux();
		}
		if (OperatingSystem.IsMacOS())
		{
			return new IntegracionDeMac();
		}
		return null;
	}

	/// <summary>
	/// Candidatas is an iterator, so the search stops at the first match and later candidates,
	/// including the walk up the directory tree, are never built. Returns null when no candidate
	/// has a filetypes subfolder.
	/// </summary>
	public static string? BuscarCarpetaDeIconos()
	{
		foreach (string candidata in Candidatas())
		{
			if (Directory.Exists(Path.Combine(candidata, "filetypes")))
			{
				return Path.GetFullPath(candidata);
			}
		}
		return null;
	}

	/// <summary>
	/// Search order: beside the executable, then its assets build output, then the nearest ancestor
	/// holding DravoRio.sln, and finally the working directory.
	/// </summary>
	private static IEnumerable<string> Candidatas()
	{
		string junto = AppContext.BaseDirectory;
		yield return Path.Combine(junto, "iconos");
		yield return Path.Combine(junto, "assets", "icons", "dist");
		// Walks up from the base directory toward the root and stops at the first ancestor that
		// holds DravoRio.sln, so only the nearest one is yielded. If no ancestor has it, this step
		// yields nothing.
		for (DirectoryInfo? directoryInfo = new DirectoryInfo(junto); directoryInfo != null; directoryInfo = directoryInfo.Parent)
		{
			if (File.Exists(Path.Combine(directoryInfo.FullName, "DravoRio.sln")))
			{
				yield return Path.Combine(directoryInfo.FullName, "assets", "icons", "dist");
				break;
			}
		}
		yield return Path.Combine(Directory.GetCurrentDirectory(), "assets", "icons", "dist");
	}
}
public static class TiposDeArchivo
{
	public const string Identificador = "DravoRio";

	/// <summary>
	/// The .orr entry below repeats this MIME string as a literal rather than referring to this
	/// constant, so the two must be changed together.
	/// </summary>
	public const string MimeDelRegistroDeRecuperacion = "application/x-dravorio-recovery";

	/// <summary>
	/// Several extensions share a MIME type and icon. For example, .tar.gz and .tgz both map to
	/// application/x-compressed-tar with icon "tar". Only .rar, .iso and .arj are marked read-only.
	/// </summary>
	public static IReadOnlyList<TipoAsociable> Todos { get; } =
	[
		new TipoAsociable(".zip", "Archivo ZIP", "application/zip", "zip"),
		new TipoAsociable(".7z", "Archivo 7z", "application/x-7z-compressed", "7z"),
		new TipoAsociable(".tar", "Archivo tar", "application/x-tar", "tar"),
		new TipoAsociable(".tar.gz", "Archivo tar comprimido con gzip", "application/x-compressed-tar", "tar"),
		new TipoAsociable(".tgz", "Archivo tar comprimido con gzip", "application/x-compressed-tar", "tar"),
		new TipoAsociable(".tar.bz2", "Archivo tar comprimido con bzip2", "application/x-bzip-compressed-tar", "tar"),
		new TipoAsociable(".tbz2", "Archivo tar comprimido con bzip2", "application/x-bzip-compressed-tar", "tar"),
		new TipoAsociable(".tar.xz", "Archivo tar comprimido con xz", "application/x-xz-compressed-tar", "tar"),
		new TipoAsociable(".txz", "Archivo tar comprimido con xz", "application/x-xz-compressed-tar", "tar"),
		new TipoAsociable(".tar.zst", "Archivo tar comprimido con Zstandard", "application/x-zstd-compressed-tar", "tar"),
		new TipoAsociable(".gz", "Archivo gzip", "application/gzip", "tar"),
		new TipoAsociable(".bz2", "Archivo bzip2", "application/x-bzip", "tar"),
		new TipoAsociable(".xz", "Archivo xz", "application/x-xz", "tar"),
		new TipoAsociable(".zst", "Archivo Zstandard", "application/zstd", "tar"),
		new TipoAsociable(".rar", "Archivo RAR", "application/vnd.rar", "rar", SoloLectura: true),
		new TipoAsociable(".iso", "Imagen ISO", "application/x-cd-image", "iso", SoloLectura: true),
		new TipoAsociable(".arj", "Archivo ARJ", "application/x-arj", "arj", SoloLectura: true),
		new TipoAsociable(".orr", "Registro de recuperacion de DravoRio", "application/x-dravorio-recovery", "orr")
	];

	/// <summary>
	/// Returns a bare file name with no folder. For example, .tar.gz has icon "tar" and gives
	/// "tar.ico", so the caller must combine it with the icon folder.
	/// </summary>
	public static string ArchivoDeIcono(TipoAsociable tipo)
	{
		return tipo.Icono + ".ico";
	}
}
