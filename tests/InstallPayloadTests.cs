/*
 * Tests installers laid out as executable bytes, then a zip payload, then a marker string, then
 * the payload length as an 8-byte integer. Each test writes such a file into its own temporary
 * folder and calls the private static InstallPayload by reflection. The tests expect the archive
 * to be extracted, stale files in the ".partial" folder to be overwritten, and damaged files to be
 * refused with specific messages.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Xunit;

namespace PhoneDock.SfxHost.Tests;

public class InstallPayloadTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The recursive delete removes the installers and install folders that the test created.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    // Main names WPF's MessageBox and reads its own process path, so the tests enter at InstallPayload.
    private static void Install(string exePath, string installDir) =>
        typeof(Program).GetMethod("InstallPayload", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { exePath, installDir }, null);

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var buffer = new MemoryStream();
        // Disposing the archive in this inner block writes the zip's central directory before
        // ToArray copies the buffer. Without it, the bytes would not form a readable zip.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in entries)
            {
                // In Create mode only one entry may be open at a time, so the writer is disposed
                // and flushed before the next CreateEntry.
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        return buffer.ToArray();
    }

    // Writes an installer: stand-in exe bytes, the payload, the marker, then the given length.
    private string Installer(byte[] payload, string marker = "PHONEDOCK_PAYLOAD_V1", long? length = null)
    {
        var path = Path.Combine(_dir, "setup.exe");
        using var file = File.Create(path);
        file.Write(Encoding.ASCII.GetBytes("MZ stand-in exe"));
        file.Write(payload);
        file.Write(Encoding.UTF8.GetBytes(marker));
        // The long overload of GetBytes always yields 8 bytes in machine byte order. For example,
        // a 300-byte payload writes 300 as a long.
        file.Write(BitConverter.GetBytes(length ?? payload.Length));
        return path;
    }

    [Fact]
    public void ExtractsTheAppendedArchive()
    {
        var installDir = Path.Combine(_dir, "app");
        Install(Installer(Zip(("PhoneDock.exe", "app"), ("data/a.txt", "a"))), installDir);

        Assert.Equal("app", File.ReadAllText(Path.Combine(installDir, "PhoneDock.exe")));
        Assert.Equal("a", File.ReadAllText(Path.Combine(installDir, "data", "a.txt")));
    }

    [Fact]
    public void OverwritesFilesLeftByACutOffInstall()
    {
        var installDir = Path.Combine(_dir, "app");
        // The stale text in the ".partial" copy of data/a.txt must not be what ends up in the
        // install folder.
        Directory.CreateDirectory(Path.Combine(installDir + ".partial", "data"));
        File.WriteAllText(Path.Combine(installDir + ".partial", "data", "a.txt"), "stale");

        Install(Installer(Zip(("data/a.txt", "a"), ("PhoneDock.exe", "app"))), installDir);

        Assert.Equal("a", File.ReadAllText(Path.Combine(installDir, "data", "a.txt")));

        // An extraction that stops part-way (here on a file and a folder of one name) leaves no
        // PhoneDock.exe, so the next start installs again rather than starting a partial app.
        var otherDir = Path.Combine(_dir, "other");
        // The entry "data" is written as a file, so "data/a.txt" then needs a folder of the same
        // name and fails with an IOException.
        Assert.ThrowsAny<IOException>(() => Install(Installer(Zip(("PhoneDock.exe", "app"), ("data", "x"), ("data/a.txt", "a"))), otherDir));
        Assert.False(File.Exists(Path.Combine(otherDir, "PhoneDock.exe")));
    }

    [Fact]
    public void RefusesADamagedInstaller()
    {
        var installDir = Path.Combine(_dir, "app");
        var payload = Zip(("PhoneDock.exe", "app"));

        var tooShort = Path.Combine(_dir, "short.exe");
        // This file holds only the 20 marker bytes, which is too short to also hold the 8-byte
        // length.
        File.WriteAllBytes(tooShort, Encoding.UTF8.GetBytes("PHONEDOCK_PAYLOAD_V1"));
        Assert.Equal("安装包不完整，请重新下载。", Assert.Throws<InvalidOperationException>(() => Install(tooShort, installDir)).Message);

        // The marker differs only in its last character, so the length and payload are still well
        // formed.
        Assert.Equal("安装包校验失败，请重新下载。",
            Assert.Throws<InvalidOperationException>(() => Install(Installer(payload, "PHONEDOCK_PAYLOAD_V0"), installDir)).Message);

        // A length of 0 and one of 2^40 bytes, far beyond the file's size, must both be refused.
        foreach (var length in new long[] { 0, 1L << 40 })
        {
            Assert.Equal("安装包内容长度异常，请重新下载。",
                Assert.Throws<InvalidOperationException>(() => Install(Installer(payload, length: length), installDir)).Message);
        }
    }
}
