/*
 * Starts the device simulator. It reads several XML configuration files and decides whether an
 * already running simulator can be kept. Otherwise it launches one simulator process per
 * configured controller and expansion board, each hosted in a tab of a WPF window. Main drives the
 * sequence: the Load methods fill static fields (boot mode, manifest dictionary, bus topology,
 * config dirs) that CheckBootMode, CheckControllers and StartControllers read later, so their call
 * order matters. Named events coordinate with other instances: a starting instance signals one to
 * stop an earlier simulator, and another is signaled for the device app. Background tasks watch
 * the CNC application process and the tab count, and close the window when either goes away.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using System.Xml;
using System.Xml.Linq;
using System.IO;

namespace Simulator
{
    static class Program
    {
        /// <summary>
        /// Filled by LoadBootstrapper. The DefaultConfigDir and OEMConfigDir getters dereference
        /// it, so they must not be read before LoadBootstrapper runs.
        /// </summary>
        private static Bootstrapper bootstrapper = null;
        /// <summary>
        /// Root of the controller executables and of CtrlManifest.cfg. This initializer runs before
        /// bootDir's own initializer, while bootDir is still null, and BootDir's whitespace check
        /// covers that. The later initializer then sets bootDir back to empty, so the getter
        /// computes it again on its next use.
        /// </summary>
        private readonly static string deviceBasePath = Path.Combine(BootDir, "DriverCH365");
        /// <summary>
        /// Process name searched for by WatchCNCSystem. LoadAppConfig may replace it with the Name
        /// element of App.cfg, so App.cfg must be loaded before that search.
        /// </summary>
        private static string appName = "NcStudio";

        /// <summary>
        /// Resolves the bootstrapper's default config directory to a full path once. A relative
        /// value such as "Config" becomes the full form of BootDir plus "Config"; a rooted one is
        /// only normalized. When the bootstrapper has no value, an empty string is returned and
        /// nothing is cached.
        /// </summary>
        internal static string DefaultConfigDir
        {
            get
            {
                if (defaultConfigDir == null)
                {
                    if (bootstrapper.DefaultConfigDir == null)
                    {
                        return String.Empty;
                    }

                    if (Path.IsPathRooted(bootstrapper.DefaultConfigDir))
                    {
                        defaultConfigDir = Path.GetFullPath(bootstrapper.DefaultConfigDir);
                    }
                    else
                    {
                        defaultConfigDir = Path.GetFullPath(Path.Combine(Program.BootDir, bootstrapper.DefaultConfigDir));
                    }
                }

                return defaultConfigDir;
            }
        }

        /// <summary>
        /// Same resolution as DefaultConfigDir, applied to the OEM directory; GetConnectionCfgPath
        /// checks this directory first.
        /// </summary>
        internal static string OEMConfigDir
        {
            get
            {
                if (oemConfigDir == null)
                {
                    if (bootstrapper.OEMConfigDir == null)
                    {
                        return String.Empty;
                    }

                    if (Path.IsPathRooted(bootstrapper.OEMConfigDir))
                    {
                        oemConfigDir = Path.GetFullPath(bootstrapper.OEMConfigDir);
                    }
                    else
                    {
                        oemConfigDir = Path.GetFullPath(Path.Combine(Program.BootDir, bootstrapper.OEMConfigDir));
                    }
                }

                return oemConfigDir;
            }
        }

        /// <summary>
        /// Falls back to the application base directory whenever the cached value is null, empty or
        /// whitespace, which also covers reads made during static initialization.
        /// </summary>
        internal static string BootDir
        {
            get
            {
                if (String.IsNullOrWhiteSpace(bootDir))
                {
                    bootDir = AppDomain.CurrentDomain.BaseDirectory;
                }

                return bootDir;
            }
        }

        /// <summary>
        /// Set in Main just before StartControllers. WatchSimulator polls its Items, and Main's
        /// finally block disposes it.
        /// </summary>
        internal static SimuTabControl SimuTabControl { get; private set; }

        /// <summary>
        /// One entry per Controller element in Connection.cfg, in bus order and then document
        /// order, appended by LoadConnection. Controllers and their EXIO boards are started and
        /// checked in this order.
        /// </summary>
        private static readonly List<ControllerInfo> topologyInfos = new List<ControllerInfo>();
        /// <summary>
        /// Running processes whose names match a *Simulator.exe file under the driver folder,
        /// gathered by GetSimuProcess. CheckControllers compares against this list, and
        /// CloseControllers kills and disposes each entry.
        /// </summary>
        private static readonly List<Process> processList = new List<Process>();
        /// <summary>
        /// Manifest entries keyed by the Type attribute with the default, case-sensitive string
        /// comparer. Both controller types and EXIO names are looked up here.
        /// </summary>
        private static readonly Dictionary<string, ControllerStartupInfo> ctrlStartupInfos = new Dictionary<string, ControllerStartupInfo>();
        /// <summary>
        /// Stays Related unless Simulator.cfg names a valid BootMode.
        /// </summary>
        private static BootMode bootMode = BootMode.Related;

        /// <summary>
        /// Named manual-reset event owned by this instance, so that a later starting instance can
        /// tell it to exit.
        /// </summary>
        private static EventWaitHandle waitHandle;
        /// <summary>
        /// Read from background tasks, which either check it for null or wait until it is assigned.
        /// </summary>
        private static SimulatorWindow window;

        /// <summary>
        /// Placeholders replaced in a controller's Args string; WINDOW_MINI is the value always
        /// substituted for {State}.
        /// </summary>
        private const string CTRL_NO = "{CtrlNo}";
        private const string BUS_NO = "{BusNo}";
        private const string TYPE_NAME = "{TypeName}";
        private const string WINDOW_STATE = "{State}";
        private const string WINDOW_MINI = "1";

        /// <summary>
        /// EVENT_WAIT_HANDLE_NAME names the event each running simulator waits on.
        /// DEVICE_WAIT_HANDLE_NAME names one that this program only opens and signals, never
        /// creates.
        /// </summary>
        private const string DEVICE_WAIT_HANDLE_NAME = "PhoenixSimuAppEventWaitHandle";
        private const string EVENT_WAIT_HANDLE_NAME = "SingletonPhoenixSimuApp";
        private const string CTRL_MANIFEST_FILE_NAME = "CtrlManifest.cfg";
        private const string SIMULATOR_FILE_NAME = "Simulator.cfg";
        private const string BOOTSTRAPPER_FILE_NAME = "Bootstrapper.cfg";
        private const string CONNECTION_FILE_NAME = "Connection.cfg";
        private const string APP_CFG_FILE_NAME = "App.cfg";

        /// <summary>
        /// Limits applied by LoadConnection. They also keep the bus and controller indices within a
        /// byte.
        /// </summary>
        private const int MAX_CTRL_COUNT = 8;
        private const int MAX_BUS_COUNT = 2;
        /// <summary>
        /// Used both as the pause before the tab control launches and as the tab-count polling
        /// period, in milliseconds.
        /// </summary>
        private const int WATCH_INTERVAL = 500;
        /// <summary>
        /// DELAY_TIME times MAX_TRIES bounds the wait for the CNC main window: 100 ms times 6000
        /// tries is 600 seconds.
        /// </summary>
        private const int DELAY_TIME = 100;
        private const int MAX_TRIES = 6000;
        private const int MAX_FOCUS_TRIES = 5;

        private static string defaultConfigDir = null;
        private static string oemConfigDir = null;
        private static string bootDir = String.Empty;

        /// <summary>
        /// Runs the startup in a fixed order. The rendering mode is set first. The Load methods
        /// follow, because LoadConnection resolves paths through the bootstrapper's directories and
        /// WatchCNCSystem needs the app name and boot mode. Process discovery must come before
        /// CheckBootMode, whose close path kills the discovered controllers. Any exception ends
        /// Main silently, and the finally block disposes whatever was created.
        /// </summary>
        [STAThread]
        internal static void Main()
        {
            try
            {
                OptimizerBoot();

                // Whether this event existed decides if it is signaled after the controllers
                // start. When it does not exist, the out value is null, hence the null-conditional
                // calls.
                bool deviceAppWaitHandleExisted = EventWaitHandle.TryOpenExisting(DEVICE_WAIT_HANDLE_NAME, out EventWaitHandle deviceAppWaitHandle);

                LoadBootstrapper();
                LoadAppConfig();
                LoadConnection();
                LoadCtrlManifest();
                LoadSimuConfig();
                GetSimuProcess();
                Process ncsProcess = WatchCNCSystem();

                // True only in Independent mode when a previous simulator is still running with
                // matching controllers. This instance then signals the device handle and quits,
                // leaving the old simulator in place.
                if (CheckBootMode(bootMode))
                {
                    deviceAppWaitHandle?.Set();
                    deviceAppWaitHandle?.Dispose();
                    return;
                }

                // Must exist before StartControllers, which adds a tab for each process it
                // launches.
                SimuTabControl = new SimuTabControl();
                StartControllers();

                if (deviceAppWaitHandleExisted)
                {
                    deviceAppWaitHandle?.Set();
                    deviceAppWaitHandle?.Dispose();
                }

                Thread.Sleep(WATCH_INTERVAL);
                SimuTabControl.Launch();

                Grid grid = new Grid();
                grid.Children.Add(SimuTabControl);

                window = new SimulatorWindow
                {
                    Content = grid
                };

                // CheckBootMode may have set this same named event to stop an earlier instance,
                // and a manual-reset event stays signaled. Reset clears it before the task below
                // waits; otherwise the task would exit the window at once. The task exits the
                // window when the next starting instance signals the event.
                waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, EVENT_WAIT_HANDLE_NAME);
                waitHandle.Reset();
                Task.Factory.StartNew(() =>
                {
                    waitHandle.WaitOne();
                    window.Exit();
                });
                // Started only after window is assigned, because its task calls window.Exit
                // without a null check.
                WatchSimulator();

                // Brings an already running CNC window to the front once the simulator window
                // exists. The task started by WatchCNCSystem does the same after the CNC main
                // window appears.
                if (ncsProcess != null)
                {
                    HandleRunningInstance(ncsProcess);
                }

                Application winApp = new Application();

                winApp.Exit += (o, e) =>
                {
                    window.Dispose();
                };
                // Blocks until the WPF application shuts down; the Exit handler above then
                // disposes the window.
                winApp.Run();
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                // Also runs after the early return from CheckBootMode, when all three are still
                // null.
                SimuTabControl?.Dispose();
                window?.Dispose();
                waitHandle?.Dispose();
            }
        }

        /// <summary>
        /// Bits 16 and up of RenderCapability.Tier hold the rendering tier (0, 1 or 2). Below tier
        /// 2 the process switches WPF to software rendering, and this must happen before any window
        /// is created.
        /// </summary>
        static void OptimizerBoot()
        {
            if ((RenderCapability.Tier >> 16) < 2)
            {
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            }
        }

        /// <summary>
        /// A missing file, a missing Name element or a blank name keeps the default appName. Unlike
        /// the other loaders, this one does not catch parse errors, so a malformed App.cfg ends
        /// Main.
        /// </summary>
        private static void LoadAppConfig()
        {
            string cfgFilePath = Path.Combine(Program.BootDir, APP_CFG_FILE_NAME);
            if (File.Exists(cfgFilePath))
            {
                XElement xeApp = XElement.Load(cfgFilePath);
                XElement appNameElement = xeApp.Element("Name");

                string name = appNameElement?.Value;

                if (!String.IsNullOrWhiteSpace(name))
                {
                    appName = name;
                }
            }
        }

        /// <summary>
        /// Always replaces the bootstrapper with a fresh object first, so the directory getters
        /// have something to read even when the file is absent or invalid. A missing node leaves
        /// that directory null. Errors inside the try are swallowed.
        /// </summary>
        private static void LoadBootstrapper()
        {
            bootstrapper = new Bootstrapper();

            string cfgFilePath = Path.Combine(Program.BootDir, BOOTSTRAPPER_FILE_NAME);
            if (!File.Exists(cfgFilePath))
            {
                return;
            }

            using (Stream fileStream = AtomicFileService.AtomicReadEx(cfgFilePath, false))
            {
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(fileStream);

                    XmlNode defaultConfigXmlNode = xmlDoc.SelectSingleNode("Bootstrapper/DefaultConfigDir");
                    if (defaultConfigXmlNode != null)
                    {
                        bootstrapper.DefaultConfigDir = defaultConfigXmlNode.InnerText;
                    }

                    XmlNode oemConfigXmlNode = xmlDoc.SelectSingleNode("Bootstrapper/OEMConfigDir");
                    if (oemConfigXmlNode != null)
                    {
                        bootstrapper.OEMConfigDir = oemConfigXmlNode.InnerText;
                    }
                }
                catch (Exception)
                {
                    /////ignore/////
                }
            }
        }

        /// <summary>
        /// Tries every BootMode element in order, and the last one that parses wins. Enum.TryParse
        /// is case-sensitive here and also accepts any integer string as that enum value, even one
        /// that no member has. Text that does not parse is ignored.
        /// </summary>
        private static void LoadSimuConfig()
        {
            string cfgFilePath = Path.Combine(Program.BootDir, SIMULATOR_FILE_NAME);
            if (!File.Exists(cfgFilePath))
            {
                return;
            }
            try
            {
                XElement xe;
                using (Stream fileStream = AtomicFileService.AtomicReadEx(cfgFilePath, false))
                {
                    xe = XElement.Load(fileStream);
                }

                foreach (var element in xe.Elements("BootMode"))
                {
                    if (element != null)
                    {
                        BootMode bootMode;
                        if (Enum.TryParse(element.Value, out bootMode))
                        {
                            Program.bootMode = bootMode;
                        }
                    }
                }
            }
            catch (Exception)
            {
                /////ignore/////
            }
        }

        /// <summary>
        /// The manifest lives in the driver folder, not the boot folder. For each Controller
        /// element with a non-blank Type, the first occurrence wins and later duplicates are
        /// skipped. Path and Args stay null when their attributes are absent. A load error is
        /// written to Trace and leaves the dictionary unchanged.
        /// </summary>
        private static void LoadCtrlManifest()
        {
            string cfgFilePath = Path.Combine(deviceBasePath, CTRL_MANIFEST_FILE_NAME);
            if (!File.Exists(cfgFilePath))
            {
                return;
            }

            try
            {
                XElement xe;
                using (Stream fileStream = AtomicFileService.AtomicReadEx(cfgFilePath, false))
                {
                    xe = XElement.Load(fileStream);
                }

                foreach (var element in xe.Elements("Controller"))
                {
                    string ctrlType = element.Attribute("Type")?.Value;
                    if (!String.IsNullOrWhiteSpace(ctrlType) && !ctrlStartupInfos.ContainsKey(ctrlType))
                    {
                        ctrlStartupInfos.Add(ctrlType, new ControllerStartupInfo()
                        {
                            ControllerType = ctrlType,
                            ExeFilePath = element.Attribute("Path")?.Value,
                            Arguments = element.Attribute("Args")?.Value
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            
        }

        /// <summary>
        /// Builds topologyInfos from the Bus elements of Connection.cfg, which GetElementsByTagName
        /// matches at any depth. The bus index becomes BusNo and the controller's position under
        /// its bus becomes ControllerNo. For example, the second Controller of the first Bus gets
        /// BusNo 0 and ControllerNo 1.
        /// </summary>
        private static void LoadConnection()
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(GetConnectionCfgPath());
                
                XmlNodeList connectionXmlNode = xmlDoc.GetElementsByTagName("Bus");
                // More than MAX_BUS_COUNT buses leaves the topology empty.
                if (connectionXmlNode.Count > MAX_BUS_COUNT)
                {
                    return;
                }

                for (int i = 0; i < connectionXmlNode.Count; i++)
                {
                    XmlNodeList controllerXmlList = connectionXmlNode[i].SelectNodes("Controller");
                    // Too many controllers on one bus stops the load there, but controllers
                    // already added from earlier buses stay in topologyInfos.
                    if (controllerXmlList.Count > MAX_CTRL_COUNT)
                    {
                        return;
                    }

                    List<bool> extractExioList = new List<bool>();
                    for (int j = 0; j < controllerXmlList.Count; j++)
                    {
                        XmlNodeList exioXmlList = controllerXmlList[j].SelectNodes("EXIO");
                        // A missing Type, BusType, SlaveAddr or Name attribute throws, as does a
                        // BusType or SlaveAddr outside 0 to 65535. The catch below swallows the
                        // exception, and the topology keeps only the controllers added before it.
                        ControllerInfo ctrlInfo = new ControllerInfo()
                        {
                            ControllerName = controllerXmlList[j].Attributes["Type"].Value,
                            BusNo = (byte)i,
                            ControllerNo = (byte)j,
                            ExioCtrl = new List<ExioInfo>()
                        };

                        ctrlInfo.NumOfExio = exioXmlList.Count;

                        for (int k = 0; k < ctrlInfo.NumOfExio; k++)
                        {
                            ctrlInfo.ExioCtrl.Add(new ExioInfo()
                            {
                                BusType = ushort.Parse(exioXmlList[k].Attributes["BusType"].Value),
                                SlaveAddr = ushort.Parse(exioXmlList[k].Attributes["SlaveAddr"].Value),
                                ExioName = exioXmlList[k].Attributes["Name"].Value,
                            });
                            extractExioList.Add(false);
                        }

                        topologyInfos.Add(ctrlInfo);

                        if (controllerXmlList[j].Attributes["Mask"] != null)
                        {
                            bool isMask;
                            bool.TryParse(controllerXmlList[j].Attributes["Mask"].Value, out isMask);
                            extractExioList.Add(isMask);
                        }
                        else
                        {
                            extractExioList.Add(false);
                        }
                    }

                }
            }
            catch (Exception)
            {
                /////ignore/////
            }
        }

        /// <summary>
        /// Returns the first existing file among the OEM directory, the default config directory
        /// and the boot directory, in that order. The boot path is returned even when it does not
        /// exist, and LoadConnection's catch then handles the load error. When a config directory
        /// is empty, the combined path is just the file name, which is checked relative to the
        /// working directory.
        /// </summary>
        private static string GetConnectionCfgPath()
        {
            string bootCfgPath = Path.Combine(BootDir, CONNECTION_FILE_NAME);
            string defaultCfgPath = Path.Combine(DefaultConfigDir, CONNECTION_FILE_NAME);
            string oemCfgPath = Path.Combine(OEMConfigDir, CONNECTION_FILE_NAME);

            if (File.Exists(oemCfgPath))
            {
                return oemCfgPath;
            }
            if (File.Exists(defaultCfgPath))
            {
                return defaultCfgPath;
            }

            return bootCfgPath;
        }

        /// <summary>
        /// Returns true when this instance should hand over and exit. In Independent mode, a
        /// running simulator (its named event exists) whose controllers match is kept. In every
        /// other case, any earlier simulator is signaled to exit, other processes with this
        /// program's name are killed and the discovered controllers are killed, so this instance
        /// starts fresh.
        /// </summary>
        private static bool CheckBootMode(BootMode bootMode)
        {
            if (bootMode == BootMode.Independent)
            {
                if (EventWaitHandle.TryOpenExisting(EVENT_WAIT_HANDLE_NAME, out EventWaitHandle waitHandle) && CheckControllers())
                {
                    return true;
                }

                // waitHandle is null here when no earlier simulator created the event.
                waitHandle?.Set();
                CloseSimulator();
                CloseControllers();
            }
            else
            {
                if (EventWaitHandle.TryOpenExisting(EVENT_WAIT_HANDLE_NAME, out EventWaitHandle waitHandle))
                {
                    waitHandle.Set();
                }
                CloseSimulator();
                CloseControllers();
            }

            return false;
        }

        /// <summary>
        /// Searches the driver folder recursively for files ending in Simulator.exe and collects
        /// every running process whose name equals such a file's name without extension. Two
        /// same-named files in different subfolders add the same processes twice. A missing driver
        /// folder makes GetFiles throw, which Main's catch turns into a silent exit.
        /// </summary>
        private static void GetSimuProcess()
        {
            string[] ctrlFiles = Directory.GetFiles(deviceBasePath, "*Simulator.exe", SearchOption.AllDirectories);
            foreach (string file in ctrlFiles)
            {
                var process = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(file));
                if (process.Length != 0)
                {
                    foreach (var proc in process)
                    {
                        processList.Add(proc);
                    }
                }
            }
        }

        /// <summary>
        /// Counts must match first. Each configured controller then takes one running process with
        /// its exe name, and that process's command line must equal one of the expected command
        /// lines built with the same placeholder substitution as StartControllers. Matched
        /// processes are removed from a copy of the list, so one process cannot satisfy two entries
        /// and CloseControllers still finds them all. Expansion I/O boards are not part of this
        /// comparison.
        /// </summary>
        private static bool CheckControllers()
        {
            bool bSame = true;
            if (processList.Count != topologyInfos.Count)
            {
                bSame = false;
            }
            else
            {
                List<string> compare = new List<string>();
                List<Process> candidates = new List<Process>(processList);

                foreach (var element in topologyInfos.ToArray())
                {
                    if (ctrlStartupInfos.TryGetValue(element.ControllerName, out ControllerStartupInfo ctrlInfo))
                    {
                        if (!String.IsNullOrWhiteSpace(ctrlInfo.ExeFilePath))
                        {
                            string commandLineStr = String.Empty;
                            if (!String.IsNullOrWhiteSpace(ctrlInfo.Arguments))
                            {
                                commandLineStr = ctrlInfo.Arguments
                                    .Replace(CTRL_NO, element.ControllerNo.ToString())
                                    .Replace(BUS_NO, element.BusNo.ToString())
                                    .Replace(TYPE_NAME, element.ControllerName)
                                    .Replace(WINDOW_STATE, WINDOW_MINI);

                                // Example: Args "-c {CtrlNo} -b {BusNo} -s {State}" for controller
                                // 1 on bus 0 gives the quoted full exe path followed by "-c 1 -b 0
                                // -s 1". A controller with blank Args adds no expected line.
                                compare.Add("\"" + Path.Combine(deviceBasePath, ctrlInfo.ExeFilePath) + "\" " + commandLineStr);
                            }
                        }
                    }
                }

                // The loop stops at the first failure. Controllers with no manifest entry or no
                // exe path are skipped here, yet they still counted in the count check above.
                foreach (var tinfo in topologyInfos.ToArray())
                {
                    if (ctrlStartupInfos.TryGetValue(tinfo.ControllerName, out ControllerStartupInfo ctrlInfo))
                    {
                        if (!String.IsNullOrWhiteSpace(ctrlInfo.ExeFilePath))
                        {
                            string ctrlName = Path.GetFileNameWithoutExtension(ctrlInfo.ExeFilePath);
                            Process targetProc = candidates.Find(p => p.ProcessName.Equals(ctrlName, StringComparison.OrdinalIgnoreCase));
                            if (targetProc == null)
                            {
                                bSame = false;
                                break;
                            }
                            candidates.Remove(targetProc);
                            // A null command line counts as a mismatch.
                            string commandLineArgs = targetProc.GetCommandLineArgs();
                            if (commandLineArgs != null)
                            {
                                if (compare.Any(str =>
                                {
                                    return str.Equals(commandLineArgs, StringComparison.OrdinalIgnoreCase);
                                }))
                                {
                                    continue;
                                }
                                else
                                {
                                    bSame = false;
                                    break;
                                }
                            }
                            else
                            {
                                bSame = false;
                                break;
                            }
                        }
                    }

                }
            }

            return bSame;
        }

        /// <summary>
        /// Kill failures, such as a process that has already exited, are ignored, and each Process
        /// object is disposed either way.
        /// </summary>
        private static void CloseSimulator()
        {
            Process currentProcess = Process.GetCurrentProcess();
            foreach (Process proc in Process.GetProcessesByName(currentProcess.ProcessName))
            {
                if (proc.Id != currentProcess.Id)
                {
                    try
                    {
                        proc.Kill();
                    }
                    catch (Exception)
                    {
                        /////ignore/////
                    }
                    finally
                    {
                        proc?.Dispose();
                    }
                }
            }

            TaskBarUtil.RefreshNotificationArea();
        }

        /// <summary>
        /// Kills and disposes every process gathered by GetSimuProcess, ignoring kill failures.
        /// </summary>
        private static void CloseControllers()
        {
            foreach (Process proc in processList)
            {
                try
                {
                    proc?.Kill();
                }
                catch (Exception)
                {
                    /////ignore/////
                }
                finally
                {
                    proc?.Dispose();
                }
            }
        }

        /// <summary>
        /// Walks the topology in order. A controller with a manifest entry and an exe path gets a
        /// tab and a started Initialize task with its placeholders filled in. Each of its EXIO
        /// boards whose Name has a manifest entry then gets its own tab and task. EXIO Args are
        /// passed unchanged, without placeholder substitution.
        /// </summary>
        private static void StartControllers()
        {
            try
            {
                List<Task> startupTasks = new List<Task>();

                foreach (var element in topologyInfos.ToArray())
                {
                    if (ctrlStartupInfos.TryGetValue(element.ControllerName, out ControllerStartupInfo ctrlInfo))
                    {
                        if (!String.IsNullOrWhiteSpace(ctrlInfo.ExeFilePath))
                        {
                            string commandLineStr = String.Empty;
                            if (!String.IsNullOrWhiteSpace(ctrlInfo.Arguments))
                            {
                                commandLineStr = ctrlInfo.Arguments
                                    .Replace(CTRL_NO, element.ControllerNo.ToString())
                                    .Replace(BUS_NO, element.BusNo.ToString())
                                    .Replace(TYPE_NAME, element.ControllerName)
                                    .Replace(WINDOW_STATE, WINDOW_MINI);
                            }

                            SimuTabItem item = SimuTabControl.AddTabItem(element.ControllerName);
                            startupTasks.Add(SimuTabControl.Initialize(Path.Combine(deviceBasePath, ctrlInfo.ExeFilePath), commandLineStr, item));
                        }
                    }

                    foreach (ExioInfo exInfo in element.ExioCtrl)
                    {
                        if (ctrlStartupInfos.TryGetValue(exInfo.ExioName, out ControllerStartupInfo exioInfo))
                        {
                            if (!String.IsNullOrWhiteSpace(exioInfo.ExeFilePath))
                            {
                                SimuTabItem item = SimuTabControl.AddTabItem(exInfo.ExioName);
                                startupTasks.Add(SimuTabControl.Initialize(Path.Combine(deviceBasePath, exioInfo.ExeFilePath), exioInfo.Arguments, item));
                            }
                        }
                    }
                }
            
                // Blocks until every Initialize task finishes. A fault in any task surfaces here
                // as an AggregateException and is swallowed, so Main continues with the tabs
                // already added.
                Task.WaitAll(startupTasks.ToArray());
            }
            catch (Exception)
            {
                /////ignore/////
            }
        }

        /// <summary>
        /// Looks for a process with the configured app name whose command line contains the base
        /// directory joined with that name. For example, base "C:\App\" and name "Cnc" give
        /// "C:\App\Cnc", which a command line starting with "C:\App\Cnc.exe" contains. Only the
        /// first match is used, and null is returned when no match is running.
        /// </summary>
        private static Process WatchCNCSystem()
        {
            Process[] existProcesses = Process.GetProcessesByName(appName);
            if (existProcesses != null)
            {
                if (existProcesses.Length == 0)
                {
                    return null;
                }
                else
                {
                    Process proc = Array.Find(existProcesses, p =>
                    {
                        return p.GetCommandLineArgs()?.Contains(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, appName)) == true;
                    });

                    if (proc != null)
                    {
                        // Polls every DELAY_TIME ms, for up to MAX_TRIES tries, until the process
                        // has a main window, then tries to bring it forward. HandleRunningInstance
                        // returns at once if the window never appeared.
                        Task.Factory.StartNew(() =>
                        {
                            bool bFound = false;
                            int tries = 0;

                            do
                            {
                                if (proc.MainWindowHandle == IntPtr.Zero)
                                {
                                    Thread.Sleep(DELAY_TIME);
                                    tries++;
                                    Console.WriteLine(tries);
                                }
                                else
                                {
                                    bFound = true;
                                }
                            } while (!bFound && tries < MAX_TRIES);

                            HandleRunningInstance(proc);
                        });

                        // Outside Independent mode, the simulator shuts down when the CNC software
                        // exits. If that exit comes before Main has assigned the window field,
                        // the task waits for it.
                        if (Program.bootMode != BootMode.Independent)
                        {
                            Task.Factory.StartNew(() =>
                            {
                                proc.WaitForExit();
                                while (window == null)
                                {
                                    Thread.Sleep(DELAY_TIME);
                                }
                                window.Exit();
                            });
                        }

                        return proc;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Polls every WATCH_INTERVAL ms for the life of the process and calls window.Exit whenever
        /// the tab control has no items, again on each pass while it stays empty. The loop runs on
        /// a thread-pool thread, which does not keep the process alive.
        /// </summary>
        private static void WatchSimulator()
        {
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    if (SimuTabControl.Items.Count == 0)
                    {
                        window.Exit();
                    }
                    Thread.Sleep(WATCH_INTERVAL);
                }
            });
        }

        /// <summary>
        /// Does nothing when the process is null or has no main window. Otherwise it calls
        /// SetForegroundWindow up to MAX_FOCUS_TRIES times and stops as soon as GetForegroundWindow
        /// reports that window, because Windows may refuse a single foreground request.
        /// </summary>
        internal static void HandleRunningInstance(Process proc)
        {
            if (proc == null || proc.MainWindowHandle == IntPtr.Zero)
            {
                return;
            }
            IntPtr hForeground = NativeMethods.GetForegroundWindow();

            for (int i = 0; i < MAX_FOCUS_TRIES && hForeground != proc.MainWindowHandle; i++)
            {
                NativeMethods.SetForegroundWindow(proc.MainWindowHandle);
                hForeground = NativeMethods.GetForegroundWindow();
            }
         }
    }
}
