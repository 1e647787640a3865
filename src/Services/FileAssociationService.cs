/*
 * Registers Luma as a per-user handler for the chosen image extensions under HKEY_CURRENT_USER.
 * Register writes a ProgID with its open command, a Capabilities key listing the chosen
 * extensions, and an entry in RegisteredApplications that points at that Capabilities key. It then
 * adds or removes the ProgID in each extension's OpenWithProgids. IsRegistered reads back the
 * RegisteredApplications entry and the associations, and OpenDefaultAppsSettings opens Windows
 * settings for the user to pick the default.
 */
using System.IO;
using Microsoft.Win32;
namespace Luma.Services;
public static class FileAssociationService
{
    public const string ApplicationName = "Luma 이미지 뷰어";
    public const string RegisteredApplicationName = "Luma.ImageViewer";
    public const string ProgramId = "Luma.Image";
    public const string CapabilitiesPath = @"Software\Luma\ImageViewer\Capabilities";
    private const string RegisteredApplicationsPath = @"Software\RegisteredApplications";
    private const string ClassesPath = @"Software\Classes";
    /// <summary>
    /// Each library extension is lowercased with a leading dot, deduplicated and sorted; for
    /// example, "JPG" becomes ".jpg".
    /// </summary>
    private static readonly string[] ImageExtensions = LibraryService.Extensions.Select(value => "." + value.ToLowerInvariant()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
    public static IReadOnlyList<string> SupportedExtensions => ImageExtensions;
    /// <summary>
    /// Throws when the runtime cannot report the process path.
    /// </summary>
    public static string ExecutablePath => Path.GetFullPath(Environment.ProcessPath ?? throw new InvalidOperationException("Luma 실행 파일 경로를 확인할 수 없습니다."));
    public static bool IsRegistered
    {
        get
        {
            try
            {
                using var registered = Registry.CurrentUser.OpenSubKey(RegisteredApplicationsPath);
                // Registration counts only if the RegisteredApplications value points at this
                // app's Capabilities path.
                if (!string.Equals(registered?.GetValue(RegisteredApplicationName) as string, CapabilitiesPath, StringComparison.OrdinalIgnoreCase)) return false;
                using var associations = Registry.CurrentUser.OpenSubKey(CapabilitiesPath + "\\FileAssociations");
                // At least one file association must exist; a missing key gives null, which
                // compares as false.
                return associations?.ValueCount > 0;
            }
            catch (UnauthorizedAccessException)
            {
                // A registry key that cannot be read is reported as not registered.
                return false;
            }
        }
    }
    public static void Register(IEnumerable<string> requestedExtensions)
    {
        var selected = Normalize(requestedExtensions);
        // Unsupported or blank entries are dropped during normalization, so a list of only those
        // is rejected here.
        if (selected.Count == 0) throw new ArgumentException("연결할 이미지 형식을 한 개 이상 선택해 주세요.", nameof(requestedExtensions));
        var executable = ExecutablePath;
        var icon = $"\"{executable}\",0";
        // The shell substitutes the opened file for %1, and the quotes keep paths with spaces
        // intact.
        var command = $"\"{executable}\" \"%1\"";
        using (var program = Registry.CurrentUser.CreateSubKey(ClassesPath + "\\" + ProgramId, true))
        {
            if (program is null) throw new UnauthorizedAccessException("이미지 연결 프로그램 정보를 저장할 수 없습니다.");
            program.SetValue(null, ApplicationName, RegistryValueKind.String);
            using (var defaultIcon = program.CreateSubKey("DefaultIcon", true)) defaultIcon?.SetValue(null, icon, RegistryValueKind.String);
            using (var open = program.CreateSubKey("shell\\open", true)) open?.SetValue("FriendlyAppName", ApplicationName, RegistryValueKind.String);
            using (var commandKey = program.CreateSubKey("shell\\open\\command", true)) commandKey?.SetValue(null, command, RegistryValueKind.String);
            using var supported = program.CreateSubKey("SupportedTypes", true);
            if (supported != null)
            {
                // Old values are cleared first so extensions that are no longer selected drop out
                // of SupportedTypes.
                foreach (var stale in supported.GetValueNames()) supported.DeleteValue(stale, false);
                foreach (var extension in selected) supported.SetValue(extension, string.Empty, RegistryValueKind.String);
            }
        }
        using (var capabilities = Registry.CurrentUser.CreateSubKey(CapabilitiesPath, true))
        {
            if (capabilities is null) throw new UnauthorizedAccessException("Luma의 지원 형식을 Windows에 등록할 수 없습니다.");
            capabilities.SetValue("ApplicationName", ApplicationName, RegistryValueKind.String);
            capabilities.SetValue("ApplicationDescription", "컴퓨터의 사진과 압축 파일 속 이미지를 보고 변환하는 뷰어입니다.", RegistryValueKind.String);
            using var associations = capabilities.CreateSubKey("FileAssociations", true);
            if (associations is null) throw new UnauthorizedAccessException("Luma의 이미지 형식을 Windows에 등록할 수 없습니다.");
            // Only values for known extensions are removed before the selected ones are rewritten;
            // other values are left as they are.
            foreach (var extension in ImageExtensions) associations.DeleteValue(extension, false);
            foreach (var extension in selected) associations.SetValue(extension, ProgramId, RegistryValueKind.String);
        }
        using (var registered = Registry.CurrentUser.CreateSubKey(RegisteredApplicationsPath, true))
        {
            if (registered is null) throw new UnauthorizedAccessException("Luma를 Windows 앱 목록에 등록할 수 없습니다.");
            // This value links the app name to its Capabilities key, which is what IsRegistered
            // checks.
            registered.SetValue(RegisteredApplicationName, CapabilitiesPath, RegistryValueKind.String);
        }
        foreach (var extension in ImageExtensions)
        {
            var path = ClassesPath + "\\" + extension + "\\OpenWithProgids";
            // A selected extension gets its key created; an unselected one is only opened, so no
            // key is created just to remove a value.
            using var progIds = selected.Contains(extension, StringComparer.OrdinalIgnoreCase) ? Registry.CurrentUser.CreateSubKey(path, true) : Registry.CurrentUser.OpenSubKey(path, true);
            if (progIds is null) continue;
            bool remove;
            // The key is closed before DeleteSubKey runs, because the open handle would otherwise
            // still be in use.
            using (progIds)
            {
                if (selected.Contains(extension, StringComparer.OrdinalIgnoreCase)) progIds.SetValue(ProgramId, Array.Empty<byte>(), RegistryValueKind.None);
                else progIds.DeleteValue(ProgramId, false);
                remove = progIds.ValueCount == 0 && progIds.SubKeyCount == 0;
            }
            // The OpenWithProgids key is removed only when removing the ProgID left it with no
            // values and no subkeys, so other programs' entries are kept.
            if (remove) Registry.CurrentUser.DeleteSubKey(path, false);
        }
    }
    public static void OpenDefaultAppsSettings()
    {
        // The app name is URI-escaped so the settings page can filter to this app.
        var uri = "ms-settings:defaultapps?registeredAppUser=" + Uri.EscapeDataString(RegisteredApplicationName);
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = uri, UseShellExecute = true }); }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "ms-settings:defaultapps", UseShellExecute = true }); }
    }
    private static List<string> Normalize(IEnumerable<string> extensions)
    {
        var supported = new HashSet<string>(ImageExtensions, StringComparer.OrdinalIgnoreCase);
        // Entries are trimmed, null becomes empty, and a dot is added if missing before
        // lowercasing. For example, " PNG" and ".png" both become ".png" and collapse to one
        // entry.
        return extensions.Select(value => value?.Trim() ?? string.Empty).Select(value => value.StartsWith('.') ? value.ToLowerInvariant() : "." + value.ToLowerInvariant())
            .Where(supported.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
