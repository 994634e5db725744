/*
 * Installs a Word template that is carried inside this executable as a manifest resource into
 * Word's per-user Startup folder, which Word loads when it next launches. Main wraps Run, and Run
 * works through a strict sequence: confirm Word is present, resolve and normalize the Startup
 * directory, wait until no WINWORD process remains, create the folder, back up any existing copy,
 * write the embedded bytes, and verify them by length and SHA-256. Each failing step shows an
 * error dialog and returns, so a later step runs only after every earlier one has succeeded. The
 * helpers share no state and pass data only through return values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;

// ---------------------------------------------------------------
//  نصب‌کنندهٔ SELF Editor
// ---------------------------------------------------------------
class SELFEditorSetup
{
    /// <summary>
    /// WinForms dialogs such as MessageBox need a single-threaded apartment, so Main is marked
    /// STAThread.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        // Any exception that Run does not handle itself ends up here and is shown as an error
        // dialog with only its message text, instead of crashing the process.
        try
        {
            Run();
        }
        catch (Exception ex)
        {
            ShowError("خطای غیرمنتظره در نصب:\n" + ex.Message);
        }
    }

    static void Run()
    {
        // 1) بررسی نصب بودن Microsoft Word
        if (!IsWordInstalled())
        {
            ShowError("Microsoft Word روی این سیستم شناسایی نشد.\nنصب متوقف شد.");
            return;
        }

        // 2) شناسایی مسیر Startup Word
        string startupDir = GetWordStartupPath();
        // A blank result stops the install, so nothing is written to a guessed location.
        if (string.IsNullOrWhiteSpace(startupDir))
        {
            ShowError("مسیر Startup واقعی Word قابل تشخیص/اطمینان نیست.\nنصب متوقف شد و فایلی در مسیر حدسی کپی نشد.");
            return;
        }

        // تثبیت مقدار رجیستری (عبارات محیطی مثل %AppData%)
        startupDir = Environment.ExpandEnvironmentVariables(startupDir.Trim());
        // Registry values can contain variables such as %AppData% and stray spaces, which are
        // expanded and trimmed just above. GetFullPath then turns the value into an absolute path
        // and throws on illegal characters or unsupported formats, and the catch turns that into a
        // stop.
        try
        {
            startupDir = Path.GetFullPath(startupDir);
        }
        catch
        {
            ShowError("مسیر Startup شناسایی\u200Cشده معتبر نیست:\n" + startupDir + "\nنصب متوقف شد.");
            return;
        }

        // 3) بررسی در حال اجرا بودن Word — بدون kill اجباری
        while (IsWordRunning())
        {
            // The loop repeats until no Word process is found, and Word is never closed by force.
            // Nothing has been written to disk yet, so choosing Cancel or closing the dialog
            // leaves the system unchanged.
            var dlg = MessageBox.Show(
                "Microsoft Word در حال اجرا است.\n" +
                "لطفاً Word را ببندید و سپس روی Retry/تلاش مجدد کلیک کنید تا نصب ادامه یابد.\n" +
                "(برنامه Word به\u200Cاجبار بسته نخواهد شد.)\n\n" +
                "مسیر نصب هدف:\n" + startupDir,
                "SELF Editor Setup", MessageBoxButtons.RetryCancel,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);

            if (dlg != DialogResult.Retry)
            {
                ShowInfo("نصب لغو شد زیرا Word باز است.");
                return;
            }

            // A short pause gives a Word process that was just closed time to exit before the next
            // check.
            Thread.Sleep(500);
        }

        // 4) ایجاد پوشهٔ Startup در صورت نیاز
        try
        {
            // CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(startupDir))
                Directory.CreateDirectory(startupDir);
        }
        catch (Exception ex)
        {
            ShowError("امکان ایجاد/دسترسی به پوشه Startup وجود ندارد:\n" +
                      startupDir + "\n\n" + ex.Message);
            return;
        }

        string target = Path.Combine(startupDir, "SELFEditor.dotm");

        // 5) منبع داخلی
        byte[] embedded = GetEmbeddedDotm();
        // A null result means the resource was not found or could not be read, and an empty
        // resource is treated the same way.
        if (embedded == null || embedded.Length == 0)
        {
            ShowError("فایل SELFEditor.dotm در بسته نصب یافت نشد.\nنصب متوقف شد.");
            return;
        }

        // 6) نسخه پشتیبان از مقدار قبلی — نام غیر تکراری و تأیید وجود
        try
        {
            if (File.Exists(target))
            {
                // File.Copy with overwrite set to false throws if the backup name already exists.
                // MakeNonRepeatingBackupPath probes for a free name first, and the Exists check
                // that follows confirms the backup is really on disk before the target is
                // replaced.
                string backup = MakeNonRepeatingBackupPath(startupDir, "SELFEditor.dotm");
                File.Copy(target, backup, false);
                if (!File.Exists(backup))
                {
                    ShowError("تهیه نسخه پشتیبان از فایل موجود ناموفق بود.\nنصب متوقف شد.");
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            ShowError("تهیه نسخه پشتیبان از نسخه قبلی ناموفق بود:\n" + ex.Message + "\nنصب متوقف شد.");
            return;
        }

        // 7) کپی
        try
        {
            // WriteAllBytes overwrites any existing template, which is why the backup step has to
            // come first.
            File.WriteAllBytes(target, embedded);
        }
        catch (Exception ex)
        {
            ShowError("کپی فایل در پوشه Startup ناموفق بود:\n" + ex.Message + "\nنصب متوقف شد.");
            return;
        }

        // 8) اعتبارسنجی: وجود + طول + هش
        try
        {
            // The target is read back from disk and compared in three steps: existence, then byte
            // length, then content hash.
            if (!File.Exists(target))
            {
                ShowError("پس از کپی، فایل مقصد یافت نشد.\nنصب ناموفق بود.");
                return;
            }

            var fi = new FileInfo(target);
            if (fi.Length != embedded.Length)
            {
                ShowError("اندازه فایل مقصد با فایل بسته\u200Cبندی\u200Cشده یکسان نیست.\nنصب ناموفق بود.");
                return;
            }

            string expectedHash = Sha256(embedded);
            string actualHash = Sha256(File.ReadAllBytes(target));
            // Sha256 always returns lowercase hex, so an ordinal comparison would also match;
            // ignoring case does no harm.
            if (!string.Equals(expectedHash, actualHash, StringComparison.OrdinalIgnoreCase))
            {
                ShowError("صحت انتقال فایل تأیید نشد (عدم تطابق محتوا).\nنصب ناموفق بود.");
                return;
            }
        }
        catch (Exception ex)
        {
            ShowError("بررسی صحت فایل نصب\u200Cشده ناموفق بود:\n" + ex.Message);
            return;
        }

        ShowInfo("نصب SELF Editor با موفقیت انجام شد.\n\nمسیر نصب:\n" + target +
                 "\n\nدر اجرای بعدی Microsoft Word، افزونه/قالب در دسترس خواهد بود.");
    }

    // ---- Word install detection (App Paths / CurVer / Office keys) ------
    static bool IsWordInstalled()
    {
        // App Paths\Winword.exe
        try
        {
            // The App Paths default value holds the executable path, possibly quoted or containing
            // variables. Expanding it and trimming the quotes from both ends lets File.Exists test
            // it. If that file is missing, a non-empty Path value is still accepted as a sign that
            // Word is installed.
            using (var appPath = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Winword.exe"))
            {
                if (appPath != null)
                {
                    var exePath = appPath.GetValue("") as string;
                    if (!string.IsNullOrWhiteSpace(exePath))
                    {
                        var cleaned = Environment.ExpandEnvironmentVariables(exePath).Trim('"');
                        if (File.Exists(cleaned)) return true;
                    }
                    var pathVal = appPath.GetValue("Path") as string;
                    if (!string.IsNullOrWhiteSpace(pathVal)) return true;
                }
            }
        }
        catch { /* ignore */ }

        // Classes\Word.Application\CurVer
        try
        {
            // The Word.Application ProgID has a CurVer key when a Word automation server is
            // registered, and the key's presence is enough here.
            using (var curVer = Registry.ClassesRoot.OpenSubKey(@"Word.Application\CurVer"))
            {
                if (curVer != null) return true;
            }
        }
        catch { /* ignore */ }

        // Office installation roots (HKLM)
        try
        {
            using (var officeKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office"))
            {
                if (officeKey != null)
                {
                    var names = officeKey.GetSubKeyNames();
                    // A subkey whose name begins with "1", such as 16.0, or a ClickToRun subkey
                    // counts as an Office install.
                    if (names != null && names.Any(n => n.StartsWith("1") || n == "ClickToRun"))
                        return true;
                }
            }
        }
        catch { /* ignore */ }

        try
        {
            // 32-bit Office on 64-bit Windows registers under WOW6432Node. Here the key only has
            // to exist for the check to return true.
            using (var officeWowKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Office"))
            {
                if (officeWowKey != null) return true;
            }
        }
        catch { /* ignore */ }

        // Each probe swallows its own exceptions, so a registry read that is denied simply moves
        // on to the next probe. False comes back only when all four probes find nothing.
        return false;
    }

    static bool IsWordRunning()
    {
        try
        {
            // Process names are matched without ".exe". If process enumeration fails, Word is
            // treated as not running and the install goes on.
            var procs = Process.GetProcessesByName("WINWORD");
            return procs != null && procs.Length > 0;
        }
        catch { return false; }
    }

    // ---- Startup path resolution ---------------------------------------
    static string GetWordStartupPath()
    {
        // نسخه‌های Word که بررسی می‌شوند
        string[] versions = { "16.0", "15.0", "14.0", "12.0" };

        // Versions are tried newest first, so if both the 16.0 and 15.0 keys hold values, the 16.0
        // value wins. This value is returned raw and normalized later by Run.
        foreach (var v in versions)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Office\" + v + @"\Word\Options"))
                {
                    if (k != null)
                    {
                        var val = k.GetValue("STARTUP-PATH") as string;
                        if (!string.IsNullOrWhiteSpace(val)) return val;
                    }
                }
            }
            catch { /* next */ }
        }

        // This second pass expands the value itself and accepts it only if it is rooted, so a
        // relative value such as "Startup" is skipped and the next version is tried.
        foreach (var v in versions)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Office\" + v + @"\Common\General"))
                {
                    if (k != null)
                    {
                        var val = k.GetValue("Startup") as string;
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            var cleaned = Environment.ExpandEnvironmentVariables(val.Trim());
                            if (Path.IsPathRooted(cleaned)) return cleaned;
                        }
                    }
                }
            }
            catch { /* next */ }
        }

        // مسیر پیش‌فرض Startup در Word (ApplicationData)
        string standard = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Word", "STARTUP");
        // When neither registry source gives a value, Word's default folder under the roaming
        // ApplicationData folder is used.
        if (!string.IsNullOrWhiteSpace(standard)) return standard;

        return null;
    }

    // ---- Embedded payload ----------------------------------------------
    static byte[] GetEmbeddedDotm()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            // Manifest resource names carry a namespace prefix, so they are matched by a
            // case-insensitive suffix, and the first match wins.
            string logical = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("SELFEditor.dotm", StringComparison.OrdinalIgnoreCase));
            if (logical == null) return null;

            using (Stream s = asm.GetManifestResourceStream(logical))
            {
                if (s == null) return null;
                using (MemoryStream ms = new MemoryStream())
                {
                    // Copying through a MemoryStream produces an array holding the whole resource,
                    // however the resource stream splits its reads.
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }
        catch { return null; }
    }

    // ---- Non-repeating backup name -------------------------------------
    static string MakeNonRepeatingBackupPath(string dir, string fileName)
    {
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // The name is the file name plus ".bak_" plus a local timestamp in yyyyMMdd_HHmmss form.
        // If that name is taken, _1, then _2 and so on are appended until a free name is found.
        string baseName = fileName + ".bak_" + stamp;
        string candidate = Path.Combine(dir, baseName);
        int i = 1;
        while (File.Exists(candidate))
        {
            candidate = Path.Combine(dir, baseName + "_" + i.ToString());
            i++;
        }
        return candidate;
    }

    static string Sha256(byte[] data)
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(data);
            // BitConverter produces pairs separated by hyphens. Removing the hyphens and
            // lowercasing gives 64 hex characters for the 32-byte hash.
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }

    // ---- UI helpers ----------------------------------------------------
    static void ShowError(string msg)
    {
        // The dialog is modal and blocks until the user closes it, so the caller's next step waits
        // for the user.
        MessageBox.Show(msg, "SELF Editor Setup - Error",
            MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    static void ShowInfo(string msg)
    {
        // Uses the same modal pattern as ShowError, with an information icon and a plain title.
        MessageBox.Show(msg, "SELF Editor Setup",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
