/*
 * Runs a tray-icon form that tracks connected devices, shows their update and charging state
 * through the notification icon and balloon tips, and drives firmware flashing. The constructor
 * sets up icons, timers, the app-update lookup and registry entries on the UI thread. A
 * BackgroundWorker then runs InitManagers, which builds the download, device-availability and DFU
 * managers and starts an HTTP server whose handler factory raises update-request events. Manager
 * and server callbacks arrive on other threads, so methods that touch the icon marshal through
 * BeginInvoke, or run on timers whose SynchronizingObject is this form. deviceState is shared by
 * all of them: while it is DeviceFlashing, the detect and not-detect callbacks return early.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using TelriZo.Properties;
using HybridDSP.Net.HTTP;
using Microsoft.Win32;
using WindowsInterOp;
using AppLimit.NetSparkle;
using ZentatroSetupComplete;
using Timer = System.Timers.Timer;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using System.Management;
using Timers = System.Timers;
using TelriZo.Common;
using TelriZo.Utils;
using static TelriZo.Enums.TelriZoEnums;
using TelriZo.Upnp;
using ZentatroUpConfig;

namespace TelriZo
{
    public class TrayServer : Form
    {
        public delegate int HookProc(int nCode, IntPtr wParam, IntPtr lParam);
        private delegate void RefreshContextMenu(int ind, string text);

        /// <summary>
        /// Static so that callbacks on worker threads can read it. Each callback reassigns
        /// CurrentUICulture from it, because those threads do not carry this form's UI culture.
        /// </summary>
        public static string cultureString;
        /// <summary>
        /// Picks which icon set animatedIconTimer_Elapsed shows. It is assigned before every
        /// StartIconAnimationMode call.
        /// </summary>
        private AnimationType animationType;
        /// <summary>
        /// Two frames are used while flashing, three while charging, and eleven device icons. A
        /// device icon's index is the count of pending updates, and the last entry stands for ten
        /// or more.
        /// </summary>
        Icon[] animationIcons;
        Icon[] chargingIcons;
        Icon[] deviceIcons;

        private Icon inactiveIcon;
        /// <summary>
        /// A one-shot timer. While it is Enabled, HideIcon refuses to hide the tray icon, so the
        /// icon stays up for a minute after start-up or after any HTTP request.
        /// </summary>
        private Timer iconDisplayTimer;

        /// <summary>
        /// One frame counter is shared by every animation type. It is incremented before use and
        /// wrapped to 0 once it reaches the current array's length.
        /// </summary>
        private int animationTimer_currIndex = 0;
        private HTTPServer server;
        
        private DownloadManager downloadManager;

        private bool onceClicked = false;
        /// <summary>
        /// Passed unchanged to the DeviceAvailabilityManager constructor.
        /// </summary>
        private readonly string VID = "290B";
        /// <summary>
        /// Holds the serial from the most recent update request received by the HTTP factory.
        /// </summary>
        private string flashDeviceSerial = "";
        
        private Timer browserCheckTimer;
        /// <summary>
        /// Started in InitManagers and handed to RequestHandlerFactory. It is stopped by
        /// browserCheckTimer_Elapsed or DeviceFlashDone.
        /// </summary>
        private Stopwatch watch = null;
        /// <summary>
        /// Its SynchronizingObject is this form, so Elapsed runs on the UI thread. Its interval is
        /// set on each StartIconAnimationMode call.
        /// </summary>
        private static Timer animatedIconTimer = null;
        private DeviceAvailabilityManager deviceAvailabilityManager;
        private ApplicationUpgrade sparkleUpdate = null;
        /// <summary>
        /// Both flash rates are in milliseconds and become the animation timer's Interval.
        /// </summary>
        private int updatingIconFlashRate = 2000;
        private int chargingIconFlashRate = 1333;
        private BackgroundWorker backWorker = null;
        private BatteryTimer batteryTimer;
        /// <summary>
        /// Loaded from the autoHide setting in the constructor and read by HideIcon.
        /// </summary>
        static public bool autohide = false;
        private PoperContainer m_poperContainer;
        private DFUManager dfuManager;
        private DeviceState deviceState;
        /// <summary>
        /// Stays null until the first left click on the tray icon, so every user of it checks for
        /// null first.
        /// </summary>
        private ContextMenuControl cmc = null;
        private RequestHandlerFactory factory;
        /// <summary>
        /// Captured on the constructing (UI) thread, so that factory_OnDownloadApp can run the
        /// updater there from a server thread.
        /// </summary>
        private Dispatcher dispatcher;
        /// <summary>
        /// Becomes true once the updater reports a new version. From then on HideIcon keeps the
        /// icon visible, and the value is passed to the factory and to each new menu.
        /// </summary>
        private bool appUpdate = false; 
        /// <summary>
        /// Set first in QuitApplication so that OnUpdateCache no longer touches the menu.
        /// </summary>
        private bool quit = false;
        private KeyboardHook hook;

        private NotifyIcon notifyServer;
        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread. Its Tick handler is attached only in
        /// InitManagers.
        /// </summary>
        private System.Windows.Forms.Timer updateTimer;
        private System.Windows.Forms.Timer dfuCheckTimer;
        private IContainer components = null;

        /// <summary>
        /// Zero means no mouse hook is installed. Otherwise it holds the handle returned by
        /// SetWindowsHookEx and needed to unhook.
        /// </summary>
        public static int hMouseHook = 0;
        /// <summary>
        /// The delegate is kept in a static field so that it stays referenced, and is not
        /// collected, while native code holds a pointer to it.
        /// </summary>
        public static HookProc MouseHookProc;
        public const int WH_MOUSE = 7;
        /// <summary>
        /// WH_MOUSE_LL is the low-level mouse hook that ActivateHook installs. WM_LBUTTONDOWN is
        /// compared with the wParam the hook receives.
        /// </summary>
        public const int WH_MOUSE_LL = 14;
        public const int WM_LBUTTONDOWN = 0x201;

        // To initialize SetWindowsHook
        [DllImport("user32.dll", CharSet = CharSet.Auto,
             CallingConvention = CallingConvention.StdCall)]
        public static extern int SetWindowsHookEx(int idHook, HookProc lpfn,
        IntPtr hInstance, int threadId);
        // For UnHooking the hook at application end 
        [DllImport("user32.dll", CharSet = CharSet.Auto,
             CallingConvention = CallingConvention.StdCall)]
        public static extern bool UnhookWindowsHookEx(int idHook);
        // To Call the Next Process in hook chain
        [DllImport("user32.dll", CharSet = CharSet.Auto,
             CallingConvention = CallingConvention.StdCall)]
        public static extern int CallNextHookEx(int idHook, int nCode,
        IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Supplies the module handle passed to SetWindowsHookEx when the mouse hook is installed.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        /// <summary>
        /// Registers a custom URL scheme under HKCU\Software\Classes so that Windows starts this
        /// executable for links of that scheme. The work runs only when the base key is missing, so
        /// on the first run it also turns on start-up with Windows. Later runs only open and close
        /// the key.
        /// </summary>
        private void CreateRegistryProtocol()
        {
            string keyEntry = @"Software\Classes\Telrizo";
            string iconEntry = @"Software\Classes\Telrizo\DefaultIcon";
            string commandEntry = @"Software\Classes\Telrizo\shell\open\command";
            string protocolKeyValue = "URL:Telrizo";
            string protocolKeyName = "URL Protocol";

            // OpenSubKey returns null when the key does not exist, and that null is the only
            // trigger for creating it.
            RegistryKey beatUpdateIntegrationKey = Registry.CurrentUser.OpenSubKey(keyEntry);

            if (beatUpdateIntegrationKey == null)
            {
                // Create the subkey and set
                string absoluteApplicationPath = Application.ExecutablePath;

                beatUpdateIntegrationKey = Registry.CurrentUser.CreateSubKey(keyEntry);
                // A default value of the form "URL:name" and an empty "URL Protocol" value are
                // what make Windows treat the key as a URL protocol handler.
                beatUpdateIntegrationKey.SetValue("", protocolKeyValue);
                beatUpdateIntegrationKey.SetValue(protocolKeyName, "");

                // The DefaultIcon subkey is created with no values and closed at once.
                Registry.CurrentUser.CreateSubKey(iconEntry).Close();

                RegistryKey commandKey = Registry.CurrentUser.CreateSubKey(commandEntry);
                commandKey.SetValue("", absoluteApplicationPath);
                commandKey.Close();
                SetStartup(true);
            }
            // Closes whichever key is held at this point: the one opened above or the one just
            // created.
            beatUpdateIntegrationKey.Close();
        }


        /// <summary>
        /// The order matters. InitializeComponent must create notifyServer and the WinForms timers
        /// before anything uses them. The form handle must exist before the worker thread starts
        /// calling InvokeRequired and BeginInvoke. The managers are built only afterwards, on the
        /// background worker.
        /// </summary>
        public TrayServer(string calculatedCultureString)
        {
            cultureString = calculatedCultureString;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(cultureString);
            InitializeComponent();
            // Ctrl+Alt+Shift+D opens the developer window.
            hook = new KeyboardHook();
            hook.KeyPressed += hook_KeyPressed;
            hook.RegisterHotKey(HotKeyModifiers.Control | HotKeyModifiers.Alt | HotKeyModifiers.Shift, Keys.D);
            // The tray icon is changed from device, timer and server threads; under Mono those
            // changes must run on this thread, through this form's handle.
            CreateHandle();

            // The remap happens after this thread's CurrentUICulture is set. The UI thread
            // therefore keeps es-419, while InitManagers and the callbacks, which read
            // cultureString, use es-MX.
            if (cultureString.Equals("es-419"))
            {
                cultureString = "es-MX";
            }

            SparkComplete.CompleteZentatroCreationUpdate();

            // OnApplicationUpdateFound is what sets appUpdate and shows the update balloon.
            sparkleUpdate = new ApplicationUpgrade(ZentatroUpConfig.ZentatroUpEnv.SparkleServer);
            sparkleUpdate.StartLooking();
            sparkleUpdate.OnApplicationUpdateFound += sparkleUpdate_OnApplicationUpdateFound;

            // Created without an interval. StartIconAnimationMode sets the interval and enables
            // it.
            animatedIconTimer = new Timer();
            animatedIconTimer.SynchronizingObject = this;
            animatedIconTimer.Elapsed += animatedIconTimer_Elapsed;

            dispatcher = Dispatcher.CurrentDispatcher;
            // InitManagers runs on a thread-pool thread, so managers, factory and server may still
            // be null while early UI events run. sparkleUpdate_OnApplicationUpdateFound guards
            // against this with null checks.
            backWorker = new BackgroundWorker();
            backWorker.DoWork += backWorker_DoWork;
            backWorker.WorkerSupportsCancellation = true;
            backWorker.RunWorkerAsync();

            // Starts out undetected until the first DevicesDetected call.
            deviceState = DeviceState.DeviceNotDetected;

            CreateRegistryProtocol();

            inactiveIcon = Resources.inactive;
            notifyServer.Icon = inactiveIcon; 
            notifyServer.Visible = true;
            // AutoReset is false, so the timer fires once after 60 000 ms and then reads as
            // disabled. Enabling it again restarts the minute.
            iconDisplayTimer = new Timer();
            iconDisplayTimer.SynchronizingObject = this;
            iconDisplayTimer.Interval = 60 * 1000; // 1 minute
            iconDisplayTimer.AutoReset = false;
            iconDisplayTimer.Elapsed += iconDisplayTimer_elapsed;
            iconDisplayTimer.Start();

            // Resource icons for the two-frame updating animation.
            animationIcons = new Icon[2];
            animationIcons[0] = Resources.updating_1;
            animationIcons[1] = Resources.updating_2;

            // Resource icons for the three-frame charging animation.
            chargingIcons = new Icon[3];
            chargingIcons[0] = Resources.charging_1;
            chargingIcons[1] = Resources.charging_2;
            chargingIcons[2] = Resources.charging_3;      
           
            // Index 0 is the plain connected icon, used alone in NotCharging mode. Indexes 1 to 9
            // show a pending-update count, and index 10 covers ten or more.
            deviceIcons = new Icon[ 11 ];
            deviceIcons[0] = Resources.connected;
            deviceIcons[1] = Resources.connected_1;
            deviceIcons[2] = Resources.connected_2;
            deviceIcons[3] = Resources.connected_3;
            deviceIcons[4] = Resources.connected_4;
            deviceIcons[5] = Resources.connected_5;
            deviceIcons[6] = Resources.connected_6;
            deviceIcons[7] = Resources.connected_7;
            deviceIcons[8] = Resources.connected_8;
            deviceIcons[9] = Resources.connected_9;
            deviceIcons[10] = Resources.connected_plus;
            

            autohide = Settings.Default.autoHide;
         
            // Notification at first restart after app update
            if (Settings.Default.appUpdate && !appUpdate)
            {
                // The saved flag is cleared and saved before the balloon is shown, so the success
                // message appears only on the first start after the flag was set.
                Settings.Default.appUpdate = false;
                Settings.Default.Save();
                setNotificationMessage(
                    5,
                    Resources.SuccessfulUpdate,
                    Resources.TelriZo
                );
            }
        }

        /// <summary>
        /// Builds the JSON body by string concatenation: "{ " plus the system-info fragment plus ,
        /// "token_app": "&lt;token&gt;" }. It therefore expects SystemInfoJsonFormat to return
        /// object members without braces. It runs last in InitManagers, after
        /// UniqueId.CreateUniqueIDHash, and the server response is not kept.
        /// </summary>
        private void RegisterAppInstall()
        {
            string installTableString = "{ ";

            SystemInformationAnalys sysInfo = new SystemInformationAnalys();
            installTableString += sysInfo.SystemInfoJsonFormat();

            installTableString += ", \"token_app\": \"" + UniqueId.AppToken() + "\" }";

            ZentatroHttpPostImpl httpInstalls = new ZentatroHttpPostImpl();
            httpInstalls.GetResponseJSON(HttpRequestType.InstallsCreate, installTableString, null, ZentatroContentType.JsonFormat);
        }

        /// <summary>
        /// The automatic update is held back through prohibitUpdate. It runs only when the user
        /// clicks the balloon or the menu's Update button, or when the factory raises
        /// OnDownloadApp. Cached devices are cleared and scanning stops while the app update is
        /// pending. The null checks cover the case where this fires before InitManagers has built
        /// the managers.
        /// </summary>
        private void sparkleUpdate_OnApplicationUpdateFound(object sender, UpdateDetectedEventArgs e)
        {
            Logger.LogDebug("sparkleUpdate_OnApplicationUpdateFound() - appUpdate variable gets TRUE");
            appUpdate = true;
            setNotificationMessage(
                    15,
                    Resources.NewApplicationUpdate,
                    Resources.TelriZo
            );
            e.NextAction = nNextUpdateAction.prohibitUpdate;
            // The factory received appUpdate by value when it was built, so the change has to be
            // pushed to it here.
            if (factory != null) factory.ChangeUpdateAppStatus( appUpdate );
            // Remove all devices from cached list //
            if (deviceAvailabilityManager != null && deviceAvailabilityManager.CachedDevices != null)
                deviceAvailabilityManager.CachedDevices.Clear();
            if (deviceAvailabilityManager != null)
                deviceAvailabilityManager.stopScanning();
        }

        /// <summary>
        /// Runs on the worker's thread-pool thread, not the UI thread.
        /// </summary>
        private void backWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            InitManagers();
        }

        /// <summary>
        /// DO NOT attempt to modify UI elements from within this function
        /// doing so can have mixed results and result in uncatchable exceptions.
        /// </summary>
        private void InitManagers()
        {
            // Adjust for localization
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(cultureString);
            // initialize managers here
            batteryTimer = new BatteryTimer();

            // This stopwatch is shared with the factory and with browserCheckTimer_Elapsed and
            // DeviceFlashDone.
            watch = new Stopwatch();
            watch.Start();

            // No SynchronizingObject is set, so Elapsed runs on a thread-pool thread every 1000 ms
            // once factory_OnReceivedUpdateRequest enables it.
            browserCheckTimer = new Timer();
            browserCheckTimer.Interval = 1000;
            browserCheckTimer.Elapsed += browserCheckTimer_Elapsed;

            // The download manager must exist before SetDownloadManager. DFUManager is built from
            // the availability manager and then handed back to it through SetDfuManager, so each
            // one can reach the other.
            downloadManager = new DownloadManager(DownloadCompleted);
            // The detect and not-detect callbacks come from the manager's threads.
            // DeviceNotDetectedCallback marshals itself to the UI thread.
            deviceAvailabilityManager = new DeviceAvailabilityManager(VID, DeviceDetectedCallback,
                DeviceNotDetectedCallback, sparkleUpdate);
            deviceAvailabilityManager.DiscoveredDevices += deviceAvailabilityManager_DevicesDetected;
            deviceAvailabilityManager.OnDFUDeviceDiscovered += deviceAvailabilityManager_OnDFUDeviceDiscovered;
            deviceAvailabilityManager.OnUpdateCache += deviceAvailabilityManager_OnUpdateCache;
            deviceAvailabilityManager.dfuFinished += deviceAvailabilityManager_OnDfuFinished;
            deviceAvailabilityManager.SetDownloadManager(downloadManager);
            dfuManager = new DFUManager(deviceAvailabilityManager);
            dfuManager.OnDeviceBackAlive += dfuManager_OnDeviceBackAlive;
            dfuManager.OnDeviceNeverBack += dfuManager_OnDeviceNeverBack;
            deviceAvailabilityManager.SetDfuManager(dfuManager);
            // The unique ID is created before the HTTP factory and before RegisterAppInstall reads
            // UniqueId.AppToken.
            UniqueId.CreateUniqueIDHash();
            // Needs every manager and the stopwatch, so it runs only after all of them exist.
            MakeHttpConnection();
            // Scanning starts only after the event handlers are attached, so the first discoveries
            // reach them.
            deviceAvailabilityManager.startScanning(false);
            // updateTimer was created and enabled in InitializeComponent. Its Tick handler is
            // attached only here, so updateTimer_Tick never runs before the managers exist.
            updateTimer.Tick += updateTimer_Tick;
            updateTimer.Start();
            
            RegisterAppInstall();
        }

        /// <summary>
        /// The cachedDevices has been update, and at this point
        /// battery, isCharging, updaeStatus retrieving work should be done.
        /// </summary>
        /// <param name="devs">cached devices</param>
        private void deviceAvailabilityManager_OnUpdateCache(ref List<Device> devs)
        {
            // Adjust for localization
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(cultureString);

            Logger.LogInfo("OnUpdateCache event fired");
            if (batteryTimer.IsWorking)
            {
                batteryTimer.Stop();
            }

            batteryTimer.SetNewDevices(ref devs);

            foreach (Device dev in devs)
            {
                // A tick handler is attached only when none is attached yet. A device that stays
                // in the cache across refreshes therefore does not gain a second subscription.
                if (dev.IsBatteryTimerTickNull())
                {
                    dev.OnBatteryTimerTick += dev_OnBatteryTimerTick;
                }
            }

            batteryTimer.Start();

            // Update context menu items.
            if (cmc != null && !quit)
            {
                // Only an already open menu is refreshed. A new menu reads CachedDevices itself
                // when it is built in notifyServer_MouseUp.
                Logger.LogDebug("Updating menu content");
                cmc.DeviceArrival(devs);
            }

        }

        /// <summary>
        /// Each battery tick asks the manager for that device's level, using its serial.
        /// </summary>
        private void dev_OnBatteryTimerTick(Device device)
        {
            deviceAvailabilityManager.GetBatteryLevel(device.deviceSerial);
        }

        /// <summary>
        /// Battery polling stops, and a 15-second balloon asks the user to plug the device back in.
        /// The device type fills the PlugInToRestart format string.
        /// </summary>
        private void deviceAvailabilityManager_OnDFUDeviceDiscovered(Device dev)
        {
            // Adjust for localization
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(cultureString);

            if (batteryTimer.IsWorking)
                batteryTimer.Stop();

            var flashInterruptDescription = string.Format(Resources.PlugInToRestart, dev.DeviceType);

            setNotificationMessage(15, flashInterruptDescription, Resources.UpdateInterrupted);
        }

        /// <summary>
        /// Download finished, read bin file and write to device
        /// </summary>
        /// <param name="device"></param>
        /// <param name="numExtensions"></param>
        private void DownloadCompleted(Device device, uint numExtensions)
        {
            // Adjust for localization
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(cultureString);

            Logger.LogInfo("Going to flash to DFU mode");

            try
            {
                // Scanning stops before flashing and is restarted by OnDfuFinished, FlashNotDone
                // or the BCD branch below.
                deviceAvailabilityManager.stopScanning();

                // Flashing mode also sets deviceState to DeviceFlashing, which makes the detect
                // and not-detect callbacks ignore devices until StopIconAnimationMode runs.
                animationType = AnimationType.Flashing;
                StartIconAnimationMode();
                deviceAvailabilityManager.IsFlashing = true;

                // A device already in DFU mode is force-flashed as it is. Any other device is
                // registered as the manager's DeviceInDfu first.
                if (device.InDFU)
                {
                    Logger.LogInfo("DownloadCompleted, trying to force flash");
                }
                else
                {
                    Logger.LogInfo("DownloadCompleted, trying to flash");
                    deviceAvailabilityManager.DeviceInDfu = device;
                }

                bool flashDone = false;

                // Same lock as factory_OnReceivedUpdateRequest, so a web request that stops the battery
                // timer waits until the flash steps below have returned.
                lock (deviceAvailabilityManager)
                {
                    switch (numExtensions)
                    {
                        case (uint)DFUFileExtension.SINGLE:
                            // If DFUManager reports IsFlashingBCD afterwards, the flash is not
                            // treated as finished here. Scanning and IsFlashing are reset at once
                            // and the percentage returns to 0.
                            if (!dfuManager.DoSingleStageDFU(device))
                            {
                                Logger.LogError("DoSingleStageDFU failed to flash");
                            }

                            if (!dfuManager.IsFlashingBCD)
                            {
                                flashDone = true;
                            }
                            else
                            {
                                deviceAvailabilityManager.startScanning(false);
                                downloadManager.Percentage = 0;
                                deviceAvailabilityManager.IsFlashing = false;
                            }
                            break;
                        case (uint)DFUFileExtension.DOUBLE:
                            // The package is validated before any two-stage step. An invalid
                            // package sends a PackageInvalid failure, sets the percentage to -1
                            // and falls back through FlashNotDone.
                            if (dfuManager.IsValidTwoStagePackage(device.DfuFile))
                            {
                                if (device.IsADK3())
                                {
                                    // ADK3 devices take the app-only path, and its InDFU flag
                                    // comes from IsDFUPID6. This path always counts as finished
                                    // once the call returns.
                                    device.InDFU = device.IsDFUPID6();
                                    if (!dfuManager.DoTwoStageDFUAppOnly(device))
                                    {
                                        Logger.LogError("DoTwoStageDFUAppOnly failed to flash");
                                    }
                                    flashDone = true;
                                }
                                else
                                {
                                    // Other devices run only part one here. flashDone stays false,
                                    // so scanning stays stopped and IsFlashing stays true until
                                    // the manager raises dfuFinished.
                                    if (!dfuManager.DoTwoStageDFUPartOne(device))
                                    {
                                        Logger.LogError("DoTwoStageDFUPartOne failed to flash");
                                    }
                                }
                            }
                            else
                            {
                                Logger.LogError("Invalid Two Stage Package");
                                var failure = new UpdateFailure(device, 0, UpdateFailure.FailureReason.PackageInvalid);
                                failure.SendFailureCommand();
                                downloadManager.Percentage = -1;
                                FlashNotDone();
                            }
                            break;
                        // Any count other than single or double is reported as PackageInvalid with
                        // a duration of 0.
                        default:
                            Logger.LogError(string.Format("DFU update with {0} extensions is not supported", numExtensions));
                            var failureToSend = new UpdateFailure(device, 0, UpdateFailure.FailureReason.PackageInvalid);
                            failureToSend.SendFailureCommand();
                            FlashNotDone();
                            break;
                    }
                }

                // Runs outside the lock, so the finish steps do not hold up a waiting update
                // request.
                if (flashDone)
                {
                    deviceAvailabilityManager_OnDfuFinished();
                }
            }
            catch( Exception e )
            {
                // Any exception during the flash steps is logged only by its message, and
                // FlashNotDone restores scanning and the device icon.
                Logger.LogError("Exception in DownloadCompleted: " + e.Message);
                FlashNotDone();
            }
        }

        // A flash that could not go ahead: scanning starts again, and the icon shows the devices
        // instead of the flashing animation.
        private void FlashNotDone()
        {
            deviceAvailabilityManager.startScanning(false);
            deviceAvailabilityManager.IsFlashing = false;
            // Reuses the device-list display, which marshals itself to the UI thread through
            // BeginInvoke.
            deviceAvailabilityManager_DevicesDetected(deviceAvailabilityManager.CachedDevices);
        }

        /// <summary>
        /// Reached from DownloadCompleted or from the manager's dfuFinished event. The percentage
        /// goes back to 0 so the next download starts counting from zero.
        /// </summary>
        private void deviceAvailabilityManager_OnDfuFinished()
        {
            Logger.LogDebug("In deviceAvailabilityManager_OnDfuFinished");
            downloadManager.Percentage = 0;
            deviceAvailabilityManager.IsFlashing = false;
            deviceAvailabilityManager.startScanning(true);
        }

        /// <summary>
        /// The failure report carries the elapsed duration and the reason that DFUManager gave.
        /// </summary>
        private void dfuManager_OnDeviceNeverBack(Device device, long duration, UpdateFailure.FailureReason reason)
        {
            Logger.LogError("Failed to flash the device. Reason: " + reason);
            UpdateFailure failure = new UpdateFailure(device, duration, reason);
            failure.SendFailureCommand();
        }

        private void dfuManager_OnDeviceBackAlive(Device device)
        {
            DeviceFlashDone(device);
        }

        // the device ready to be used after flashing
        private void DeviceFlashDone(Device dev)
        {
            lock (this)
            {
                // Adjust for localization
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(cultureString);

                StopIconAnimationMode();
                Logger.LogInfo("Flashing is done");

                if (dev.DeviceType != null)
                {
                    var textInfo = Thread.CurrentThread.CurrentUICulture.TextInfo;
                    // The device type is lower-cased and then title-cased, so "SPEAKER UNIT"
                    // becomes "Speaker Unit" before it fills the YouMayUnplugAtAnyTime format.
                    var str = textInfo.ToTitleCase(dev.DeviceType.ToLower());
                    var message = string.Format(Resources.YouMayUnplugAtAnyTime, str);

                    setNotificationMessage(
                        5,
                        message + ".",
                        Resources.UpdateComplete
                    );
                }
                else
                {
                    setNotificationMessage(
                        5,
                        Resources.UnplugAllowed,
                        Resources.UpdateComplete
                    );
                }

                // The device leaves the manager's DFU queue before the timers and the stopwatch
                // stop.
                deviceAvailabilityManager.RemoveFromDFUQueue();

                browserCheckTimer.Enabled = false;
                browserCheckTimer.Stop();

                watch.Stop();

                // The firmware record is sent only when both serial and latest firmware are known.
                // Its time is the DFU elapsed time plus the download time, for example 40 000 + 12
                // 000 = 52 000 in whatever unit both properties use.
                if (dev.deviceSerial != null && dev.LatestFirmware != null)
                {
                    Logger.LogInfo("Sending new device info to the server");
                    ZentatroHttpPostImpl httpPost = new ZentatroHttpPostImpl();
                    
                    DeviceFirmwareCreate deviceFirmwareCreate = new DeviceFirmwareCreate(httpPost, dev, dfuManager.ElapsedTime + downloadManager.DownloadTime);
                    deviceFirmwareCreate.RegisterNewFirmware();
                    Logger.LogDebug("Sending new device info to the server DONE");
                }
            }
        }

        // Showing the list of detected devices
        private void deviceAvailabilityManager_DevicesDetected(List<Device> devices)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<List<Device>>(deviceAvailabilityManager_DevicesDetected), devices);
                return;
            }
            // Adjust for localization
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(cultureString);

            if (devices.Count == 0)
            {
                deviceState = DeviceState.DeviceNotDetected;
                HideIcon();
            }
            else
            {
                int numberOfUpdates = 0;
                bool isCharging = false;

                foreach (var device in devices)
                {
                    // An update counts as pending when the latest firmware ID is known, differs
                    // from the current one and the device is not already updating.
                    if (device.latestFirmwareId != device.currentFirmwareId
                        && device.latestFirmwareId != null && !device.isUpating)
                        numberOfUpdates++;
                    if (device.isCharging) isCharging = true;
                }

                // For example, three devices where two have newer firmware and one is charging
                // give numberOfUpdates = 2. That selects deviceIcons[2] and the update balloon,
                // and the charging state is ignored because the update branches come first.
                if (numberOfUpdates < deviceIcons.Length - 1 && numberOfUpdates > 0)
                {
                    notifyServer.Visible = true;
                    StopIconAnimationMode();
                    notifyServer.Icon = deviceIcons[numberOfUpdates];
                    setNotificationMessage(
                        15,
                        Resources.ClickHereToDownload,
                        Resources.UpdateAvailable
                    );
                }
                else if (numberOfUpdates >= deviceIcons.Length - 1)
                {
                    notifyServer.Visible = true;
                    StopIconAnimationMode();
                    notifyServer.Icon = deviceIcons[deviceIcons.Length - 1];
                    setNotificationMessage(
                        15,
                        Resources.ClickHereToDownload,
                        Resources.UpdateAvailable
                    );
                }
                else if (isCharging)
                {
                    notifyServer.Visible = true;
                    animationType = AnimationType.Charging;
                    StartIconAnimationMode();
                }
                else if (devices.Count > 0 && !isCharging)
                {
                    notifyServer.Visible = true;
                    animationType = AnimationType.NotCharging;
                    StartIconAnimationMode();
                }
                else
                {
                    notifyServer.Visible = true;
                    StopIconAnimationMode();
                }

                // This overwrites the DeviceNotDetected that StopIconAnimationMode left in the
                // update branches. A running animation therefore keeps going, and the one-minute
                // hide does not fire.
                deviceState = DeviceState.DeviceDetected;
            }
        }

        /// <summary>
        /// It checks every second and disables itself, stopping the stopwatch, on the first tick
        /// where the stopwatch shows more than 1000 ms. Otherwise the tick does nothing.
        /// </summary>
        private void browserCheckTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (watch.ElapsedMilliseconds > 1000)
            {
                browserCheckTimer.Enabled = false;
                browserCheckTimer.Stop();

                watch.Stop();
                return;
            }
        }

        /// <summary>
        /// Runs on the UI thread every six hours and asks for firmware checks only when at least
        /// one device is cached.
        /// </summary>
        private void updateTimer_Tick(object sender, EventArgs e)
        {
            if (deviceAvailabilityManager.CachedDevices.Count > 0)
            {
                deviceAvailabilityManager.CheckForUpdates();
            }
        }

        /// <summary>
        /// Ctrl+Alt+Shift+D opens the developer window as a modal dialog. The using block disposes
        /// it after it closes.
        /// </summary>
        private void hook_KeyPressed(object sender, KeyPressedEventArgs e)
        {
            using (var devWindow = new DeveloperWindows(deviceAvailabilityManager, this))
            {
                devWindow.ShowDialog();
            }
        }

        /// <summary>
        /// The action is chosen by comparing the current balloon title with string literals. Titles
        /// come from resources in setNotificationMessage, so a branch runs only when the resource
        /// text equals the literal. The updater is started at most once per process because of
        /// onceClicked.
        /// </summary>
        private void notifyServer_BalloonTipClicked(object sender, EventArgs e)
        {
            switch (notifyServer.BalloonTipTitle)
            {
                // launch updater window
                case "TelriZo":
                    if (!onceClicked)
                    {
                        sparkleUpdate.DoUpdateProcess();
                    }
                    onceClicked = true;
                    break;
                // open website
                case "Update Available":
                    tsmLaunchWebsite_Click(this, null);
                    break;
            }
        }

        /// <summary>
        /// Raised on an HTTP server thread. Dispatcher.Invoke blocks that thread until DoUpdate has
        /// run on the dispatcher captured in the constructor.
        /// </summary>
        private void factory_OnDownloadApp()
        {
            dispatcher.Invoke(new Action(DoUpdate));
        }

        private void DoUpdate()
        {
            sparkleUpdate.DoUpdateProcess();
        }

        /// <summary>
        /// The factory gets a snapshot of appUpdate, which sparkleUpdate_OnApplicationUpdateFound
        /// updates later. Handlers are attached before Start so the first requests raise them. If
        /// construction throws, the error is only logged and server may stay null, which
        /// QuitApplication checks.
        /// </summary>
        private void MakeHttpConnection()
        {
            factory = new RequestHandlerFactory(deviceAvailabilityManager, downloadManager, appUpdate, dfuManager, watch);

            try
            {
                server = new HTTPServer(factory, 51550);
                factory.OnReceivedUpdateRequest += factory_OnReceivedUpdateRequest;
                factory.OnReceivedHTTPRequest += factory_OnReceivedHTTPRequest;
                factory.OnDownloadApp += factory_OnDownloadApp;

                server.Start();
            }
            catch (Exception e)
            {
                Logger.LogError("Exception in TrayServer.MakeHttpConnection: " + e.Message);
            }
        }

        /// <summary>
        /// Every HTTP request re-enables the one-shot display timer when it has already fired,
        /// starting another minute in which HideIcon will not hide the icon.
        /// </summary>
        private void factory_OnReceivedHTTPRequest()
        {
            if (!iconDisplayTimer.Enabled)
            {
                iconDisplayTimer.Enabled = true;
            }
        }


        /// <summary>
        /// The lock is the one DownloadCompleted holds, so stopping the battery timer waits for any
        /// flash step in progress. The flashing animation then starts and sets deviceState to
        /// DeviceFlashing.
        /// </summary>
        void factory_OnReceivedUpdateRequest(string serial)
        {
            flashDeviceSerial = serial;

            lock (deviceAvailabilityManager)
            {
                batteryTimer.Stop();
            }

            dfuCheckTimer.Enabled = true;
            browserCheckTimer.Enabled = true;
            animationType = AnimationType.Flashing;
            StartIconAnimationMode();
        }

        /// <summary>
        /// The timer is disabled first, so the new interval takes effect from a fresh start. Only
        /// Flashing mode changes deviceState. Charging and NotCharging leave it as the caller set
        /// it and use the 1333 ms rate.
        /// </summary>
        public void StartIconAnimationMode()
        {

            if (animatedIconTimer.Enabled)
                animatedIconTimer.Enabled = false;

            if (animationType == AnimationType.Flashing)
            {
                deviceState = DeviceState.DeviceFlashing;
                animatedIconTimer.Interval = updatingIconFlashRate;
            }
            else
                animatedIconTimer.Interval = chargingIconFlashRate;

            animatedIconTimer.Enabled = true;
        }

        /// <summary>
        /// Runs on the UI thread. It stops itself when no device is detected and does nothing once
        /// QuitApplication has nulled notifyServer.
        /// </summary>
        private void animatedIconTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (deviceState == DeviceState.DeviceNotDetected)
            {
                animatedIconTimer.Enabled = false;
                return;
            }

            if (notifyServer == null)
            {
                return;
            }

            // For example, with a counter at 2 while flashing, it is incremented to 3, which is
            // not less than the two frames, so it resets to 0 and frame 0 is shown.
            animationTimer_currIndex++;

            if (animationType == AnimationType.Flashing)
            {
                if (!(animationTimer_currIndex < animationIcons.Length))
                {
                    animationTimer_currIndex = 0;
                }

                notifyServer.Icon = animationIcons[animationTimer_currIndex];
            }
            else if (animationType == AnimationType.Charging)
            {
                if (!(animationTimer_currIndex < chargingIcons.Length))
                {
                    animationTimer_currIndex = 0;
                }

                notifyServer.Icon = chargingIcons[animationTimer_currIndex];
            }
            else if (animationType == AnimationType.NotCharging)
            {
                notifyServer.Icon = deviceIcons[0];
            }
        }

        /// <summary>
        /// Besides stopping the timer, this always sets DeviceNotDetected, so callers that still
        /// have devices assign deviceState again afterwards.
        /// </summary>
        public void StopIconAnimationMode()
        {
            if (animatedIconTimer != null)
            {
                animatedIconTimer.Enabled = false;
            }

            deviceState = DeviceState.DeviceNotDetected;
        }

        /// <summary>
        /// Ignored while flashing. Otherwise it makes sure the six-hour update timer is running.
        /// </summary>
        public void DeviceDetectedCallback( Device device )
        {
            if (deviceState == DeviceState.DeviceFlashing)
                return;
           
            if (!updateTimer.Enabled)
            {
                updateTimer.Enabled = true;
                updateTimer.Start(); 
            }
        }

        /// <summary>
        /// Re-posts itself to the UI thread. It is ignored while flashing, because a device in DFU
        /// mode can drop out of the scan. Otherwise it stops update checks, shows the inactive icon
        /// and hides the icon when HideIcon allows it.
        /// </summary>
        public void DeviceNotDetectedCallback()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(DeviceNotDetectedCallback));
                return;
            }
            if (deviceState == DeviceState.DeviceFlashing)
                return;
           
            updateTimer.Enabled = false;
            updateTimer.Stop();
            notifyServer.Icon = inactiveIcon;
            deviceState = DeviceState.DeviceNotDetected;
            HideIcon();
        }

        /// <summary>
        /// Because AutoReset is false, Enabled already reads false here. A device connected at that
        /// moment leaves the icon alone, and later HideIcon calls are free to hide it.
        /// </summary>
        private void iconDisplayTimer_elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (deviceState == DeviceState.DeviceNotDetected)
            {
                iconDisplayTimer.Enabled = false;
                HideIcon();
                return;
            }
        }

        /// <summary>
        /// Opens the web client address through the shell's default handler.
        /// </summary>
        private void tsmLaunchWebsite_Click(object sender, EventArgs e)
        {
            Process.Start(ZentatroUpConfig.ZentatroUpEnv.WebClientURL);
        }

        /// <summary>
        /// Re-posts itself to the UI thread and ignores a null message. The click handler is
        /// removed before it is added, so it stays attached once however many balloons are shown.
        /// time is in seconds: 15 becomes 15 000 ms.
        /// </summary>
        private void setNotificationMessage(int time, string notificationMessage, string title)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<int, string, string>(setNotificationMessage), time, notificationMessage, title);
                return;
            }
            if (notificationMessage == null) return;

            notifyServer.BalloonTipTitle = title;
            notifyServer.BalloonTipText = notificationMessage;
            notifyServer.BalloonTipClicked -= notifyServer_BalloonTipClicked;
            notifyServer.BalloonTipClicked += notifyServer_BalloonTipClicked;

            notifyServer.ShowBalloonTip(time * 1000);
        }

        /// <summary>
        /// Start-up is detected by a value named after the executing assembly under the current
        /// user's Run key.
        /// </summary>
        public static bool AppLoadsOnStartup()
        {
            string registryEntry = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryEntry))
            {
                var currAssembly = Assembly.GetExecutingAssembly().GetName();
                if (key.GetValue(currAssembly.Name) == null)
                    return false;
                else
                    return true;
            }
        }

        /// <summary>
        /// The key is opened read-only to check for the value and reopened writable only to change
        /// it. The stored value is the assembly's file location. Passing false to DeleteValue makes
        /// disabling succeed even when no value exists.
        /// </summary>
        public static void SetStartup(bool enable)
        {
            string registryEntry = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
            RegistryKey key = Registry.CurrentUser.OpenSubKey(registryEntry);

            var currAssembly = Assembly.GetExecutingAssembly();

            if (enable)
            {
                if (key.GetValue(currAssembly.GetName().Name) == null)
                {
                    key.Close();
                    key = Registry.CurrentUser.OpenSubKey(registryEntry, true);
                    key.SetValue(currAssembly.GetName().Name, currAssembly.Location);
                    key.Close();
                }
            }
            else
            {
                key = Registry.CurrentUser.OpenSubKey(registryEntry, true);
                key.DeleteValue(currAssembly.GetName().Name, false);
                key.Close();
            }
        }

        private void StartupStatus()
        {
            string registryEntry = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
            RegistryKey key = Registry.LocalMachine.OpenSubKey(registryEntry);
            var currAssembly = Assembly.GetExecutingAssembly();
            if (key != null)
                key.Close();
        }

        /// <summary>
        /// The icon is hidden only when auto-hide is on, the one-minute display timer is not
        /// running and no app update is pending. Otherwise the first condition that blocked hiding
        /// is logged.
        /// </summary>
        private void HideIcon()
        {
            if (autohide && !iconDisplayTimer.Enabled && !appUpdate)
            {
                notifyServer.Visible = false;
                Logger.LogDebug("HideIcon has hidden the icon");            
            } else {
                string ss = "HideIcon has not hidden the icon because ";
                if( !autohide ) ss += "autohide is false";
                else if( iconDisplayTimer.Enabled ) ss += "iconDisplayTimer is enabled";
                else if( appUpdate ) ss += "appUpdate is true";
                else ss += "(unknown)";
                Logger.LogDebug(ss);
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Mouse event capture!
            this.Capture = true;
        }

        /// <summary>
        /// The steps run in order. The quit flag stops menu refreshes, the update lookup and menu
        /// go away, and event handlers are detached before notifyServer is disposed and nulled.
        /// Then the HTTP server, worker, scanning and device cache are shut down before
        /// Application.Exit.
        /// </summary>
        private void QuitApplication()
        {
            quit = true;
            sparkleUpdate.StopLooking();

            if (cmc != null)
            {
                cmc.Visible = false; 
            }

            // Server Clean up
            animatedIconTimer.Elapsed -= animatedIconTimer_Elapsed;
            deviceAvailabilityManager.DiscoveredDevices -= deviceAvailabilityManager_DevicesDetected;
            notifyServer.Dispose();
            notifyServer = null;

            if (server != null)
            {
                server.Stop();
            }

            backWorker.CancelAsync();
            deviceAvailabilityManager.stopScanning();
            deviceAvailabilityManager.RemoveAllDevicesFromCache();

            Application.Exit(); // close up shop
        }

        /// <summary>
        /// Installs the low-level mouse hook only when none is installed. A thread ID of 0 hooks
        /// all desktop threads. A zero handle throws Win32Exception, which notifyServer_MouseUp
        /// catches and logs.
        /// </summary>
        public void ActivateHook()
        {
            // Install the mouse hook 
            if (hMouseHook == 0)
            {
                MouseHookProc = new HookProc(MouseHookProcCallback);
                hMouseHook = SetWindowsHookEx(WH_MOUSE_LL, MouseHookProc, GetModuleHandle("user32"), 0);

                // If SetWindowsHookEx fails.
                if (hMouseHook == 0)
                {
                    Logger.LogError("Sethook failed\n ");
                    throw new Win32Exception();
                }
            }
            cmc.Visible = true;
        }
   
        /// <summary>
        /// A negative nCode must be passed on untouched. On any left-button press, a visible menu
        /// is hidden when the pointer is outside its popup container. The call is always forwarded
        /// along the hook chain.
        /// </summary>
        public int MouseHookProcCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode < 0)
            {
                return CallNextHookEx(hMouseHook, nCode, wParam, lParam);
            }
            else
            {
                if (WM_LBUTTONDOWN == (int)wParam)
                {
                    if (cmc.Visible)
                    {
                        bool isMouseInside = m_poperContainer.MouseInside();
                    
                        if (!isMouseInside)
                        {
                            cmc.Hide();
                         }
                     }
                }
                return CallNextHookEx(hMouseHook, nCode, wParam, lParam);
            }
        }

        /// <summary>
        /// The handle is cleared and the menu hidden only when unhooking succeeds. After a failure
        /// hMouseHook keeps its value, so ActivateHook will not install a second hook.
        /// </summary>
        public void DeactivateHook()
        {   
            // If the mouse hook is set, stop it.
            if (hMouseHook != 0)
            {
                // Remove mouse hook
                bool ret = UnhookWindowsHookEx(hMouseHook);
                if (!ret)
                {
                    Logger.LogError("Unhook failed\n");
                }
                else
                {
                    hMouseHook = 0;
                    cmc.Visible = false;
                }
            }
        }

        /// <summary>
        /// Menu items are matched by their label containing a resource string, and buttons by exact
        /// text. The auto-hide item saves the current autohide value, hides the icon at once when
        /// no device is detected and reports 1 or 0 to the server.
        /// </summary>
        private void cmc_OnClickedOnItem(Control item)
        {
            Logger.LogDebug("OnclickedOnItem function" );
            if (item is CContextMenuItem)
            {
                var ccMI = item as CContextMenuItem;
                if (ccMI.LabelText.Contains(Resources.Quit))
                {
                    QuitApplication();
                }
                if (ccMI.LabelText.Contains(Resources.HideIconWhenInactive))
                {   
                    Settings.Default.autoHide = autohide;
                    Settings.Default.Save();
                    // immediately hide icon if device not connected
                    if (deviceState == DeviceState.DeviceNotDetected)
                    {
                        HideIcon();
                    }
                    ZentatroHttpPostImpl http = new ZentatroHttpPostImpl();
                    HideWhenInactiveAPI hideWhenInactive = new HideWhenInactiveAPI(http);

                    if (autohide)
                        hideWhenInactive.SendDataToServer(1);
                    else
                        hideWhenInactive.SendDataToServer(0);
                }     
            }
            else if (item is Button)
            {
                var button = item as Button;
                if (button.Text == Resources.Update)
                {
                    sparkleUpdate.DoUpdateProcess();
                }
                else if (button.Text == Resources.Quit)
                {
                    QuitApplication();
                }
            }
        }

        /// <summary>
        /// Every left click builds a new menu. Any old hook is removed, the popup opens 50 pixels
        /// up and to the left of the pointer, it is filled with the current cached devices,
        /// app-update state and DFU presence, and the hook is installed again. Exceptions are only
        /// logged.
        /// </summary>
        private void notifyServer_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                try
                {
                    // Unhooking first keeps hMouseHook at zero, so ActivateHook installs a hook
                    // bound to the new menu.
                    DeactivateHook();
                    System.Drawing.Point p = new Point(System.Windows.Forms.Control.MousePosition.X- 50,System.Windows.Forms.Control.MousePosition.Y- 50);
                    cmc = new ContextMenuControl(deviceAvailabilityManager.CachedDevices, appUpdate, dfuManager.DeviceExistInDfu);
                    m_poperContainer = new PoperContainer(cmc);
                    m_poperContainer.Show(this, p);
                    cmc.OnClickedOnItem += cmc_OnClickedOnItem;
                    cmc.BringToFront();
                    cmc.Focus();
                    cmc.Select();
                    ActivateHook();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex.Message);
                }
            }
        }

        /// <summary>
        /// The components container owns the tray icon and both WinForms timers, so disposing it
        /// frees them too.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets up the tray icon and the two WinForms timers inside the components container.
        /// updateTimer is enabled here with 3600000 * 6 = 21 600 000 ms, but it has no Tick handler
        /// until InitManagers attaches one.
        /// </summary>
        void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.notifyServer = new System.Windows.Forms.NotifyIcon( components );
            this.updateTimer = new System.Windows.Forms.Timer( components );
            this.dfuCheckTimer = new System.Windows.Forms.Timer( components );
            this.SuspendLayout();
            // 
            // notifyServer
            // 
            this.notifyServer.Icon = Resources.inactive;
            this.notifyServer.Text = Resources.Title;
            this.notifyServer.Visible = true;
            this.notifyServer.MouseUp += notifyServer_MouseUp;
            // 
            // updateTimer
            // 
            this.updateTimer.Enabled = true;
            this.updateTimer.Interval = 3600000 * 6; // 6 Hours
            // 
            // TrayServer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size( 528, 279 );
            this.Name = "TrayServer";
            this.Text = "TrayServer";
            this.ResumeLayout( false );

        }
    }
}
