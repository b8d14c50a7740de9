using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SumoCmd.Tests
{
    /// <summary>
    /// A temporary folder that serves as HOME for the programs a test starts, so that Mono's
    /// registry for HKEY_CURRENT_USER is the test's own.
    /// </summary>
    public sealed class TempHome : IDisposable
    {
        public string Root { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sumocmd-" + Guid.NewGuid().ToString("N"))).FullName;

        public string Path(string name) => System.IO.Path.Combine(Root, name);

        public string Write(string name, string text)
        {
            File.WriteAllText(Path(name), text);
            return Path(name);
        }

        /// <summary>Records INST, an install folder without a core, under HKEY_CURRENT_USER\SOFTWARE\Zenlania\VERSION\PATHS.</summary>
        public void Register(string version, string install)
        {
            Directory.CreateDirectory(install);
            var key = Path(".mono/registry/CurrentUser/software/zenlania/" + version.ToLowerInvariant() + "/paths");
            Directory.CreateDirectory(key);
            File.WriteAllText(System.IO.Path.Combine(key, "values.xml"),
                "<values>\n<value name=\"INST\" type=\"string\">" + install + "</value>\n</values>\n");
        }

        /// <summary>Runs a program with HOME set to this folder; returns what it printed.</summary>
        public string Start(string program, params string[] args)
        {
            var info = new ProcessStartInfo(program, string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Root,
            };
            info.EnvironmentVariables["HOME"] = Root;
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), program + " did not end");
                Assert.True(process.ExitCode == 0, program + " failed: " + output);
                return output;
            }
        }

        /// <summary>Runs SumoCmd.exe under Mono as a user does.</summary>
        public string RunSumoCmd(params string[] args)
        {
            var exe = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SumoCmd.exe");
            var all = new string[args.Length + 1];
            all[0] = exe;
            args.CopyTo(all, 1);
            return Start("mono", all);
        }

        /// <summary>Installs the stand-in core with stubs/install.sh into INSTALL; returns its folder.</summary>
        public string Install(params string[] licence)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(System.IO.Path.Combine(dir.FullName, "stubs", "install.sh"))) dir = dir.Parent;
            var args = new string[licence.Length + 2];
            args[0] = System.IO.Path.Combine(dir.FullName, "stubs", "install.sh");
            args[1] = Path("install");
            licence.CopyTo(args, 2);
            Start("bash", args);
            return Path("install");
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
