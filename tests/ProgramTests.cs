/*
 * These xUnit tests drive the label-printer tray program in two ways: in-process, by building
 * MyApplicationContext and clicking its tray menu through reflection, and as a separate mono
 * process polled until a condition holds. The settings come from an XDocument loaded from
 * Shipped.xml. Set edits it, and it is written to AppConfig.xml just before each start. Helpers
 * answer dialogs on a WinForms timer and host a throttled pyftpdlib server and an HttpListener on
 * loopback. Tests run one at a time because they share the current directory, its files and the
 * saved settings.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The program reads AppConfig.xml and config.txt beside the exe and the icon from the working
/// directory, so every test runs in the test output folder with the shipped settings, pointed at no
/// server unless the test starts one.
/// </summary>
public class ProgramTests
{
    /// <summary>
    /// Paths like watch1, config.txt and print.log are relative, so they resolve against this
    /// folder once the constructor makes it current.
    /// </summary>
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from a fresh copy of the
    /// shipped settings and its Set calls do not leak into the next test.
    /// </summary>
    readonly XDocument config = XDocument.Load(Path.Combine(Dir, "Shipped.xml"));

    public ProgramTests()
    {
        Directory.SetCurrentDirectory(Dir);
        // Each folder is deleted with its contents and made again, so every test starts with empty
        // watch and printed folders.
        foreach (var folder in new[] { "watch1", "watch2", "printed" })
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
        }
        // File.Delete does not throw on a missing file, so this works whether or not an earlier
        // test left these files behind.
        File.Delete("config.txt");
        File.Delete("print.log");
        // The stub stands in for Acrobat and appends its printer and file arguments to print.log,
        // which the print tests read back.
        Set("AcrobatPath", "Value", Path.GetFullPath(Path.Combine(Dir, "../../../../stubs/Acrobat")));
        // Loopback port 1 keeps FTP downloads and uploads from reaching any test server until a
        // test sets a real host.
        Set("FtpServer", "Host", "127.0.0.1:1");
        // An unknown DSN makes the hourly export fail, so the shipped settings write no CSV, as
        // the last test checks.
        Set("Dsn", "Name", "NoSuchDsn");
    }

    /// <summary>
    /// Single throws when the element is missing or appears twice, so a test that removed an
    /// element cannot set it afterwards.
    /// </summary>
    void Set(string element, string attribute, string value) =>
        config.Descendants(element).Single().SetAttributeValue(attribute, value);

    MyApplicationContext Start()
    {
        // Edits made by Set after this call reach only the next Start or Run, because the file is
        // saved only here and in Run.
        config.Save(Path.Combine(Dir, "AppConfig.xml"));
        return new MyApplicationContext();
    }

    /// <summary>
    /// If the private field is renamed, GetField returns null and this line throws a
    /// NullReferenceException.
    /// </summary>
    static NotifyIcon Tray(MyApplicationContext program) => (NotifyIcon)typeof(MyApplicationContext)
        .GetField("trayIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(program);

    static string[] Menu(MyApplicationContext program) =>
        Tray(program).ContextMenu.MenuItems.Cast<MenuItem>().Select(item => item.Text).ToArray();

    /// <summary>
    /// Single fails the test when no menu item, or more than one, has exactly this text.
    /// </summary>
    static void Click(MyApplicationContext program, string text) =>
        Tray(program).ContextMenu.MenuItems.Cast<MenuItem>().Single(item => item.Text == text).PerformClick();

    /// <summary>
    /// Runs action while answering every dialog as a user would: the wait-time dialog gets
    /// waitTime and OK, a message box is closed. Fails when action has not returned after 18 s;
    /// returns each dialog's caption and texts.
    /// </summary>
    static List<string> Answer(Action action, string waitTime = null)
    {
        var seen = new List<string>();
        int ticks = 0;
        var timer = new System.Windows.Forms.Timer { Interval = 300, Enabled = true };
        timer.Tick += (_, __) =>
        {
            // After 60 ticks of 300 ms, that is 18 s, the message loop on this thread is ended so
            // that a hung action still returns.
            if (++ticks > 60) Application.ExitThread();
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                // The private string fields are recorded as well as the caption, because that is
                // where the tests find the message text.
                seen.Add(form.Text + "|" + string.Join("|", form.GetType()
                    .GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(field => field.FieldType == typeof(string)).Select(field => field.GetValue(form))));
                // PrintForm is taken as the wait-time dialog, which must hold exactly one TextBox
                // and one Button; any other form is closed.
                if (form is PrintForm)
                {
                    form.Controls.OfType<TextBox>().Single().Text = waitTime;
                    form.Controls.OfType<Button>().Single().PerformClick();
                }
                else form.Close();
            }
        };
        // The timer ticks only while a message loop runs on this thread, that is, inside
        // Application.Run or a modal dialog that the action opens.
        action();
        timer.Dispose();
        // A tick count over 60 means the 18 s limit was reached and the loop was ended by force.
        Assert.True(ticks <= 60, "the program did not end its dialogs or its run");
        return seen;
    }

    /// <summary>
    /// Runs the program as the README starts it, until done or a minute has passed, and fails when it
    /// has ended by itself.
    /// </summary>
    void Run(Func<bool> done)
    {
        config.Save(Path.Combine(Dir, "AppConfig.xml"));
        // The exe runs as its own process, so this test sees the real startup path and not one
        // built inside the test.
        using (var program = Process.Start(new ProcessStartInfo("mono", "LabelPrinter.exe") { UseShellExecute = false }))
        {
            // Polls for up to 300 × 200 ms = 60 s, then kills the program, which must still be
            // running.
            for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(200);
            Assert.False(program.HasExited, "the program ended by itself");
            program.Kill();
            program.WaitForExit();
        }
    }

    static int FreePort()
    {
        // Port 0 lets the system pick a free port. The listener is stopped right away so that a
        // server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Debian's pyftpdlib on loopback, serving download/ and upload/ under Root. It sends at most 8 KB
    /// a second, so that a test can cut a download partway.
    /// </summary>
    sealed class FtpServer : IDisposable
    {
        /// <summary>
        /// Each server gets its own random temp root, so downloads and uploads from different tests
        /// never mix.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly string Host;
        readonly Process process;

        public FtpServer()
        {
            Directory.CreateDirectory(Path.Combine(Root, "download"));
            Directory.CreateDirectory(Path.Combine(Root, "upload"));
            int port = FreePort();
            Host = "127.0.0.1:" + port;
            // The script takes the port and root as arguments and adds the user label with full
            // rights. ThrottledDTPHandler caps sends at 8192 bytes a second.
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-c \"import sys; " +
                "from pyftpdlib import authorizers, handlers, servers; users = authorizers.DummyAuthorizer(); " +
                "users.add_user('label', 'label', sys.argv[2], perm='elradfmw'); handlers.FTPHandler.authorizer = users; " +
                "handlers.FTPHandler.dtp_handler = handlers.ThrottledDTPHandler; handlers.ThrottledDTPHandler.write_limit = 8192; " +
                $"servers.FTPServer(('127.0.0.1', int(sys.argv[1])), handlers.FTPHandler).serve_forever()\" {port} \"{Root}\"")
                { UseShellExecute = false, RedirectStandardError = true });
            // Reading stderr in the background keeps the Python process from stalling on a full
            // pipe.
            process.BeginErrorReadLine();
            // Waits at most 50 × 100 ms = 5 s for the port to accept a connection, and returns
            // after the first one that succeeds.
            for (int i = 0; i < 50; i++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            // The early return lets Dispose run twice, once to cut a download and once at the end
            // of the using block.
            if (process.HasExited) return;
            process.Kill();
            process.WaitForExit();
        }
    }

    [Fact]
    public void StartShowsTheTrayIconWithBothPrintersInItsMenu()
    {
        // Started from another folder, as at logon, the program still finds its icon beside the exe.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        // Start saves AppConfig.xml beside the exe, while the current directory stays the temp
        // folder.
        var program = Start();
        Assert.Equal("検査管理シールプリンター常駐", Tray(program).Text);
        Assert.True(Tray(program).Visible);
        Assert.Equal(new[] { "大シールプリンター: LabelLarge", "-", "小シールプリンター: LabelSmall", "-",
            "印刷キューを確認", "待機時間設定", "-", "Ver:6.3:20251125-3 (待機=15秒)", "-", "終了" }, Menu(program));
        // Hiding the icon keeps it from staying in the tray after the test ends.
        Tray(program).Visible = false;
    }

    [Fact]
    public void SettingsNeedEveryElementButDsnAndElseEndTheProgram()
    {
        File.Delete(Path.Combine(Dir, "AppConfig.xml"));
        // Application.Run is called directly here, because Start would save the settings file
        // first.
        var seen = Answer(() => Application.Run(new MyApplicationContext()));
        Assert.Contains(seen, text => text.Contains("設定ファイルの読み込みに失敗しました") && text.Contains("設定ファイルが見つかりません"));

        config.Descendants("Dsn").Remove();
        config.Save(Path.Combine(Dir, "AppConfig.xml"));
        // A missing Dsn element reads as an empty string and causes no error, unlike the missing
        // WriteFolder below.
        Assert.Equal("", new AppConfig().Dsn);

        config.Descendants("WriteFolder").Remove();
        seen = Answer(() => Application.Run(Start()));
        Assert.Contains(seen, text => text.Contains("設定ファイルの読み込みに失敗しました") && text.Contains("読み込み中にエラーが発生しました"));
    }

    [Fact]
    public void WaitTimeIsTakenFromTheDialogAndReadBackAtTheNextStart()
    {
        // 15500 ms shows as 15 s in the menu, so the shown value is rounded down to whole seconds.
        File.WriteAllText("config.txt", "Sleep=15500");
        var program = Start();
        Assert.Contains("Ver:6.3:20251125-3 (待機=15秒)", Menu(program));

        Answer(() => Click(program, "待機時間設定"), "20");
        Assert.Equal("Sleep=20000", File.ReadAllText("config.txt"));
        // A second instance reads config.txt again and shows the new 20 s.
        Assert.Contains("Ver:6.3:20251125-3 (待機=20秒)", Menu(Start()));

        // Both a non-number and zero make the program store the 15000 ms default.
        foreach (var input in new[] { "abc", "0" })
        {
            Answer(() => Click(program, "待機時間設定"), input);
            Assert.Equal("Sleep=15000", File.ReadAllText("config.txt"));
        }
    }

    [Fact]
    public void ExitHidesTheIconAndEndsTheProgram()
    {
        var program = Start();
        var timer = new System.Windows.Forms.Timer { Interval = 500, Enabled = true };
        // The click happens inside Application.Run's loop, and Run returns only once the program
        // ends its thread.
        timer.Tick += (_, __) => Click(program, "終了");
        Application.Run(program);
        timer.Dispose();
        Assert.False(Tray(program).Visible);
    }

    [Fact]
    public void PrintQueueCheckEndsRunningAcrobat()
    {
        var program = Start();
        // print.log appearing shows that the stub is running before the queue check is clicked.
        var acrobat = Process.Start(new ProcessStartInfo(config.Descendants("AcrobatPath").Single().Attribute("Value").Value,
            "/t x.pdf LabelLarge") { UseShellExecute = false });
        while (!File.Exists("print.log")) Thread.Sleep(100);

        var seen = Answer(() => Click(program, "印刷キューを確認"));
        Assert.True(acrobat.WaitForExit(5000));
        Assert.Contains(seen, text => text.Contains("Acrobat.exe を 1 件終了しました。"));
    }

    [Fact]
    public void PrintsOneLabelATickLargeFirstAndFolderByFolder()
    {
        // A watch folder that cannot be read, or a WriteFolder that cannot be made, is reported and
        // the program goes on; the label stays in its watch folder under its own name.
        Directory.Delete("watch2");
        var started = DateTime.Now;
        Run(() => DateTime.Now - started > TimeSpan.FromSeconds(8));

        Directory.CreateDirectory("watch2");
        File.WriteAllText("config.txt", "Sleep=1000");
        File.WriteAllText("watch1/シール小A.pdf", "A");
        File.WriteAllText("watch1/シール大B.pdf", "B");
        File.WriteAllText("watch2/シール大C.pdf", "C");
        // blocked is a plain file, so a WriteFolder of blocked/printed cannot be created and no
        // label moves.
        File.WriteAllText("blocked", "");
        Set("WriteFolder", "Value", "blocked/printed");
        started = DateTime.Now;
        Run(() => DateTime.Now - started > TimeSpan.FromSeconds(8));
        Assert.Equal("B", File.ReadAllText("watch1/シール大B.pdf"));
        Assert.Empty(Directory.GetFiles("watch1", "*.processing"));

        Set("WriteFolder", "Value", "printed");
        File.WriteAllText("printed/シール大B.pdf", "old");

        // Waits for three printed labels and no running Acrobat; with Sleep=1000 a tick comes
        // about once a second.
        Run(() => File.Exists("print.log") && File.ReadAllLines("print.log").Length == 3
            && Process.GetProcessesByName("Acrobat").Length == 0);

        // The order shows large before small within watch1, and watch1 fully before watch2.
        Assert.Equal(new[] { "LabelLarge printed/シール大B.pdf", "LabelSmall printed/シール小A.pdf",
            "LabelLarge printed/シール大C.pdf" }, File.ReadAllLines("print.log"));
        Assert.Empty(Directory.GetFiles("watch1").Concat(Directory.GetFiles("watch2")));
        Assert.Equal("B", File.ReadAllText("printed/シール大B.pdf"));
    }

    [Fact]
    public void DownloadsNewPdfsIntoTheFirstWatchFolderAndDeletesThemOnTheServer()
    {
        using (var ftp = new FtpServer())
        {
            string download = Path.Combine(ftp.Root, "download");
            File.WriteAllText(Path.Combine(download, "label1.pdf"), "new");
            File.WriteAllText(Path.Combine(download, "note.txt"), "other");
            File.WriteAllText(Path.Combine(download, "label2.pdf"), "remote");
            // label2.pdf already exists locally, so it is neither fetched nor deleted on the
            // server. note.txt is skipped because it is not a PDF.
            File.WriteAllText("watch1/label2.pdf", "local");
            Set("FtpServer", "Host", ftp.Host);

            Run(() => !File.Exists(Path.Combine(download, "label1.pdf")));

            Assert.Equal("new", File.ReadAllText("watch1/label1.pdf"));
            Assert.Equal("local", File.ReadAllText("watch1/label2.pdf"));
            Assert.Equal(new[] { "label2.pdf", "note.txt" }, Directory.GetFiles(download).Select(Path.GetFileName).OrderBy(name => name));
            Assert.False(File.Exists("watch1/note.txt"));

            // A download cut partway leaves no part of the file, so a later pass fetches it whole.
            File.WriteAllBytes(Path.Combine(download, "label3.pdf"), new byte[100000]);
            bool cut = false;
            Run(() =>
            {
                // The server is killed as soon as the local file appears, which is while the
                // transfer is still running.
                if (!cut && File.Exists("watch1/label3.pdf")) { ftp.Dispose(); cut = true; }
                return cut && !File.Exists("watch1/label3.pdf");
            });
            Assert.False(File.Exists("watch1/label3.pdf"));
            // The server was stopped before the file finished, so its copy on the server is still
            // there.
            Assert.True(File.Exists(Path.Combine(download, "label3.pdf")));
        }
    }

    [Fact]
    public void HourlyTaskExportsTheTableUploadsItAndCallsTheWebSide()
    {
        // The shipped DSN, from the odbc.ini that ODBCINI names, opens inspection.db in this folder.
        File.Delete("inspection.db");
        File.Delete("inspection.csv");
        using (var connection = new OdbcConnection("DSN=InspectionDb"))
        {
            connection.Open();
            new OdbcCommand("CREATE TABLE inspection (id INTEGER, item TEXT, note TEXT)", connection).ExecuteNonQuery();
            // Row 2 holds a comma and quotes, so the export has to quote that field.
            new OdbcCommand("INSERT INTO inspection VALUES (1, 'シール大', '合格'), (2, 'シール小', '傷あり, \"再\"検査')", connection).ExecuteNonQuery();
        }
        int webPort = FreePort();

        using (var ftp = new FtpServer())
        using (var web = new HttpListener())
        {
            web.Prefixes.Add($"http://127.0.0.1:{webPort}/");
            web.Start();
            // The request is awaited before the program starts, so the first call from the web
            // side completes this task.
            var request = web.GetContextAsync();
            Set("FtpServer", "Host", ftp.Host);
            Set("Dsn", "Name", "InspectionDb");
            Set("UploadUrl", "Value", $"http://127.0.0.1:{webPort}/upload");

            // RunOnce calls the web side only after the export and the upload both succeed, so
            // this wait covers all three steps.
            Run(() => request.IsCompleted);

            Assert.Equal("/upload", request.Result.Request.Url.AbsolutePath);
            // The note 傷あり, "再"検査 is wrapped in quotes with each inner quote doubled, giving "傷あり,
            // ""再""検査".
            Assert.Equal(new[] { "id,item,note", "1,シール大,合格", "2,シール小,\"傷あり, \"\"再\"\"検査\"" }, File.ReadAllLines("inspection.csv"));
            Assert.Equal(File.ReadAllBytes("inspection.csv"), File.ReadAllBytes(Path.Combine(ftp.Root, "upload", "inspection.csv")));
        }
    }

    [Fact]
    public void HourlyPassWithAnUnknownDsnWritesAndUploadsNothing()
    {
        using (var ftp = new FtpServer())
        {
            File.Delete("inspection.csv");
            Set("FtpServer", "Host", ftp.Host);
            config.Save(Path.Combine(Dir, "AppConfig.xml"));

            // RunOnce catches the ODBC error when the connection opens, before any file is
            // written, so there is nothing to upload.
            new HourlyTask(new AppConfig()).RunOnce();

            Assert.False(File.Exists("inspection.csv"));
            Assert.Empty(Directory.GetFiles(Path.Combine(ftp.Root, "upload")));
        }
    }
}
