#!/usr/bin/env bash
# Installs what is missing (Mono and Xvfb from Debian, PowerShell 7 from NuGet, the Codex CLI from npm),
# builds both programs and runs the tests under Xvfb, in a new HOME with stubs/ and the tools on PATH.
set -euo pipefail
cd "$(dirname "$0")"
packages="mono-devel libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil xvfb xauth"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi
[ -x .tools/bin/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path .tools/bin
[ -x .tools/bin/codex ] || npm install -g --prefix .tools @openai/codex@0.169.0
dotnet build tests/EditPilot.Tests.csproj -c Release -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
home=$(mktemp -d)
mkdir -p "$home/.codex"
HOME="$home" XDG_DATA_HOME="$home/.local/share" CODEX_HOME="$home/.codex" PATH="$PWD/stubs:$PWD/.tools/bin:$PATH" \
  xvfb-run -a mono "$runner" tests/bin/Release/net48/EditPilot.Tests.dll
