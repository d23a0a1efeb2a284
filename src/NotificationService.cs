namespace GALREVAN.NotificationService.Business;

/// <summary>
/// The log category of the notification back end.
/// </summary>
public class NotificationService
{
}
