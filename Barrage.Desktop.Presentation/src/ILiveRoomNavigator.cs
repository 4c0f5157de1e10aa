/*
 * Abstracts cancellable, asynchronous navigation to a URI behind a single method.
 */
namespace Barrage.Desktop.Presentation;

public interface ILiveRoomNavigator
{
    Task NavigateAsync(Uri uri, CancellationToken cancellationToken);
}
