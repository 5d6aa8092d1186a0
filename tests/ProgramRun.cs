using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Starts a built exe of the solution as its user would: under mono off Windows, from the
/// tests' output folder where the project references copy it.
/// </summary>
internal static class ProgramRun
{
    internal static string PathOf(string exe)
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
    }

    internal static Process Start(string exe, string arguments, IDictionary<string, string> environment = null)
    {
        bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        ProcessStartInfo start = new ProcessStartInfo
        {
            FileName = windows ? PathOf(exe) : "mono",
            Arguments = (windows ? "" : "\"" + PathOf(exe) + "\" ") + arguments,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
        };
        if (environment != null)
        {
            foreach (KeyValuePair<string, string> variable in environment) start.EnvironmentVariables[variable.Key] = variable.Value;
        }
        return Process.Start(start);
    }

    /// <summary>
    /// Feeds input, closes stdin and returns the exit code with all of stdout.
    /// </summary>
    internal static int Run(string exe, string arguments, byte[] input, out string output, IDictionary<string, string> environment = null)
    {
        using (Process process = Start(exe, arguments, environment))
        {
            System.Threading.Tasks.Task<string> reading = process.StandardOutput.ReadToEndAsync();
            process.StandardInput.BaseStream.Write(input, 0, input.Length);
            process.StandardInput.Close();
            if (!process.WaitForExit(60000))
            {
                process.Kill();
                throw new TimeoutException(exe + " did not end");
            }
            output = reading.Result;
            return process.ExitCode;
        }
    }

    internal static string[] Lines(string output)
    {
        return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
