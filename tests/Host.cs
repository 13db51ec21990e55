using System;
using System.Diagnostics;
using System.IO;

namespace BetterHammer.Tests
{
    /// <summary>
    /// Runs the host example the way a user does – a script on its standard input, the config in a folder –
    /// and hands back everything it printed. Each run is a fresh process, like a fresh start of the game.
    /// </summary>
    internal static class Host
    {
        /// <summary>A fresh config folder, with the plug-in's settings file holding these lines when given.</summary>
        internal static string NewConfig(string settings = null)
        {
            var folder = Path.Combine(Path.GetTempPath(), "betterhammer-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            if (settings != null)
                File.WriteAllText(SettingsFile(folder), settings);
            return folder;
        }

        internal static string SettingsFile(string config) => Path.Combine(config, "sampleauthor.betterhammer.cfg");

        internal static string Run(string script, string config = null)
        {
            var example = Path.Combine(AppContext.BaseDirectory, "Example.dll");
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(example);
            start.ArgumentList.Add("--config");
            start.ArgumentList.Add(config ?? NewConfig());
            using var process = Process.Start(start)!;
            process.StandardInput.Write(script);
            process.StandardInput.Close();
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output + error.Result;
        }
    }
}
