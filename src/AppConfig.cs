/*
 * Loads the program's settings once, when an instance is constructed, from AppConfig.xml in the
 * application base directory, and exposes them as read-only properties grouped by the Printing,
 * Database and WebIntegration sections. A missing file raises FileNotFoundException as it is. Any
 * other failure, such as malformed XML or an absent element or attribute (which surfaces as a
 * NullReferenceException), is wrapped in InvalidOperationException with the original kept as the
 * inner exception. Among the elements read here, only Dsn may be left out.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

public class AppConfig
{
    /// <summary>
    /// Resolved against AppDomain.CurrentDomain.BaseDirectory, so the working directory the process
    /// starts in does not matter.
    /// </summary>
    private const string ConfigFileName = "AppConfig.xml";

    // プロパティ
    public string[] WatchFolders { get; private set; }
    public string WriteFolder { get; private set; }
    public string PrinterLarge { get; private set; }
    public string PrinterSmall { get; private set; }
    public string AcrobatPath { get; private set; }
    public string DbPath { get; private set; }
    public string TableName { get; private set; }
    public string Dsn { get; private set; }
    public string CsvPath { get; private set; }
    public string FtpServer { get; private set; }
    public string FtpUser { get; private set; }
    public string FtpPass { get; private set; }
    public string RemoteDir { get; private set; }
    public string FtpDownloadDir { get; private set; }
    public string UploadUrl { get; private set; }

    /// <summary>
    /// All loading happens here, so every instance either has all required properties filled or was
    /// never created because the constructor threw.
    /// </summary>
    public AppConfig()
    {
        LoadFromXml();
    }

    private void LoadFromXml()
    {
        string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);

        // This check sits outside the try block, so FileNotFoundException reaches the caller
        // unwrapped instead of being turned into InvalidOperationException.
        if (!File.Exists(configPath))
        {
            throw new FileNotFoundException($"設定ファイルが見つかりません: {configPath}");
        }

        try
        {
            // XMLファイルを読み込む
            XDocument doc = XDocument.Load(configPath);
            // If the root element has another name, root is null, and the next line's
            // NullReferenceException is wrapped by the catch below.
            var root = doc.Element("AppConfig");

            // --- Printing設定 ---
            var printing = root.Element("Printing");
            // Folder entries keep their document order, which matters because ProcessQueue scans
            // them in this order and the FTP downloader uses index 0. An empty WatchFolders
            // element yields an empty array, and a Folder without Path throws.
            WatchFolders = printing.Element("WatchFolders")
                                   .Elements("Folder")
                                   .Select(e => e.Attribute("Path").Value)
                                   .ToArray();
            
            WriteFolder  = printing.Element("WriteFolder").Attribute("Value").Value;
            PrinterLarge = printing.Element("PrinterLarge").Attribute("Name").Value;
            PrinterSmall = printing.Element("PrinterSmall").Attribute("Name").Value;
            AcrobatPath  = printing.Element("AcrobatPath").Attribute("Value").Value;

            // --- Database設定 ---
            var db = root.Element("Database");
            DbPath     = db.Element("DbPath").Attribute("Value").Value;
            TableName  = db.Element("TableName").Attribute("Value").Value;
            // DSN要素があるか確認して取得（任意項目の場合）
            var dsnElem = db.Element("Dsn");
            // An absent Dsn element gives string.Empty, but a present one without a Name attribute
            // still throws.
            Dsn        = dsnElem != null ? dsnElem.Attribute("Name").Value : string.Empty;
            CsvPath    = db.Element("CsvPath").Attribute("Value").Value;

            // --- WebIntegration設定 ---
            var web = root.Element("WebIntegration");
            var ftp = web.Element("FtpServer");
            FtpServer = ftp.Attribute("Host").Value;
            FtpUser   = ftp.Attribute("User").Value;
            FtpPass   = ftp.Attribute("Pass").Value;

            var remote = web.Element("RemoteDirs");
            RemoteDir       = remote.Element("UploadDir").Attribute("Value").Value;
            FtpDownloadDir  = remote.Element("DownloadDir").Attribute("Value").Value;
            
            UploadUrl       = web.Element("UploadUrl").Attribute("Value").Value;
        }
        catch (Exception ex)
        {
            // The message carries only ex.Message, and the full exception stays reachable through
            // InnerException.
            throw new InvalidOperationException($"設定ファイルの読み込み中にエラーが発生しました: {ex.Message}", ex);
        }
    }
}
