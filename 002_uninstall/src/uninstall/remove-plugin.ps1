# Removes edit-pilot@editpilot-preview from Codex, and the marketplace editpilot-preview when its root is InstallRoot,
# then verifies that both are gone. Runs on Windows PowerShell 5.1 and PowerShell 7.
param([Parameter(Mandatory = $true)][string]$InstallRoot)
$ErrorActionPreference = 'Stop'
$plugin = 'edit-pilot@editpilot-preview'
$marketplace = 'editpilot-preview'
$root = [IO.Path]::GetFullPath($InstallRoot).TrimEnd('\', '/')

function Invoke-Codex {
    $output = & codex @args
    if ($LASTEXITCODE -ne 0) { throw "codex $args failed with exit code $LASTEXITCODE." }
    $output | Out-String
}
function Get-Plugin { (Invoke-Codex plugin list --json | ConvertFrom-Json).installed | Where-Object { $_.pluginId -eq $plugin } }
function Get-Marketplace {
    (Invoke-Codex plugin marketplace list --json | ConvertFrom-Json).marketplaces |
        Where-Object { $_.name -eq $marketplace -and [IO.Path]::GetFullPath($_.root).TrimEnd('\', '/') -eq $root }
}

if (Get-Plugin) { Invoke-Codex plugin remove $plugin }
if (Get-Marketplace) { Invoke-Codex plugin marketplace remove $marketplace }
if (Get-Plugin) { throw "Codex still lists $plugin." }
if (Get-Marketplace) { throw "Codex still lists the marketplace $marketplace at $root." }
Write-Output "$plugin and its marketplace removed."
