// Stand-in for the EditPilot plugin's companion, which is a separate product: only the `status` command that the installer calls.
// pythonReady is whether Python 3.10 or later runs from PATH; faster-whisper, av and the model cannot be had here and are not checked.
import { spawnSync } from "node:child_process";

if (process.argv[2] !== "status") {
  console.error("usage: desktop.mjs status");
  process.exit(2);
}
const check = "import sys; sys.exit(0 if sys.version_info >= (3, 10) else 1)";
const pythonReady = ["python3", "python"].some((python) => spawnSync(python, ["-c", check]).status === 0);
console.log(JSON.stringify({ pythonReady }));
