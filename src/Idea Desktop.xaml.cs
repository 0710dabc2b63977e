/*
 * Keeps the desktop wallpaper in step with the hour. It copies an hourly JPEG from the ImgRes.dll
 * assembly into one BMP under the user's application data folder and hands that BMP to Windows.
 * The constructor refuses to run a second copy for the same user. Init then loads the image
 * assembly, creates the XML config and starts two one-second DispatcherTimers. One timer refreshes
 * the wallpaper when the hour turns; the other watches the registry for a user-chosen wallpaper
 * and switches isAutoStart and the hourly timer to match. A window hook reacts to clock, time zone
 * and session changes, and relaunches the process when the zone bias moves.
 */
using System;
using System.Linq;
using System.Windows;
using System.Drawing;
using System.Management;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using System.Xml;
using System.IO;
using System.Windows.Threading;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Resources;

namespace Alive_Idea_Desktop
{
    /// <summary>
    /// Idea_Desktop.xaml 的互動邏輯
    /// </summary>
    public partial class Idea_Desktop : Window
    {
        public struct SYSTEMTIME_INFO
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;
        }

        /// <summary>
        /// Matches the Win32 SYSTEMTIME layout of eight 16-bit fields so it can be embedded in
        /// TimeZoneInformation for marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SystemTime
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMiliseconds;

        }

        /// <summary>
        /// Mirrors Win32 TIME_ZONE_INFORMATION; the two names are fixed 32-character inline Unicode
        /// buffers, so the whole struct is marshalled by value from GetTimeZoneInformation.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct TimeZoneInformation
        {
            /// <summary>
            /// Minutes to add to local time to get UTC, so a zone eight hours ahead of UTC reports
            /// -480.
            /// </summary>
            public Int32 bias;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string standardName;

            public SystemTime standardDate;

            public Int32 standardBias;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string daylightName;

            public SystemTime daylightDate;

            public Int32 daylightBias;
        }


        /// <summary>
        /// Called with action 0x14 (SPI_SETDESKWALLPAPER) and the BMP path so Windows loads the new
        /// wallpaper immediately.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int SystemParametersInfo(int uAction, int uParam, string lpvParam, int fuWinIni);

        /// <summary>
        /// Asks Windows to send WM_WTSSESSION_CHANGE to the given window; flag 0 limits
        /// notifications to the current session.
        /// </summary>
        [DllImport("WtsApi32.dll")]
        internal static extern bool WTSRegisterSessionNotification(IntPtr hWnd, int dwFlags);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int GetTimeZoneInformation(out TimeZoneInformation lpTimeZoneInformation);

        /// <summary>
        /// Returns the structure as filled by the kernel; the call's return code is discarded.
        /// </summary>
        public static TimeZoneInformation GetTimeZone()
        {
            TimeZoneInformation localTZ;
            GetTimeZoneInformation(out localTZ);
            return localTZ;

        }

        /// <summary>
        /// Last WallpaperSource value seen in the registry; inspectRegedit compares against it to
        /// notice when the value changes.
        /// </summary>
        private static string wallpaperPath="";
        /// <summary>
        /// Hour of the last successful wallpaper refresh, set when the class is first used;
        /// OnTimedEvent compares the clock against it.
        /// </summary>
        private static int hour = DateTime.Now.Hour;

        private DispatcherTimer timerSysTime = new DispatcherTimer();
        private DispatcherTimer timerInspectRegedit = new DispatcherTimer();
        public const int WM_TIMECHANGE = 0x001E;
        public const int WM_WTSSESSION_CHANGE = 0x02B1;
        /// <summary>
        /// The single BMP that is overwritten on each refresh and given to Windows as the
        /// wallpaper.
        /// </summary>
        private string saveNewWallpaperPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Alive Idea Desktop\\AliveIdeaDesktop.bmp";
        /// <summary>
        /// Time zone bias captured at the end of Init; a later WM_TIMECHANGE with a different bias
        /// triggers a restart.
        /// </summary>
        private int bias = 0;
        /// <summary>
        /// Set just before Close so Window_Closing knows to relaunch the program.
        /// </summary>
        private bool willRestart = false;
        private System.Reflection.Assembly assembly;
        private ResourceManager resourceManager;
        private WindowInteropHelper helper;


        public Idea_Desktop()
        {
           
            InitializeComponent();
            //執行前 檢查目前使用者是否已經在執行 Idea Desktop
            try
            {

                // Counts processes whose image name equals this executable's file name and whose
                // owner is the current user. This process counts as one, so a count above one
                // means another copy is running, and the window closes without initialising.
                string name = Environment.UserName;

                ConnectionOptions coOptions = new ConnectionOptions();
                ManagementScope Scope = new ManagementScope("\\\\localhost", coOptions);

                ObjectQuery Query = new ObjectQuery("Select * from   Win32_Process");
                ManagementObjectSearcher Searcher = new ManagementObjectSearcher(Scope, Query);
                ManagementObjectCollection queryCollection = Searcher.Get();
                int i = 0;
                foreach (ManagementObject m in queryCollection)
                {
                    if (m["Name"].ToString() .ToLower()== System.Windows.Forms.Application.ExecutablePath.Substring(System.Windows.Forms.Application.ExecutablePath.LastIndexOf("\\") + 1).ToLower())
                    {
                        String[] OwnerInfo = new string[2];
                        // GetOwner fills the array with the user name and then the domain; only
                        // the user name is compared.
                        m.InvokeMethod("GetOwner", OwnerInfo);
                        string user = OwnerInfo[0];

                        if (name == user)
                        {
                            i = i + 1;
                        }
                    }
                }
                if (i > 1)
                {
                    this.Close();
                }
                else
                {
                    Init();
                }


            }
            catch (Exception e)
            {
                // If the WMI query throws, the duplicate check is skipped and the program
                // initialises anyway.
                Init();
            }
        }
        /// <summary>
        /// 偵測訊息
        /// </summary>
        /// <param name="hwd"></param>
        /// <param name="msg"></param>
        /// <param name="wparm"></param>
        /// <param name="lparm"></param>
        /// <param name="handle"></param>
        /// <returns></returns>
        public IntPtr GetMessage(IntPtr hwd, int msg, IntPtr wparm, IntPtr lparm, ref bool handle)
        {
            try
            {
                // Rebuilds the bitmap for the new hour. If the zone bias differs from the one
                // cached in Init, it closes and lets Window_Closing start a fresh process, which
                // re-reads the bias.
                if (msg == WM_TIMECHANGE)//偵測到系統時間有改變的話，在這個地方下去處理
                {
                    ImageSave();

                    if (bias!= GetTimeZone().bias)
                    {
                        willRestart = true;
                        this.Close();
                    }

                    return hwd;
                }

                // On a session change, such as unlock or reconnect, it rebuilds the BMP. It
                // reapplies the BMP only while isAutoStart in the config is 1.
                if (msg == WM_WTSSESSION_CHANGE)
                {
                    ImageSave();

                    XmlDocument ConfigDoc = new XmlDocument();
                    ConfigDoc.Load(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Alive Idea Desktop\\IdeaDesktopConfig.ldn");
                    XmlElement ConfigRoot = ConfigDoc.DocumentElement;
                    XmlNode ConfigNode = ConfigRoot.SelectSingleNode("//isAutoStart");
                    if (ConfigNode.InnerText == "1")
                    {
                        SystemParametersInfo(0x14, 0, saveNewWallpaperPath, 1);//20
                    }

                    return hwd;
                }

                return hwd;
            }
            catch (Exception e)
            {
                return hwd;
            }
        }

        /// <summary>
        /// 初始化 Idea Desktop
        /// </summary>
        private void Init()
        {
            try
            {
                // EnsureHandle creates the HWND before the window is shown, so session
                // registration can run from the constructor.
                helper = new WindowInteropHelper(this);
                WTSRegisterSessionNotification(helper.EnsureHandle(), 0);

                // ImageSave reads its images from this assembly, so the assembly must be loaded
                // before the first ImageSave below. If the load throws, the catch at the end skips
                // the rest of Init.
                assembly = Assembly.LoadFrom(System.Windows.Forms.Application.StartupPath + "\\ImgRes.dll");

                //創立 存放 config 還有 bmp 的路徑
                if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Alive Idea Desktop"))
                    Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Alive Idea Desktop");
                //目前圖檔存起來
                ImageSave();

                //檢查是否為第一次使用 是的話 創config
                if (!File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + ("\\Alive Idea Desktop\\IdeaDesktopConfig.ldn")))
                {
                    // First run: writes a config with root IdeaDesktop and isAutoStart set to 1,
                    // so the wallpaper feature starts enabled.
                    XmlDocument ConfigDoc = new XmlDocument();
                    XmlDeclaration ConfigXmlDeclaration = ConfigDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                    ConfigDoc.AppendChild(ConfigXmlDeclaration);
                    XmlElement ConfigRoot = ConfigDoc.CreateElement("IdeaDesktop");
                    ConfigDoc.AppendChild(ConfigRoot);
                    XmlElement autoStart = ConfigDoc.CreateElement("isAutoStart");
                    autoStart.InnerText = "1";
                    ConfigRoot.AppendChild(autoStart);
                    ConfigDoc.Save(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Alive Idea Desktop\\IdeaDesktopConfig.ldn");
                }

                XmlDocument ConfigDoc1 = new XmlDocument();
                ConfigDoc1.Load(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Alive Idea Desktop\\IdeaDesktopConfig.ldn");
                XmlElement ConfigRoot1 = ConfigDoc1.DocumentElement;
                XmlNode ConfigNode = ConfigRoot1.SelectSingleNode("//isAutoStart");
                // When enabled, it points the registry at the saved BMP with tiling off and style
                // 2. It caches that path so inspectRegedit sees no change, starts both timers and
                // applies the wallpaper at once.
                if (ConfigNode.InnerText == "1")
                {
                    RegistryKey adKey = Registry.CurrentUser;
                    RegistryKey adKeyForWall = adKey.CreateSubKey("Control Panel\\Desktop");
                    RegistryKey adKeyForActLocation = adKey.CreateSubKey("Software\\Microsoft\\Internet Explorer\\Desktop\\General");
                    ////更換 Desktop WallPaper路徑
                    adKeyForWall.SetValue("TileWallpaper", "0");
                    adKeyForWall.SetValue("WallpaperStyle", "2");
                    adKeyForActLocation.SetValue("WallpaperSource", saveNewWallpaperPath);
                    wallpaperPath = adKeyForActLocation.GetValue("WallpaperSource").ToString();

                    adKeyForActLocation.Close();
                    adKeyForWall.Close();
                    adKey.Close();

                    timerInspectRegedit.IsEnabled = true;
                    timerInspectRegedit.Tick += inspectRegedit;
                    timerInspectRegedit.Interval = TimeSpan.FromMilliseconds(1000);
                    timerInspectRegedit.Start();

                    timerSysTime.IsEnabled = true;
                    timerSysTime.Tick += new EventHandler(OnTimedEvent);
                    timerSysTime.Interval = TimeSpan.FromMilliseconds(1000);

                    timerSysTime.Start();
                    replaceWallpaper();
                }
                else
                {
                    // When disabled, the registry watcher still runs. The hourly timer gets its
                    // handler but stays stopped, so inspectRegedit can start it later if the user
                    // selects the saved BMP again.
                    timerInspectRegedit.IsEnabled = true;
                    timerInspectRegedit.Tick += inspectRegedit;
                    timerInspectRegedit.Interval = TimeSpan.FromMilliseconds(1000);
                    timerInspectRegedit.Start();

                    timerSysTime.IsEnabled = true;
                    timerSysTime.Tick += new EventHandler(OnTimedEvent);
                    timerSysTime.Interval = TimeSpan.FromMilliseconds(1000);

                    timerSysTime.Stop();
                }


                // Cached last so GetMessage can tell a real time zone change from an ordinary
                // clock adjustment.
                bias = GetTimeZone().bias;
            }

            catch (Exception e)
            {
            }

        }

        /// <summary>
        /// Window_Loaded
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                //hook
                IntPtr hwnd;
                // Hooks GetMessage into the window's HwndSource so it receives WM_TIMECHANGE and
                // the session messages registered in Init.
                helper = new WindowInteropHelper(this);
                hwnd = helper.Handle;
                HwndSourceHook hook = new HwndSourceHook(GetMessage);

                HwndSource src = HwndSource.FromHwnd(hwnd);
                src.AddHook(hook);
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// 時間計數器 每一秒會發一次
        /// </summary>
        private void OnTimedEvent(object sender, EventArgs e)
        {
            try
            {
                // Fires at hh:00:00 or whenever the clock hour differs from the cached hour, which
                // also catches a missed top-of-hour tick. For example, with 13 cached, a tick at
                // 14:00:05 still refreshes.
                if (DateTime.Now.Minute == 0 && DateTime.Now.Second == 0 || DateTime.Now.Hour != hour)
                    replaceWallpaper();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 檢查 Wallpaper 路徑是否為 Idea Desktop 設定 更新 IdeaDesktopConfig.ldn config
        /// </summary>
        private void inspectRegedit(object sender, EventArgs e)
        {
            try
            {
                // Rebuilds the BMP at the top of each hour even while the hourly wallpaper timer
                // is stopped.
                if (DateTime.Now.Minute == 0 && DateTime.Now.Second == 0)
                {
                    //每小時創立新的圖片
                    ImageSave();
                }

                // The config is reloaded every tick so the isAutoStart node can be rewritten
                // below.
                XmlDocument ConfigDoc = new XmlDocument();
                ConfigDoc.Load(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Alive Idea Desktop\\IdeaDesktopConfig.ldn");
                XmlElement ConfigRoot = ConfigDoc.DocumentElement;
                XmlNode ConfigNode = ConfigRoot.SelectSingleNode("//isAutoStart");
                RegistryKey adKey = Registry.CurrentUser;
                RegistryKey adKeyForActLocation = adKey.CreateSubKey("Software\\Microsoft\\Internet Explorer\\Desktop\\General");
                // Acts only when WallpaperSource has changed since the last tick. Any path other
                // than the saved BMP means another wallpaper was chosen, so hourly updates stop
                // and isAutoStart is saved as 0. A change back to the saved BMP restarts them and
                // saves 1.
                if (wallpaperPath != adKeyForActLocation.GetValue("WallpaperSource").ToString())
                {
                    if (adKeyForActLocation.GetValue("WallpaperSource").ToString() != saveNewWallpaperPath)
                    {
                        timerSysTime.Stop();
                        ConfigNode.InnerText = "0";
                        ConfigDoc.Save(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Alive Idea Desktop\\IdeaDesktopConfig.ldn");
                    }

                    else
                    {
                        timerSysTime.Start();
                        ConfigNode.InnerText = "1";
                        ConfigDoc.Save(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Alive Idea Desktop\\IdeaDesktopConfig.ldn");
                    }

                    // Caching the new value means the config is written once per change rather
                    // than every second.
                    wallpaperPath = adKeyForActLocation.GetValue("WallpaperSource").ToString();
                }

                adKeyForActLocation.Close();
                adKey.Close();
            }
            catch (Exception ex)
            {
            }
        }


        /// <summary>
        /// 更新桌布
        /// </summary>
        private void replaceWallpaper()
        {
            try
            {
                //創立 存放 config 還有 bmp 的路徑
                if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Alive Idea Desktop"))
                    Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Alive Idea Desktop");

                // If the bitmap could not be written, it skips the registry and hour updates, so
                // the next tick tries again.
                if (!ImageSave())
                    return;
                setWallPaper();
                // hour is updated only after a successful refresh. If the bitmap is not saved or an
                // exception occurs, the mismatch remains and the next second's tick retries.
                hour = DateTime.Now.Hour;
                    
            }

            catch (Exception e)
            {
            }
        }


        /// <summary>
        /// 設定 桌布
        /// </summary>
        private void setWallPaper()
        {
            try
            {
                // Writes the same registry values as Init's enabled branch, then asks Windows to
                // reload the wallpaper from the saved BMP.
                RegistryKey adKey = Registry.CurrentUser;
                RegistryKey adKeyForActLocation = adKey.CreateSubKey("Software\\Microsoft\\Internet Explorer\\Desktop\\General");
                RegistryKey adKeyForWall = adKey.CreateSubKey("Control Panel\\Desktop");

                //更換 Desktop WallPaper路徑
                adKeyForWall.SetValue("TileWallpaper", "0");
                adKeyForWall.SetValue("WallpaperStyle", "2");
                adKeyForActLocation.SetValue("WallpaperSource", saveNewWallpaperPath);

                adKeyForWall.Close();
                adKeyForActLocation.Close();
                adKey.Close();

                //調用伺服器函式 重新整理桌面
                SystemParametersInfo(0x14, 0, saveNewWallpaperPath, 1);//20
            }

            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// 儲存 Bitmap
        /// </summary>
        private bool ImageSave()
        {
            try
            {
                int utcMinutes = DateTime.UtcNow.Hour * 60 + DateTime.UtcNow.Minute;
                int offsetMinutes = -GetTimeZone().bias;
                int localMinutes = utcMinutes + offsetMinutes;
                int localHour = localMinutes / 60;
                int now = 0;
                if (localHour < 0 || localHour == 0)
                {
                    now = 24 + localHour - 1;

                }
                else
                {
                    now = localHour;
                }

                if (now >= 24)
                    now -= 24;

                // Chooses the embedded image by the local clock hour and overwrites the saved BMP.
                // For example, at 14:xx it reads ImgRes.Images.wp14.jpg. A missing resource or a
                // locked file lands in the catch and returns false.
                Bitmap bitmap1 = new Bitmap(assembly.GetManifestResourceStream("ImgRes.Images.wp" + DateTime.Now.Hour + ".jpg"));
                bitmap1.Save(saveNewWallpaperPath, System.Drawing.Imaging.ImageFormat.Bmp);
                bitmap1.Dispose();
                return true;

            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Window_Closing
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // Starts a new copy of the executable and then kills this process immediately, so
                // the new copy initialises with the new time zone bias.
                if (willRestart)
                {
                    Process current = Process.GetCurrentProcess();
                    Process.Start(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    current.Kill();
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
