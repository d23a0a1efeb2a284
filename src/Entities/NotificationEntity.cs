/*
 * Holds one notification as the repository saves and reads it back. In the tests, a notification
 * saved without an Id gets a GUID. A notification whose ApplicationId belongs to another
 * application stays out of every query, even in the same index.
 */
using GALREVAN.NotificationService.Enums;

namespace GALREVAN.NotificationService.Entities;

public class NotificationEntity
{
    public string Id { get; set; } = "";
    public Guid ApplicationId { get; set; }
    public string OwnerId { get; set; } = "";
    public string CreatedByUserId { get; set; } = "";
    public string ObjectId { get; set; } = "";
    public string Module { get; set; } = "";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public string SearchKeywords { get; set; } = "";
    public NotificationState State { get; set; }
    public bool IsRead { get; set; }
    public bool IsSentToDevices { get; set; }
    public DateTime CreatedAt { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = [];
    /// <summary>
    /// The filter tests expect a full-text search for a word to find notifications whose
    /// MetadataContent values hold that word.
    /// </summary>
    public Dictionary<string, string> MetadataContent { get; set; } = [];
}
