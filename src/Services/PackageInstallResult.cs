/*
 * Carries an install outcome and the message for the user; record equality lets whole results be
 * compared.
 */
namespace PririRel.Host.Services;

public sealed record PackageInstallResult(bool Success, string Message)
{
    public static PackageInstallResult Ok(string message) => new(true, message);
    public static PackageInstallResult Invalid(string message) => new(false, message);
}
