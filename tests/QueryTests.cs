using GALREVAN.NotificationService.Entities;
using GALREVAN.NotificationService.Enums;
using GALREVAN.NotificationService.Models;

namespace GALREVAN.NotificationService.Tests;

/// <summary>
/// The rules the jobs rest on: the filters of the query model, and an application with no settings.
/// </summary>
public class QueryTests(StandIn standIn) : RepositoryTests(standIn)
{
    private const string IdA = "5f0c2a9e-1b7d-4c3a-8e6f-2d9b4a7c1e01";
    private const string IdC = "9a1e7c3b-6d2f-4b8a-a5c4-3e0f1d2b7a96";

    /// <summary>
    /// Owner, sender, object and id keep a but not b, so these filters must match the whole value:
    /// b's values share a's leading token. State New keeps only a, whose State is left at its
    /// default.
    /// </summary>
    [Theory]
    [InlineData("OwnerId", "a")]
    [InlineData("SenderId", "a")]
    [InlineData("ObjectId", "a")]
    [InlineData("Id", "a")]
    [InlineData("ListId", "c")]
    [InlineData("State", "a")]
    [InlineData("AnyState", "a,b,c")]
    [InlineData("IsRead", "b")]
    [InlineData("IsSentToDevices", "a")]
    [InlineData("Modules", "a,c")]
    [InlineData("Metadata", "b")]
    [InlineData("ListTextSearch", "a")]
    [InlineData("FullTextSearch", "a,c")]
    public async Task Each_filter_keeps_exactly_its_matches(string filter, string expected)
    {
        // b's id differs from a's in its last part only, as does the second id of the ListId filter, and
        // b's owner, sender and object start with a's.
        await Save(
            new NotificationEntity
            {
                Id = IdA, Title = "a", OwnerId = "u1", CreatedByUserId = "s1", ObjectId = "o1", Module = "m1", IsSentToDevices = true,
                Metadata = { ["color"] = "red" }, Message = "water", MetadataContent = { ["LicenseNo"] = "leak" },
            },
            new NotificationEntity
            {
                Id = "5f0c2a9e-1b7d-4c3a-8e6f-000000000000", Title = "b", OwnerId = "u1-10", CreatedByUserId = "s1-10",
                ObjectId = "o1-10", Module = "m2", IsRead = true, State = NotificationState.Processed,
                Metadata = { ["color"] = "red", ["size"] = "big" }, SearchKeywords = "water",
            },
            new NotificationEntity
            {
                Id = IdC, Title = "c", OwnerId = "u2", CreatedByUserId = "s2", ObjectId = "o2", Module = "m3",
                State = NotificationState.Processed, MetadataContent = { ["ConstructionName"] = "leak" },
            });
        // Another application's notification in the same index matches no query of this one.
        await Repository.SaveAsync(App, [new NotificationEntity { Title = "d", ApplicationId = Guid.NewGuid() }]);

        // ListTextSearch keeps only a because a alone holds both words, water in Message and leak
        // in MetadataContent. FullTextSearch for leak keeps a and c, whose MetadataContent values
        // hold it. Modules keeps any notification in one of the listed modules.
        var model = filter switch
        {
            "OwnerId" => new NotificationQueryModel { OwnerId = "u1" },
            "SenderId" => new NotificationQueryModel { SenderId = "s1" },
            "ObjectId" => new NotificationQueryModel { ObjectId = "o1" },
            "Id" => new NotificationQueryModel { Id = Guid.Parse(IdA) },
            "ListId" => new NotificationQueryModel { ListId = [Guid.Parse(IdC), Guid.Parse("5f0c2a9e-1b7d-4c3a-8e6f-111111111111")] },
            "State" => new NotificationQueryModel { State = NotificationState.New },
            "AnyState" => new NotificationQueryModel { State = NotificationState.All },
            "IsRead" => new NotificationQueryModel { IsRead = true },
            "IsSentToDevices" => new NotificationQueryModel { IsSentToDevices = true },
            "Modules" => new NotificationQueryModel { Modules = ["m1", "m3"] },
            "Metadata" => new NotificationQueryModel { Metadata = new() { ["color"] = "red", ["size"] = "big" } },
            "ListTextSearch" => new NotificationQueryModel { ListTextSearch = ["water", "leak"] },
            _ => new NotificationQueryModel { FullTextSearch = "leak" },
        };

        // The titles are sorted so the assertion does not depend on the listing order.
        var found = await Repository.ListAllAsync(App, model);
        Assert.Equal(expected, string.Join(",", found!.Select(n => n.Title).Order()));
    }

    /// <summary>
    /// Notifications at noon of days 0 to 4; the bounds are given in days from day 0's midnight.
    /// </summary>
    [Theory]
    [InlineData(1.375, 3.25, "1,2,3")]
    [InlineData(2.375, 2.375, "0,1,2,3,4")]
    [InlineData(2.0, null, "0,1,2,3,4")]
    [InlineData(null, 2.0, "0,1,2,3,4")]
    public async Task The_date_range_keeps_whole_days_only_when_from_is_before_to(double? from, double? to, string expected)
    {
        var midnight = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        // Each notification is saved at noon, d + 0.5 days after midnight, so day 0 through day 4.
        await Save(Enumerable.Range(0, 5).Select(d => new NotificationEntity { Title = $"{d}", CreatedAt = midnight.AddDays(d + 0.5) }).ToArray());

        DateTime? At(double? days) => days == null ? null : midnight.AddDays(days.Value);
        // For 1.375 and 3.25 the bounds are day 1 at 09:00 and day 3 at 06:00, yet day 3's noon
        // notification is kept because whole days count. With equal bounds or a single bound, no
        // filter applies and all five come back.
        var found = await Repository.ListAllAsync(App, new() { DateFrom = At(from), DateTo = At(to) });
        Assert.Equal(expected, string.Join(",", found!.Select(n => n.Title).Order()));
    }

    [Fact]
    public async Task An_application_with_no_settings_gets_null_and_zero_counts()
    {
        // The resolver built by RepositoryTests holds only App's settings, so this fresh id has
        // none.
        var unknown = Guid.NewGuid();
        Assert.Null(await Repository.SaveAsync(unknown, [new NotificationEntity()]));
        Assert.Null(await Repository.FindAsync(unknown, "id"));
        Assert.Null(await Repository.ListAllAsync(unknown, new()));
        Assert.Null(await Repository.GetAllAsync(unknown, new()));
        Assert.Null(await Repository.DeleteManyAsync(unknown, new()));
        // The counts return a number rather than null, so an application without settings gets 0.
        Assert.Equal(0, await Repository.GetUnreadNotificationCountByOwnerAsync(unknown, "u1"));
        Assert.Equal(0, await Repository.GetUnreadNotificationCountAsync(unknown, new()));
    }
}
