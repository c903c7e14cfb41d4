/*
 * Drives the loader. LogicCode fetches the remote config, updates the executable itself when the
 * versions differ, checks the Java and launcher files by CRC-32, waits for background downloads
 * and then starts the launcher jar with the downloaded Java. RenderCode polls the same
 * HtmlUtils.clients set every 20 ms to show the speed, a finished/total counter and a rotating
 * background. Both share the static fields state, seconds, speed and lastSpeed, and both lock
 * clients before reading it. Form changes go through form.Invoke. Either path can end the program
 * by aborting the render thread and exiting.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using JavaLoaderF.src;
using Newtonsoft.Json;
using System.Diagnostics;
using System.IO;
using JavaLoaderF;
using System.Reflection;
using System.Linq;
using System.Drawing;

namespace JavaLoaderF
{
    public static class Logic
    {

        /// <summary>
        /// Режим разработки, испольуется для отладки вывода об ошибках
        /// </summary>
        public static bool DEV = false;

        /// <summary>
        /// Интеравл проверки перезагрузки при небольших скоростях, этой переменной 
        /// Должна быть кратна шагу отрисовки, ибо проверки будут идти
        /// Только если (seconds % Logic.CHECK_RELOAD_INTERVAL == 0)
        /// </summary>
        public static decimal CHECK_RELOAD_INTERVAL = 20.0m;

        /// <summary>
        /// Если скорость падает ниже этого значения - перезагружаем лоадер
        /// </summary>
        public static float MIN_SPEED = 0.25f;

        /// <summary>
        /// Делитель от предыдущей скорости, при котором значении перезагрузится 
        /// Загрузчик
        /// </summary>
        public static int LAST_SPEED_DIVIDE = 10;

        /// <summary>
        /// Ссылка для лоадера
        /// </summary>
        public static String downloadUrl = Environment.GetEnvironmentVariable("LOADER_URL") ?? "https://api.launcher-updates.example:4321/launcher/";

        /// <summary>
        /// Root of the system drive plus a fixed Games subfolder, written with forward slashes; for
        /// example, a system directory of C:\Windows\system32 yields a path starting "C:/Games/".
        /// Every local file is placed under it through GetPath.
        /// </summary>
        public static string basePath = Path.GetPathRoot(Environment.SystemDirectory + "/").Replace("\\", "/") + "Games/ValraVan/";

        public static Thread render;
        public static Thread logic;
        public static MainForm form;
        private static JsonConfig configJson;
        /// <summary>
        /// -1 means no sample has been taken yet; otherwise it holds the speed in MB/s from the
        /// last reload check.
        /// </summary>
        private static float lastSpeed = -1.0f;
        /// <summary>
        /// Compared as a string with the config's version, and any difference triggers an update of
        /// the executable.
        /// </summary>
        public static string version = "16";
        /// <summary>
        /// Elapsed render time, advanced by 0.02 each tick; decimal keeps the sums exact so the
        /// modulo checks against 0.5 and CHECK_RELOAD_INTERVAL can reach exactly zero.
        /// </summary>
        public static decimal seconds = 0;
        /// <summary>
        /// Rotation of the background in degrees, grown each tick by the current speed capped at
        /// 10.
        /// </summary>
        private static float angle = 0;
        private static double speed = 0;
        /// <summary>
        /// Holds two labels separated by '/', which RenderCode splits into State0 and State1; a
        /// value without '/' would throw there.
        /// </summary>
        public static String state = "Инициализация/Процесса";
        private static Dictionary<int, Image> cache = new Dictionary<int, Image>();

        // Получим путь до процесса
        [DllImport("Kernel32.dll")]
        static extern uint QueryFullProcessImageName([In] IntPtr hProcess, [In] uint flags, [Out] StringBuilder text, [In, Out] ref uint size);

        /// <summary>
        /// Tochka vhoda 
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            form = new MainForm();
            Application.Run(form);
        }


        public static void LogicCode()
        {
            /* Several states */
            state = "Проверка/Конфига";
            bool is64 = Environment.Is64BitOperatingSystem;
            string configFile = "generated.json";

            // Blocking fetch of the config; its client is also added to HtmlUtils.clients and
            // marked 100%, so the waits below do not stall on it.
            byte[] arr = HtmlUtils.GetBytes(downloadUrl + configFile);
            configJson = JsonConvert.DeserializeObject<JsonConfig>(System.Text.Encoding.UTF8.GetString(arr));
            /* End of states */
            /* Java */
            Dictionary<String, String> launcherJava = is64 ? configJson.java64 : configJson.java32;

            /* Launcher Logic */
            state = "Автообновление/Лоадера";
            // True means a newer loader was downloaded and started, so this instance skips
            // everything and goes straight to the exit below.
            if (!Logic.CheckLoader())
            {
                bool proceed = true;
                // Syncing is skipped when the image path of any javaw process contains the folder
                // name; the launcher is started either way.
                foreach (Process process in Process.GetProcessesByName("javaw"))
                {
                    if (GetPathToApp(process).Contains("ValraVan")) 
                    {
                        proceed = false;
                        break;
                    }
                    
                }
                if (proceed)
                {
                    state = "Синхронизация/JAVA";
                    // Files that don't match start async downloads; the wait below polls every
                    // second until every tracked client reports 100%.
                    Logic.CheckFiles(launcherJava, "/");

                    WaitBeforeTrue((object _) =>
                    {
                        lock (HtmlUtils.clients)
                        {
                            foreach (ZWebClient client in HtmlUtils.clients)
                            {
                                if (client.percents != 100.0)
                                {
                                    PrintMessage(client.uri.ToString());
                                    return false;
                                }
                            }
                        }
                        return true;
                    }, 1000);

                    state = "Синхронизация/Лаунчера";
                    Dictionary<String, String> launcher = new Dictionary<string, string>();
                    // The launcher entry has the form "file@crc": part 0 is the jar name and part
                    // 1 its expected CRC-32 in hex.
                    string name = configJson.launcher.Split('@')[0];
                    launcher[name] = configJson.launcher.Split('@')[1];
                    // An empty prefix puts the jar directly under basePath.
                    Logic.CheckFiles(launcher, "");

                    WaitBeforeTrue((object _) =>
                    {
                        lock (HtmlUtils.clients)
                        {
                            foreach (ZWebClient client in HtmlUtils.clients)
                            {
                                if (client.percents != 100.0)
                                {
                                    return false;
                                }
                            }
                            return true;
                        }
                        
                    }, 1000);
                }
                /* Launch process*/
                state = "Запуск/Лаунчера";
                Process proc = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                // The Java binary comes from the top folder of the first Java key; for example,
                // the key "jre/lib/rt.jar" gives basePath + "jre/bin/java".
                startInfo.FileName = GetPath(launcherJava.Keys.First().Split('/')[0] + "/bin/java");
                startInfo.Arguments = "-jar \"" + GetPath(configJson.launcher.Split('@')[0]) + "\"";
                proc.StartInfo = startInfo;
                proc.Start();
            }
            // Runs on the form's thread, stops rendering and closes the app whether or not the
            // launcher was started.
            form.Invoke(new MethodInvoker(
                delegate {
                    Logic.render.Abort();
                    Application.Exit();
                    return;
                }));
        }
        /// <summary>
        /// Each 20 ms tick while the form is visible advances seconds, refreshes the speed every
        /// half second, counts finished clients, may restart the loader on low speed and repaints
        /// the form.
        /// </summary>
        public static void RenderCode()
        {
            while (form.Visible)
            {
                seconds += (decimal)(20.0/1000.0);
                if (seconds % 0.5m == 0)
                {
                    double newSpeed = 0;
                    lock (HtmlUtils.clients)
                    {
                        foreach (ZWebClient client in HtmlUtils.clients)
                        {
                            // bytesAmount is a client's total size and percents its progress, so
                            // this estimates the bytes received: 50,000,000 at 40% gives 500,000 ×
                            // 40 = 20,000,000.
                            newSpeed += (client.bytesAmount / 100) * (client.percents);
                        }
                    }
                    // Average MB/s since start, where the 0.001 prevents division by zero;
                    // 20,000,000 bytes at 10 s gives 20 / 10.001 ≈ 2.00.
                    speed = newSpeed / 1000000 / ((double)seconds + 0.001);
                    form.Invoke(new MethodInvoker(
                        delegate
                        {
                            form.Speed.Text = string.Format("{0:0.00}", speed) + " МБ/сек";
                            return;
                        }));
                }
                int already = 0;
                int full = 0;
                lock (HtmlUtils.clients)
                {
                    full = HtmlUtils.clients.Count;
                    foreach (ZWebClient client in HtmlUtils.clients)
                    {
                        if (client.percents == 100.0)
                        {
                            already += 1;
                        }
                    }
                }
                // Runs on the first tick, which only records a sample, and then every
                // CHECK_RELOAD_INTERVAL seconds; the interval must be a multiple of 0.02 or the
                // modulo never reaches zero.
                if (lastSpeed == -1 || seconds % Logic.CHECK_RELOAD_INTERVAL == 0)
                {
                    // Restarts when the speed fell by more than a tenth of the last sample or is
                    // at most MIN_SPEED; for example, 2.0 → 1.7 drops 0.3, which is more than 0.2.
                    // The first sample is taken at 0.02 s while speed is still 0, so the check at
                    // 20 s only tests MIN_SPEED.
                    if (lastSpeed != -1 && ((lastSpeed - speed) > (lastSpeed / Logic.LAST_SPEED_DIVIDE) || speed <= Logic.MIN_SPEED))
                    {
                        lastSpeed = -1;
                        form.Invoke(new MethodInvoker(
                            delegate
                            {
                                Logic.render.Abort();
                                Application.Exit();
                                // Starts a fresh copy of this executable after the exit request.
                                Process.Start(Assembly.GetEntryAssembly().Location);
                                return;
                            }));
                    }
                    lastSpeed = (float)speed;
                }
                // Spin rate follows the download speed, at most 10 degrees per tick.
                angle += Math.Min(10, (float)speed);
                if (lastSpeed != -1)
                {
                    form.Invoke(new MethodInvoker(
                        delegate
                        {
                            form.Counter.Text = already.ToString() + "/" + full.ToString();
                            // The old image is disposed only after the new one is assigned, so the
                            // form never holds a disposed bitmap.
                            Image oldBackground = form.BackgroundImage;
                            // The source bitmap is disposed once RotateBackground has returned its
                            // new copy.
                            using (Bitmap background = ValraVan.Properties.Resources.BG)
                            {
                                form.BackgroundImage = RotateBackground(background, angle);
                            }
                            oldBackground?.Dispose();
                            form.State0.Text = state.Split('/')[0];
                            form.State1.Text = state.Split('/')[1];
                            return;
                        }));
                }
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Returns true when a different version was downloaded over this executable and started,
        /// and false when the versions match.
        /// </summary>
        public static bool CheckLoader()
        {
            string filePath = Assembly.GetEntryAssembly().Location;
            // Leftover from an earlier update, removed on every start.
            string oldFile = filePath + "old";
            /* Debug information */
            Logic.PrintMessage(oldFile);
            /* End of debug */
            if (System.IO.File.Exists(oldFile))
            {
                System.IO.File.Delete(oldFile);
            }
            if (!(version.Equals(configJson.version)))
            {
                string fileName = Path.GetFileName(filePath);
                // The running executable is moved aside so the download can be written to its
                // original path.
                Rename(filePath, fileName + "old");
                // Synchronous, so the new file is complete before it is started.
                HtmlUtils.DownloadFileSync(downloadUrl + configJson.loaderName, filePath);
                Process.Start(filePath);
                return true;
            }
            return false;

        }

        /// <summary>
        /// For each relative name, compares the file at basePath + addDestPath + name with its
        /// expected CRC and, on a mismatch, queues an async download from downloadUrl + name.
        /// Callers must then wait on HtmlUtils.clients for completion.
        /// </summary>
        public static void CheckFiles(Dictionary<string, string> toCheck, string addDestPath)
        {
            foreach (String name in toCheck.Keys)
            {
                String dest = Logic.GetPath(addDestPath + name);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                byte[] bytes;
                // OpenOrCreate turns a missing file into an empty one, whose check passes only
                // when the expected value is "0" or "00".
                using (FileStream fstream = new FileStream(dest, FileMode.OpenOrCreate))
                {
                    bytes = new byte[fstream.Length];
                    fstream.Read(bytes, 0, bytes.Length);
                }
                if (!CRC32Utils.CheckCRC32(bytes, toCheck[name]))
                {
                    HtmlUtils.DownloadFile(downloadUrl + name, dest);
                }
                else
                {
                    Logic.PrintMessage("Ignored:" + dest);
                }
            }



        }
        /// <summary>
        /// Returns basePath + name unchanged after checking that its normalized full path is the
        /// base folder itself or lies inside it; for example, "../x" resolves above the base and
        /// throws ArgumentException.
        /// </summary>
        public static String GetPath(string name)
        {
            string path = Logic.basePath + name;
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(Logic.basePath) ? "." : Logic.basePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Case is ignored, and the appended separator keeps a sibling folder such as base +
            // "2" from counting as inside.
            if (!full.Equals(baseFull, StringComparison.OrdinalIgnoreCase)
                && !full.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Path is outside of the base folder: " + name, nameof(name));
            }
            return path;
        }


        public static void ShowMessage(string msg)
        {
            if (DEV)
            {
                MessageBox.Show(msg, "Msg",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            }
        }

        public static void PrintMessage(string msg)
        {
            if (DEV)
            {
                Console.WriteLine(msg);
            }
        }

        /// <summary>
        /// Calls check(null) every sleepTime ms until it returns true, and each failed poll adds
        /// one level of recursion.
        /// </summary>
        public static void WaitBeforeTrue(Predicate<Object> check, int sleepTime)
        {
            if (!(check(null)))
            {
                Thread.Sleep(sleepTime);
                WaitBeforeTrue(check, sleepTime); /* Sorry about stack overflow*/
            }
        }

        /// <summary>
        /// Moves the file to newName within its own directory.
        /// </summary>
        public static void Rename(String path, String newName)
        {
            FileInfo fileInfo = new FileInfo(path);
            fileInfo.MoveTo(fileInfo.Directory.FullName + "\\" + newName);
        }

        /// <summary>
        /// Returns a new bitmap of the same size with img rotated by rotationAngle degrees about
        /// its centre over a solid fill; the caller owns the result and must dispose it.
        /// </summary>
        public static Image RotateBackground(Bitmap img, float rotationAngle)
        {
            Bitmap bmp = new Bitmap(img.Width, img.Height);
            Graphics gfx = Graphics.FromImage(bmp);
            gfx.Clear(Color.FromArgb(8, 255, 0));
            // The translate, rotate, translate-back sequence pivots the rotation on the centre
            // rather than the top-left corner.
            gfx.TranslateTransform(bmp.Width / 2.0f, bmp.Height / 2.0f);
            gfx.RotateTransform(rotationAngle);
            gfx.TranslateTransform(-(float)bmp.Width / 2, -(float)bmp.Height / 2);
            gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            gfx.DrawImage(img, new Point(0, 0));
            gfx.Dispose();
            return bmp;
        }

        /// <summary>
        /// Returns the full image path of the process, or an error text when the call fails; that
        /// text does not contain the folder name LogicCode looks for.
        /// </summary>
        private static string GetPathToApp(Process proc)
        {
            string processName = string.Empty;

            if (null != proc)
            {
                uint nChars = 256;
                StringBuilder Buff = new StringBuilder((int)nChars);

                // nChars goes in as the buffer capacity and comes back as the written length, and
                // flag 0 asks for a Win32-style path.
                uint success = QueryFullProcessImageName(proc.Handle, 0, Buff, ref nChars);
                if (0 != success)
                {
                    processName = Buff.ToString();
                }
                else
                {
                    int error = Marshal.GetLastWin32Error();
                    processName = "Error = " + error + " when calling GetProcessImageFileName";
                }
            }

            return processName;
        }

    }

}
