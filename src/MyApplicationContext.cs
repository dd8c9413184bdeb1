/*
 * Runs as a tray-only application. The constructor loads AppConfig, reads the print wait time from
 * config.txt, builds the tray menu, and then starts three activities. A WinForms timer moves one
 * matching PDF per tick from a watch folder into WriteFolder and prints it through AcrobatPath. A
 * thread-pool timer runs the FTP downloader, which drops PDFs into the first watch folder. An
 * HourlyTask is also started. The print and FTP paths meet only through the file system, while
 * waitTimeSeconds is shared by LoadConfig, SaveConfig, the PrintForm dialog and the wait after
 * each print.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

    internal class MyApplicationContext : ApplicationContext
    {
        // ★設定クラスのインスタンスを保持
        private readonly AppConfig config;

        private NotifyIcon trayIcon;
        private HourlyTask hourlyTask;
        /// <summary>
        /// Ticks run on the UI thread, the same thread as the menu handlers and message boxes.
        /// </summary>
        private System.Windows.Forms.Timer pdfTimer;
        /// <summary>
        /// Its callback runs on a thread-pool thread, not the UI thread.
        /// </summary>
        private System.Threading.Timer ftpTimerThreading; // FTP用のタイマー（Threading.Timer）
        private PersistentFtpDownloader ftpDownloader; // FTPダウンローダのインスタンス
        /// <summary>
        /// MessageBox.Show runs a modal message loop that still dispatches timer ticks, so this
        /// flag stops a tick from re-entering ProcessQueue while an error box from a previous tick
        /// is open.
        /// </summary>
        private bool isProcessing = false;
        /// <summary>
        /// Held in seconds, while config.txt stores milliseconds.
        /// </summary>
        private int waitTimeSeconds = 15; // AppConfig側では提供されていない設定なので保持

        public MyApplicationContext()
        {
            try
            {
                // ★ここで設定を読み込む（ファイルがない場合は例外が発生）
                config = new AppConfig();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "設定ファイルの読み込みに失敗しました。\nアプリケーションを終了します。\n\nエラー: " + ex.Message, 
                    "致命的なエラー", 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Error
                );
                // No message loop runs yet for Application.Exit to end, so the context ends the loop
                // that Application.Run starts as soon as it idles.
                EventHandler exitOnIdle = null;
                // The handler unsubscribes itself before ExitThread, so it runs once. Because of
                // the return below, config stays null and no timer that reads it is ever started.
                exitOnIdle = (_, __) => { Application.Idle -= exitOnIdle; ExitThread(); };
                Application.Idle += exitOnIdle;
                return; // コンストラクタを抜けてアプリ終了へ
            }
            // ローカル設定（Sleep=...）の読み込み
            LoadConfig();

            //
            // Create Taskbar Subwindows
            //
            ContextMenu contextMenu = new ContextMenu(new MenuItem[]
            {
                new MenuItem("大シールプリンター: " + config.PrinterLarge),
                new MenuItem("-"),
                new MenuItem("小シールプリンター: " + config.PrinterSmall),
                new MenuItem("-"),
                new MenuItem("印刷キューを確認", OnPrintQueueCheck),
                new MenuItem("待機時間設定", OnChangeWaitTime),
                new MenuItem("-"),
                new MenuItem("Ver:6.3:20251125-3 (待機=" + waitTimeSeconds + "秒)"),
                new MenuItem("-"),
                new MenuItem("終了", Exit)
            });

            trayIcon = new NotifyIcon();
            // The icon is loaded from the base directory, and any exception here is not caught, so
            // it escapes the constructor.
            trayIcon.Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon/printer-40.ico"));
            trayIcon.ContextMenu = contextMenu;
            trayIcon.Visible = true;
            trayIcon.Text = "検査管理シールプリンター常駐";

            //
            // Start main timer
            //
            pdfTimer = new System.Windows.Forms.Timer();
            pdfTimer.Interval = 4000; // 4 sec
            pdfTimer.Tick += (_, __) => ProcessQueue();
            pdfTimer.Start();

            // FTPダウンローダの初期化
            ftpDownloader = new PersistentFtpDownloader(config);

            //
            // Start threading timer (FTP download routine)
            //
            StartFtpTimer();

            // Schedule hourly task
            hourlyTask = new HourlyTask(config);
            hourlyTask.Start();
        }

        /// <summary>
        /// Reads every line and lets the last parsable Sleep= line win, converting milliseconds to
        /// seconds by integer division. For example, Sleep=2500 gives 2 and Sleep=500 gives 0. A
        /// missing file or unparsable values leave the default of 15, and any exception while
        /// reading resets it to 15.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                // ローカルの config.txt (Sleep設定用)
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.txt");
                if (File.Exists(configPath))
                {
                    foreach (var line in File.ReadAllLines(configPath))
                    {
                        if (line.StartsWith("Sleep=", StringComparison.OrdinalIgnoreCase))
                        {
                            // Offset 6 is the length of the prefix Sleep=, so only the number is
                            // parsed.
                            if (int.TryParse(line.Substring(6), out int ms))
                            {
                                waitTimeSeconds = ms / 1000;
                            }
                        }
                    }
                }
            }
            catch
            {
                waitTimeSeconds = 15;
            }
        }

        private void SaveConfig()
        {
            try
            {
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.txt");
                // Replaces the whole file with one line in milliseconds. For example, 20 seconds
                // is written as Sleep=20000, which LoadConfig reads back as 20.
                File.WriteAllText(configPath, $"Sleep={waitTimeSeconds * 1000}");
            }
            catch (Exception ex)
            {
                MessageBox.Show("待機時間を config.txt に保存できませんでした: " + ex.Message);
            }
        }

        private void ProcessQueue()
        {
            if (isProcessing) return;

            isProcessing = true;
            try
            {
                // AppConfig の WatchFolders を使用
                // At most one file is printed per tick. Large labels are checked before small ones
                // within a folder, and earlier folders take precedence.
                foreach (var folder in config.WatchFolders)
                {
                    // Large-label files in a folder win over small ones; the break makes one print
                    // the whole work of a tick.
                    var pdfLarge = Directory.GetFiles(folder, "シール大*.pdf");
                    if (pdfLarge.Length > 0)
                    {
                        ProcessFiles(folder, "シール大*.pdf", config.PrinterLarge); // ★Config使用
                        break;
                    }

                    var pdfSmall = Directory.GetFiles(folder, "シール小*.pdf");
                    if (pdfSmall.Length > 0)
                    {
                        ProcessFiles(folder, "シール小*.pdf", config.PrinterSmall); // ★Config使用
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A watch folder that cannot be read is reported, and the next tick looks again.
                MessageBox.Show("印刷エラー: " + ex.Message);
            }
            finally
            {
                isProcessing = false;
            }
        }

        /// <summary>
        /// Re-lists the pattern because files can change between the caller's check and now, then
        /// handles only the first name GetFiles returns. The steps run in order: claim the file by
        /// renaming it, move it into WriteFolder, start Acrobat with the /t switch on that path and
        /// printer, wait waitTimeSeconds, then kill every process named Acrobat.
        /// </summary>
        private void ProcessFiles(string folder, string pattern, string printerName)
        {
            var files = Directory.GetFiles(folder, pattern);
            if (files.Length == 0) return;

            string filePath = files[0];
            if (File.Exists(filePath))
            {
                // With the .processing suffix, the name no longer ends in .pdf, so neither
                // wildcard pattern matches it while it is in flight.
                string processingPath = filePath + ".processing";

                try
                {
                    // A leftover .processing file from an earlier run is replaced. If the rename
                    // fails, for example because the PDF is still locked by its writer, the method
                    // returns quietly and a later tick retries.
                    if (File.Exists(processingPath)) File.Delete(processingPath);
                    File.Move(filePath, processingPath);
                }
                catch { return; }

                try
                {
                    // 移動先フォルダの作成とファイル移動（Config利用）
                    if (!Directory.Exists(config.WriteFolder))
                    {
                        Directory.CreateDirectory(config.WriteFolder);
                    }

                    string fileName = Path.GetFileName(filePath);
                    string destPath = Path.Combine(config.WriteFolder, fileName);

                    // A file of the same name already in WriteFolder is overwritten.
                    if (File.Exists(destPath))
                    {
                        File.Delete(destPath);
                    }

                    // The destination takes the original .pdf name, not the .processing one.
                    File.Move(processingPath, destPath);

                    // AcrobatPath は Config から取得
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = config.AcrobatPath,
                        Arguments = $"/t \"{destPath}\" \"{printerName}\"",
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        UseShellExecute = false
                    })?.Dispose();

                    // Blocks the UI thread for the whole wait. For example, 15 seconds becomes
                    // 15000 ms, and this is all the time Acrobat gets before the kill below.
                    Thread.Sleep(waitTimeSeconds * 1000);

                    // Every process named Acrobat is killed, not only the one started above, and
                    // kill failures are ignored.
                    foreach (var proc in Process.GetProcessesByName("Acrobat")) { 
                        try { proc.Kill(); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    // A label that did not reach WriteFolder goes back under its own name for a
                    // later tick.
                    if (File.Exists(processingPath)) File.Move(processingPath, filePath);
                    MessageBox.Show("印刷エラー: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The timer keeps firing every 20 seconds regardless of earlier results. The catch keeps
        /// an exception from escaping a thread-pool callback, which would end the process.
        /// </summary>
        private void StartFtpTimer()
        {
            // InitialDelay: 0ms (即時実行), Period: 20000ms (20秒ごと)
            ftpTimerThreading = new System.Threading.Timer(state =>
            {
                try
                {
                    // AppConfigからFtp設定を読み込んで初期化されている ftpDownloader を実行
                    ftpDownloader.DownloadLoop();
                }
                catch (Exception ex)
                {
                    // エラーログなど
                    Console.WriteLine(ex.ToString());
                }
            }, null, 0, 20000);
        }

        /// <summary>
        /// Counts only the kills that succeed, so processes that refuse to end are left out of the
        /// reported number.
        /// </summary>
        private void OnPrintQueueCheck(object sender, EventArgs e)
        {
            int killedCount = 0;
            foreach (var process in Process.GetProcessesByName("Acrobat"))
            {
                try { process.Kill(); killedCount++; } catch { }
            }
            MessageBox.Show($"Acrobat.exe を {killedCount} 件終了しました。");
        }

        /// <summary>
        /// Only the dialog's OK button sets DialogResult.OK; closing the window any other way
        /// leaves the current value and config.txt untouched.
        /// </summary>
        private void OnChangeWaitTime(object sender, EventArgs e)
        {
            var form = new PrintForm(waitTimeSeconds);
            if (form.ShowDialog() == DialogResult.OK)
            {
                waitTimeSeconds = form.WaitTimeSeconds;
                SaveConfig();
                MessageBox.Show($"待機時間を {waitTimeSeconds} 秒に設定しました");
            }
        }

        private void Exit(object sender, EventArgs e)
        {
            // Hiding the icon first removes it from the tray at once instead of leaving it until
            // the next mouse-over.
            trayIcon.Visible = false;
            Application.Exit();
        }
    }

/// <summary>
/// A modal dialog that edits the wait time, prefilled with the current number of seconds.
/// </summary>
public class PrintForm : Form
{
    private TextBox txtWaitTime;
    private Button btnOK;
    private Label lbl;

    public int WaitTimeSeconds { get; private set; }

    public PrintForm(int defaultSeconds)
    {
        this.Text = "印刷待機時間設定";
        this.Size = new System.Drawing.Size(300, 150);

        lbl = new Label();
        lbl.Text = "待機秒数:";
        lbl.Location = new System.Drawing.Point(20, 20);
        lbl.Size = new System.Drawing.Size(70, 20);
        this.Controls.Add(lbl);

        txtWaitTime = new TextBox();
        txtWaitTime.Location = new System.Drawing.Point(100, 20);
        txtWaitTime.Size = new System.Drawing.Size(80, 20);
        txtWaitTime.Text = defaultSeconds.ToString();
        this.Controls.Add(txtWaitTime);

        btnOK = new Button();
        btnOK.Text = "OK";
        btnOK.Location = new System.Drawing.Point(100, 60);
        btnOK.Click += BtnOK_Click;
        this.Controls.Add(btnOK);
    }

    private void BtnOK_Click(object sender, EventArgs e)
    {
        // Input that is not a positive integer falls back to 15, yet the dialog still returns OK.
        // For example, "abc" or "0" gives 15, and "30" gives 30.
        if (int.TryParse(txtWaitTime.Text, out int sec) && sec > 0)
        {
            WaitTimeSeconds = sec;
        }
        else
        {
            WaitTimeSeconds = 15;
        }
        DialogResult = DialogResult.OK;
        Close();
    }
}
