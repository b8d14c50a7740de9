/*
 * Runs one simulation job from the command line. Main takes six positional arguments: project
 * file, job directory, start script, end script, output-variable list file and data file. It sets
 * up logging and the data file, finds the install and license in the registry, and reads the
 * output variable names. Exec then loads the core, checks the license, extracts the model from the
 * project archive into the job directory and drives it through the start and end scripts. Core
 * events feed back in: DataComm appends a row of values to the data file, and CoreMessages
 * advances the shared _running counter that Exec polls.
 */
using Sumo.Engine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Sumo.Support.EventArguments;
using System.Threading;
using System.Globalization;
using Ionic.Zip;
using Sumo.Support.Logging;

namespace SumoCmd
{
    static class Program
    {
        private static string _jobDir = "";
        private static string _startScript;
        private static string _endScript;

        private static SumoCore _sumoCore = new SumoCore();

        private static string _licenseFile;

        private static string _projectFile;

        private static string _installPath;

        private static List<string> _outputVariables = new List<string>();

        private static StreamWriter _dataStream;
        //projectfile jobdir startScript endScript
        [STAThread]
        static void Main(string[] args)
        {
            // At least six arguments are required; with fewer, an IndexOutOfRangeException is
            // thrown before anything is logged.
            _projectFile = args[0];
            _jobDir = args[1];
            _startScript = args[2];
            _endScript = args[3];

            string outfile = args[4];
            string dataFile = args[5];


            Directory.CreateDirectory(_jobDir);

            SumoLogger.Init(Path.Combine(_jobDir, "log.log"));

            foreach (var s in args)
            {
                SumoLogger.LogInfo(LogCategory.SETUP, s);
            }

            // FileMode.Create truncates an existing data file, and AutoFlush makes each row
            // visible as soon as it is written.
            var fstream = new FileStream(dataFile, FileMode.Create, FileAccess.Write);
            _dataStream = new StreamWriter(fstream);
            _dataStream.AutoFlush = true;

            InitInstallLoc();

            // InitInstallLoc has already written the END record in this case, so Main just stops.
            if (string.IsNullOrEmpty(_installPath))
                return;

            SumoLogger.PrintVersion();


            // Uses the RegistryVersion left by InitInstallLoc, so the license is read from the
            // same key family where the install was found.
            _licenseFile = (string)Registry.GetValue(String.Format("HKEY_CURRENT_USER\\SOFTWARE\\Zenlania\\{0}\\PATHS", SumoLogger.RegistryVersion), "License", null);

            if (File.Exists(outfile))
            {
                using (StreamReader sr = new StreamReader(outfile))
                {
                    string line = "";
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Blank lines are skipped and names are trimmed; their order fixes the
                        // column order of every data row.
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            _outputVariables.Add(line.Trim());
                        }
                    }
                }
            }
            else
            {
                SumoLogger.Output("Output definition file not found", new object[] { });
                End("Output definition file not found");
                return;
            }

