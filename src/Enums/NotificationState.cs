namespace GALREVAN.NotificationService.Enums;

public enum NotificationState
{
    /// <summary>
    /// Any state: adds no state filter to a query.
    /// </summary>
    All = -1,
    New = 0,
    Processed = 1,
}
