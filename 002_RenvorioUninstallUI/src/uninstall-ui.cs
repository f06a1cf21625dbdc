/*
 * A WPF uninstall front end that runs in two stages. Without an /OWNER= switch, Main copies its
 * own executable into a fresh temp folder, relaunches that copy with the install folder and the
 * original arguments, and exits. The copy reads the saved language choice from the install folder
 * and copies uninstall-core.exe next to itself. It then either runs the core at once (silent or
 * update runs) or shows the XAML window, whose Primary button drives Start, Execute and
 * ShowResult. All state is static: busy, done and failed gate closing, button enabling and
 * cleanup, while root, work and core hold the paths passed between stages. Text comes from an
 * embedded language catalog through T.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

static class InstallerUI
{
  /// <summary>
  /// Fixed to true, so every "!Uninstall" test is false: agreementsAccepted starts true,
  /// preflightOnly and recoverUpdate stay false, and Arguments returns the short "/S ... _?=" form.
  /// </summary>
  static readonly bool Uninstall = true;
  static Window window;
  /// <summary>
  /// busy is set while the core runs; it blocks closing, re-entry and language changes. done makes
  /// Primary act as Done. failed stops the finally block in Main from deleting the core copy.
  /// </summary>
  static bool busy, done, failed, agreementsAccepted;
  /// <summary>
  /// root is the installed application folder. work is the folder this running copy lives in, and
  /// also receives result.txt and failure.txt. core is the path of the uninstall-core.exe copied
  /// there. transactionId is new for every process.
  /// </summary>
  static string root, work, core, transactionId = Guid.NewGuid().ToString("N"), updateReceipt;
  static bool preflightOnly, recoverUpdate, explicitInstallRoot;
  static bool refreshingLanguage;
  /// <summary>
  /// "auto" means no manual choice; Language then falls through to siteLanguage and then
  /// systemLanguage.
  /// </summary>
  static string selectedLanguage = "auto", siteLanguage = "", systemLanguage = CultureInfo.CurrentUICulture.Name;
  static Dictionary<string, object> languageCatalog;
  static string[] languageCodes;

  /// <summary>
  /// Takes the first of the three sources that maps to a catalog code, else "en". "auto" is four
  /// letters with no hyphen, so the pattern in NormalizeLanguage rejects it; with site "" and
  /// system "fr-CA", the result is the first catalog code whose primary subtag is "fr".
  /// </summary>
  static string Language {
    get {
      return NormalizeLanguage(selectedLanguage) ?? NormalizeLanguage(siteLanguage) ?? NormalizeLanguage(systemLanguage) ?? "en";
    }
  }

  /// <summary>
  /// The English text is the lookup key into the active language's "messages" map. A missing or
  /// blank entry falls back to zh when Language is exactly "zh-CN", otherwise to en. Each catalog
  /// entry is expected to hold "label" and "messages".
  /// </summary>
  static string T(string en, string zh) {
    EnsureLanguages();
    var messages = (Dictionary<string, object>)((Dictionary<string, object>)languageCatalog[Language])["messages"];
    object value;
    return messages.TryGetValue(en, out value) && !String.IsNullOrWhiteSpace(value as string) ? (string)value : Language == "zh-CN" ? zh : en;
  }

  /// <summary>
  /// Loads the embedded catalog once. Its key order becomes both the picker order and the order
  /// NormalizeLanguage searches.
  /// </summary>
  static void EnsureLanguages() {
    if (languageCatalog != null) return;
    var serializer = new JavaScriptSerializer();
    languageCatalog = serializer.Deserialize<Dictionary<string, object>>(Resource("languages"));
    languageCodes = languageCatalog.Keys.ToArray();
  }

  /// <summary>
  /// Compares only the primary subtag, so "zh-TW" returns whichever "zh-..." code comes first in
  /// the catalog. Empty input, malformed input or an unknown language gives null.
  /// </summary>
  static string NormalizeLanguage(string value) {
    EnsureLanguages();
    if (String.IsNullOrEmpty(value) || !Regex.IsMatch(value, "^[a-z]{2,3}(?:-[a-z0-9]{2,8})*$", RegexOptions.IgnoreCase)) return null;
    var primary = value.Split('-')[0];
    return languageCodes.FirstOrDefault(code => code.Split('-')[0].Equals(primary, StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>
  /// For "setup-site_lang-fr (2).exe" the group is "fr"; an optional " (n)" before ".exe" is
  /// accepted. When there is no match or no catalog language, the result is "" rather than null.
  /// </summary>
  static string FileSiteLanguage(string path) {
    var match = Regex.Match(Path.GetFileName(path),
      @"-site_lang-([a-z]{2,3}(?:-[a-z0-9]{2,8})*)(?: \(\d+\))?\.exe$",
      RegexOptions.IgnoreCase);
    return match.Success ? NormalizeLanguage(match.Groups[1].Value) ?? "" : "";
  }

  /// <summary>
  /// Indexes the catalog directly, so the code must be a catalog key.
  /// </summary>
  static string LanguageLabel(string code) {
    EnsureLanguages();
    return (string)((Dictionary<string, object>)languageCatalog[code])["label"];
  }

  /// <summary>
  /// refreshingLanguage stays true while items are rebuilt, so the SelectionChanged handler ignores
  /// events raised by Clear and SelectedIndex. Item 0 is Auto and is labelled with the inherited
  /// language; catalog code i sits at i+1. A selectedLanguage not in the catalog gives IndexOf -1,
  /// +1 = 0, which selects Auto.
  /// </summary>
  static void RefreshLanguagePicker() {
    refreshingLanguage = true;
    var picker = El<ComboBox>("LanguagePicker");
    picker.Items.Clear();
    var inherited = NormalizeLanguage(siteLanguage) ?? NormalizeLanguage(systemLanguage) ?? "en";
    picker.Items.Add(new ComboBoxItem { Tag = "auto", Content = T("Auto", "自动") + " (" + LanguageLabel(inherited) + ")" });
    foreach (var code in languageCodes) picker.Items.Add(new ComboBoxItem { Tag = code, Content = LanguageLabel(code) });
    picker.SelectedIndex = selectedLanguage == "auto" ? 0 : Array.IndexOf(languageCodes, selectedLanguage) + 1;
    refreshingLanguage = false;
  }

  /// <summary>
  /// Looks up a named element in the parsed layout, so it works only after window is set in Main.
  /// </summary>
  static T El<T>(string xamlName) where T : class {
    return (T)window.FindName(xamlName);
  }

  /// <summary>
  /// Reads an embedded manifest resource as text; the name must match the resource name exactly.
  /// </summary>
  static string Resource(string name) {
    using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(name))) return reader.ReadToEnd();
  }

  /// <summary>
  /// Settings are "name=value" lines, and the first line starting with "name=" wins. A trailing CR
  /// is trimmed for CRLF text, so "version=X\r" yields "X". First throws when the name is absent,
  /// and the resource is reread on every call.
  /// </summary>
  static string Setting(string name) {
    return Resource("settings").Split('\n').First(line => line.StartsWith(name + "=", StringComparison.Ordinal)).Substring(name.Length + 1).TrimEnd('\r');
  }

  /// <summary>
  /// FileMode.CreateNew throws if the target already exists.
  /// </summary>
  static void Extract(string resource, string path) {
    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)) using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write)) stream.CopyTo(output);
  }

  /// <summary>
  /// Embedded quotes are rejected. Trailing backslashes are removed so a backslash cannot escape
  /// the closing quote during Windows argument parsing: C:\App\ becomes "C:\App".
  /// </summary>
  static string Quote(string value) {
    if (value.Contains("\"")) throw new IOException("Invalid argument");
    return "\"" + value.TrimEnd('\\') + "\"";
  }

  /// <summary>
  /// Runs hidden with no shell and with work as the current folder. It blocks until exit and
  /// returns the exit code, which is why Start calls it through Task.Run.
  /// </summary>
  static int Run(string executable, string args) {
    using (var process = Process.Start(new ProcessStartInfo(executable, args) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = work })) {
      process.WaitForExit();
      return process.ExitCode;
    }
  }

  /// <summary>
  /// Creates a uniquely named folder under the user temp folder. After full-path resolution it
  /// checks that the result still lies inside temp.
  /// </summary>
  static string MakeWork() {
    var temp = Path.GetFullPath(Path.GetTempPath());
    var path = Path.GetFullPath(Path.Combine(temp, "renvorio-installer-" + Guid.NewGuid().ToString("N")));
    if (!path.StartsWith(temp.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid temporary path");
    Directory.CreateDirectory(path);
    return path;
  }

  /// <summary>
  /// /D= must come last: everything from it onward is joined with spaces, so args "/D=C:\My" "Apps"
  /// give "C:\My Apps". Without /D=, an update receipt throws. Otherwise the HKCU InstallLocation
  /// is reused if it lies off the system drive, and DefaultInstallRoot is the last resort.
  /// </summary>
  static string InstallRoot(string[] args) {
    int index = Array.FindIndex(args, arg => arg.StartsWith("/D=", StringComparison.OrdinalIgnoreCase));
    explicitInstallRoot = index >= 0;
    if (explicitInstallRoot) return NormalizeInstallFolder(String.Join(" ", args.Skip(index)).Substring(3), true);
    if (updateReceipt != null) throw new IOException("Update installation path is required");
    using (var key = Registry.CurrentUser.OpenSubKey(Setting("registry"))) {
      string location = key == null ? null : key.GetValue("InstallLocation") as string;
      if (IsNonSystemPath(location, Path.GetPathRoot(Environment.SystemDirectory))) return location;
    }
    return DefaultInstallRoot();
  }

  /// <summary>
  /// With system root "C:\", "D:\Games" is true while "C:\x" and "relative\x" are false. Paths that
  /// make GetFullPath throw count as false.
  /// </summary>
  static bool IsNonSystemPath(string value, string systemDrive) {
    try { return !String.IsNullOrWhiteSpace(value) && Regex.IsMatch(value, @"^[A-Za-z]:[\\/]") && !Path.GetPathRoot(Path.GetFullPath(value)).Equals(systemDrive, StringComparison.OrdinalIgnoreCase); }
    catch (ArgumentException) { return false; }
    catch (NotSupportedException) { return false; }
  }

  /// <summary>
  /// Drives are sorted by name, and the first non-system one gets "Renvorio" appended, so "E:\"
  /// becomes "E:\Renvorio". With no eligible drive the result is "".
  /// </summary>
  static string SelectDefaultDrive(string systemDrive, string[] eligibleDrives) {
    string drive = eligibleDrives.OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
      .FirstOrDefault(d => IsNonSystemPath(d, systemDrive));
    return drive == null ? "" : Path.Combine(drive, "Renvorio");
  }

  /// <summary>
  /// Any setting other than "auto-non-system" is used as a path after expanding environment
  /// variables. Otherwise only fixed, ready drives with at least 1073741824 bytes (1 GiB) free are
  /// candidates, and drives whose query throws are skipped.
  /// </summary>
  static string DefaultInstallRoot() {
    string setting = Setting("default");
    if (setting != "auto-non-system") return Environment.ExpandEnvironmentVariables(setting);
    var drives = new List<string>();
    foreach (var drive in DriveInfo.GetDrives()) {
      try { if (drive.DriveType == DriveType.Fixed && drive.IsReady && drive.AvailableFreeSpace >= 1073741824L) drives.Add(drive.Name); }
      catch (IOException) {} catch (UnauthorizedAccessException) {}
    }
    return SelectDefaultDrive(Path.GetPathRoot(Environment.SystemDirectory), drives.ToArray());
  }

  /// <summary>
  /// Rejects blank input, paths not starting with a drive letter, colon and slash, and quote, CR,
  /// LF, NUL or wildcard characters. When exact is false, a bare drive root gets Renvorio added
  /// ("D:\" becomes "D:\Renvorio"); otherwise the full path is returned unchanged.
  /// </summary>
  static string NormalizeInstallFolder(string selected, bool exact) {
    if (string.IsNullOrWhiteSpace(selected) || !Regex.IsMatch(selected.Trim(), @"^[A-Za-z]:[\\/]") || selected.IndexOfAny(new[] { '"', '\r', '\n', '\0', '*', '?' }) >= 0) throw new IOException("Invalid installation path");
    var path = Path.GetFullPath(selected.Trim());
    if (!exact) {
      var trimmed = path.TrimEnd('\\');
      if (trimmed.Equals(Path.GetPathRoot(path).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return Path.Combine(path, "Renvorio");
    }
    return path;
  }

  /// <summary>
  /// Makes the last segment Renvorio. "D:\Games" becomes "D:\Games\Renvorio" and "D:\Renvorio"
  /// stays. "D:\" trims to "D:", which needs the backslash put back before Combine so the result is
  /// "D:\Renvorio".
  /// </summary>
  static string ApplicationFolder(string selected) {
    var path = NormalizeInstallFolder(selected, true).TrimEnd('\\');
    return Path.GetFileName(path).Equals("Renvorio", StringComparison.OrdinalIgnoreCase) ? path : Path.Combine(path + (path.EndsWith(":") ? "\\" : ""), "Renvorio");
  }

  [STAThread]
  public static int Main(string[] args) {
    try {
      // Switches after /D= are not read as switches, because /D= consumes the rest of the line.
      var setupArgs = args.TakeWhile(arg => !arg.StartsWith("/D=", StringComparison.OrdinalIgnoreCase));
      bool silent = setupArgs.Any(arg => arg.Equals("/S", StringComparison.OrdinalIgnoreCase));
      var preflight = setupArgs.FirstOrDefault(arg => arg.StartsWith("/UPDATEPREFLIGHT=", StringComparison.Ordinal));
      var install = setupArgs.FirstOrDefault(arg => arg.StartsWith("/UPDATEINSTALL=", StringComparison.Ordinal));
      var recover = setupArgs.FirstOrDefault(arg => arg.StartsWith("/UPDATERECOVER=", StringComparison.Ordinal));
      var handoff = setupArgs.FirstOrDefault(arg => arg.StartsWith("/UPDATEHANDOFF=", StringComparison.Ordinal));
      // A handoff takes priority over everything else. The offsets used below are prefix lengths:
      // "/UPDATEHANDOFF=", "/UPDATERECOVER=" and "/UPDATEINSTALL=" are 15 characters,
      // "/UPDATEPREFLIGHT=" is 17.
      if (handoff != null) return UpdateHandoff.Run(handoff.Substring(15));
      recoverUpdate = !Uninstall && recover != null;
      preflightOnly = !Uninstall && preflight != null;
      updateReceipt = preflightOnly ? preflight.Substring(17) : recoverUpdate ? recover.Substring(15)
        : install == null ? null : install.Substring(15);
      // && binds tighter than ||: outside uninstall mode, a silent run counts as accepted only if
      // /ACCEPTAGREEMENTS= carries the exact agreementNoticeSha256 setting.
      agreementsAccepted = Uninstall || silent && setupArgs.Any(arg => arg.Equals(
        "/ACCEPTAGREEMENTS=" + Setting("agreementNoticeSha256"), StringComparison.Ordinal));
      // Exit code 11 means silent without accepted agreements.
      if (silent && !agreementsAccepted && updateReceipt == null) return 11;
      // The language from the file name may be replaced below by installer-language.json.
      siteLanguage = FileSiteLanguage(Assembly.GetExecutingAssembly().Location);
      string cliLanguage = setupArgs.FirstOrDefault(arg => arg.StartsWith("/LANGUAGE=", StringComparison.OrdinalIgnoreCase));
      // "/LANGUAGE=" is 10 characters; an unrecognised value falls back to "auto".
      selectedLanguage = cliLanguage == null ? "auto" : NormalizeLanguage(cliLanguage.Substring(10)) ?? "auto";
      // /OWNER= is searched in all args because it is placed first by the relaunch below.
      var owner = args.FirstOrDefault(arg => arg.StartsWith("/OWNER=", StringComparison.Ordinal));
      // First stage. The copy runs from a new temp folder, outside the install folder, and
      // receives /OWNER=<this exe's folder> followed by every original argument, quoted. It
      // returns 0 without waiting for the copy.
      if (owner == null) {
        var installFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        var temp = MakeWork();
        var copy = Path.Combine(temp, "uninstall-ui.exe");
        File.Copy(Assembly.GetExecutingAssembly().Location, copy, false);
        Process.Start(new ProcessStartInfo(copy, "/OWNER=" + Quote(installFolder) + " " + string.Join(" ", args.Select(Quote))) { UseShellExecute = false, CreateNoWindow = true });
        return 0;
      }
      // Second stage: root is the original install folder, after the 7-character "/OWNER=" prefix.
      root = Path.GetFullPath(owner.Substring(7));
      // The file is optional, and any read or parse error keeps the languages found so far. Mode
      // "manual" restores the previously chosen language.
      try {
        var info = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(root, "installer-language.json")));
        siteLanguage = info.ContainsKey("site_lang") ? NormalizeLanguage(info["site_lang"] as string) ?? "" : "";
        if (info.ContainsKey("mode") && (string)info["mode"] == "manual") selectedLanguage = NormalizeLanguage(info["language"] as string) ?? "auto";
      } catch {}
      // work is this copy's temp folder. The core is copied beside it so it runs from outside
      // root; overwrite is off, so an existing copy throws.
      work = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
      core = Path.Combine(work, "uninstall-core.exe");
      File.Copy(Path.Combine(root, "uninstall-core.exe"), core, false);
      bool remove = args.Any(arg => arg.Equals("/REMOVEUSERDATA=1", StringComparison.OrdinalIgnoreCase));
      // Preflight checks come first. Silent and update runs then call Execute with the
      // /REMOVEUSERDATA=1 choice and never build a window.
      if (preflightOnly && silent && !agreementsAccepted) return 11;
      if (preflightOnly && agreementsAccepted) return Execute(false);
      if ((silent || updateReceipt != null) && !preflightOnly) return Execute(remove);

      // The layout is parsed from XAML, then each dimension is clamped to the work area minus 24
      // pixels.
      window = (Window)XamlReader.Parse(Resource("layout"));
      window.Width = Math.Min(window.Width, SystemParameters.WorkArea.Width - 24.0);
      window.Height = Math.Min(window.Height, SystemParameters.WorkArea.Height - 24.0);
      using (var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("icon")) {
        var decoder = new IconBitmapDecoder(icon, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // Uses the widest icon frame for both the brand image and the window icon.
        var frame = decoder.Frames.OrderByDescending(candidate => candidate.PixelWidth).First();
        El<Image>("BrandIcon").Source = frame;
        window.Icon = frame;
      }
      // Texts are set before the picker is filled, and the handlers are attached after, so the
      // initial fill triggers no handler.
      SetupText();
      RefreshLanguagePicker();
      // Changing language clears the acceptance checkbox and any notice, then redraws every
      // localized text and the picker.
      El<ComboBox>("LanguagePicker").SelectionChanged += delegate {
        if (refreshingLanguage || busy || done) return;
        var item = El<ComboBox>("LanguagePicker").SelectedItem as ComboBoxItem;
        selectedLanguage = item == null ? "auto" : (string)item.Tag;
        El<CheckBox>("AcceptAgreements").IsChecked = false;
        El<Border>("Notice").Visibility = Visibility.Collapsed;
        SetupText(); RefreshLanguagePicker(); UpdateAgreement();
      };
      El<CheckBox>("AcceptAgreements").Checked += delegate { UpdateAgreement(); };
      El<CheckBox>("AcceptAgreements").Unchecked += delegate { UpdateAgreement(); };
      El<Hyperlink>("TermsLink").Click += delegate { OpenAgreement("termsUrl"); };
      El<Hyperlink>("PrivacyLink").Click += delegate { OpenAgreement("privacyUrl"); };
      // Sets the initial enabled state of Primary.
      UpdateAgreement();
      El<TextBox>("Directory").Text = root;
      if (preflightOnly) { El<TextBox>("Directory").IsReadOnly = true; El<Button>("Browse").Visibility = Visibility.Collapsed; }
      El<CheckBox>("RemoveData").IsChecked = remove;
      // The chosen folder goes through ApplicationFolder, so a Renvorio segment is always appended
      // when missing.
      El<Button>("Browse").Click += delegate {
        using (var dialog = new System.Windows.Forms.FolderBrowserDialog()) {
          dialog.Description = T("Choose where to install Renvorio", "选择 Renvorio 的安装位置");
          if (Directory.Exists(El<TextBox>("Directory").Text)) dialog.SelectedPath = El<TextBox>("Directory").Text;
          if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) El<TextBox>("Directory").Text = ApplicationFolder(dialog.SelectedPath);
        }
      };
      El<Button>("Minimize").Click += delegate { window.WindowState = WindowState.Minimized; };
      El<Button>("Close").Click += delegate { if (!busy) window.Close(); };
      El<Button>("Cancel").Click += delegate { if (!busy) window.Close(); };
      El<Border>("DragArea").MouseLeftButtonDown += delegate { window.DragMove(); };
      // Blocks every kind of close, including the window's own, while the core is running.
      window.Closing += delegate (object sender, CancelEventArgs e) { if (busy) e.Cancel = true; };
      // After success the same button finishes rather than starting again.
      El<Button>("Primary").Click += async delegate {
        if (done) { Finish(); return; }
        await Start();
      };
      // Blocks until the window closes. The exit code is 0 only if a run succeeded.
      new Application().Run(window);
      return done ? 0 : 1;
    }
    catch (Exception error) {
      // Any failure returns 3 and writes failure.txt when work is known. Because failed is set,
      // the finally block keeps the core copy; that block deletes core only when nothing failed,
      // nothing is busy, and core sits in work.
      failed = true;
      if (work != null) File.WriteAllText(Path.Combine(work, "failure.txt"), error.GetType().Name + ": " + error.Message);
      return 3;
    }
    finally { if (!failed && !busy && core != null && Path.GetDirectoryName(core) == work) try { File.Delete(core); } catch (IOException) {} }
  }

  /// <summary>
  /// The launch option applies only outside uninstall mode. If the launch throws, a notice is shown
  /// and the box is unchecked, and the window stays open so the next Done click closes it.
  /// </summary>
  static void Finish() {
    if (!Uninstall && updateReceipt == null && El<CheckBox>("LaunchAfterInstall").IsChecked == true) {
      try { Process.Start(new ProcessStartInfo(Path.Combine(root, "Renvorio.exe")) { UseShellExecute = true, WorkingDirectory = root }); }
      catch (Exception) {
        Text("NoticeText", "Could not open Renvorio. You can launch it from the desktop shortcut.", "未能打开 Renvorio，请使用桌面快捷方式启动。");
        El<Border>("Notice").Visibility = Visibility.Visible;
        El<CheckBox>("LaunchAfterInstall").IsChecked = false;
        return;
      }
    }
    window.Close();
  }

  /// <summary>
  /// Root may not contain quote or control characters. Root is appended last and unquoted, so
  /// spaces survive: root "C:\Program Files\Renvorio" gives "/S _?=C:\Program Files\Renvorio".
  /// </summary>
  static string Arguments(bool remove) {
    if (root.IndexOfAny(new[] { '"', '\r', '\n', '\0' }) >= 0) throw new IOException("Invalid path");
    if (!Uninstall) return "/S /ACCEPTAGREEMENTS=" + Setting("agreementNoticeSha256") + " /UPDATETRANSACTION=" + transactionId + (updateReceipt != null && !preflightOnly ? " /ANALYTICSAWAITSTARTUP=1" : "") + (preflightOnly ? " /UPDATEPREFLIGHT=1" : "") + " /LANGUAGE=" + Language + " /LANGMODE=" + (selectedLanguage == "auto" ? "auto" : "manual") + " /SITE_LANG=" + (NormalizeLanguage(siteLanguage) ?? "none") + " /D=" + root;
    return "/S" + (remove ? " /REMOVEUSERDATA=1" : "") + " _?=" + root;
  }

  /// <summary>
  /// Runs on a Task.Run thread when called from Start, so it touches no UI. A successful preflight
  /// writes the JSON receipt to the updateReceipt path. Any nonzero code sets failed, and every
  /// code is written to result.txt in work.
  /// </summary>
  static int Execute(bool remove) {
    if (!Uninstall && !agreementsAccepted) return 11;
    int result = Run(core, (recoverUpdate ? "/UPDATERECOVER=1 " : "") + Arguments(remove));
    if (result == 0 && preflightOnly) {
      var receipt = new Dictionary<string, object> {
        { "schema_version", 1 }, { "handoff_protocol", 2 }, { "lifecycle_protocol", 1 },
        { "transaction_id", transactionId }, { "install", root },
        { "installer", Assembly.GetExecutingAssembly().Location },
        { "agreement", Setting("agreementNoticeSha256") }, { "language", Language },
        { "language_mode", selectedLanguage == "auto" ? "auto" : "manual" }, { "site_language", siteLanguage },
      };
      File.WriteAllText(updateReceipt, new JavaScriptSerializer().Serialize(receipt));
    }
    if (result != 0) failed = true;
    File.WriteAllText(Path.Combine(work, "result.txt"), result.ToString(CultureInfo.InvariantCulture));
    return result;
  }

  static void Text(string name, string en, string zh) { El<TextBlock>(name).Text = T(en, zh); }

  /// <summary>
  /// Primary is enabled only when not busy and either finished or accepted; in uninstall mode
  /// acceptance is always true.
  /// </summary>
  static void UpdateAgreement() {
    agreementsAccepted = Uninstall || El<CheckBox>("AcceptAgreements").IsChecked == true;
    El<Button>("Primary").IsEnabled = !busy && (done || agreementsAccepted);
  }

  /// <summary>
  /// Only absolute https links whose host is exactly renvorio.com are opened. A rejected link or a
  /// launch error shows the raw setting value as text in AgreementError instead.
  /// </summary>
  static void OpenAgreement(string setting) {
    try {
      var uri = new Uri(Setting(setting), UriKind.Absolute);
      if (uri.Scheme != "https" || uri.Host != "renvorio.com") throw new IOException("Invalid agreement link");
      Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
      El<TextBlock>("AgreementError").Visibility = Visibility.Collapsed;
    } catch (Exception) {
      El<TextBlock>("AgreementError").Text = T("Could not open your browser. Please read: ", "无法打开浏览器，请访问并阅读：") + Setting(setting);
      El<TextBlock>("AgreementError").Visibility = Visibility.Visible;
    }
  }

  /// <summary>
  /// Reapplies every localized text and is called again on each language change. Preflight then
  /// overrides the title, heading and button. Uninstall mode hides the agreement and folder panels,
  /// shows RemoveData and paints Primary with the Danger brush.
  /// </summary>
  static void SetupText() {
    window.Title = Uninstall ? T("Uninstall Renvorio", "卸载 Renvorio") : T("Install Renvorio", "安装 Renvorio");
    Text("BrandSubtitle", "YOUR GAMES. YOUR WAY.", "你的游戏，你来掌控。");
    El<TextBlock>("StepOne").Text = "01   " + (Uninstall ? T("Your data", "数据保留") : T("Installation folder", "安装位置"));
    El<TextBlock>("StepTwo").Text = "02   " + (Uninstall ? T("Uninstall", "卸载应用") : T("Install", "安装应用"));
    El<TextBlock>("StepThree").Text = "03   " + T("Complete", "完成");
    El<TextBlock>("Version").Text = Setting("version") + "  ·  Windows x64";
    El<TextBlock>("Eyebrow").Text = "RENVORIO  /  " + (Uninstall ? T("UNINSTALL", "卸载") : T("SETUP", "安装"));
    Text("Heading", Uninstall ? "Uninstall Renvorio" : "Make room for more play.", Uninstall ? "卸载 Renvorio" : "准备好，开始你的游戏。");
    Text("Subtitle", Uninstall ? "Choose what to keep before removing the app." : "Choose an installation folder. We will take care of the rest.", Uninstall ? "移除应用前，选择是否保留你的个人数据。" : "选择安装位置，即可开始安装 Renvorio。");
    Text("DirectoryLabel", "Installation folder", "安装位置");
    El<Button>("Browse").Content = T("Browse", "浏览");
    El<Button>("Cancel").Content = T("Cancel", "取消");
    El<Button>("Primary").Content = Uninstall ? T("Uninstall", "卸载应用") : T("Install Renvorio", "开始安装");
    if (preflightOnly) {
      window.Title = T("Confirm update", "确认更新");
      Text("Heading", "Review the updated agreements", "请阅读更新后的协议");
      Text("Subtitle", "Accept to continue the client update. Your game will stay open.", "接受后继续客户端更新，游戏会保持运行。");
      El<Button>("Primary").Content = T("Accept and continue", "接受并继续");
    }
    Text("ChoiceTitle", Uninstall ? "Keep your settings and favorites" : "Your settings stay with you", Uninstall ? "默认保留设置和收藏" : "保留你的设置与收藏");
    Text("ChoiceText", Uninstall ? "Reinstall later to pick up where you left off." : "Installing again updates or repairs Renvorio without clearing your settings or favorites.", Uninstall ? "保留个人数据，下次安装时可以继续使用。" : "再次安装可覆盖更新或修复客户端，不会清除已有设置和收藏。");
    Text("RemoveLabel", "Also remove settings, favorites and downloaded runtime", "同时清除设置、收藏和已下载的运行数据");
    El<TextBlock>("AgreementNotice").Text = T(Setting("agreementNoticeEn"), Setting("agreementNoticeZh"));
    El<Run>("TermsLabel").Text = T("Terms of Service", "用户协议");
    El<Run>("PrivacyLabel").Text = T("Privacy Policy", "隐私政策");
    if (Uninstall) {
      El<StackPanel>("AgreementPanel").Visibility = Visibility.Collapsed;
      El<StackPanel>("DirectoryPanel").Visibility = Visibility.Collapsed;
      El<CheckBox>("RemoveData").Visibility = Visibility.Visible;
      El<Button>("Primary").Background = (Brush)window.Resources["Danger"];
      El<Button>("Primary").BorderBrush = (Brush)window.Resources["Danger"];
      El<Button>("Primary").Foreground = (Brush)window.Resources["Text"];
    }
  }

  /// <summary>
  /// Order matters here. The acceptance and folder checks happen before busy is set, so a rejected
  /// input leaves everything enabled. remove is read before the checkbox is disabled. The core runs
  /// on a worker thread to keep the UI responsive, and busy is cleared before ShowResult so
  /// UpdateAgreement can re-enable Primary.
  /// </summary>
  static async Task Start() {
    if (busy) return;
    UpdateAgreement();
    if (!agreementsAccepted) return;
    // Uninstall and preflight keep root from the /OWNER= switch rather than the text box.
    root = Uninstall || preflightOnly ? root : El<TextBox>("Directory").Text.Trim();
    if (!(Uninstall || updateReceipt != null)) {
      if (String.IsNullOrWhiteSpace(root)) { Text("NoticeText", "Choose an installation folder to continue.", "请选择安装位置后继续。"); El<Border>("Notice").Visibility = Visibility.Visible; return; }
      try { root = NormalizeInstallFolder(root, explicitInstallRoot); El<TextBox>("Directory").Text = root; }
      catch (Exception) { Text("NoticeText", "Choose a valid installation folder.", "请选择有效的安装位置。"); El<Border>("Notice").Visibility = Visibility.Visible; return; }
    }
    bool remove = El<CheckBox>("RemoveData").IsChecked == true;
    busy = true;
    El<ComboBox>("LanguagePicker").IsEnabled = false;
    El<Button>("Primary").IsEnabled = El<Button>("Cancel").IsEnabled = El<Button>("Close").IsEnabled = false;
    El<TextBox>("Directory").IsEnabled = El<Button>("Browse").IsEnabled = El<CheckBox>("RemoveData").IsEnabled = false;
    El<StackPanel>("AgreementPanel").IsEnabled = false;
    El<Border>("Notice").Visibility = Visibility.Collapsed;
    El<Border>("ChoiceCard").Visibility = Visibility.Collapsed;
    El<StackPanel>("ProgressPanel").Visibility = Visibility.Visible;
    Text("Heading", Uninstall ? "Removing Renvorio…" : "Installing Renvorio…", Uninstall ? "正在卸载 Renvorio…" : "正在安装 Renvorio…");
    Text("ProgressText", "Please wait. Your game will not be closed.", "请稍候。安装器不会关闭你的游戏。");
    El<TextBlock>("StepOne").Foreground = (Brush)window.Resources["Secondary"];
    El<TextBlock>("StepTwo").Foreground = (Brush)window.Resources["Lime"];
    int result;
    // An exception from the worker maps to code 3 and failure.txt, the same as in Main.
    try { result = await Task.Run(() => Execute(remove)); }
    catch (Exception error) { result = 3; File.WriteAllText(Path.Combine(work, "failure.txt"), error.GetType().Name + ": " + error.Message); }
    busy = false;
    ShowResult(result, remove);
  }

  /// <summary>
  /// Codes handled: 0 success, 10 the app is still running, 12 some application files remain, 13
  /// the app is removed but personal data is left, anything else generic. A successful preflight
  /// closes at once with done set.
  /// </summary>
  static void ShowResult(int result, bool remove) {
    if (result == 0 && preflightOnly) { done = true; window.Close(); return; }
    El<Button>("Primary").IsEnabled = El<Button>("Cancel").IsEnabled = El<Button>("Close").IsEnabled = true;
    El<StackPanel>("ProgressPanel").Visibility = Visibility.Collapsed;
    if (result == 0) {
      done = true;
      Text("Heading", Uninstall ? "Renvorio has been removed." : "You are ready to play.", Uninstall ? "Renvorio 已卸载" : "安装完成，准备出发。");
      Text("Subtitle", Uninstall ? (remove ? "Your personal data was also removed." : "Your settings and favorites have been kept.") : "Click Done to finish installation.", Uninstall ? (remove ? "你选择的个人数据也已清除。" : "你的设置和收藏已保留。") : "点击完成结束安装；勾选下方选项可立即打开客户端。");
      El<StackPanel>("DirectoryPanel").Visibility = Visibility.Collapsed;
      El<Button>("Cancel").Visibility = Visibility.Collapsed;
      El<Button>("Primary").Content = T("Done", "完成");
      El<StackPanel>("AgreementPanel").Visibility = Visibility.Collapsed;
      if (!Uninstall && updateReceipt == null) { Text("LaunchLabel", "Open Renvorio", "打开 Renvorio"); El<CheckBox>("LaunchAfterInstall").IsChecked = true; El<CheckBox>("LaunchAfterInstall").Visibility = Visibility.Visible; }
      El<TextBlock>("StepTwo").Foreground = (Brush)window.Resources["Secondary"];
      El<TextBlock>("StepThree").Foreground = (Brush)window.Resources["Lime"];
    } else {
      El<ComboBox>("LanguagePicker").IsEnabled = true; El<StackPanel>("AgreementPanel").IsEnabled = true;
      El<TextBox>("Directory").IsEnabled = El<Button>("Browse").IsEnabled = El<CheckBox>("RemoveData").IsEnabled = true;
      // The generic text is set first; uninstall-specific codes then overwrite it below.
      Text("Heading", result == 10 ? "Please close Renvorio first." : "We could not finish.", result == 10 ? "请先退出 Renvorio" : "暂时无法完成操作");
      Text("NoticeText", result == 10 ? "End the Trainer session and exit Renvorio from the tray, then retry. Your game will stay open." : "Check the selected folder, write access and available disk space, then retry. Use an empty folder or an existing Renvorio installation.", result == 10 ? "请结束 Trainer 会话，并从托盘退出 Renvorio 后重试。你的游戏不会被关闭。" : "请检查目录、写入权限和可用空间后重试。请选择空目录或已有的 Renvorio 安装目录。");
      // For uninstall failures other than 10, the code and the work path are appended so the user
      // can find result.txt or failure.txt. For 13: "The application was removed…", then "Error
      // code: 13", then the path.
      if (Uninstall && result != 10) {
        Text("NoticeText", result == 13 ? "The application was removed, but some personal data could not be removed." : "Uninstall could not finish. Diagnostic details are saved below.", result == 13 ? "程序已移除，但部分个人数据未能清除。" : "卸载未完成，诊断详情保存在下方路径。");
        // 12 replaces the message set on the line above.
        if (result == 12) Text("NoticeText", "Some application files could not be removed. Close Renvorio and retry.", "部分程序文件未能移除，请退出 Renvorio 后重试。");
        El<TextBlock>("NoticeText").Text += "\n" + T("Error code: ", "错误码：") + result + "\n" + work;
      }
      El<Border>("Notice").Visibility = Visibility.Visible;
      // The choice card returns so RemoveData can be changed before Retry.
      El<Border>("ChoiceCard").Visibility = Visibility.Visible;
      El<Button>("Primary").Content = T("Retry", "重试");
    }
    // After success, done enables Primary; after failure, Primary depends on acceptance again.
    UpdateAgreement();
  }
}