            // With -thread anywhere in the arguments, Exec runs on a separate foreground thread
            // and Main returns at once; otherwise Exec runs inline.
            if (args.Contains("-thread"))
            {
                Thread engineThread = new Thread(new ThreadStart(Exec));
                engineThread.Start();
            }
            else
            {
                Exec();
            }
        }


        static void InitInstallLoc()
        {
            // Four registry locations are tried in order, current user before local machine and
            // Sumo21 before EQPS21. The first non-empty INST value is kept, along with the
            // RegistryVersion that found it.
            SumoLogger.RegistryVersion = "Sumo21";
            //find install location by reading registry
            _installPath = (string)Registry.GetValue(String.Format("HKEY_CURRENT_USER\\SOFTWARE\\Zenlania\\{0}\\PATHS", SumoLogger.RegistryVersion), "INST", null);

            if (string.IsNullOrEmpty(_installPath))
            {
                _installPath = (string)Registry.GetValue(String.Format("HKEY_LOCAL_MACHINE\\SOFTWARE\\Zenlania\\{0}\\PATHS", SumoLogger.RegistryVersion), "INST", null);
            }

            if (string.IsNullOrEmpty(_installPath))
            {
                SumoLogger.RegistryVersion = "EQPS21";
                _installPath = (string)Registry.GetValue(String.Format("HKEY_CURRENT_USER\\SOFTWARE\\Zenlania\\{0}\\PATHS", SumoLogger.RegistryVersion), "INST", null);
            }

            if (string.IsNullOrEmpty(_installPath))
            {
                SumoLogger.RegistryVersion = "EQPS21";
                _installPath = (string)Registry.GetValue(String.Format("HKEY_LOCAL_MACHINE\\SOFTWARE\\Zenlania\\{0}\\PATHS", SumoLogger.RegistryVersion), "INST", null);
            }

            if (string.IsNullOrEmpty(_installPath))
            {
                SumoLogger.Output("Sumo install not found", new object[] { });
                End("Sumo install not found");
            }
            else
            {
                SumoLogger.Output("Install: {0}", new object[] { _installPath });
            }

        }

        static void End(string reason)
        {
            // END and the reason are the last lines written to the data file, since the stream is
            // closed right after.
            _dataStream.WriteLine("END");
            
            _dataStream.WriteLine(reason);

            _dataStream.Close();

            
        }

        static void Exec()
        {
            // Invariant culture keeps number formatting on this thread, including values appended
            // to data rows, independent of the machine's regional settings.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                    

            SumoLogger.Output("SumoCMD", new object[] { });

            var cd = Directory.GetCurrentDirectory();
            // The working directory points at the install folder only while the core is loaded,
            // and is then restored.
            Directory.SetCurrentDirectory(_installPath);
            _sumoCore.LoadCore(Path.Combine(_installPath, "sumocore.dll"));
            Directory.SetCurrentDirectory(cd);


            // Handlers are attached before any command is sent to the core.
            _sumoCore.CoreMessages += new System.EventHandler<StringEventArgs>(_sumoCore_CoreMessages);
            _sumoCore.DataComm += new System.EventHandler(_sumoCore_DataComm);

            if (!_sumoCore.CSumo_License_Is_Valid(_licenseFile))
            {
                SumoLogger.Output("R:Invalid License", new object[] { });
                End("You need a valid Digital Twin license for Sumo to run this!");
                return;
            }

            SumoLogger.Output("Opening project {0}", new object[] { _projectFile });

            if (!SumoFileHandler.Exists(_projectFile))
            {
                SumoLogger.Output("R:Project does not exist", new object[] { });
                End("Project does not exist"); return;
            }

            try
            {
                LoadProject(_projectFile);
            }
            catch (Exception)
            {
                SumoLogger.Output("R:Error while unpacking", new object[] { });
                End("Project loading error");
                return;
            }

            // Any result other than OK, whichever failure it reports, ends the job with the same
            // version message.
            var res = _sumoCore.InitModel(Path.Combine(_jobDir, "sumoproject.dll"), true);
            if (res != InitModelReturnVal.OK)
            {
                SumoLogger.Output("R:BadVersion", new object[] { });
                End("Project is saved in a different version");
                return;
            }


            _sumoCore.CSumo_Command_Send("set Sumo__StopTime 0;");
            _sumoCore.CSumo_Command_Send("mode dynamic;");

            // Quotes are stripped from the script path so that the single pair added here keeps
            // the command well formed.
            _sumoCore.CSumo_Command_Send(string.Format("execute \"{0}\"", _startScript.Replace("\"", string.Empty)));

            // _running starts at 1 and drops to 0 when a core message beginning with 530004
            // arrives.
            while (_running > 0)
            {
                Thread.Sleep(10);
            }

            _sumoCore.CSumo_Command_Send(string.Format("execute \"{0}\"", _endScript.Replace("\"", string.Empty)));

            // When a core message containing !finished arrives, the handler sets _running to -1,
            // which ends the next wait.
            _sumoCore.CSumo_Command_Send("message !finished");

            while (_running >= 0)
            {
                Thread.Sleep(10);
            }

            _sumoCore.CSumo_Command_Send("exit");
            _sumoCore.CSumo_WaitForFinished();

            End("OK");
        }

        /// <summary>
        /// Written by the event handler and polled by Exec, hence volatile. It holds 1 while the
        /// start script runs, 0 after the first 530004 message, and -1 once !finished is seen.
        /// </summary>
        private static volatile int _running = 1;

        private static void _sumoCore_CoreMessages(object sender, StringEventArgs e)
        {
            // One event can carry several messages separated by '#'. Empty pieces are dropped, and
            // each remaining one is logged and checked.
            var msgs = e.Message.Split(new char[]{'#'}, StringSplitOptions.RemoveEmptyEntries);
            foreach (var s in msgs)
            {
                SumoLogger.Output("M:{0}\n", new object[] { s });
                if (s.StartsWith("530004"))
                {
                
                    SumoLogger.Output("Simulation finished.", new object[] { });
                    _running--;
                }
                else if (s .Contains("!finished"))
                {
                    SumoLogger.Output("Ending script finished.", new object[] { });
                    _running = -1;
                }
           }
        }

        private static void _sumoCore_DataComm(object sender, EventArgs e)
        {
            SumoLogger.Output("Datacomm: {0}/{1}", new object[] { _sumoCore.CSumo_Var_Get("Sumo__Time"), _sumoCore.CSumo_Var_Get("Sumo__StopTime") });
            var sb = new StringBuilder();

            
            foreach (string outputVar in _outputVariables)
            {
                sb.Append("\t");
                sb.Append(_sumoCore.CSumo_Var_Get(outputVar));
            }

            
            // Substring(1) drops the leading tab, so the values 1 and 2 are written as "1\t2".
            // With no output variables, an empty line is still written.
            _dataStream.WriteLine(sb.Length > 0 ? sb.ToString().Substring(1) : string.Empty);
        }

        /// <summary>
        /// Loads a project into the jobdir
        /// </summary>
        /// <param name="path"></param>
        static void LoadProject(string path)
        {
            // Only the sumoproject.dll entry is extracted into the job directory, overwriting any
            // earlier copy. Archive or IO errors propagate to Exec, which reports a loading error.
            using (var zip = ZipFile.Read(path))
            {
                zip.ExtractSelectedEntries("sumoproject.dll", "", _jobDir, ExtractExistingFileAction.OverwriteSilently);
            }
        }




    }
}
