#!/bin/sh
# Stand-in for npm's Windows shim codex.cmd, the name that WindowsInstall.FindCli looks for: hands on to npm's `codex`.
exec codex "$@"
