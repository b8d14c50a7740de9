/*
 * Runs SumoCmd.exe as a separate Mono process through TempHome, whose HOME holds a registry
 * private to each test, and checks what the program prints, the log in its job directory and the
 * data file. Arguments builds the six positional arguments in a fixed order: project archive, job
 * directory, start script, end script, output definition file and data file. Each test changes
 * only the registry entries, the install or the output file, then reads the results once the
 * process has exited.
 */
using System.IO;
using Xunit;

namespace SumoCmd.Tests
{
    /// <summary>SumoCmd.exe run under Mono with its six arguments, as a user runs it.</summary>
    public class CommandLineTests
    {
        /// <summary>
        /// Every path except the outputs lies under the temporary home, and jobs/one is never
        /// created here, so the log.log read afterwards exists only if the program made that
        /// directory.
        /// </summary>
        static string[] Arguments(TempHome home, string outputs)
        {
            return new[] { home.Path("project.zip"), home.Path("jobs/one"), home.Path("start.txt"),
                home.Path("end.txt"), outputs, home.Path("data.txt") };
        }

        [Fact]
        public void StartCreatesTheJobDirectoryAndLogsArgumentsAndVersion()
        {
            using (var home = new TempHome())
            {
                // Sumo21 is looked up before EQPS21.
                home.Register("Sumo21", home.Path("sumo21"));
                // EQPS21 is registered as well, so an Install line naming sumo21 shows which of
                // the two entries was chosen.
                home.Register("EQPS21", home.Path("eqps21"));
                var args = Arguments(home, home.Write("outputs.txt", "Sumo__Time\n"));

                string console = home.RunSumoCmd(args);

                Assert.Contains("Install: " + home.Path("sumo21"), console);
                string log = File.ReadAllText(home.Path("jobs/one/log.log"));
                // Each of the six arguments, the outputs path included, must appear somewhere in
                // the log.
                foreach (var arg in args) Assert.Contains(arg, log);
                Assert.Contains("Version: Sumo21  1.1 SumoCmd", log);
            }
        }

        [Fact]
        public void FindsTheInstallUnderEqps21()
        {
            using (var home = new TempHome())
            {
                // Only EQPS21 is registered, so the lookup has to fall through to it.
                home.Register("EQPS21", home.Path("eqps21"));

                string console = home.RunSumoCmd(Arguments(home, home.Write("outputs.txt", "Sumo__Time\n")));

                Assert.Contains("Install: " + home.Path("eqps21"), console);
                Assert.Contains("Version: EQPS21  1.1 SumoCmd", File.ReadAllText(home.Path("jobs/one/log.log")));
            }
        }

        [Fact]
        public void WithoutAnInstallTheDataFileEndsAtOnce()
        {
            using (var home = new TempHome())
            {
                // Nothing is registered, so the data file holds exactly END and the reason and
                // nothing else.
                home.RunSumoCmd(Arguments(home, home.Write("outputs.txt", "Sumo__Time\n")));

                Assert.Equal(new[] { "END", "Sumo install not found" }, File.ReadAllLines(home.Path("data.txt")));
            }
        }

        [Fact]
        public void AMissingOutputDefinitionFileEndsTheDataFile()
        {
            using (var home = new TempHome())
            {
                home.Register("Sumo21", home.Path("sumo21"));

                // missing.txt is never written, so the output file is absent while an install is
                // registered.
                home.RunSumoCmd(Arguments(home, home.Path("missing.txt")));

                Assert.Equal(new[] { "END", "Output definition file not found" }, File.ReadAllLines(home.Path("data.txt")));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheStandInCoreLoadsAndTheLicenceCheckRefuses(bool engineThread)
        {
            using (var home = new TempHome())
            {
                home.Install(home.Write("licence.lic", "licence"));
                var args = Arguments(home, home.Write("outputs.txt", "Sumo__Time\n"));
                // The true case appends -thread as a seventh argument, and both cases expect the
                // same data file and log lines.
                if (engineThread) args = new[] { args[0], args[1], args[2], args[3], args[4], args[5], "-thread" };

                home.RunSumoCmd(args);

                Assert.Equal(new[] { "END", "You need a valid Digital Twin license for Sumo to run this!" },
                    File.ReadAllLines(home.Path("data.txt")));
                string log = File.ReadAllText(home.Path("jobs/one/log.log"));
                // These log lines show that the core was loaded and a handle created before the
                // licence answer was logged.
                Assert.Contains("Core loaded", log);
                Assert.Contains("Core handle created", log);
                Assert.Contains("License valid:No", log);
            }
        }
    }
}
