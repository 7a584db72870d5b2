/*
 * Each test gets a fresh temp folder holding a copy of the built app folder without RDS Shadow.exe
 * and a server folder holding the newer RDS Shadow.exe. Serve starts a local python web server
 * there and writes Update.txt; BreakDownload then repoints Update.txt at a socket that cuts the
 * download short. Run feeds the updater its stdin and collects its output. FindWindowA reaches the
 * X display through the library that the static constructor maps User32 to. Dispose kills whatever
 * was started from the test folder, then deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Runs out/app/RDS_Updater.exe (stubs/build) under mono as a user does, each test in a folder of its own
// with an update server of its own; needs an X display (xvfb-run).
public class UpdaterTests : IDisposable
{
    /// <summary>
    /// Run's output is split on this text to count how many times the updater asked.
    /// </summary>
    const string Prompt = "Параметры не заданы. Укажите путь к файлу RDS Shadow.exe";
    /// <summary>
    /// This climbs four folders from the test binaries' folder to the folder that holds out.
    /// </summary>
    static readonly string Out = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../out"));
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("rds-updater-test").FullName;
    readonly string app, server;

    [DllImport("User32")]
    static extern IntPtr FindWindowA(string className, string windowName);

    static UpdaterTests()
    {
        // The resolver ignores the requested name and loads libUser32.so for every DllImport in
        // this assembly.
        NativeLibrary.SetDllImportResolver(typeof(UpdaterTests).Assembly, (name, assembly, path) => NativeLibrary.Load(Path.Combine(Out, "app/libUser32.so")));
    }

    public UpdaterTests()
    {
        app = Directory.CreateDirectory(Path.Combine(dir, "app")).FullName;
        server = Directory.CreateDirectory(Path.Combine(dir, "server")).FullName;
        // RDS Shadow.exe is left out so that a test starts without one beside the updater unless
        // it calls OldRdsShadow.
        foreach (var file in Directory.GetFiles(Path.Combine(Out, "app")))
            if (Path.GetFileName(file) != "RDS Shadow.exe") File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
        File.Copy(Path.Combine(Out, "server/RDS Shadow.exe"), Path.Combine(server, "RDS Shadow.exe"));
    }

    public void Dispose()
    {
        // pkill -f matches the folder anywhere in a command line, so updaters, RDS Shadow copies
        // and python servers started from this test all end before the delete.
        Process.Start("pkill", new[] { "-f", dir }).WaitForExit();
        Directory.Delete(dir, true);
    }

    string OldRdsShadow()
    {
        var path = Path.Combine(app, "RDS Shadow.exe");
        // This copies the old build from out/app, which the tests expect to be version 1.0.0.0.
        File.Copy(Path.Combine(Out, "app/RDS Shadow.exe"), path);
        return path;
    }

    // Serves the server folder with Update.txt naming this version; returns the URL of Update.txt.
    string Serve(string version)
    {
        // Port 0 lets the system pick a free port; -u makes the startup line arrive at once rather
        // than sit in a buffer.
        var python = Process.Start(new ProcessStartInfo("python3", new[] { "-u", "-m", "http.server", "0", "--bind", "127.0.0.1", "--directory", server }) { RedirectStandardOutput = true });
        var port = python.StandardOutput.ReadLine().Split(' ')[5];
        // Each call starts another server and rewrites Update.txt; %20 stands for the space in the
        // file name.
        File.WriteAllText(Path.Combine(server, "Update.txt"), $"{version}#14.12.2026#http://127.0.0.1:{port}/RDS%20Shadow.exe");
        return $"http://127.0.0.1:{port}/Update.txt";
    }

    // Points Update.txt at a server that sends half of RDS Shadow.exe, then resets the connection.
    void BreakDownload()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var file = File.ReadAllBytes(Path.Combine(server, "RDS Shadow.exe"));
        // This overwrites the Update.txt from an earlier Serve, whose server keeps serving it, so
        // the updater fetches the version from python and the file from this listener.
        File.WriteAllText(Path.Combine(server, "Update.txt"), $"2.0.0.0#14.12.2026#http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/RDS%20Shadow.exe");
        Task.Run(() =>
        {
            var client = listener.AcceptSocket();
            // Only one connection is accepted, and its request is read once without being parsed.
            client.Receive(new byte[4096]);
            // The header promises the whole file, but only half of it is sent, so the download
            // stays short.
            client.Send(Encoding.ASCII.GetBytes($"HTTP/1.0 200 OK\r\nContent-Length: {file.Length}\r\n\r\n"));
            client.Send(file, file.Length / 2, SocketFlags.None);
            // The wait lets the half arrive before the reset.
            Thread.Sleep(1000);
            // A zero linger time makes Close send a reset instead of an orderly end.
            client.LingerState = new LingerOption(true, 0);
            client.Close();
        });
    }

    // Runs the updater with stdin kept open until it exits; ends what it started and returns its output.
    string Run(string url, string input, params string[] args)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(app, "RDS_Updater.exe"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["MONO_IOMAP"] = "all";
        // Each run gets the URL of its own server, or an empty one or a closed port when the test
        // needs none.
        start.Environment["RDS_UPDATE_URL"] = url;
        var output = new StringBuilder();
        var updater = Process.Start(start);
        // The last event carries null and adds only a newline, so output that ends with "Ok.
        // Выход" becomes "Ok. Выход\n\n".
        updater.OutputDataReceived += (sender, line) => output.AppendLine(line.Data);
        updater.BeginOutputReadLine();
        updater.StandardInput.Write(input);
        updater.StandardInput.Flush();
        Assert.True(updater.WaitForExit(90000), "the updater did not exit");
        Process.Start("pkill", new[] { "-f", app + ".*--ShowUpdateInfo" }).WaitForExit(); // the RDS Shadow it started holds its output open
        // Without a timeout, WaitForExit also waits until the redirected output is fully read.
        updater.WaitForExit();
        // Failed updates must exit with 0 too; only the printed text differs.
        Assert.Equal(0, updater.ExitCode);
        return output.ToString();
    }

    [Fact]
    public void PromptAsksAgainForAMissingOrWrongFileAndExits()
    {
        // The three wrong answers and the final Exit each follow a prompt, so it is printed four
        // times.
        var output = Run("", $"nothing\n\n{Path.Combine(app, "RDS_Updater.exe")}\nExit\n");
        Assert.Equal(4, output.Split(Prompt).Length - 1);
        Assert.Contains("-Не верный фаил!", output);
        Assert.EndsWith("Ok. Выход\n\n", output);
    }

    [Fact]
    public void UpdatesTheRunningRdsShadowGivenAsArgument()
    {
        var path = OldRdsShadow();
        var old = Process.Start("mono", $"\"{path}\"");
        // This waits up to 10 seconds, 100 tries of 100 ms, for the old window to appear.
        for (int i = 0; i < 100 && FindWindowA(null, "RDS Shadow") == IntPtr.Zero; i++) Thread.Sleep(100);
        var url = Serve("2.0.0.0");
        BreakDownload();
        Assert.Contains("Обновление небыло загружено. Выход", Run(url, "", "-" + path));
        // After the broken download the running file is still the old version.
        Assert.Equal("1.0.0.0", FileVersionInfo.GetVersionInfo(path).FileVersion);
        // A fresh Serve rewrites Update.txt to point at a working server.
        var output = Run(Serve("2.0.0.0"), "", "-" + path);
        Assert.Contains("\nЗакрыто\n", output);
        Assert.Contains("Обновление прошло успешно. Выход", output);
        Assert.Equal("2.0.0.0", FileVersionInfo.GetVersionInfo(path).FileVersion);
        Assert.True(old.HasExited);
    }

    [Fact]
    public void ChecksRdsShadowBesideTheUpdaterAndFindsNoNewerVersion()
    {
        OldRdsShadow();
        // With no argument the updater checks the RDS Shadow beside itself.
        var output = Run(Serve("1.0.0.0"), "");
        Assert.Contains("Версия файла: 1.0.0.0", output);
        Assert.Contains("Обновлений не обнаружено. Выход", output);
        Assert.Contains("Обновлений не обнаружено. Выход", Run(Serve("0.9.9.10"), "")); // older, though "09910" > "1000" without the dots
    }

    [Fact]
    public void ReportsAnUpdateServerThatDoesNotAnswer()
    {
        // Nothing listens on port 1, so the connection is refused.
        var output = Run("http://127.0.0.1:1/Update.txt", "", "-" + OldRdsShadow());
        Assert.Contains("Ошибка при получении версии. Выход", output);
    }

    [Fact]
    public void DownloadsRdsShadowBesideTheUpdaterAndStartsIt()
    {
        var url = Serve("2.0.0.0");
        BreakDownload();
        // No RDS Shadow is beside the updater here, so it reads the answer D from stdin.
        Assert.Contains("Ошибка при загрузки файла. Выход", Run(url, "D\n"));
        var output = Run(Serve("2.0.0.0"), "D\n");
        Assert.Equal("2.0.0.0", FileVersionInfo.GetVersionInfo(Path.Combine(app, "RDS Shadow.exe")).FileVersion);
        Assert.Contains("Запуск приложения: ", output);
        Assert.Contains("Ok. Выход", output);
    }
}
