/*
 * Updates a connected device's firmware ("FW") and data image from .bin files found next to the
 * executable, either through this window or headless via the -v and -f switches. The constructor
 * wires the device events and two BackgroundWorkers, then CheckBinfile reads paths, PIDs and
 * versions from the file names. In headless mode it also waits for a connection, reads the device
 * versions, fills the Updatable bitmask and then writes registry values or runs the update tasks
 * on its own thread before exiting. In window mode the buttons start the workers, whose completion
 * handlers re-enable buttons, and the combined button chains the data update after the FW update
 * through temporary completion handlers. CheckBinfile must run before CheckUpdate and before
 * either update task, since both rely on the fields it sets.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.IO;
using System.Reflection;
using System.Windows.Threading;
using System.Threading;
using System.ComponentModel;

namespace WelreLix
{
    public partial class MainWindow
    {
        /// <summary>
        /// Caption for this tool's own message boxes; the restart and rescue prompts pass a
        /// separate literal caption instead.
        /// </summary>
        private const string AppName = "PELRAVEL Update Tool";

        /// <summary>
        /// Device wrapper shared by every check and update; its progress and connect events are
        /// handled below, and Init is called only after those handlers are attached.
        /// </summary>
        private readonly Class_Dashboard_4490 device_4490 = new Class_Dashboard_4490();

        private readonly LogWriter log = new LogWriter("WelreLix.log");

        /// <summary>
        /// Read when the field is initialised so Window_Closing can repeat the constructor's -v/-f
        /// mode test without a local copy.
        /// </summary>
        private readonly String[] pargs = Environment.GetCommandLineArgs();

        /// <summary>
        /// Runs UpdateTask_FW off the UI thread when started from a button; the completion handlers
        /// then update controls.
        /// </summary>
        private readonly BackgroundWorker FWUpdateWorker_FW = new BackgroundWorker();

        private readonly BackgroundWorker FWUpdateWorker_Flash = new BackgroundWorker();

        /// <summary>
        /// Full path of the last conprog match that GetFiles returned; stays empty if CheckBinfile
        /// fails before setting it.
        /// </summary>
        private string Binfile_Path_4490 = "";

        private string Binfile_Path_Flash = "";

        /// <summary>
        /// Uppercase hex text written by CheckVersion, for example 0x106 becomes "106"; CheckUpdate
        /// parses it back as hex.
        /// </summary>
        private string Current_Version_4490 = "0";

        /// <summary>
        /// Eight-digit decimal text from CheckVersion, for example 123 becomes "00000123".
        /// </summary>
        private string Current_Version_Flash = "0";

        /// <summary>
        /// Hex text of the device's model value; "0" means the device reported none, which
        /// CheckUpdate treats as a special case.
        /// </summary>
        private string Current_LCID = "0";

        /// <summary>
        /// Third underscore part of the conprog file name with ".bin" removed, for example
        /// "conprog_84DF_106.bin" gives "106".
        /// </summary>
        private string Binfile_Version_4490 = "0";

        private string Binfile_Version_Flash = "0";

        /// <summary>
        /// Second name part joined to the fourth, so it keeps "0" when the data file name has fewer
        /// than four parts.
        /// </summary>
        private string Binfile_LCID = "0";

        private string Binfile_PID_4490 = "";

        private string Binfile_PID_Flash = "";

        /// <summary>
        /// Bitmask filled by CheckUpdate: 0x01 when the file FW is newer, 0x02 when the file data
        /// is newer, so 3 means both. A mismatch clears it to 0.
        /// </summary>
        private byte Updatable;

        /// <summary>
        /// The -f path updates only when this flag, the bin-file flag and the version flag are all
        /// true.
        /// </summary>
        private bool IsPassed_CheckConnect = false;

        private bool IsPassed_CheckBinfile = false;

        private bool IsPassed_CheckVersion = false;

        /// <summary>
        /// Set only by UpdateTask_FW and never reset here; it stops the FW button from being
        /// re-enabled and allows the restart prompt.
        /// </summary>
        private bool IsFWUpdateSuccess_FW = false;

        private bool IsFWUpdateSuccess_Flash = false;

        public int _ProgressBar_Count = 0;
        /// <summary>
        /// The setter can run on the worker thread through FWUpdateEventHandler, so it posts the
        /// bar change to the dispatcher and does not touch the control directly.
        /// </summary>
        public int ProgressBar_Count
        {
            get => _ProgressBar_Count;

            set
            {
                // BeginInvoke does not wait, so the backing field below is already updated before
                // the bar shows the value.
                Dispatcher.BeginInvoke(
                    new Action(() => ProgressBar_FWUpdate.Value = value)
                );

                _ProgressBar_Count = value;
            }
        }

        public MainWindow()
        {
            log.Log_Write("//==================== Start 4490 Update Tool ====================//");

            InitializeComponent();

            String[] args = Environment.GetCommandLineArgs();
            // Shows the full four-part assembly version; WriteRegistry formats the same version
            // differently.
            TextBlock_APVersion.Text = GetType().Assembly.GetName().Version.ToString();

            // Device progress reports arrive here as a boxed int in the sender argument.
            device_4490.Event_UpdateFile += FWUpdateEventHandler;

            FWUpdateWorker_FW.DoWork += UpdateTask_FW;
            FWUpdateWorker_FW.RunWorkerCompleted += FWUpdateCompletedEventHandler_FW;

            FWUpdateWorker_Flash.DoWork += UpdateTask_Flash;
            FWUpdateWorker_Flash.RunWorkerCompleted += FWUpdateCompletedEventHandler_Flash;

            device_4490.Event_On4490ConnectChanged += Handler_On4490ConnectChanged;

            device_4490.Init();

            // IndexOf returns -1 when a switch is missing, which is what the mode tests below rely
            // on.
            var v_command = Array.IndexOf(args, "-v");

            var f_command = Array.IndexOf(args, "-f");

            var t_command = Array.IndexOf(args, "-t");

            var r_command = Array.IndexOf(args, "-r");

            // True means the window is used interactively; either -v or -f makes the run headless.
            var SelfExec = v_command == -1 && f_command == -1;

            if (r_command >= 0)
            {
                Button_RescueMode.Visibility = Visibility.Visible;
            }

            // -t reveals all three test buttons, a superset of what -r shows.
            if (t_command >= 0)
            {
                Button_UpdateFW.Visibility = Visibility.Visible;
                Button_UpdateFlash.Visibility = Visibility.Visible;
                Button_RescueMode.Visibility = Visibility.Visible;
            }

            // Runs in both modes, so the target versions are shown before any device is found.
            IsPassed_CheckBinfile = CheckBinfile();

            TextBlock_Note.Text = "The update takes about 2 minutes. Notification sounds are normal during the process; please restart your computer after completion.";

            if (!SelfExec)
            {
                // Headless runs do all their work inside this constructor while the window stays
                // hidden.
                Visibility = Visibility.Hidden;

                // Blocks this thread for up to 30 seconds while waiting for the device.
                IsPassed_CheckConnect = CheckConnect();

                if (IsPassed_CheckConnect)
                {
                    IsPassed_CheckVersion = CheckVersion();
                }

                if (IsPassed_CheckBinfile && IsPassed_CheckConnect && IsPassed_CheckVersion)
                {
                    // The return value is ignored; the result is kept in the Updatable field,
                    // which the -f branch reads below.
                    CheckUpdate();
                }

                // Because of the else-if, -v wins when both -v and -f are given, and only the
                // registry is written.
                if (v_command > -1)
                {
                    log.Log_Write("// Command - v");
                    WriteRegistry();
                }
                else if (f_command != -1)
                {
                    log.Log_Write("// Command - f");

                    if (IsPassed_CheckConnect && IsPassed_CheckBinfile && IsPassed_CheckVersion)
                    {
                        if (Updatable > 0)
                        {

                            log.Log_Write("// Start FW update.");
                        }
                        else
                        {
                            log.Log_Write("// No need to update.");
                        }
                    }
                    else
                    {
                        // Clearing the mask makes both update blocks below skip after a failed
                        // check.
                        Updatable = 0;
                        log.Log_Write("// Check fail, stop FW update.");
                        Close();
                    }

                    // Equality tests stand in for bit tests: 1 or 3 has the FW bit set, and 2 or 3
                    // has the data bit set.
                    if (Updatable == 1 || Updatable == 3)
                    {
                        KillExe();
                        // Called directly with null arguments, so the update runs on this thread
                        // and not through the worker, and no completion handler fires.
                        UpdateTask_FW(null, null);

                        log.Log_Write("// UpdateFW - " + IsFWUpdateSuccess_FW.ToString());
                        // Records the FW outcome under UpdateFW, next to the values WriteRegistry
                        // stores.
                        CRegistry.SetKeyValue("", "UpdateFW", IsFWUpdateSuccess_FW, Microsoft.Win32.RegistryValueKind.String);
                    }

                    // When both bits are set, the data update starts only after the FW task has
                    // returned.
                    if (Updatable == 2 || Updatable == 3)
                    {
                        KillExe();
                        UpdateTask_Flash(null, null);

                        log.Log_Write("// UpdateFlash - " + IsFWUpdateSuccess_Flash.ToString());
                        CRegistry.SetKeyValue("", "UpdateFlash", IsFWUpdateSuccess_Flash, Microsoft.Win32.RegistryValueKind.String);
                    }

                    System.Threading.Thread.Sleep(2000);
                }
            }


            // Manual cancel or update completed, close MainWindow
            if (!SelfExec)
            {
                // Every headless run exits with code 1, whatever the outcome.
                int exitCode = 1;

                Close();
                Environment.Exit(exitCode);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Task.Run(() =>
            {
                Dispatcher.Invoke(() => { });
            });
        }

        /// <summary>
        /// Repeats the constructor's -v/-f test on the stored arguments to decide whether to offer
        /// a restart.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            var v_command = Array.IndexOf(pargs, "-v");
            var f_command = Array.IndexOf(pargs, "-f");
            var SelfExec = v_command == -1 && f_command == -1;

            // Closing is refused while either worker runs, so the device is never closed in the
            // middle of an update.
            if (FWUpdateWorker_FW.IsBusy || FWUpdateWorker_Flash.IsBusy)
            {
                MessageBox.Show("FW updating, please wait.", AppName);
                e.Cancel = true;
                return;
            }

            device_4490.CloseDevice();

            // Manual close and look FW update is success
            if (SelfExec)
            {
                // The restart prompt appears only in window mode and only after at least one
                // update succeeded in this session.
                if (IsFWUpdateSuccess_FW || IsFWUpdateSuccess_Flash)
                {
                    //變數 answer 接 Result.  如果  Result.Yes 就是按了Yes , Result.No 就是按了No.
                    MessageBoxResult answer = MessageBox.Show("You must restart your system to take effect.\n Click Yes to restart now or click No to restart later.", "LED Update Tool", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (answer == MessageBoxResult.Yes)
                    {
                        WindowsRestart.DoExitWin(2);
                    }
                    else
                    {
                    }

                }
            }

            // End update tool
            log.Log_Write("//==================== End Update Tool ====================//");
        }

        // Manual FW update button
        private void Button_UpdateFW_Click(object sender, RoutedEventArgs e)
        {
            // The named process is ended before the busy check, so this happens even when the
            // click is refused.
            KillExe();
            // Only one update may run at a time, across both workers.
            if (!FWUpdateWorker_FW.IsBusy && !FWUpdateWorker_Flash.IsBusy)
            {
                Button_UpdateFW.IsEnabled = false;
                Button_UpdateFlash.IsEnabled = false;
                TextBlock_CurrentVerFW.Text = "Updating...";

                log.Log_Write("// FW update UI - Start update FW");

                ProgressBar_FWUpdate.Value = 0;
                // Resets both the bar and the backing field, since progress events set the field.
                ProgressBar_Count = 0;

                // Completion goes to FWUpdateCompletedEventHandler_FW, which reports the result
                // and re-enables buttons.
                FWUpdateWorker_FW.RunWorkerAsync();
            }
            else
            {
                MessageBox.Show("FW updating, please wait.", AppName);
            }
        }

        // Manual Flash update button
        private void Button_UpdateFlash_Click(object sender, RoutedEventArgs e)
        {
            KillExe();
            // Same one-at-a-time rule as the FW button.
            if (!FWUpdateWorker_FW.IsBusy && !FWUpdateWorker_Flash.IsBusy)
            {
                Button_UpdateFW.IsEnabled = false;
                Button_UpdateFlash.IsEnabled = false;
                TextBlock_CurrentVerFlash.Text = "Updating...";

                log.Log_Write("// FW update UI - Start update Flash");

                ProgressBar_FWUpdate.Value = 0;
                ProgressBar_Count = 0;

                // Completion goes to FWUpdateCompletedEventHandler_Flash.
                FWUpdateWorker_Flash.RunWorkerAsync();
            }
            else
            {
                MessageBox.Show("FW updating, please wait.", AppName);
            }
        }

        // FW And Data update button
        private void Button_UpdateFWAndFlash_Click(object sender, RoutedEventArgs e)
        {
            KillExe();
            if (!FWUpdateWorker_FW.IsBusy && !FWUpdateWorker_Flash.IsBusy)
            {
                Button_UpdateFW.IsEnabled = false;
                Button_UpdateFlash.IsEnabled = false;
                // Also disables the combined button, which only the chained handlers enable again.
                Button_UpdateFWAndFlash.IsEnabled = false;

                ProgressBar_FWUpdate.Value = 0;
                ProgressBar_Count = 0;

                TextBlock_CurrentVerFW.Text = "Updating FW...";
                TextBlock_CurrentVerFlash.Text = "Waiting...";

                log.Log_Write("// FW+Data update UI - Start update FW");
                // Added on top of the permanent FW completion handler; both run, and this one
                // starts the data step.
                FWUpdateWorker_FW.RunWorkerCompleted += FWAndFlash_FWCompleted;
                FWUpdateWorker_FW.RunWorkerAsync();
            }
            else
            {
                MessageBox.Show("FW updating, please wait.", AppName);
            }
        }

        /// <summary>
        /// Second stage of the combined update; it runs after FWUpdateWorker_FW completes.
        /// </summary>
        private void FWAndFlash_FWCompleted(object sender, EventArgs e)
        {
            // Unsubscribes first so that a later FW-only run does not chain into a data update.
            FWUpdateWorker_FW.RunWorkerCompleted -= FWAndFlash_FWCompleted;

            // The data update runs only if the FW step confirmed the new version.
            if (IsFWUpdateSuccess_FW)
            {
                Button_UpdateFW.IsEnabled = false;
                Button_UpdateFlash.IsEnabled = false;
                Button_UpdateFWAndFlash.IsEnabled = false;

                TextBlock_CurrentVerFW.Text = "FW Updated!";
                TextBlock_CurrentVerFlash.Text = "Updating Data...";

                log.Log_Write("// FW+Data update UI - Start update Flash");
                ProgressBar_FWUpdate.Value = 5;
                // The data step starts from 5 rather than 0.
                ProgressBar_Count = 5;

                // The same one-shot pattern: the data completion is handled once and then
                // detached.
                FWUpdateWorker_Flash.RunWorkerCompleted += FWAndFlash_FlashCompleted;
                FWUpdateWorker_Flash.RunWorkerAsync();
            }
            else
            {
                MessageBox.Show("FW update failed. Data update will not proceed.", AppName);
                // The FW button is re-enabled by the permanent FW handler; here only the combined
                // button is restored.
                Button_UpdateFWAndFlash.IsEnabled = true;
            }
        }

        private void FWAndFlash_FlashCompleted(object sender, EventArgs e)
        {
            FWUpdateWorker_Flash.RunWorkerCompleted -= FWAndFlash_FlashCompleted;
            // Forced to 100 whether or not the data step succeeded.
            ProgressBar_FWUpdate.Value = 100;

            if (IsFWUpdateSuccess_Flash)
            {

                log.Log_Write("// FW+Data update UI - Completed");
                MessageBox.Show("Completed!\n", AppName);
            }
            else
            {
                log.Log_Write("// FW+Data update UI - Update Fail.");
                MessageBox.Show("Update Fail.\n", AppName);
            }

            // All three buttons are re-enabled here, whatever the outcome.
            Button_UpdateFW.IsEnabled = true;
            Button_UpdateFlash.IsEnabled = true;
            Button_UpdateFWAndFlash.IsEnabled = true;
        }

        private void Button_RescueMode_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult answer = MessageBox.Show("The system will enter Recovery Mode. A repair tool will be required to restore normal use.Continue ?", "LED Update Tool", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer == MessageBoxResult.Yes)
            {
                // Runs only after the user confirms the warning; No returns without touching the
                // device.
                this.device_4490.ResetN9H26(true);
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Connect with Update thread
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Handler_On4490ConnectChanged(object sender, EventArgs e)
        {
            // The device may raise this event off the UI thread, and the body changes controls, so
            // it is posted to the dispatcher.
            Dispatcher.BeginInvoke(
              new Action(() =>
              {
                  if (device_4490.IsConnected_4490)
                  {
                      log.Log_Write("// On4490ConnectChanged - 4490 Connected.");
                      // Refreshes the shown versions and recomputes Updatable on every connect;
                      // both return values are ignored.
                      CheckVersion();
                      CheckUpdate();
                  }
                  else
                  {
                      TextBlock_CurrentVerFW.Text = "Waiting for device connect...";
                      TextBlock_CurrentVerFlash.Text = "";
                      TextBlock_CurrentLcid.Text = "";

                      // Both update buttons stay disabled until the device connects again.
                      Button_UpdateFW.IsEnabled = false;
                      Button_UpdateFlash.IsEnabled = false;
                  }
              })
            );
        }

        /// <summary>
        ///  check bin file size, PID 
        /// </summary>
        /// <returns></returns>
        private bool CheckBinfile()
        {
            var result = true;
            string device_tag = "";

            // Bin files are looked up only in the executable's own folder.
            DirectoryInfo Binfile_info = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

            // Get bin from current path and check size
            try
            {
                var binfiles_4490 = Binfile_info.GetFiles("conprog*.bin");

                // If no file matches, GetUpperBound returns -1 and indexing throws; the catch
                // below turns that into false.
                Binfile_Path_4490 = binfiles_4490[binfiles_4490.GetUpperBound(0)].FullName;

                var _FileName_4490 = binfiles_4490[binfiles_4490.GetUpperBound(0)].Name;

                // Files over 0x200000 bytes (2 MiB) fail the check, but parsing continues so the
                // UI still shows the versions.
                if (binfiles_4490[binfiles_4490.GetUpperBound(0)].Length > 0x200000)
                {
                    result = false;
                }

                // A name with fewer than three underscore parts throws here and falls through to
                // the catch.
                Binfile_PID_4490 = _FileName_4490.Split('_')[1];

                // Tag for update UI - X:不分割 A:Assemble I:InternalPanelPack M:不分割(20號)
                device_tag = Binfile_PID_4490 == "F53A" ? "X" : Binfile_PID_4490 == "84DF" ? "A" : "I";

                // For example "conprog_84DF_106.bin" gives PID "84DF", version "106" and tag "A".
                Binfile_Version_4490 = _FileName_4490.Split('_')[2];
                Binfile_Version_4490 = Binfile_Version_4490.Replace(".bin", "");
                TextBlock_ObjectVerFW.Text = "FW:\t" + device_tag + Binfile_Version_4490;
                log.Log_Write("// CheckBinfile - FW:\t " + device_tag + Binfile_Version_4490);

                // Get bin from current path and check format
                var binfiles_flash = Binfile_info.GetFiles("NANDFAT_*.bin");

                Binfile_Path_Flash = binfiles_flash[binfiles_flash.GetUpperBound(0)].FullName;

                var _FileName_Flash = binfiles_flash[binfiles_flash.GetUpperBound(0)].Name;

                // The data file limit is 0x2800000 bytes (40 MiB).
                if (binfiles_flash[binfiles_flash.GetUpperBound(0)].Length > 0x2800000)
                {
                    result = false;
                }

                var name_parts_flash = _FileName_Flash.Split('_');

                Binfile_PID_Flash = name_parts_flash[1];
                device_tag = Binfile_PID_Flash == "F53A" ? "X" : Binfile_PID_Flash == "84DF" ? "A" : "I";

                Binfile_Version_Flash = name_parts_flash[2];
                Binfile_Version_Flash = Binfile_Version_Flash.Replace(".bin", "");

                // A fourth part is optional. For example "NANDFAT_84DF_00000123_20.bin" gives
                // version "00000123" and LCID "84DF20", which switches the tag to "M".
                if (name_parts_flash.Length >= 4)
                {
                    Binfile_LCID = name_parts_flash[1] + name_parts_flash[3];
                    Binfile_LCID = Binfile_LCID.Replace(".bin", "");
                    if (Binfile_LCID == "84DF20")
                    {
                        device_tag = "M";
                    }
                }

                TextBlock_ObjectVerFlash.Text = "Data:\t" + device_tag + Binfile_Version_Flash;
                log.Log_Write("// CheckBinfile - Flash: " + device_tag + Binfile_Version_Flash);

                // FW bin PID = Flash bin PID ?
                if (Binfile_PID_4490 != Binfile_PID_Flash)
                {
                    result = false;
                }
            }
            catch
            {
                // Any exception fails the whole check; fields set before the throw keep their
                // values.
                log.Log_Write("// CheckBinfile - Load LED Binfile fail");
                result = false;
            }

            log.Log_Write("// CheckBinfile: " + result.ToString());
            return result;
        }

        /// <summary>
        /// Update UI_Version Text & Button Enable
        /// </summary>
        /// <returns></returns>
        private bool CheckVersion()
        {
            var result = true;
            string device_tag = "";
            // Failures are combined into result, but the out values are still formatted and shown
            // below.
            result &= device_4490.GetDeviceInfo(out uint readFwVersion, out uint readRebootCount, out uint readPowerOnKeepTime, out uint currentR6shotvalue);

            // Flash / NAND Version
            result &= device_4490.GetFlashVersion(out int readFlashVersion);

            // Model Version
            result &= device_4490.GetModelVersion(out int readModelVersion);

            Current_Version_4490 = readFwVersion.ToString("X");
            Current_Version_Flash = readFlashVersion.ToString("D8");
            Current_LCID = readModelVersion.ToString("X");

            // A zero version counts as not read, so the label keeps its previous text.
            if (readFwVersion != 0)
            {

                device_tag = device_4490.ConnectedPid_Panel == 0xf53a ? "X" : device_4490.ConnectedPid_Panel == 0x84DF ? "A" : "I";

                log.Log_Write("// CheckVersion - FW: " + device_tag + Current_Version_4490);
                TextBlock_CurrentVerFW.Text = "FW:\t" + device_tag + Current_Version_4490;
            }

            if (readFlashVersion != 0)
            {

                device_tag = device_4490.ConnectedPid_Panel == 0xf53a ? "X" : device_4490.ConnectedPid_Panel == 0x84DF ? "A" : "I";

                if (readModelVersion != 0)
                {
                    if (readModelVersion == 0x84DF20)
                    {
                        device_tag = "M";
                    }
                    log.Log_Write("// CheckVersion - LCID: " + Current_LCID);
                }

                log.Log_Write("// CheckVersion - Flash: " + device_tag + Current_Version_Flash);
                TextBlock_CurrentVerFlash.Text = "Data:\t" + device_tag + Current_Version_Flash;
            }

            // Buttons are left alone while a worker runs so that they stay disabled during an
            // update.
            if (!FWUpdateWorker_FW.IsBusy && !FWUpdateWorker_Flash.IsBusy)
            {
                if (!IsFWUpdateSuccess_FW)
                {
                    Button_UpdateFW.IsEnabled = true;
                }

                // Data updates are offered only once the device's FW text equals the file's FW
                // version.
                if (!IsFWUpdateSuccess_Flash && Current_Version_4490.Equals(Binfile_Version_4490))
                {
                    Button_UpdateFlash.IsEnabled = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Check 4490 connect or not..
        /// </summary>
        /// <returns></returns>
        private bool CheckConnect()
        {
            log.Log_Write("// CheckConnect - Waiting for device 30s.");
            DateTime currentTime = DateTime.Now;

            // Polls the connection flag in a tight loop without sleeping until it turns true or 30
            // seconds pass.
            while (device_4490.IsConnected_4490 == false)
            {
                if (DateTime.Now - currentTime > TimeSpan.FromSeconds(30))
                {
                    break;
                }
            }

            if (device_4490.IsConnected_4490)
            {
                log.Log_Write("// CheckConnect - 4490 Connected. 0x" + device_4490.ConnectedPid_Panel.ToString("X"));
            }
            else
            {
                log.Log_Write("// CheckConnect - 4490 device not connected in 30s.");
            }
            return device_4490.IsConnected_4490;
        }

        /// <summary>
        /// Compare device FW OR Data version with bin file version
        /// </summary>
        private byte CheckUpdate()
        {
            String[] args = Environment.GetCommandLineArgs();
            // With -t present, a PID mismatch still clears Updatable but leaves the buttons
            // enabled.
            var t_command = Array.IndexOf(args, "-t");
            // Check FW 

            int binFileFWVersion = Convert.ToInt32(Binfile_Version_4490, 16);
            // The data versions need plain decimal digits. Anything else throws FormatException,
            // which nothing here catches.
            int binFileFlashVersion = Convert.ToInt32(Binfile_Version_Flash);

            // FW versions are hex, as CheckVersion writes them. For example, device string "105"
            // against file "106" compares 0x105 < 0x106 and sets bit 0x01. Leading zeros in the
            // data strings do not matter here.
            int devFWVersion = Convert.ToInt32(Current_Version_4490, 16);
            int devFlashVersion = Convert.ToInt32(Current_Version_Flash);

            // Check FW version
            if (devFWVersion < binFileFWVersion)
            {
                // Hex comparison, for example 0x105 < 0x106 sets bit 0x01; an equal or newer
                // device version adds nothing.
                Updatable |= 0x01;
            }

            // Check Flash version
            if (devFlashVersion != binFileFlashVersion &&
                devFlashVersion <= binFileFlashVersion)
            {
                // Together the two conditions mean strictly older: device 122 against file 123
                // sets 0x02, while 123 or 124 does not.
                Updatable |= 0x02;
            }

            // Check PID from device & PID from bin file
            if (Binfile_PID_4490 == device_4490.ConnectedPid_Panel.ToString("X"))
            {
                // Check ModelVersion of LCD from device & ModelVersion from bin file
                if (Current_LCID != Binfile_LCID)
                {
                    // A device with no model value is accepted against a file LCID of "84DF20";
                    // any other model difference clears every bit.
                    if (Current_LCID == "0" && Binfile_LCID == "84DF20")
                    {
                        log.Log_Write("// CheckUpdate - Bin file PID match.");
                    }
                    else
                    {
                        Updatable = 0x00;
                        log.Log_Write("// CheckUpdate - ModelVersion not match.");
                    }
                }
            }
            else
            {
                log.Log_Write("// CheckUpdate - Bin file PID not match.");

                if (t_command <= -1)
                {
                    Button_UpdateFW.IsEnabled = false;
                    Button_UpdateFlash.IsEnabled = false;
                    Button_UpdateFWAndFlash.IsEnabled = false;
                }
                // Reached when the file PID differs from the connected PID in uppercase hex.
                Updatable = 0x00;
            }

            // Bits are OR-ed into the field and cleared only by a PID or model mismatch, so a bit
            // set on an earlier connect stays set.
            log.Log_Write("// CheckUpdate - Updatable: " + Updatable.ToString());
            return Updatable;
        }

        /// <summary>
        /// Write resistry HKEY_CURRENT_USER  Software\PELRAVEL_LED_Updater
        /// Updatable  Current_Version_4490  Current_Version_Flash  Binfile_Version_4490  Binfile_Version_Flash  >>> String
        /// UpdateFW   UpdateFlash                                                                               >>> Boolean
        /// LED Version                                                                                          >>> String
        /// Tool Version                                                                                         >>> String
        /// </summary>
        private void WriteRegistry()
        {
            // Clears the existing values first so that nothing from an earlier run remains beside
            // the new ones.
            if (CRegistry.IsKeyExist(""))
            {
                CRegistry.DeleteAllKey("");
            }

            // The device tag comes from the connected PID, while the file tags below come from the
            // file-name PIDs.
            var device_tag = (device_4490.ConnectedPid_Panel == 0xf53a) ? "X" : (device_4490.ConnectedPid_Panel == 0x84DF) ? "A" : "I";

            string binfile_fw_ID = (Binfile_PID_4490 == "F53A") ? "X" : (Binfile_PID_4490 == "84DF") ? "A" : "I";
            string binfile_flash_ID = (Binfile_PID_Flash == "F53A") ? "X" : (Binfile_PID_Flash == "84DF") ? "A" : "I";

            // Save update status
            // FW Version is update >> no select if excute tool
            CRegistry.SetKeyValue("", "Updatable", Updatable.ToString(), Microsoft.Win32.RegistryValueKind.String);
            // CURRENT FW VERSION
            CRegistry.SetKeyValue("", "Current_Version_4490", device_tag + Current_Version_4490, Microsoft.Win32.RegistryValueKind.String);
            // Flash / NAND VERSION
            CRegistry.SetKeyValue("", "Current_Version_Flash", device_tag + Current_Version_Flash, Microsoft.Win32.RegistryValueKind.String);
            // BIN FILE FW VERSION
            CRegistry.SetKeyValue("", "Binfile_Version_4490", binfile_fw_ID + Binfile_Version_4490, Microsoft.Win32.RegistryValueKind.String);
            // BIN FILE FLASH VERSION
            CRegistry.SetKeyValue("", "Binfile_Version_Flash", binfile_flash_ID + Binfile_Version_Flash, Microsoft.Win32.RegistryValueKind.String);

            // For example tag "A", FW "106" and data "00000123" give "A106_A00000123".
            CRegistry.SetKeyValue("", "LED Version", device_tag + Current_Version_4490 + "_" + device_tag + Current_Version_Flash, Microsoft.Win32.RegistryValueKind.String);

            var APversion = Assembly.GetExecutingAssembly().GetName().Version;
            var tool_version = APversion.Major.ToString() + "." + APversion.Minor.ToString() + "." + APversion.Build.ToString() + "." + APversion.Revision.ToString("00");
            CRegistry.SetKeyValue("", "Tool Version", tool_version, Microsoft.Win32.RegistryValueKind.String);
        }

        /// <summary>
        /// Update firmware progress bar update event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FWUpdateEventHandler(object sender, EventArgs e)
        {
            // The cast throws unless the device passes a boxed int as the sender.
            ProgressBar_Count = (int)sender;
        }

        /// <summary>
        /// Start firmware update
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateTask_FW(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            bool flag = true;

            // Check bin file before update
            if (!IsPassed_CheckBinfile) { return; }

            // Check 4490 connect or not
            if (!device_4490.IsConnected_4490) { return; }

            // Switches the device mode and waits a second before sending the file under the name
            // conprog.bin.
            flag &= this.device_4490.SwitchMode_Image(2);
            System.Threading.Thread.Sleep(1000);

            //power on off , bin file in debug folder
            flag &= this.device_4490.UpdateFile(Binfile_Path_4490, "conprog.bin");

            // Update FW and reboot
            System.Threading.Thread.Sleep(1000);
            // Gives the device 20 seconds to reboot, polling every 500 ms.
            DateTimeOffset waitForReboot = DateTimeOffset.UtcNow.Add(TimeSpan.FromSeconds(20));
            while (DateTimeOffset.UtcNow < waitForReboot)
            {
                if (device_4490.IsConnected_4490 == true)
                {
                    flag = this.device_4490.GetDeviceInfo(out uint readFwVersion, out uint readRebootCount, out uint readPowerOnKeepTime, out uint currentR6shotvalue);

                    // The comparison is textual, so the file version must be written as
                    // ToString("X") prints it: uppercase with no leading zeros.
                    if (readFwVersion.ToString("X") == Binfile_Version_4490)
                    {
                        IsFWUpdateSuccess_FW = true;
                        break;
                    }
                }
                System.Threading.Thread.Sleep(500);
            }
            // Always waits 3 more seconds, whether the version matched or not.
            System.Threading.Thread.Sleep(3000);
        }

        /// <summary>
        /// Start flash update
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateTask_Flash(object sender, DoWorkEventArgs e)
        {
            // Check bin file before update
            if (!IsPassed_CheckBinfile) { return; }

            // Check 4490 connect or not
            if (!device_4490.IsConnected_4490) { return; }

            //power on off , bin file in debug folder
            this.device_4490.UpdateFile(Binfile_Path_Flash, "NAND_FAT.bin");

            // Update FW and reboot
            System.Threading.Thread.Sleep(1000);
            DateTimeOffset waitForReboot = DateTimeOffset.UtcNow.Add(TimeSpan.FromSeconds(20));
            while (DateTimeOffset.UtcNow < waitForReboot)
            {
                if (device_4490.IsConnected_4490 == true)
                {
                    device_4490.GetFlashVersion(out int readFlashVersion);
                    // Succeeds only if the file's data version equals the read value padded to
                    // five digits, for example 123 against "00123".
                    if (readFlashVersion.ToString("D5") == Binfile_Version_Flash)
                    {
                        IsFWUpdateSuccess_Flash = true;
                        break;
                    }
                }
                System.Threading.Thread.Sleep(500);
            }
            System.Threading.Thread.Sleep(3000);
        }

        private void FWUpdateCompletedEventHandler_FW(object sender, EventArgs e)
        {
            // Runs on the UI thread after the worker finishes, so it sets controls directly.
            ProgressBar_FWUpdate.Value = 100;

            if (IsFWUpdateSuccess_FW)
            {
                log.Log_Write("// FW update UI - Completed.");
            }
            else
            {
                log.Log_Write("// FW update UI - Update Fail.");
            }

            if (!IsFWUpdateSuccess_FW) { Button_UpdateFW.IsEnabled = true; }
            // The data button comes back only if the device FW text already matched the file
            // version when CheckVersion last ran.
            if (Current_Version_4490.Equals(Binfile_Version_4490) && !IsFWUpdateSuccess_Flash)
            {
                Button_UpdateFlash.IsEnabled = true;
            }
        }

        private void FWUpdateCompletedEventHandler_Flash(object sender, EventArgs e)
        {
            ProgressBar_FWUpdate.Value = 100;

            log.Log_Write("// Data update UI - Completed");
            if (IsFWUpdateSuccess_Flash)
            {
                log.Log_Write("// Data update UI - Completed.");
            }
            else
            {
                log.Log_Write("// Data update UI - Update Fail.");
            }

            // Uses the same enabling rules as the FW completion handler.
            if (!IsFWUpdateSuccess_FW) { Button_UpdateFW.IsEnabled = true; }
            if (!IsFWUpdateSuccess_Flash && Current_Version_4490.Equals(Binfile_Version_4490))
            {
                Button_UpdateFlash.IsEnabled = true;
            }
        }

        /// <summary>
        /// Kill HMI Controller
        /// </summary>
        private void KillExe()
        {
            // Ends the named process before every update start, including each headless update
            // step.
            TaskKill.Taskkill("MEG_HMI_Controller.exe");
        }
    }
}
