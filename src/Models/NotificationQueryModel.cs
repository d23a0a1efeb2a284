/*
 * Carries the filters that the repository's list, page, count and delete calls apply, with paging
 * inherited from PagingModel. In the filter tests, State All keeps every state and Metadata keeps
 * only notifications holding every given pair.
 */
using GALREVAN.Framework.Common;
using GALREVAN.NotificationService.Enums;

namespace GALREVAN.NotificationService.Models;

/// <summary>
/// The filters of a notification query; each one left unset adds no filter.
/// </summary>
public class NotificationQueryModel : PagingModel
{
    public string? OwnerId { get; set; }
    public string? SenderId { get; set; }
    public string? ObjectId { get; set; }
    public string? FullTextSearch { get; set; }
    public Guid? Id { get; set; }
    public List<Guid>? ListId { get; set; }
    public NotificationState? State { get; set; }
    public bool? IsRead { get; set; }
    public bool? IsSentToDevices { get; set; }
    /// <summary>
    /// The date tests expect whole-day filtering that applies only when both bounds are set and
    /// DateFrom lies before DateTo; otherwise no date filter applies.
    /// </summary>
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    public List<string>? Modules { get; set; }
    public List<string>? ListTextSearch { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
}
