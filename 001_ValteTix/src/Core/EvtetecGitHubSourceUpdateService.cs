using System.Text.RegularExpressions;

namespace ValteTix.Core;

/// <summary>
/// Prerequisites of the (hidden) source-code update: the install folder must be chosen, and the head
/// commit of the branch is read from the repository's ref list. Nothing is downloaded or installed.
/// </summary>
public static class EvtetecGitHubSourceUpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// A folder dialog needs a desktop session; the web process has none, so the choice ends as
    /// cancelled (the caller logs it) and the folder is typed into the form instead.
    /// </summary>
    public static string TryChooseInstallDirectory() => "";

    public static SourceUpdateResult TryDeploySourcePrerequisites(
        string repositoryUrl, string repositoryPath, string repositoryBranch, string repositoryRemote,
        string gitHubOwner, string gitHubRepository, string gitHubBranch,
        bool binaryInstallEnabled, string binaryInstallMode, string installDirectory, bool backupBeforeUpdate)
    {
        if (binaryInstallEnabled && binaryInstallMode == EvtetecSourceRepositorySettings.BinaryModeInstallDirectory
            && (string.IsNullOrWhiteSpace(installDirectory) || !Directory.Exists(installDirectory)))
            return new SourceUpdateResult(false, "Kein vorhandener Installationsordner gewählt.");

        string branch = string.IsNullOrWhiteSpace(repositoryBranch) ? gitHubBranch : repositoryBranch;
        try
        {
            // The ref list of a git repository over HTTP: "<sha> refs/heads/<branch>" per ref.
            string refs = Http.GetStringAsync(repositoryUrl.TrimEnd('/') + "/info/refs?service=git-upload-pack").GetAwaiter().GetResult();
            Match head = Regex.Match(refs, "([0-9a-f]{40})[ \\t]refs/heads/" + Regex.Escape(branch) + "(\\s|\\0|$)");
            if (!head.Success)
                return new SourceUpdateResult(false, $"Branch {branch} wurde in {repositoryUrl} nicht gefunden.");

            string commit = head.Groups[1].Value;
            return new SourceUpdateResult(true,
                $"{gitHubOwner}/{gitHubRepository} ({branch}) steht auf {commit[..7]}; Installationsordner {installDirectory} geprüft{(backupBeforeUpdate ? ", Sicherung vor dem Update vorgesehen" : "")}. Es wurde nichts eingespielt.",
                commit);
        }
        catch (Exception ex)
        {
            return new SourceUpdateResult(false, $"Projektstand konnte nicht von {repositoryUrl} gelesen werden: {ex.Message}");
        }
    }
}
