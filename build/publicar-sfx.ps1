<#
.SYNOPSIS
    Publica el extractor de los autoextraibles (src/DravoRio.Sfx) para una plataforma.
.DESCRIPTION
    Deja artifacts/sfx/<rid>/dravorio-sfx[.exe], que es donde LocalizadorDeStub.Buscar lo encuentra.
    Se publica dependiente del framework y en un solo fichero: pequeno y rapido de publicar desde
    cualquier maquina; quien ejecute el autoextraible necesita el runtime de .NET 10.
.PARAMETER Rid
    Plataforma: win-x64, win-arm64, linux-x64, linux-arm64, osx-x64, osx-arm64. Por omision, la de esta maquina.
.EXAMPLE
    dotnet tool restore; dotnet pwsh build/publicar-sfx.ps1 -Rid win-x64
#>
param(
    [string] $Rid
)

$ErrorActionPreference = 'Stop'
if (-not $Rid) {
    # Same rule as LocalizadorDeStub.PlataformaActual, so Buscar finds what is published here.
    $so = if ($IsWindows) { 'win' } elseif ($IsMacOS) { 'osx' } else { 'linux' }
    $Rid = "$so-" + [System.Runtime.InteropServices.RuntimeInformation]::OSArchitecture.ToString().ToLowerInvariant()
}
$raiz = Split-Path -Parent $PSScriptRoot
$salida = Join-Path $raiz "artifacts/sfx/$Rid"
$proyecto = Join-Path $raiz 'src/DravoRio.Sfx/DravoRio.Sfx.csproj'

dotnet publish $proyecto -c Release -r $Rid --self-contained false `
    -p:PublishSingleFile=true -p:DebugType=none -o $salida
if ($LASTEXITCODE -ne 0) { throw "dotnet publish fallo para $Rid (codigo $LASTEXITCODE)." }

Write-Host "Extractor para $Rid publicado en $salida"
