using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnyAngle.Tests
{
    // Runs the example, the host that loads the add-on as BepInEx does, in a process of its own, so
    // each run starts from the same scene with the add-on freshly loaded and patched.
    internal static class Session
    {
        // The commands, one a line, after a first frame in which the player starts building; config
        // is the text of the add-on's settings file, if any.
        internal static string Run(string commands, string config = null)
        {
            string folder = Directory.CreateTempSubdirectory("anyangle").FullName;
            try
            {
                if (config != null)
                {
                    string path = Path.Combine(folder, "BepInEx", "config", Plugin.ModGuid + ".cfg");
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, config);
                }
                var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
                {
                    WorkingDirectory = folder,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                };
                using Process host = Process.Start(start);
                host.StandardInput.Write("frames 1\n" + commands);
                host.StandardInput.Close();
                string output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                return output;
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        // What each show printed, in order, with what printed after it up to the next show.
        internal static string[] Shows(string output) => output.Split("\nghost ").Skip(1).ToArray();

        // Lets the ghost catch up with this frame's adjustment, then shows.
        internal const string Show = "frames 1\nshow\n";

        // Holds the keys for one frame, then lets them go.
        internal static string Tap(params string[] keys) => Turn(0, keys);

        // Holds the keys for one frame while the wheel turns by the notches, then lets them go.
        internal static string Turn(int notches, params string[] keys) =>
            string.Concat(keys.Select(k => "hold " + k + "\n")) + "wheel " + notches + "\nframes 1\n"
            + string.Concat(keys.Select(k => "release " + k + "\n"));
    }
}
