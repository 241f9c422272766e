// Stand-in for the EditPilot plugin's bundled Node.js runtime (runtime/node.exe), which is not part of this repository.
// It hands the call on to this machine's `node` with the same arguments, output and exit code.
// It is a .NET exe because Mono starts a managed exe that Setup.Extract wrote without an execute bit.
using System.Diagnostics;
using System.Linq;

static class NodeExe
{
    static int Main(string[] args)
    {
        string arguments = string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
        // Unlike a bundled node.exe, this needs node on PATH.
        using (Process node = Process.Start(new ProcessStartInfo("node", arguments) { UseShellExecute = false }))
        {
            node.WaitForExit();
            return node.ExitCode;
        }
    }
}
