# Adds this install root to Codex as the plugin marketplace editpilot-preview, installs edit-pilot from it
# and reads back that the plugin is installed and enabled. Runs on Windows PowerShell 5.1 and PowerShell 7.
$ErrorActionPreference = 'Stop'
$plugin = 'edit-pilot@editpilot-preview'

function Invoke-Codex {
    $output = & codex @args
    if ($LASTEXITCODE -ne 0) { throw "codex $args failed with exit code $LASTEXITCODE." }
    $output | Out-String
}

Invoke-Codex plugin marketplace add $PSScriptRoot
Invoke-Codex plugin add $plugin
$installed = (Invoke-Codex plugin list --json | ConvertFrom-Json).installed |
    Where-Object { $_.pluginId -eq $plugin -and $_.installed -and $_.enabled }
if (-not $installed) { throw "Codex does not list $plugin as installed and enabled." }
Write-Output "$plugin installed and enabled."
