/*
 * Declares the notification store that the example and the tests drive; every call names its
 * application, whose settings pick the Elasticsearch server and index. The tests expect an
 * application with no settings to get null from each method that returns notifications and zero
 * from both counts.
 */
using GALREVAN.NotificationService.Entities;
using GALREVAN.NotificationService.Models;
using GALREVAN.Framework.Common;

namespace GALREVAN.NotificationService.Business;

/// <summary>
/// Notification storage of each application.
/// </summary>
public interface INotificationRepository
{
    Task<long> GetUnreadNotificationCountByOwnerAsync(Guid applicationId, string ownerId);
    Task<long> GetUnreadNotificationCountAsync(Guid applicationId, NotificationQueryModel model);
    Task<IEnumerable<NotificationEntity>?> ListAllAsync(Guid applicationId, NotificationQueryModel? queryModel);
    Task<Pagination<NotificationEntity>?> GetAllAsync(Guid applicationId, NotificationQueryModel model);
    Task<NotificationEntity?> FindAsync(Guid applicationId, string notificationId);
    Task<IEnumerable<NotificationEntity>?> SaveAsync(Guid applicationId, IEnumerable<NotificationEntity> notifications);
    Task<IEnumerable<NotificationEntity>> DeleteManyAsync(Guid applicationId, NotificationQueryModel queryModel);
}
