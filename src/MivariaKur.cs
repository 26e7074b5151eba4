/*
 * Installs an application from a zip package embedded in this executable. Main unpacks the package
 * into a temporary folder unique to this process and stops any running copy of the installed
 * executable. It then replaces the install folder under the user's local application data and
 * starts the new copy. Kopyala mirrors the package's "uygulama" folder into place, and Kisayol
 * adds desktop and startup shortcuts. AjanYanitliyor polls a local status endpoint so the success
 * message can say whether the tool is already running. Each step logs through Yaz, and the
 * temporary folder is removed whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// mivaria İmza Aracı hepsi-bir-arada kurulum stub'ı.
/// Gömülü paket.zip'i açar, mevcut kurulum ve çalışan ajanı temizleyip
/// LocalAppData\mivaria altına kurar, kısayollar oluşturur ve araçı başlatır.
/// </summary>
class MivariaKur
{
    /// <summary>
    /// Same path on every run, so entries from repeated installs accumulate in one file.
    /// </summary>
    static string log = Path.Combine(Path.GetTempPath(), "mivaria-kurulum.log");
    const uint BILGI = 0x40;
    const uint HATA = 0x10;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(IntPtr h, string text, string caption, uint type);

    static void Yaz(string m)
    {
        // Logging errors are swallowed so an unwritable log can never abort the install.
        try { File.AppendAllText(log, "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + m + "\r\n"); }
        catch (Exception) { }
    }

    static int Main()
    {
        // The process id in the name keeps two concurrent runs from extracting into the same
        // folder.
        string tmp = Path.Combine(Path.GetTempPath(), "mivaria-kur-" + Process.GetCurrentProcess().Id);
        try
        {
            Yaz("kurulum basladi (stub 1.2)");
            Directory.CreateDirectory(tmp);
            string zipYolu = Path.Combine(tmp, "paket.zip");
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("paket.zip"))
            using (FileStream fs = File.Create(zipYolu))
            {
                // The check runs after File.Create, so a missing resource still leaves an empty
                // zip behind, which the finally block removes.
                if (s == null) throw new Exception("gomulu paket bulunamadi");
                s.CopyTo(fs);
            }
            ZipFile.ExtractToDirectory(zipYolu, tmp);
            string kaynak = Path.Combine(tmp, "uygulama");
            if (!Directory.Exists(kaynak)) throw new Exception("paket icinde 'uygulama' klasoru yok");

            // Çalışan (eski olası) ajanı kapat
            foreach (Process p in Process.GetProcessesByName("mivaria Imza Araci"))
            {
                // Errors are ignored, for example when the process has already exited. The wait
                // lets it release its files before the old folder is deleted.
                try { p.Kill(); p.WaitForExit(3000); Yaz("eski surum kapatildi: " + p.Id); }
                catch (Exception) { }
            }
            string hedef = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "mivaria");
            Yaz("hedef: " + hedef);
            if (Directory.Exists(hedef))
            {
                // Up to five attempts 400 ms apart, about two seconds in all, to outlast locks
                // held by a just-killed process. If every attempt fails, the loop ends quietly and
                // Kopyala overwrites files in place.
                for (int i = 0; i < 5; i++)
                {
                    try { Directory.Delete(hedef, true); break; }
                    catch (Exception) { Thread.Sleep(400); }
                }
                Yaz("eski kurulum silindi");
            }
            Kopyala(kaynak, hedef);
            string exe = Path.Combine(hedef, "mivaria Imza Araci.exe");
            // Confirms the package really contained the expected executable at the folder's top
            // level.
            if (!File.Exists(exe)) throw new Exception("kurulum tamamlanamadi (exe yok)");
            Yaz("kopyalandi");

            // Shortcut failures are only logged inside Kisayol, so neither call can stop the
            // install.
            Kisayol(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), exe, hedef);
            Kisayol(Environment.GetFolderPath(Environment.SpecialFolder.Startup), exe, hedef);

            Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = hedef, UseShellExecute = true });
            Yaz("baslatildi");

            bool acik = false;
            // Checks once per second, stopping at the first response. In the worst case that is
            // eight one-second sleeps plus up to 1.5 s of timeout per check.
            for (int i = 0; i < 8 && !acik; i++) { Thread.Sleep(1000); acik = AjanYanitliyor(); }
            Yaz("saglik: " + acik);

            MessageBoxW(IntPtr.Zero,
                "mivaria İmza Aracı kuruldu" + (acik ? " ve başlatıldı." : ".") +
                "\n\nGörev çubuğunun sağ alt köşesinde kırmızı \"i\" simgesi belirir." +
                "\nArtık e-sign.example üzerinden kartınızla imzalayabilirsiniz." +
                (acik ? "" : "\n\nAraç birkaç saniye içinde hazır olur; olmazsa masaüstündeki kısayoldan başlatın."),
                "mivaria — Kurulum tamam", BILGI);
            // Returns 0 even when the health check never succeeded; only exceptions yield 1.
            return 0;
        }
        catch (Exception ex)
        {
            Yaz("HATA: " + ex.Message);
            MessageBoxW(IntPtr.Zero, "Kurulum tamamlanamadı: " + ex.Message + "\n\nAyrıntı: " + log,
                "mivaria — Kurulum hatası", HATA);
            return 1;
        }
        finally
        {
            try { Directory.Delete(tmp, true); } catch (Exception) { }
        }
    }

    static void Kopyala(string kaynak, string hedef)
    {
        Directory.CreateDirectory(hedef);
        foreach (string d in Directory.GetDirectories(kaynak, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(hedef, d.Substring(kaynak.Length + 1)));
        foreach (string f in Directory.GetFiles(kaynak, "*", SearchOption.AllDirectories))
            File.Copy(f, Path.Combine(hedef, f.Substring(kaynak.Length + 1)), true);
    }

    static void Kisayol(string klasor, string exe, string calismaDizini)
    {
        try
        {
            // Late binding through reflection reaches the COM shell object without an interop
            // reference.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object sh = Activator.CreateInstance(t);
            object ln = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh,
                new object[] { Path.Combine(klasor, "mivaria Imza Araci.lnk") });
            Type lt = ln.GetType();
            lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, ln, new object[] { exe });
            lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, ln, new object[] { calismaDizini });
            lt.InvokeMember("Description", BindingFlags.SetProperty, null, ln, new object[] { "mivaria e-imza araci" });
            lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, ln, null);
            Yaz("kisayol: " + klasor);
        }
        catch (Exception ex) { Yaz("kisayol olusturulamadi (" + klasor + "): " + ex.Message); }
    }

    static bool AjanYanitliyor()
    {
        try
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8720/status");
            r.Timeout = 1500;
            using (r.GetResponse()) { return true; }
        }
        catch (WebException we) { using (we.Response) { return we.Response != null; } }
        catch (Exception) { return false; }
    }
}
