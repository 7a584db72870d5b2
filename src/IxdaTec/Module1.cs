/*
 * Keeps a console-started "RDS Shadow" executable up to date. It first settles on the target path,
 * taken from the first command-line argument, from the updater's own folder, or from a console
 * prompt, and accepts only a file whose FileDescription contains "RDS Shadow". It then reads a
 * '#'-separated descriptor from the update URL and compares versions; if the server's version is
 * newer it downloads the new build to the temp folder in the background. When the download
 * completes, it closes the running window, replaces the file, and relaunches it elevated. All
 * steps share static fields (AppPath, LatestVersion, UpdateEXEFileLink, DownloadBytes,
 * LoadingCounter) and one WebClient, and every exit goes through CloseConsole.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace RDS_Updater
{
    static class Module1
    {

        // Vars
        private static uint WM_QUIT = 0x12;
        private static uint WM_CLOSE = 0x10;
        /// <summary>
        /// Read once, when the type is initialised; a value in the RDS_UPDATE_URL environment
        /// variable overrides the built-in address.
        /// </summary>
        private static string UpdateConnectionString = Environment.GetEnvironmentVariable("RDS_UPDATE_URL") ?? "https://updates.example/rds/Update.txt";
        /// <summary>
        /// Filled from field 3 of the descriptor text by PartString; field 1 goes to LatestVersion,
        /// and field 2 is never read.
        /// </summary>
        private static string UpdateEXEFileLink;
        private static string LatestVersion;

        private static string TempDirPath = Path.GetTempPath();
        /// <summary>
        /// Path.GetTempPath ends with a directory separator, so plain concatenation gives a file
        /// inside the temp folder.
        /// </summary>
        private static string filelocation = TempDirPath + "rdsupdate.exe";
        private static WebClient _wc;

        /// <summary>
        /// Assigns through the property rather than the field, so the progress handler is attached
        /// to the client from the start.
        /// </summary>
        static Module1()
        {
            wc = new WebClient();
        }

        /// <summary>
        /// The setter unhooks the progress handler from the previous client before hooking it to
        /// the new one, so replacing the client never leaves two subscriptions; Synchronized on a
        /// static member locks on the type.
        /// </summary>
        private static WebClient wc
        {
            get
            {
                return _wc;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // A fresh delegate still unsubscribes correctly, because delegate equality
                // compares target and method.
                DownloadProgressChangedEventHandler DownloadProgressChangedEventHandler1 = WebClient_DownloadProgressChanged;
                if (_wc != null)
                {
                    _wc.DownloadProgressChanged -= DownloadProgressChangedEventHandler1;
                }

                _wc = value;
                if (_wc != null)
                {
                    _wc.DownloadProgressChanged += DownloadProgressChangedEventHandler1;
                }
            }
        }

        // WIN API
        [DllImport("User32", EntryPoint = "FindWindowA", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Declared to return an int handle, which is passed unchanged to PostMessage below.
        /// </summary>
        [DllImport("user32", EntryPoint = "FindWindowEx", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int FindWindowEx(int parentHandle, int childAfter, string lclassName, string windowTitle);

        [DllImport("user32", EntryPoint = "PostMessage", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool PostMessage(int hwnd, uint message, int wParam, int lParam);

        // Vars
        private static string AppPath;
        private static string FileVer;
        /// <summary>
        /// Last BytesReceived value from the progress event; both completion handlers treat 0 as a
        /// failed download, so at least one progress event must have fired.
        /// </summary>
        private static long DownloadBytes;
        /// <summary>
        /// Counts 25 ms polls while waiting for the relaunched window; 1000 polls is about 25
        /// seconds before giving up.
        /// </summary>
        private static long LoadingCounter = 0L;

        [STAThread]
        public static void Main()
        {
            // The descriptor text is decoded as UTF-8.
            wc.Encoding = System.Text.Encoding.UTF8;
            Console.WriteLine("Получение параметров коммандной строки...");

            var args = Environment.GetCommandLineArgs();
            bool pathFound = false;

            // Если параметр есть
            if (args.Length > 1)
            {
                // Получаем путь для запуска из параметров запуска
                AppPath = Strings.Mid(args[1], 2);
                pathFound = File.Exists(AppPath);
            }
            else
            {
                // With no argument, the executable is looked for next to the updater itself.
                if (File.Exists(RDS_Updater.My.MyProject.Application.Info.DirectoryPath + @"\RDS Shadow.exe"))
                {
                    AppPath = RDS_Updater.My.MyProject.Application.Info.DirectoryPath + @"\RDS Shadow.exe";
                    pathFound = true;
                }
            }

            // Repeats until AppPath points at a file whose description contains "RDS Shadow";
            // pathFound is cleared at each check, so a rejected file leads back to the prompt.
            while (true)
            {
                // Если пути не нашли
                if (!pathFound)
                {
                    var InitArgs = "";
                    Console.WriteLine("Параметры не заданы. Укажите путь к файлу RDS Shadow.exe");
                    Console.WriteLine("'Exit' - для выхода из консоли или 'D', для загрузки файла");
                    Console.Write("-");
                    InitArgs = Console.ReadLine();

                    // Pressing Enter on an empty line falls back to the default path beside the
                    // updater.
                    if (string.IsNullOrEmpty(InitArgs))
                        InitArgs = RDS_Updater.My.MyProject.Application.Info.DirectoryPath + @"\RDS Shadow.exe";

                    // проверка файла
                    if (!File.Exists(InitArgs))
                    {
                        // The comparison is case-sensitive, so only "Exit" or "exit" quit; any
                        // other unknown text loops back to the prompt.
                        if (string.Compare(InitArgs, "Exit", false) == 0 | string.Compare(InitArgs, "exit", false) == 0)
                            CloseConsole("Ok. Выход");

                        if (string.Compare(InitArgs, "D", false) == 0 | string.Compare(InitArgs, "d", false) == 0)
                        {
                            // DownloadNewFile only starts the download; the ReadLine keeps the
                            // process alive until its completion handler ends it through
                            // CloseConsole.
                            DownloadNewFile();
                            Console.ReadLine();
                            return;
                        }

                        continue;
                    }

                    AppPath = InitArgs;
                }

                pathFound = false;
                // FileDescription comes from the file's version resource; a file whose description
                // lacks "RDS Shadow" is rejected.
                string testCorrectRun = FileVersionInfo.GetVersionInfo(AppPath).FileDescription;
                if (Strings.InStr(testCorrectRun, "RDS Shadow", Constants.vbBinaryCompare) == 0)
                {
                    Console.WriteLine("Не верный фаил!");
                    continue;
                }

                break;
            }

            Console.WriteLine("Поиск файла: " + AppPath);

            if (File.Exists(AppPath))
            {
                Console.WriteLine("-ok");
                FileVer = FileVersionInfo.GetVersionInfo(AppPath).FileVersion;
                Console.WriteLine("Версия файла: " + FileVer);
            }
            else
            {
                CloseConsole("Фаил не обнаружен. Выход");
            }
            Console.WriteLine("Проверка обновлений...");
            try
            {
                // Получим версию с сервера
                var Latest = wc.DownloadString(new Uri(UpdateConnectionString));
                LatestVersion = PartString(Latest, 1, "#");
                UpdateEXEFileLink = PartString(Latest, 3, "#");
            }
            catch (Exception)
            {
                CloseConsole("Ошибка при получении версии. Выход");
            }
            Console.WriteLine("Версия файла на сервере: " + LatestVersion);
            if (new Version(FileVer) < new Version(LatestVersion))
            {
                try
                {
                    Console.WriteLine("Ожидание загрузки...");
                    // The handler is attached before the download starts, so completion always
                    // reaches wc_DownloadCompleted.
                    wc.DownloadFileCompleted += (a, b) => wc_DownloadCompleted(b);
                    wc.DownloadFileAsync(new Uri(UpdateEXEFileLink), filelocation);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            else
            {
                CloseConsole("Обновлений не обнаружено. Выход");
            }
            // Keeps Main from returning while the asynchronous download runs; the completion path
            // ends the process with CloseConsole.
            Console.ReadLine();
        }

        /// <summary>
        /// Runs when the temp download finishes: it makes sure the running application's window is
        /// gone, then hands over to CopyNewUpdate.
        /// </summary>
        public static void wc_DownloadCompleted(System.ComponentModel.AsyncCompletedEventArgs e)
        {
            if (e.Error == null && !e.Cancelled && DownloadBytes > 0L)
            {
                Console.WriteLine("");
                Console.WriteLine("Получено " + DownloadBytes.ToString() + "bytes");
                Console.WriteLine("Сохранено как: " + filelocation);
                Console.WriteLine("Закрытие приложения...");
                // 0 means no such window is open, 1 means WM_CLOSE was posted, and -1 means
                // posting failed or threw.
                sbyte closeResult = CloseWindowByTitle("RDS Shadow");
                switch (closeResult)
                {
                    case 0:
                        {
                            Console.WriteLine("Уже закрыто");
                            CopyNewUpdate();
                            break;
                        }

                    case 1:
                        {
                            string className = null;
                            string windowTitle = "RDS Shadow";
                            // PostMessage does not wait for the window to close, so this polls
                            // every 25 ms until no window has that exact title; the loop has no
                            // time limit.
                            while (FindWindow(className, windowTitle) != IntPtr.Zero)
                            {
                                Console.Write(".");
                                Thread.Sleep(25);
                            }

                            Console.WriteLine("");
                            Console.WriteLine("Закрыто");
                            // Waits a further second after the window disappears before the
                            // executable is deleted.
                            Thread.Sleep(1000);
                            CopyNewUpdate();
                            break;
                        }

                    case -1:
                        {
                            CloseConsole("Ошибка закрытия");
                            break;
                        }
                }
            }
            else
            {
                Console.WriteLine("");
                CloseConsole("Обновление небыло загружено. Выход");
            }
        }

        /// <summary>
        /// Deletes the old executable, moves the temp download into its place, then starts it and
        /// waits for its window. When AppPath does not exist, nothing is done and control returns
        /// to the waiting ReadLine.
        /// </summary>
        public static void CopyNewUpdate()
        {
            Console.WriteLine("Удаление исходного файла...");
            if (File.Exists(AppPath))
            {
                try
                {
                    File.Delete(AppPath);
                }
                catch (Exception)
                {
                    CloseConsole("Ошибка удаления. Выход");
                }
                // CloseConsole exits the process, so this check runs only when Delete did not
                // throw; it still confirms that the file is really gone.
                if (!File.Exists(AppPath))
                    Console.WriteLine("Удалён");
                else
                {
                    CloseConsole("Ошибка удаления. Выход");
                }

                Console.WriteLine("Перемещение файла...");
                try
                {
                    // File.Move throws when the destination already exists, which is why the old
                    // file has to be deleted first.
                    File.Move(filelocation, AppPath);
                }
                catch (Exception)
                {
                    CloseConsole("Ошибка перемещения. Выход");
                }
                if (File.Exists(AppPath))
                {
                    Console.WriteLine("Перемещён.");
                    Console.WriteLine("Запуск приложения: " + AppPath);
                    var psi = new ProcessStartInfo();
                    var p = new Process();
                    psi.UseShellExecute = true;
                    psi.FileName = AppPath;
                    psi.Arguments = "--ShowUpdateInfo";
                    psi.WindowStyle = ProcessWindowStyle.Normal;
                    // With UseShellExecute, the "runas" verb asks Windows to start the program
                    // elevated; "--ShowUpdateInfo" is passed to the program as its argument.
                    psi.Verb = "runas";
                    p = Process.Start(psi);

                    string className = null;
                    string windowTitle = "RDS Shadow";
                    // Waits until a window titled "RDS Shadow" appears; after 1000 polls of 25 ms
                    // the updater exits with a launch error.
                    while (FindWindow(className, windowTitle) == IntPtr.Zero)
                    {
                        LoadingCounter++;
                        Console.Write(".");
                        Thread.Sleep(25);
                        if (LoadingCounter == 1000L)
                            CloseConsole("Ошибка запуска программы. Выход");
                    }

                    Console.WriteLine("");
                    CloseConsole("Обновление прошло успешно. Выход");
                }
                else
                {
                    CloseConsole("Ошибка перемещения. Выход");
                }
            }
        }

        /// <summary>
        /// Stores the running byte count for the completion handlers and prints one dot per
        /// progress event as a progress indicator.
        /// </summary>
        public static void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            try
            {
                DownloadBytes = e.BytesReceived;
                Console.Write(".");
            }
            catch (Exception ex)
            {
                Interaction.MsgBox("ERROR WebClient_DownloadProgressChanged: " + ex.Message, MsgBoxStyle.OkOnly);
            }
        }

        // Закрытие программы
        public static sbyte CloseWindowByTitle(string Title)
        {
            try
            {
                // Посмотреть запущена ли программа
                string className = null;
                if (FindWindow(className, Title) == IntPtr.Zero)
                {
                    return 0;
                }

                // Получить Handle программы
                int parentHandle = 0;
                int childHandle = 0;
                var hw = FindWindowEx(parentHandle, childHandle, className, Title);

                // Закрыть приложение
                if (PostMessage(hw, WM_CLOSE, 0, 0))
                {
                    return 1;
                }

                return -1; // не получилось
            }
            catch (Exception)
            {
                return -1;
            }
        }

        // Скачать новый файл
        public static void DownloadNewFile()
        {
            try
            {
                // Получим ссылку с сервера
                var Latest = wc.DownloadString(new Uri(UpdateConnectionString));
                LatestVersion = PartString(Latest, 1, "#");
                UpdateEXEFileLink = PartString(Latest, 3, "#");
            }
            catch (Exception)
            {
                CloseConsole("Ошибка при получении ссылки на фаил. Выход");
            }

            Console.WriteLine("Версия файла на сервере: " + LatestVersion);
            try
            {
                AppPath = RDS_Updater.My.MyProject.Application.Info.DirectoryPath + @"\RDS Shadow.exe";
                Console.WriteLine("Ожидание загрузки...");
                // Unlike Main's path, this completion handler launches the file but never replaces
                // an existing one.
                wc.DownloadFileCompleted += (a, b) => wc_DownloadNewFileCompleted(b);
                wc.DownloadFileAsync(new Uri(UpdateEXEFileLink), AppPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                CloseConsole("Ошибка при загрузки файла. Выход");
            }
        }

        /// <summary>
        /// On failure it deletes whatever partial file was written and exits; on success it
        /// launches the new file elevated and waits for its window, as CopyNewUpdate does.
        /// </summary>
        public static void wc_DownloadNewFileCompleted(System.ComponentModel.AsyncCompletedEventArgs e)
        {
            if (e.Error == null && !e.Cancelled && DownloadBytes > 0L)
            {
                Console.WriteLine("");
                Console.WriteLine("Получено " + DownloadBytes.ToString() + "bytes");
                Console.WriteLine("Сохранено как: " + AppPath);
            }
            else
            {
                // DownloadBytes is 0 when no progress event ever fired, so a download with no data
                // is treated as failed as well.
                File.Delete(AppPath);
                CloseConsole("Ошибка при загрузки файла. Выход");
            }

            if (File.Exists(AppPath))
            {
                Console.WriteLine("Запуск приложения: " + AppPath);
                var psi = new ProcessStartInfo();
                var p = new System.Diagnostics.Process();
                psi.UseShellExecute = true;
                psi.FileName = AppPath;
                psi.Arguments = "--ShowUpdateInfo";
                psi.WindowStyle = ProcessWindowStyle.Normal;
                psi.Verb = "runas";
                p = Process.Start(psi);

                string className = null;
                string windowTitle = "RDS Shadow";
                while (FindWindow(className, windowTitle) == IntPtr.Zero)
                {
                    LoadingCounter++;
                    Console.Write(".");
                    Thread.Sleep(25);
                    if (LoadingCounter == 1000L)
                        CloseConsole("Ошибка запуска программы. Выход");
                }

                Console.WriteLine("");
                CloseConsole("Ok. Выход");
            }
        }

        // Выход
        public static void CloseConsole(string CloseText)
        {
            Console.WriteLine(CloseText);
            Thread.Sleep(3000);
            Environment.Exit(0);
        }

        // Разделение строки
        public static string PartString(string str, int pos, string del)
        {
            if (str == null)
                return "-";

            if (pos <= 0)
                return "-";

            var strArray = str.Split(Conversions.ToChar(del));
            return strArray[pos - 1];
        }
    }
}
