namespace Roip.Dispatch;

using System.IO;

/// <summary>Installer request for an in-place upgrade of the application.</summary>
public sealed record UpdateInstallPlan(int ParentId, long ParentStartedUtcTicks, string TargetDirectory, string Version,
    string Sha256, long Size)
{
    /// <summary>Gets the Inno Setup command line for a silent upgrade into the target directory.</summary>
    public string[] InstallerArguments(string logPath) =>
    [
        "/SP-", "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/CLOSEAPPLICATIONS", "/RESTARTAPPLICATIONS",
        $"/UPDATERPID={ParentId}", $"/DIR={TargetDirectory}", $"/LOG={logPath}"
    ];

    /// <summary>Validates the parent process, the target directory and the release fields.</summary>
    public void Validate()
    {
        // Rejects anything that is not a live parent process with a recorded start time, or a
        // directory that could break out of the quoted /DIR= and /LOG= arguments through a quote
        // or line break.
        if (ParentId <= 0 || ParentStartedUtcTicks <= 0 || !Path.IsPathFullyQualified(TargetDirectory) ||
            TargetDirectory.Contains('"') || TargetDirectory.Contains('\r') || TargetDirectory.Contains('\n'))
        {
            throw new InvalidDataException("Install plan is invalid.");
        }

        // Checks Version, Sha256 and Size with the release rules; a failure throws.
        UpdateRelease.ValidateMetadata(Version, Sha256, Size);
    }
}
