/*
 * Runs the built installer under mono with HOME and TMPDIR pointed at a fresh temporary directory
 * for each test, then checks the exit code, stdout, the log file and the install target it leaves
 * there. The field initializer creates that directory per test instance and Dispose deletes it.
 * Calistir waits for the installer, then kills whatever still mentions the directory before
 * reading stdout.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Runs the built MivariaKur.exe under mono in a fresh HOME and TMPDIR and reads what the run leaves.
public class KurulumTestleri : IDisposable
{
    /// <summary>
    /// Resolved four levels up from the test output directory, so the installer must be built in
    /// Debug for net48 before the tests run.
    /// </summary>
    static readonly string Kurucu = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../src/bin/Debug/net48/MivariaKur.exe"));

    readonly string ev = Directory.CreateTempSubdirectory("mivaria-test-").FullName;

    public void Dispose() => Directory.Delete(ev, true);

    string Hedef => Path.Combine(ev, ".local/share/mivaria");

    string Log => File.ReadAllText(Path.Combine(ev, "mivaria-kurulum.log"));

    (int kod, string cikti) Calistir()
    {
        var bilgi = new ProcessStartInfo("mono", "\"" + Kurucu + "\"") { RedirectStandardOutput = true };
        bilgi.Environment["HOME"] = ev;
        bilgi.Environment["TMPDIR"] = ev;
        // Hedef expects the data folder under HOME/.local/share, so an inherited XDG_DATA_HOME is
        // removed and cannot point elsewhere.
        bilgi.Environment.Remove("XDG_DATA_HOME");
        using Process p = Process.Start(bilgi);
        // If the run takes longer than 60 seconds, the test fails here.
        Assert.True(p.WaitForExit(60000));
        // The tool that the run started keeps the stdout pipe open until it is stopped.
        Durdur();
        return (p.ExitCode, p.StandardOutput.ReadToEnd());
    }

    void Durdur()
    {
        // Linux only: /proc entries that are not process ids, or processes that already exited,
        // throw and are skipped by the empty catch.
        foreach (string d in Directory.GetDirectories("/proc"))
        {
            try
            {
                if (File.ReadAllText(Path.Combine(d, "cmdline")).Contains(ev))
                    Process.GetProcessById(int.Parse(Path.GetFileName(d))).Kill();
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// TMPDIR is the test directory, so any leftover installer work folders would appear here.
    /// </summary>
    void GeciciKlasorKalmadi() => Assert.Empty(Directory.GetDirectories(ev, "mivaria-kur-*"));

    [Fact]
    public void Kurar_ve_baslatir()
    {
        var (kod, cikti) = Calistir();
        Assert.Equal(0, kod);
        Assert.True(File.Exists(Path.Combine(Hedef, "mivaria Imza Araci.exe")));
        Assert.Contains("kuruldu ve başlatıldı", cikti);
        Assert.Contains("saglik: True", Log);
        Assert.Contains("kisayol olusturulamadi", Log);
        GeciciKlasorKalmadi();
    }

    [Fact]
    public void Eski_surumu_kapatip_yerine_kurar()
    {
        Directory.CreateDirectory(Hedef);
        File.WriteAllText(Path.Combine(Hedef, "eski.txt"), "eski");
        // Outside HOME, so that only the installer can stop it.
        string eskiExe = Path.Combine(Directory.CreateTempSubdirectory().FullName, "mivaria Imza Araci.exe");
        // A copy of sleep gives a running process the agent's exact file name.
        File.Copy("/bin/sleep", eskiExe);
        using Process eski = Process.Start(eskiExe, "600");
        try
        {
            var (kod, _) = Calistir();
            Assert.Equal(0, kod);
            Assert.True(eski.WaitForExit(5000));
            Assert.Contains("eski surum kapatildi", Log);
            // A missing eski.txt shows the old folder was replaced, not merged into.
            Assert.False(File.Exists(Path.Combine(Hedef, "eski.txt")));
            Assert.True(File.Exists(Path.Combine(Hedef, "mivaria Imza Araci.exe")));
        }
        finally { if (!eski.HasExited) eski.Kill(); }
    }

    [Fact]
    public void Hata_bildirir_ve_temizler()
    {
        Directory.CreateDirectory(Path.Combine(ev, ".local"));
        // A plain file sits where the share directory must go, so creating the target fails and
        // the run must exit with 1.
        File.WriteAllText(Path.Combine(ev, ".local/share"), "");
        var (kod, cikti) = Calistir();
        Assert.Equal(1, kod);
        Assert.Contains("Kurulum tamamlanamadı", cikti);
        Assert.Contains("HATA:", Log);
        GeciciKlasorKalmadi();
    }
}
