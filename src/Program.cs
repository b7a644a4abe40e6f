/*
 * Hosts a console process that reads its settings from the application config, builds the
 * metadata, storage, business and serving objects in dependency order, then idles until a shutdown
 * flag is set. On Windows, console control events go to one handler. Elsewhere, SIGINT and SIGHUP
 * are mapped onto that same handler. The handler sets the flag, tears everything down and exits. A
 * background task treats console lines as operator commands, such as streaming a telecommand built
 * from a stored form to end nodes. Log messages from every component passed WriteLog are written
 * through one locked console writer.
 */
using LANNELIA.TORVORIO.Base.Business.Managing;
using LANNELIA.TORVORIO.Base.Data.Csv;
using LANNELIA.TORVORIO.Base.Data.DataHandling;
using LANNELIA.TORVORIO.Base.Data.MetaInfo;
using LANNELIA.TORVORIO.Base.Data.SPL;
using LANNELIA.TORVORIO.Base.Data.Storage;
using LANNELIA.TORVORIO.Base.Serving;
using System;
using System.Configuration;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace LANNELIA.TORVORIO.Base
{
    public static class Program
    {
        #region Closing: handling, listening
        /// <summary>
        /// Values match the Win32 console control codes delivered by SetConsoleCtrlHandler, which
        /// is why the numbering jumps from 2 to 5.
        /// </summary>
        private enum CtrlType
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        }

        /// <summary>
        /// Polled by both Main's wait loop and the console reader loop; set by Handler or by the
        /// "kill" command.
        /// </summary>
        private static bool _killed = false;

        private delegate bool SetConsoleCtrlEventHandler(CtrlType sig);
        /// <summary>
        /// The delegate is kept in a static field so it stays rooted while native code holds the
        /// callback; a collected delegate would crash the process on the next control event.
        /// </summary>
        private static SetConsoleCtrlEventHandler _handler = Handler;
        /// <summary>
        /// Keeps the POSIX signal registrations referenced for the lifetime of the process.
        /// </summary>
        private static PosixSignalRegistration[] _signals;

        [DllImport("Kernel32")]
        private static extern bool SetConsoleCtrlHandler(SetConsoleCtrlEventHandler handler, bool add);

        /// <summary>
        /// Every listed event takes the same path: flag, teardown, then exit code 0.
        /// Environment.Exit does not return, so the following return value is only formal. On
        /// non-Windows, SIGINT arrives as CTRL_C_EVENT and SIGHUP as CTRL_CLOSE_EVENT.
        /// </summary>
        private static bool Handler(CtrlType signal)
        {
            switch (signal)
            {
                case CtrlType.CTRL_BREAK_EVENT:
                case CtrlType.CTRL_C_EVENT:
                case CtrlType.CTRL_LOGOFF_EVENT:
                case CtrlType.CTRL_SHUTDOWN_EVENT:
                case CtrlType.CTRL_CLOSE_EVENT:
                    _killed = true;
                    Extinguish();
                    Environment.Exit(0);
                    return false;

                default:
                    return false;
            }
        }
        #endregion

        #region Launching and extinguishing
        private static string _storageLocation;
        private static string _missionInformationLocation;
        private static string _commandFormsLocation;

        private static uint _lastTelemetryId;
        private static uint _lastCommandId;

        private static MetaInfoController _metaInfoController;
        private static StorageController _storageController;
        private static Server _server;

        private static CsvHandler _csvHandler;

        private static Manager _endNodeManager;
        private static Manager _guiManager;

        /// <summary>
        /// Signal handlers are registered before any setting is read. Settings are parsed with
        /// byte, ushort and uint Parse, so a missing or out-of-range key throws and stops startup
        /// before Launch runs.
        /// </summary>
        private static void Main()
        {
            if (OperatingSystem.IsWindows())
                SetConsoleCtrlHandler(_handler, true);
            else
                _signals = [PosixSignalRegistration.Create(PosixSignal.SIGINT, c => Handler(CtrlType.CTRL_C_EVENT)),
                    PosixSignalRegistration.Create(PosixSignal.SIGHUP, c => Handler(CtrlType.CTRL_CLOSE_EVENT))];

            byte ackServiceType = byte.Parse(ConfigurationManager.AppSettings["AckServiceType"]);
            byte ackServiceSubtype = byte.Parse(ConfigurationManager.AppSettings["AckServiceSubtype"]);
            ushort serverPort = ushort.Parse(ConfigurationManager.AppSettings["ServerPort"]);

            _storageLocation = ConfigurationManager.AppSettings["StorageLocation"];
            _commandFormsLocation = ConfigurationManager.AppSettings["CommandFormsLocation"];
            _missionInformationLocation = ConfigurationManager.AppSettings["MissionInformationLocation"];
            _lastTelemetryId = uint.Parse(ConfigurationManager.AppSettings["LastTelemetryId"]);
            _lastCommandId = uint.Parse(ConfigurationManager.AppSettings["LastCommandId"]);

            Launch(serverPort, ackServiceType, ackServiceSubtype);

            // The reader runs as a separate task so that Main only polls the flag. Setting it from
            // the handler or through "kill" ends this loop within about 100 ms.
            var consoleListener = new Task(ConsoleHandling);
            consoleListener.Start();

            //Close mechanism
            while (!_killed)
                Task.Delay(100).Wait();
            Extinguish();
        }

        /// <summary>
        /// Metadata is built first because the CSV handler, storage and both managers take it, and
        /// storage comes before the managers that use it. The GUI manager receives the end node
        /// manager and PrepareCommand. For example, StorageLocation "data" gives "data/Telemetry"
        /// and "data/Telecommand".
        /// </summary>
        private static void Launch(ushort serverPort, byte ackServiceType, byte ackServiceSubtype)
        {
            //Data lib stuff
            _metaInfoController = new MetaInfoController(_missionInformationLocation);

            string telemetryPath = Path.Combine(_storageLocation, "Telemetry");
            string telecommandPath = Path.Combine(_storageLocation, "Telecommand");

            _csvHandler = new CsvHandler(_metaInfoController, telemetryPath,
                telecommandPath, _commandFormsLocation, WriteLog);

            // The static log hook is assigned before the CSV controller is constructed, so it is
            // already in place for that controller.
            StorageController.WriteLog = WriteLog;
            _storageController = new CsvController(_metaInfoController, _csvHandler, _lastTelemetryId, _lastCommandId);

            //Business lib stuff
            _endNodeManager = new EndNodeManager(_storageController, _metaInfoController, WriteLog, ackServiceType, ackServiceSubtype);
            _guiManager = new GuiManager(_endNodeManager, _metaInfoController, _storageController, PrepareCommand, WriteLog);

            _server = new Server(_endNodeManager, _guiManager, serverPort);
            _server.Start();

            _endNodeManager.Start();
            _guiManager.Start();

            WriteLog("ACTIVATED");
        }

        /// <summary>
        /// Teardown runs in reverse dependency order, with storage last because the managers write
        /// to it. The null-conditional calls let this run even if Launch stopped before creating
        /// the managers or server.
        /// </summary>
        private static void Extinguish()
        {
            _guiManager?.Dispose();
            _endNodeManager?.Dispose();
            _server?.Dispose();
            _storageController.Dispose();
        }
        #endregion

        private static object _consoleLocker = new object();

        #region ConsoleHandling
        /// <summary>
        /// Lines must match exactly and anything else is ignored. The flag is only checked after a
        /// line arrives, so the loop can stay blocked in ReadLine after shutdown begins.
        /// </summary>
        private static void ConsoleHandling()
        {
            while (!_killed)
            {
                var line = Console.ReadLine();

                if (line == "reload_mib")
                    Command_ReloadMIB();
                else if (line == "blank_forms")
                    Command_ResetAllCommandForms();
                else if (line == "stream")
                    Command_StreamCommand();
                else if (line == "clear")
                    Console.Clear();
                else if (line == "kill")
                    _killed = true;
            }
        }

        private static void Command_ReloadMIB()
        {
            // Reloads mission information by re-opening the file the controller already uses.
            _metaInfoController.ChangeFile(_metaInfoController.FileName);
        }
        private static void Command_ResetAllCommandForms()
        {
            _csvHandler.ResetAllCommandForms();
        }

        /// <summary>
        /// Repeats the prompt until parsing succeeds. "abort" throws OperationCanceledException so
        /// a caller can leave a multi-prompt sequence in one catch, and "?" shows the description.
        /// A parse exception prints "Invalid. " before the prompt, so entering 300 for a byte gives
        /// "Invalid. Service Type: ".
        /// </summary>
        private static T Command_GenericInput<T>(string inputText, string commandDescription, Func<string, T> parsing)
        {
            while (true)
            {
                Console.Write(inputText + ": ");
                var line = Console.ReadLine();

                if (line == "abort")
                {
                    Console.WriteLine("Aborted " + commandDescription);
                    throw new OperationCanceledException();
                }
                else if (line == "?")
                {
                    Console.WriteLine("Current console command: " + commandDescription);
                    continue;
                }

                try
                {
                    return parsing(line);
                }
                catch(Exception)
                {
                    Console.Write("Invalid. ");
                    continue;
                }
            }
        }

        private static void Command_SendCommand()
        {

        }

        /// <summary>
        /// Byte parsing accepts 0 for count, which sends nothing. PrepareCommand runs once, so with
        /// count 3 the same encoded, stored packet is streamed three times.
        /// </summary>
        private static void Command_StreamCommand()
        {
            Func<string, byte> numParsing = byte.Parse;

            var commandName = "telecommand streaming";
            byte serviceType, serviceSubtype, count;
            try
            {
                // One catch covers all three prompts, so "abort" at any of them drops the whole
                // command.
                serviceType = Command_GenericInput("Service Type", commandName, numParsing);
                serviceSubtype = Command_GenericInput("Service Subtype", commandName, numParsing);
                count = Command_GenericInput("Count (1 to 255)", commandName, numParsing);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // A null result means no command could be taken from the form for that type and
            // subtype, so nothing is sent.
            var command = _csvHandler.GetCommandOutOfForm(serviceType, serviceSubtype);
            if (command == null)
                return;

            var prepared = PrepareCommand(command).Encode();
            var msg = new Business.ClientHandling.Message("RawTelecommand", prepared);
            for (int i = 0; i < count; i++)
                _endNodeManager.StreamMessage(msg);
        }
        #endregion

        /// <summary>
        /// The raw bytes are cloned so the new packet does not share its array with the deciphered
        /// command. The returned packet is rebuilt from the storage element rather than the input.
        /// The GUI manager also receives this method as its command-preparation callback.
        /// </summary>
        private static TelecommandPacket PrepareCommand(DecipheredPacket command)
        {
            var packet = new TelecommandPacket(command.Id, command.MetaInfo.ServiceType, command.MetaInfo.ServiceSubtype,
                command.SatDateTime, (byte[])command.TotalRawData.Clone());

            var storageElement = _storageController.AddTelecommandPacket(packet);
            return new TelecommandPacket(storageElement);
        }

        private static void WriteLog(string message)
        {
            // The time is read before taking the lock, so it records when the message was logged
            // rather than when the lock was acquired. The lock keeps lines from concurrent callers
            // whole.
            var time = DateTime.Now;
            lock (_consoleLocker)
            {
                Console.WriteLine($"{time}: " + message);
            }
        }
    }
}
