/*
 * Calls Program's private static members by reflection, inside the test process, to check project
 * unpacking, model initialisation, the message and data handlers and the final End write. The
 * CoreInstall fixture installs the core library once and shares its home with every test in the
 * class. Each constructor sets Program's static fields, loads a fresh core and hooks Program's
 * handlers to its events, so every test starts from the same state. Dispose stops a loaded model
 * and deletes the job directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Ionic.Zip;
using Sumo.Engine;
using Sumo.Support.EventArguments;
using Xunit;

namespace SumoCmd.Tests
{
    /// <summary>The stand-in core, installed once for the tests behind the licence check.</summary>
    public sealed class CoreInstall : IDisposable
    {
        /// <summary>
        /// This home is shared by all tests in the class, so each test uses its own archive and
        /// data file names (e.zip, f.zip, g.txt and so on).
        /// </summary>
        public TempHome Home { get; } = new TempHome();
        public string CorePath { get; }

        public CoreInstall()
        {
            // Install is called with no licence file, and the core library is sumocore.dll inside
            // the returned folder.
            CorePath = Path.Combine(Home.Install(), "sumocore.dll");
        }

        public void Dispose() => Home.Dispose();
    }

    /// <summary>
    /// The steps Exec takes after the licence check, run in this process through Program's own
    /// members as Exec joins them; the licence check itself is never passed.
    /// </summary>
    public class EngineTests : IClassFixture<CoreInstall>, IDisposable
    {
        readonly CoreInstall _install;
        /// <summary>
        /// Each test instance has its own core, which is stored in Program's _sumoCore so that the
        /// handlers called by reflection work on it.
        /// </summary>
        readonly SumoCore _core = new SumoCore();
        readonly string _jobDir;

        public EngineTests(CoreInstall install)
        {
            _install = install;
            // A job directory of 8 bytes makes the model path 24 bytes long, a multiple of 8.
            do _jobDir = "/tmp/" + Guid.NewGuid().ToString("N").Substring(0, 3);
            while (Directory.Exists(_jobDir));
            // The loop above draws again while the three-hex-character name is already taken; only
            // 4096 such names exist.
            Directory.CreateDirectory(_jobDir);

            Set("_sumoCore", _core);
            Set("_jobDir", _jobDir);
            // _running starts at 1; the message handler lowers it, and the tests wait for it to
            // reach 0 or below.
            Set("_running", 1);
            Set("_outputVariables", new List<string>());
            // If LoadCore fails, every test in the class fails here during construction.
            Assert.True(_core.LoadCore(install.CorePath));
            // Delegates are built from Program's private static handlers, so events from this core
            // run that code against the static fields set above.
            _core.CoreMessages += (EventHandler<StringEventArgs>)Delegate.CreateDelegate(
                typeof(EventHandler<StringEventArgs>), Method("_sumoCore_CoreMessages"));
            _core.DataComm += (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), Method("_sumoCore_DataComm"));
        }

        public void Dispose()
        {
            // Stop is called only when a model is loaded, so tests that never reach InitModel, or
            // whose model failed to load, skip it.
            if (_core.ModelLoaded == ModelLoadedStatus.Loaded) _core.Stop();
            Directory.Delete(_jobDir, true);
        }

        static MethodInfo Method(string name) => typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
        static void Set(string field, object value) => typeof(Program).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        static int Running => (int)typeof(Program).GetField("_running", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// Reflection wraps whatever the invoked method throws in TargetInvocationException;
        /// rethrowing the inner exception lets ThrowsAny see the real one.
        /// </summary>
        static void Call(string method, params object[] args)
        {
            try { Method(method).Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>
        /// Checks every 10 ms up to 1000 times, about ten seconds, then fails with the message.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; !condition(); i++)
            {
                Assert.True(i < 1000, "the core did not answer in time");
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Besides the model entry the archive carries readme.txt, so a test can check that only
        /// the model is unpacked.
        /// </summary>
        string Project(string name, string entry, string text)
        {
            var path = _install.Home.Path(name);
            using (var zip = new ZipFile())
            {
                zip.AddEntry(entry, text, System.Text.Encoding.ASCII);
                zip.AddEntry("readme.txt", "not unpacked");
                zip.Save(path);
            }
            return path;
        }

        string ModelPath => Path.Combine(_jobDir, "sumoproject.dll");

        StreamWriter OpenData(string name)
        {
            // AutoFlush makes every line the handlers write reach the file before the test reads
            // it.
            var data = new StreamWriter(_install.Home.Path(name)) { AutoFlush = true };
            Set("_dataStream", data);
            return data;
        }

        [Fact]
        public void LoadProjectUnpacksOnlyTheModelOverAnEarlierCopy()
        {
            // The earlier copy has to be overwritten rather than cause a failure.
            File.WriteAllText(ModelPath, "earlier copy");

            Call("LoadProject", Project("e.zip", "sumoproject.dll", "Model__Speed 3\n"));

            Assert.Equal("Model__Speed 3\n", File.ReadAllText(ModelPath));
            Assert.False(File.Exists(Path.Combine(_jobDir, "readme.txt")));
            // A file that is not a zip makes LoadProject throw, and Call passes on the real
            // exception.
            Assert.ThrowsAny<Exception>(() => Call("LoadProject", _install.Home.Write("e.txt", "not a zip")));
        }

        [Fact]
        public void InitModelMakesTheModelVariablesKnown()
        {
            Call("LoadProject", Project("f.zip", "sumoproject.dll", "Model__Speed 3\nLoad 7\n"));

            Assert.Equal(InitModelReturnVal.OK, _core.InitModel(ModelPath, true));

            // The two built-in variables come first, then the model's in file order; Name drops
            // the Model__ prefix, while Load, which has none, stays as it is.
            Assert.Equal(new[] { "Sumo__Time", "Sumo__StopTime", "Model__Speed", "Load" }, _core.Variables.Keys);
            Assert.Equal(new[] { "Time", "StopTime", "Speed", "Load" }, _core.Variables.Values.Select(v => v.Name));
            // Index 2 of the four types belongs to Model__Speed.
            Assert.Equal(CType_e.REAL, _core.CSumo_Get_Variable_Types(4)[2]);
            Assert.Equal("3", _core.CSumo_Var_Get("Model__Speed"));
            // 24 bytes, so no zero of the runtime's own follows the command.
            _core.CSumo_Command_Send_Blocking("set Model__Speed 5      ");
            Assert.Equal("5", _core.CSumo_Var_Get("Model__Speed"));
        }

        [Fact]
        public void TheCoreReportsTheFinishWithoutAMessageHandlerAndStopsWhenKilled()
        {
            // No CoreMessages handler is attached to this core, yet SimFinished must still fire.
            var core = new SumoCore();
            int finished = 0;
            core.SimFinished += (sender, e) => finished++;
            Assert.True(core.LoadCore(_install.CorePath));
            Call("LoadProject", Project("k.zip", "sumoproject.dll", "Model__Speed 3\n"));
            Assert.Equal(InitModelReturnVal.OK, core.InitModel(ModelPath, false));

            core.CSumo_Command_Send("set Sumo__StopTime 2; run;");
            // finished is already 1 with no waiting, so the finish event was raised before
            // CSumo_Command_Send returned.
            Assert.Equal(1, finished);

            // After the kill the set is ignored and the value stays 3.
            core.CSumo_Kill();
            core.CSumo_Command_Send("set Model__Speed 5;");
            Assert.Equal("3", core.CSumo_Var_Get("Model__Speed"));
        }

        [Fact]
        public void InitModelReportsAMissingOrBrokenModel()
        {
            Call("LoadProject", Project("f1.zip", "other.dll", "Model__Speed 3\n"));
            // The archive has no sumoproject.dll, so nothing is at the model path; below, "fast"
            // is not a number, so the load fails.
            Assert.Equal(InitModelReturnVal.MODELNOTFOUND, _core.InitModel(ModelPath, true));

            Call("LoadProject", Project("f2.zip", "sumoproject.dll", "Model__Speed fast\n"));
            Assert.Equal(InitModelReturnVal.MODELLOADFAILED, _core.InitModel(ModelPath, true));
        }

        [Fact]
        public void ARunWritesOneLinePerStepThenEndAndOk()
        {
            // Checks the 24-byte length the constructor arranged.
            Assert.Equal(24, ModelPath.Length);
            Set("_outputVariables", new List<string> { "Sumo__Time", "Model__Speed" });
            OpenData("g.txt");
            var start = _install.Home.Write("g-start.txt", "set Sumo__StopTime 3; run;");
            var end = _install.Home.Write("g-end.txt", "set Model__Speed 5;");

            Call("LoadProject", Project("g.zip", "sumoproject.dll", "Model__Speed 3\n"));
            Assert.Equal(InitModelReturnVal.OK, _core.InitModel(ModelPath, true));
            _core.CSumo_Command_Send("set Sumo__StopTime 0;");
            _core.CSumo_Command_Send("mode dynamic;");
            // The start script sets the stop time to 3 and runs, and each step raises DataComm,
            // which writes the time and the speed: 1 3, 2 3, 3 3.
            _core.CSumo_Command_Send(string.Format("execute \"{0}\"", start));
            WaitFor(() => Running <= 0);
            _core.CSumo_Command_Send(string.Format("execute \"{0}\"", end));
            // The !finished message drives _running below zero, which is what the second wait
            // looks for.
            _core.CSumo_Command_Send("message !finished");
            WaitFor(() => Running < 0);
            _core.CSumo_Command_Send("exit");
            _core.CSumo_WaitForFinished();
            Call("End", "OK");

            // After the three step lines, End writes END and then its argument.
            Assert.Equal(new[] { "1\t3", "2\t3", "3\t3", "END", "OK" }, File.ReadAllLines(_install.Home.Path("g.txt")));
            Assert.Equal("5", _core.CSumo_Var_Get("Model__Speed"));
        }

        [Fact]
        public void OneCoreMessageCallCarriesSeveralMessages()
        {
            // Each '#'-separated "530004 Simulation finished" part lowers the count, so two of
            // them take 2 to 0 and "other" changes nothing; "!finished" then takes 0 to -1.
            Set("_running", 2);

            Call("_sumoCore_CoreMessages", _core, new StringEventArgs("530004 Simulation finished#other#530004 Simulation finished"));
            Assert.Equal(0, Running);

            Call("_sumoCore_CoreMessages", _core, new StringEventArgs("other#!finished"));
            Assert.Equal(-1, Running);
        }

        [Fact]
        public void EachDataStepFollowsTheOutputDefinitionOrder()
        {
            Call("LoadProject", Project("d.zip", "sumoproject.dll", "Model__Speed 3\nModel__Load 7\n"));
            Assert.Equal(InitModelReturnVal.OK, _core.InitModel(ModelPath, true));
            OpenData("d.txt");

            // The unknown name gives an empty field, so the line reads "7\t\t3", and an empty list
            // gives an empty line.
            Set("_outputVariables", new List<string> { "Model__Load", "Unknown", "Model__Speed" });
            Call("_sumoCore_DataComm", _core, EventArgs.Empty);
            Set("_outputVariables", new List<string>());
            Call("_sumoCore_DataComm", _core, EventArgs.Empty);
            Call("End", "OK");

            Assert.Equal(new[] { "7\t\t3", "", "END", "OK" }, File.ReadAllLines(_install.Home.Path("d.txt")));
        }
    }
}
