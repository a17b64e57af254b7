using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ChurchGlass.Tests
{
    /// <summary>
    /// Starts the host as its users do, in a fresh working folder (so a fresh config under
    /// BepInEx/config), plays a script given on standard input and returns what it printed.
    /// </summary>
    static class Play
    {
        public static string Dir() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cg-" + Guid.NewGuid().ToString("N"))).FullName;

        public static string Script(string script, string workDir = null, string hostDir = null,
                                    IDictionary<string, string> env = null, params string[] args)
        {
            var dll = Path.Combine(hostDir ?? AppContext.BaseDirectory, "ChurchGlass.Host.dll");
            var psi = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = workDir ?? Dir(),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.ArgumentList.Add(dll);
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment.Remove("CHURCHGLASS_SELFTEST");
            if (env != null) foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            p.StandardInput.Write(script);
            p.StandardInput.Close();
            var output = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(300_000)) p.Kill(true);
            return output.Result + err.Result;
        }
    }
}
