# Updates the Eldcores client from the release feed named in Update-Eldcores.settings, verifies
# the package's SHA-256 and reports the release folder as VERIFIED_RELEASE=<path>.
param([ValidateSet('DX', 'OpenGL')][string]$Renderer = 'DX', [switch]$VerifyOnly)
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
try
{
    $feed = (Get-Content (Join-Path $PSScriptRoot 'Update-Eldcores.settings') | Where-Object { $_ -like 'FeedUrl=*' }).Substring(8).Trim()
    Write-Output 'Checking Eldcores updates...'
    $latest = Invoke-RestMethod $feed
    $sha256 = $latest.sha256.ToLowerInvariant()
    $release = Join-Path $PSScriptRoot ".eldcores/releases/$sha256"
    $client = Join-Path $release "Eldcores_$Renderer.exe"
    if (Test-Path $client) { Write-Output 'Eldcores is up to date' }
    else
    {
        Write-Output "Downloading Eldcores $($latest.package)"
        $package = Join-Path (New-Item -ItemType Directory -Force (Join-Path $PSScriptRoot '.eldcores')) "$sha256.zip"
        Invoke-WebRequest ([Uri]::new([Uri]$feed, $latest.package)) -OutFile $package -UseBasicParsing
        $actual = (Get-FileHash $package -Algorithm SHA256).Hash
        if ($actual -ne $sha256) { Remove-Item $package; throw "The downloaded package's SHA-256 $actual is not the feed's $sha256." }
        Expand-Archive $package $release -Force
        Remove-Item $package
    }
    Write-Output "VERIFIED_RELEASE=$release"
    if (-not $VerifyOnly) { Start-Process $client -WorkingDirectory $release }
}
catch
{
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
