/*
 * A self-extracting launcher that finds a zip archive appended to its own executable file, unpacks
 * it into a per-version folder under the user's local application data, and then starts
 * PhoneDock.exe from there. Main checks for the installed exe and calls InstallPayload only when
 * it is missing. InstallPayload gets the archive bytes from ReadPayload, which uses ReadExactly
 * for every read. Any exception on this path ends in an error dialog and exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using MessageBox = System.Windows.MessageBox;

namespace PhoneDock.SfxHost;

public static class Program
{
    /// <summary>
    /// These 20 UTF-8 bytes end the file, followed only by an 8-byte payload length, making a
    /// 28-byte footer.
    /// </summary>
    private const string Marker = "PHONEDOCK_PAYLOAD_V1";
    private const string Version = "1.2.5";
    private const string InstallRevision = "10";

    [STAThread]
    public static int Main()
    {
        try
        {
            var selfPath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(selfPath) || !File.Exists(selfPath))
            {
                throw new InvalidOperationException("无法读取启动文件。");
            }

            // The folder name carries both version and revision, so raising either makes the next
            // start install into a fresh folder.
            var installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PhoneDock",
                $"app-{Version}-r{InstallRevision}");
            var appExe = Path.Combine(installDir, "PhoneDock.exe");

            // Install only runs when the app is missing; a failed run leaves no PhoneDock.exe in
            // the folder, so the next start installs again.
            if (!File.Exists(appExe))
            {
                InstallPayload(selfPath, installDir);
            }

            if (!File.Exists(appExe))
            {
                throw new FileNotFoundException("安装完成，但没有找到 PhoneDock.exe。", appExe);
            }

            // Shell execute starts the app without waiting for it, so this process exits with 0
            // right after launching.
            Process.Start(new ProcessStartInfo
            {
                FileName = appExe,
                WorkingDirectory = installDir,
                UseShellExecute = true
            });
            return 0;
        }
        catch (Exception ex)
        {
            // Every failure, including the payload checks below, ends here as one dialog showing
            // the exception message.
            MessageBox.Show(
                $"PhoneDock 启动失败：{ex.Message}",
                "PhoneDock",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return 1;
        }
    }

    private static void InstallPayload(string exePath, string installDir)
    {
        // Extraction goes to a staging folder that replaces the install folder only once complete;
        // files left there by a cut-off install are overwritten, so the next start completes it.
        var stagingDir = installDir + ".partial";
        Directory.CreateDirectory(stagingDir);
        using var exeStream = File.OpenRead(exePath);
        var payload = ReadPayload(exeStream);
        using var payloadStream = new MemoryStream(payload);
        using var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read);
        archive.ExtractToDirectory(stagingDir, overwriteFiles: true);
        // A folder reaching this point lacks PhoneDock.exe; it is removed because Directory.Move
        // needs the target not to exist.
        if (Directory.Exists(installDir))
        {
            Directory.Delete(installDir, recursive: true);
        }

        Directory.Move(stagingDir, installDir);
    }

    private static byte[] ReadPayload(FileStream self)
    {
        var markerBytes = Encoding.UTF8.GetBytes(Marker);
        var footerLength = markerBytes.Length + sizeof(long);
        if (self.Length <= footerLength)
        {
            throw new InvalidOperationException("安装包不完整，请重新下载。");
        }

        self.Seek(-footerLength, SeekOrigin.End);
        var footer = new byte[footerLength];
        ReadExactly(self, footer);
        for (var i = 0; i < markerBytes.Length; i++)
        {
            if (footer[i] != markerBytes[i])
            {
                throw new InvalidOperationException("安装包校验失败，请重新下载。");
            }
        }

        // The length is read in this machine's byte order; zero or more than the bytes before the
        // footer is rejected.
        var length = BitConverter.ToInt64(footer, markerBytes.Length);
        if (length <= 0 || length > self.Length - footerLength)
        {
            throw new InvalidOperationException("安装包内容长度异常，请重新下载。");
        }

        // For example, a 1000-byte file with a stored length of 500 gives offset 1000 - 28 - 500 =
        // 472.
        var offset = self.Length - footerLength - length;
        self.Seek(offset, SeekOrigin.Begin);
        var data = new byte[length];
        ReadExactly(self, data);
        return data;
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so this loops until the buffer is full and
    /// treats a zero-byte read as a truncated file.
    /// </summary>
    private static void ReadExactly(Stream stream, byte[] buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = stream.Read(buffer, total, buffer.Length - total);
            if (read == 0)
            {
                throw new EndOfStreamException("安装包读取失败，请重新下载。");
            }

            total += read;
        }
    }
}
