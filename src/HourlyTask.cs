using System;
using System.Data.Odbc;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

/// <summary>
/// Every hour exports table TableName to CsvPath, uploads the file by FTP to the UploadDir and then
/// calls UploadUrl so that the web side takes the file in.
/// </summary>
public class HourlyTask
{
    private readonly AppConfig config;
    private Timer timer; // 定時処理用のタイマー（Threading.Timer）

    // コンストラクタで AppConfig を受け取る
    public HourlyTask(AppConfig appConfig)
    {
        config = appConfig;
    }

    public void Start()
    {
        // InitialDelay: 0ms (即時実行), Period: 3600000ms (1時間ごと)
        timer = new Timer(state => RunOnce(), null, 0, 3600000);
    }

    /// <summary>
    /// One pass: export, upload, then notify. Any exception ends the pass, and the next hour runs
    /// again.
    /// </summary>
    internal void RunOnce()
    {
        try
        {
            ExportCsv();
            UploadFile();
            NotifyWeb();
        }
        catch (Exception ex)
        {
            Console.WriteLine("定時処理エラー: " + ex.Message);
        }
    }

    private void ExportCsv()
    {
        // DSN指定がなければ Access の ODBC ドライバで DbPath を直接開く
        string connectionString = config.Dsn != string.Empty
            ? $"DSN={config.Dsn}"
            : $"Driver={{Microsoft Access Driver (*.mdb, *.accdb)}};DBQ={config.DbPath}";

        // The whole table is read before the file is written, so a failed read leaves no CSV.
        StringBuilder csv = new StringBuilder();
        using (OdbcConnection connection = new OdbcConnection(connectionString))
        using (OdbcCommand command = new OdbcCommand($"SELECT * FROM [{config.TableName}]", connection))
        {
            connection.Open();
            using (OdbcDataReader reader = command.ExecuteReader())
            {
                string[] fields = new string[reader.FieldCount];
                for (int i = 0; i < fields.Length; i++)
                    fields[i] = Quote(reader.GetName(i));
                csv.AppendLine(string.Join(",", fields));

                while (reader.Read())
                {
                    for (int i = 0; i < fields.Length; i++)
                        fields[i] = Quote(Convert.ToString(reader.GetValue(i)));
                    csv.AppendLine(string.Join(",", fields));
                }
            }
        }
        File.WriteAllText(config.CsvPath, csv.ToString(), Encoding.UTF8);
    }

    // カンマ・引用符・改行を含む項目は引用符で囲み、中の引用符は二重にする
    private static string Quote(string field)
    {
        if (field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            return field;
        return "\"" + field.Replace("\"", "\"\"") + "\"";
    }

    private void UploadFile()
    {
        // Like PersistentFtpDownloader, RemoteDir needs a leading and a trailing "/".
        string url = $"ftp://{config.FtpServer}{config.RemoteDir}{Path.GetFileName(config.CsvPath)}";
        FtpWebRequest request = (FtpWebRequest)WebRequest.Create(url);
        request.Method = WebRequestMethods.Ftp.UploadFile;
        request.Credentials = new NetworkCredential(config.FtpUser, config.FtpPass);
        request.UseBinary = true;
        request.UsePassive = true;
        request.KeepAlive = true;

        byte[] data = File.ReadAllBytes(config.CsvPath);
        using (Stream requestStream = request.GetRequestStream())
        {
            requestStream.Write(data, 0, data.Length);
        }
        using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
        {
            // アップロード完了（同名ファイルは置き換え）
        }
    }

    private void NotifyWeb()
    {
        // Web側に取り込みを依頼する
        WebRequest request = WebRequest.Create(config.UploadUrl);
        using (WebResponse response = request.GetResponse())
        {
        }
    }
}
