/*
 * Checks ProVersionServices against the in-process telemetry API from TelemetryStandIn, which
 * records each request it gets under a name such as "licences" or "events". Each test opens a
 * fresh TestDatabase and sets MySettings as needed. The first two tests compare the recorded
 * licence requests with what was stored. The third counts Gamez rows up to the free limit, then
 * polls the recorded events for the lock report.
 */
using myCollections.BL.Services;
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Tests.Data;
using myCollections.Utils.Enums;

namespace myCollections.Tests.Services;

/// <summary>The licence check against the stand-in, which refuses every key, and the free edition's 100-item limit.</summary>
[Collection("Database")]
public class ProVersionServicesTests
{
    [Fact]
    public async Task Stored_email_and_key_are_checked_online_and_stay_free()
    {
        using var db = await TestDatabase.CreateAsync();
        // A new Guid makes the address unique, so the Contains check below matches this test's
        // request and not one recorded earlier by another test in the same run.
        var email = Guid.NewGuid() + "@example.org";
        MySettings.Email = email;
        MySettings.RegKey = "ABCD-1234";

        var result = await ProVersionServices.IsProVersion();

        Assert.Equal(ProVersionStatus.Free, result.Status);
        // The request is recorded even though the status stays Free, which shows the key was sent
        // for checking.
        Assert.Contains(await TelemetryStandIn.Received("licences"), item => (string)item!["Email"]! == email);
        // The refused check leaves the stored email as it was.
        Assert.Equal(email, MySettings.Email);
    }

    [Fact]
    public async Task Without_email_or_key_nothing_is_asked()
    {
        using var db = await TestDatabase.CreateAsync();
        // The recorded list spans every test in the run, so only the change in its count is
        // compared.
        var before = (await TelemetryStandIn.Received("licences")).Count;

        Assert.Equal(ProVersionStatus.Free, (await ProVersionServices.IsProVersion()).Status);
        MySettings.Email = "someone@example.org";
        // An email with no RegKey still sends nothing.
        Assert.Equal(ProVersionStatus.Free, (await ProVersionServices.IsProVersion()).Status);

        Assert.Equal(before, (await TelemetryStandIn.Received("licences")).Count);
    }

    [Fact]
    public async Task Free_edition_locks_a_type_at_100_items_and_reports_it()
    {
        using var db = await TestDatabase.CreateAsync();
        TelemetryStandIn.SetIp();
        var media = db.AddMedia("Shelf");
        for (var i = 0; i < 99; i++)
            db.Execute("INSERT INTO Gamez (Id, Title, Media_Id) VALUES (@id, 'Game', @media)", ("@id", Guid.NewGuid().ToString()), ("@media", media));

        Assert.False(await ProVersionServices.DoILockWithoutPoupUp(EntityType.Games));
        db.Execute("INSERT INTO Gamez (Id, Title, Media_Id) VALUES (@id, 'Game', @media)", ("@id", Guid.NewGuid().ToString()), ("@media", media));
        Assert.True(await ProVersionServices.DoILockWithoutPoupUp(EntityType.Games));
        // Other types keep their own count.
        Assert.False(await ProVersionServices.DoILockWithoutPoupUp(EntityType.Books));

        // Polls up to 100 times at 50 ms, about five seconds, and stops as soon as the "GetLocked
        // : Games : 100" event is recorded, so a report that arrives after the lock call returns
        // is still found.
        for (var i = 0; i < 100 && !(await TelemetryStandIn.Received("events")).Any(item => (string)item!["Usage"]! == "GetLocked : Games : 100"); i++)
            await Task.Delay(50);
        Assert.Contains(await TelemetryStandIn.Received("events"), item => (string)item!["Usage"]! == "GetLocked : Games : 100");
    }
}
