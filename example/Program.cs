// Runs each job of the repository once against the Elasticsearch server that appsettings.json names.
using System.Text.Json;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.NotificationService.Business;
using GALREVAN.NotificationService.Business.Configs;
using GALREVAN.NotificationService.Entities;
using GALREVAN.NotificationService.Models;
using Microsoft.Extensions.Logging.Abstractions;

// Keys are application ids; the resolver finds an application's server and index by its id as a
// string.
var settings = JsonSerializer.Deserialize<Dictionary<string, ElasticSearchSettings>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")))!;
INotificationRepository repository = new EsNotificationRepository(
    new NotificationSettingResolver(settings), NullLogger<NotificationService>.Instance);
// The first key is taken as the application; First throws when the file names no application, and
// Guid.Parse throws when the key is not a GUID.
var applicationId = Guid.Parse(settings.Keys.First());

void Print(string label, IEnumerable<NotificationEntity>? notifications)
{
    Console.WriteLine($"{label}:");
    // The repository gives a null collection for an application with no settings, and that prints
    // just the label.
    foreach (var n in notifications ?? [])
    {
        Console.WriteLine($"  {n.Id} owner={n.OwnerId} read={n.IsRead} created={n.CreatedAt:u} {n.Title}");
    }
}

var now = DateTime.UtcNow;
// Both of alice's notifications are unread and bob's is read, so only alice's add to the unread
// count below.
var saved = await repository.SaveAsync(applicationId,
[
    new() { ApplicationId = applicationId, OwnerId = "alice", Title = "Welcome", CreatedAt = now.AddMinutes(-2) },
    new() { ApplicationId = applicationId, OwnerId = "alice", Title = "New invoice", CreatedAt = now.AddMinutes(-1) },
    new() { ApplicationId = applicationId, OwnerId = "bob", Title = "Report ready", IsRead = true, CreatedAt = now },
]);
Print("Saved", saved);

Console.WriteLine($"Unread of alice: {await repository.GetUnreadNotificationCountByOwnerAsync(applicationId, "alice")}");

// PageIndex counts from 1, so this asks for the first two notifications in the repository's order.
var page = await repository.GetAllAsync(applicationId, new NotificationQueryModel { PageIndex = 1, PageSize = 2 });
Print($"Page 1 of size 2, total {page?.TotalCount}", page?.Items);

// The saved notifications come back with their ids, which lets this look up the first one by id.
var found = await repository.FindAsync(applicationId, saved!.First().Id);
Print("Found by id", found == null ? [] : [found]);

Print("All, newest first", await repository.ListAllAsync(applicationId, new NotificationQueryModel()));

// The returned collection holds the notifications that were removed, so its count is how many of
// alice's went.
var deleted = await repository.DeleteManyAsync(applicationId, new NotificationQueryModel { OwnerId = "alice" });
Console.WriteLine($"Deleted alice's: {deleted.Count()}");

// Bob's notifications are never deleted, so the ones from this run and any earlier runs remain.
Print("Left", await repository.ListAllAsync(applicationId, new NotificationQueryModel()));
