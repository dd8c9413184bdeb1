/*
 * Pulls PDF files from one FTP directory into the first configured watch folder, where
 * ProcessQueue picks them up, and removes each from the server once it is saved. Connection
 * settings are copied from AppConfig once, in the constructor. For each listed PDF name that stays
 * inside the local folder and is not already present, DownloadLoop calls DownloadFile and then
 * DeleteFile. Because of that order, a remote file is deleted only after a full local copy exists.
 * Any exception ends the whole pass and is written to the console, and the next timer call starts
 * over.
 */
using System;
using System.IO;
using System.Net;

public class PersistentFtpDownloader
{
    private readonly AppConfig config;
    private string ftpServer;
    private string ftpUser;
    private string ftpPass;
    private string remoteDir;
    private string localDir;

    // コンストラクタで AppConfig を受け取る
    public PersistentFtpDownloader(AppConfig appConfig)
    {
        config = appConfig;
        ftpServer = config.FtpServer;
        ftpUser = config.FtpUser;
        ftpPass = config.FtpPass;
        remoteDir = config.FtpDownloadDir;
        
        // WatchFoldersの最初のフォルダをダウンロード先とする
        localDir = config.WatchFolders[0]; 
    }

    public void DownloadLoop()
    {
        try
        {
            string url = $"ftp://{ftpServer}{remoteDir}";
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(url);
            request.Method = WebRequestMethods.Ftp.ListDirectory;
            request.Credentials = new NetworkCredential(ftpUser, ftpPass);
            request.UseBinary = true;
            request.UsePassive = true;
            request.KeepAlive = true;

            // The listing stays open while each file is downloaded and deleted over separate
            // requests.
            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream))
            {
                while (!reader.EndOfStream)
                {
                    string fileName = reader.ReadLine();
                    // The match is case-sensitive, so a name such as A.PDF is skipped.
                    if (!fileName.EndsWith(".pdf"))
                        continue;

                    string localPath = Path.Combine(localDir, fileName);

                    // ダウンロード先フォルダの外を指す名前はスキップ
                    if (!IsInsideLocalDir(localPath))
                        continue;
                    
                    // ローカルに既に存在している場合はスキップ（上書きダウンロード防止）
                    if (File.Exists(localPath))
                        continue;

                    // If DeleteFile throws, the pass ends with the local copy in place. The
                    // File.Exists check then skips that name on later passes while it stays on the
                    // server.
                    DownloadFile(fileName);
                    DeleteFile(fileName);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("FTPエラー: " + ex.Message);
        }
    }

    /// <summary>
    /// Normalizes both paths and adds a trailing separator to the base, so that a base of C:\in
    /// does not match C:\inbox\x.pdf. The comparison ignores case. An empty localDir is treated as
    /// the current directory.
    /// </summary>
    private bool IsInsideLocalDir(string path)
    {
        string baseDir = Path.GetFullPath(string.IsNullOrEmpty(localDir) ? "." : localDir);
        if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            baseDir += Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
    }

    private void DownloadFile(string fileName)
    {
        string url = $"ftp://{ftpServer}{remoteDir}{fileName}";
        string localPath = Path.Combine(localDir, fileName);

        FtpWebRequest request = (FtpWebRequest)WebRequest.Create(url);
        request.Method = WebRequestMethods.Ftp.DownloadFile;
        request.Credentials = new NetworkCredential(ftpUser, ftpPass);
        request.UseBinary = true;
        request.UsePassive = true;
        request.KeepAlive = true;

        try
        {
            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            using (Stream ftpStream = response.GetResponseStream())
            using (FileStream fileStream = new FileStream(localPath, FileMode.Create))
            {
                byte[] buffer = new byte[4096];
                int bytesRead;
                while ((bytesRead = ftpStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fileStream.Write(buffer, 0, bytesRead);
                }
            }
        }
        catch
        {
            // A cut transfer leaves no part of the file, so the next pass downloads it again.
            File.Delete(localPath);
            // Rethrowing after cleanup lets DownloadLoop end the pass before DeleteFile runs for
            // this name.
            throw;
        }
    }

    private void DeleteFile(string fileName)
    {
        string url = $"ftp://{ftpServer}{remoteDir}{fileName}";
        FtpWebRequest request = (FtpWebRequest)WebRequest.Create(url);
        request.Method = WebRequestMethods.Ftp.DeleteFile;
        request.Credentials = new NetworkCredential(ftpUser, ftpPass);
        request.UseBinary = true;
        request.UsePassive = true;
        request.KeepAlive = true;

        // GetResponse throws WebException when the server refuses the delete, and the exception
        // propagates to DownloadLoop.
        using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
        {
            // 削除完了
        }
    }
}
