/*
 * Declares a cancellable, asynchronous check of an installer file's signature that returns no
 * value.
 */
namespace Barrage.Desktop.Presentation.Updates;

public interface IInstallerSignatureVerifier
{
    Task VerifyAsync(string installerPath, CancellationToken cancellationToken);
}
