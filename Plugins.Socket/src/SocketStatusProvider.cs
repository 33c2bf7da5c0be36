/*
 * Marks an application's status as private when its cached browser report says so, with high
 * priority among status providers.
 */
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket;

[ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.High)]
public class SocketStatusProvider : IApplicationStatusProvider
{
    public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
    {
        var isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);

        // True gives Private and false gives None; null means no cached flag, and then this
        // provider returns no status.
        if (isPrivate.HasValue)
            return isPrivate == true ? ApplicationStatus.Private : ApplicationStatus.None;

        return null;
    }
}
