using GALREVAN.NotificationService.Entities;
using GALREVAN.NotificationService.Enums;
using GALREVAN.NotificationService.Models;

namespace GALREVAN.NotificationService.Tests;

/// <summary>
/// One test a job of the repository.
/// </summary>
public class JobTests(StandIn standIn) : RepositoryTests(standIn)
{
    /// <summary>
    /// A fixed UTC instant keeps CreatedAt values and their comparisons independent of the
    /// machine's clock and zone.
    /// </summary>
    private static readonly DateTime Day = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task Save_assigns_missing_ids_and_overwrites_a_given_one()
    {
        // The first notification has an empty Id, so the save should give it a GUID; the second
        // keeps its given id.
        var saved = await Save(new NotificationEntity(), new NotificationEntity { Id = "given", Title = "first" });
        Assert.True(Guid.TryParse(saved[0].Id, out _));
        Assert.Equal("given", saved[1].Id);

        // Saving the same id again must replace the stored one: Find shows the new title, and the
        // list still holds two, the GUID one and "given".
        await Save(new NotificationEntity { Id = "given", Title = "second" });
        Assert.Equal("second", (await Repository.FindAsync(App, "given"))!.Title);
        Assert.Equal(2, (await Repository.ListAllAsync(App, new()))!.Count());
    }

    [Fact]
    public async Task Find_returns_the_saved_notification_or_null()
    {
        var saved = await Save(new NotificationEntity
        {
            OwnerId = "u1", Title = "t", State = NotificationState.Processed, CreatedAt = Day, Metadata = { ["k"] = "v" },
        });

        var found = (await Repository.FindAsync(App, saved[0].Id))!;
        // ToUniversalTime lets the comparison hold whether the read-back CreatedAt is UTC or
        // local.
        Assert.Equal(("u1", "t", NotificationState.Processed, Day, "v"),
            (found.OwnerId, found.Title, found.State, found.CreatedAt.ToUniversalTime(), found.Metadata["k"]));
        Assert.Null(await Repository.FindAsync(App, "missing"));
    }

    [Fact]
    public async Task Unread_count_of_an_owner_leaves_out_read_and_other_owners()
    {
        // u1 has two unread, one read and u2 has one unread, so the expected count is 2.
        await Save(new() { OwnerId = "u1" }, new() { OwnerId = "u1" }, new() { OwnerId = "u1", IsRead = true }, new() { OwnerId = "u2" });
        Assert.Equal(2, await Repository.GetUnreadNotificationCountByOwnerAsync(App, "u1"));
    }

    [Fact]
    public async Task Unread_count_for_a_query_counts_unread_matches()
    {
        await Save(new() { Module = "m1" }, new() { Module = "m1", IsRead = true }, new() { Module = "m2" });
        // Of the two m1 notifications only one is unread, and m2 is filtered out, so the expected
        // count is 1.
        Assert.Equal(1, await Repository.GetUnreadNotificationCountAsync(App, new() { Modules = ["m1"] }));
    }

    [Fact]
    public async Task List_all_returns_every_match_newest_first()
    {
        // More than the 10 hits that Elasticsearch returns by default, saved oldest first.
        await Save(Enumerable.Range(0, 12).Select(i => new NotificationEntity { Title = $"{i}", CreatedAt = Day.AddHours(i) }).ToArray());
        // Twelve notifications saved an hour apart come back as 11 down to 0, so the listing must
        // go past ten hits and sort by CreatedAt descending; a null query model lists all twelve
        // too.
        Assert.Equal("11,10,9,8,7,6,5,4,3,2,1,0", Titles(await Repository.ListAllAsync(App, new())));
        Assert.Equal(12, (await Repository.ListAllAsync(App, null))!.Count());
    }

    [Fact]
    public async Task A_page_holds_its_slice_of_the_newest_first_order_and_the_total()
    {
        await Save(Enumerable.Range(1, 5).Select(i => new NotificationEntity { Title = $"{i}", CreatedAt = Day.AddDays(i) }).ToArray());
        // Newest first the order is 5,4,3,2,1; page 2 of size 2 skips (2-1)*2 = 2 items and takes
        // the next two, giving 3,2, while the total still counts all five.
        var page = (await Repository.GetAllAsync(App, new() { PageIndex = 2, PageSize = 2 }))!;
        Assert.Equal("3,2", Titles(page.Items));
        Assert.Equal(5, page.TotalCount);
    }

    [Fact]
    public async Task Delete_removes_and_returns_the_matches_only()
    {
        await Save(new() { OwnerId = "u1", Title = "a" }, new() { OwnerId = "u1", Title = "b" }, new() { OwnerId = "u2", Title = "c" });
        var deleted = await Repository.DeleteManyAsync(App, new NotificationQueryModel { OwnerId = "u1" });
        // The titles are sorted because the test asserts the set of deleted notifications, not
        // their order.
        Assert.Equal("a,b", string.Join(",", deleted.Select(n => n.Title).Order()));
        Assert.Equal("c", Titles(await Repository.ListAllAsync(App, new())));
        // A second delete finds nothing and is expected to give an empty collection rather than
        // null.
        Assert.Empty(await Repository.DeleteManyAsync(App, new NotificationQueryModel { OwnerId = "u1" }));
    }
}
