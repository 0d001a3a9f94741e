/*
 * Holds a version string and its download URL.
 */
namespace TapPresenza.Services;

public record VersionCheckResult(
    string Versione,
    string DownloadUrl);
