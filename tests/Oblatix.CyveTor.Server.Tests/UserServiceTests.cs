/*
 * Drives IUserService and IUserDatabase, both resolved from the shared ServerFactory, through
 * invitation, unlocking, password reset, locking, deletion, cleanup jobs, sign-in lookup and
 * permission rules. Users are written straight to the database with SaveAsync and read back with
 * FindAsync, which scans every stored user. Assertions therefore check the stored state, not just
 * the returned object. Teams, timelines, leaves and settings are seeded inside the tests that need
 * them, and user 1 serves as the acting admin.
 */
using System.Net;
using System.Text.Json;
using Oblatix.CyveTor.Server.Assignments;
using Oblatix.CyveTor.Server.CyveTorApi;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Tests;

public class UserServiceTests : IClassFixture<ServerFactory>
{
    private readonly ServerFactory _server;
    private readonly IUserService _users;
    private readonly IUserDatabase _database;

    public UserServiceTests(ServerFactory server)
    {
        _server = server;
        _users = server.Resolve<IUserService>();
        _database = server.Resolve<IUserDatabase>();
    }

    /// <summary>
    /// Returns the stored user, whose assigned UserId the tests use for seeding and lookups.
    /// </summary>
    private Task<ServerUser> SaveAsync(ServerUser user) => _database.SaveAsync(user, CancellationToken.None);

    /// <summary>
    /// Invites always use the "Invited" display name and, unless told otherwise, the same lock
    /// secret that the unlock test later supplies.
    /// </summary>
    private Task<ServerUser> InviteAsync(string username, string lockSecret = "lock-secret") =>
        _users.CreateUserAsync(new CyveTorUser(username, "Invited", lockSecret: lockSecret), CancellationToken.None);

    /// <summary>
    /// Returns null when no user has that id, which the deletion tests use to prove that a user was
    /// removed.
    /// </summary>
    private async Task<ServerUser?> FindAsync(int userId) =>
        (await _database.GetAllUsersAsync(CancellationToken.None)).SingleOrDefault(a => a.UserId == userId);

    /// <summary>
    /// The null-forgiving operator assumes that callers only reload users that still exist.
    /// </summary>
    private async Task<ServerUser> ReloadAsync(ServerUser user) => (await FindAsync(user.UserId))!;

    [Fact]
    public async Task SetPrimaryTeamRequest_SetsOnlyATeamOfTheUser_AndNullClearsIt()
    {
        // User 1 belongs only to Support, and Sales has no members.
        _server.WriteDataFile("teams", """[{"teamId": 1, "name": "Support", "members": [{"userId": 1}]}, {"teamId": 2, "name": "Sales", "members": []}]""");
        await _server.CreateUserAsync("teamless@example.com", "teamless-secret");
        var admin = _server.CreateAdminClient();
        async Task<JsonElement> PrimaryTeamAsync() => JsonDocument.Parse(await (await ServerFactory.PostRequestAsync(admin, "GetUserTeamsRequest", new { userId = 1 })).Content.ReadAsStringAsync()).RootElement.GetProperty("primaryTeamId");

        await ServerFactory.PostRequestAsync(admin, "SetPrimaryTeamRequest", new { userId = 1, teamId = 1 });
        Assert.Equal(1, (await PrimaryTeamAsync()).GetInt32());
        // Team 2 does not include user 1, so the stored primary team stays 1; the response status
        // is not checked, only the stored value.
        await ServerFactory.PostRequestAsync(admin, "SetPrimaryTeamRequest", new { userId = 1, teamId = 2 });
        Assert.Equal(1, (await PrimaryTeamAsync()).GetInt32());
        // A null teamId clears the primary team, which is read back as JSON null.
        await ServerFactory.PostRequestAsync(admin, "SetPrimaryTeamRequest", new { userId = 1, teamId = (int?)null });
        Assert.Equal(JsonValueKind.Null, (await PrimaryTeamAsync()).ValueKind);

        // A user created through the factory, unlike the admin, gets 403 when changing user 1's
        // primary team.
        var refused = await ServerFactory.PostRequestAsync(_server.CreateClient("teamless@example.com", "teamless-secret"), "SetPrimaryTeamRequest", new { userId = 1, teamId = 1 });
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
    }

    [Fact]
    public async Task Invite_StoresTheUserLocked_AndArchivedOverTheSeatCount()
    {
        // Both checks are false from the start, so the invite below is over the limit and is
        // expected to be stored archived.
        Assert.False(await _users.IsUserCountBelowLicenseLimitAsync());
        Assert.False(await _users.CanCreateUser());

        var user = await InviteAsync("Invited@Example.com");

        Assert.Equal(("invited@example.com", "lock-secret", true), (user.UserKey, TripleDesCipher.Decrypt(user.LockSecret!), user.Archived));
        // Record equality with the reloaded user checks that the returned object matches what was
        // stored.
        Assert.Equal(user, await ReloadAsync(user));
    }

    [Fact]
    public async Task Invite_RequiresLockSecretUsernameAndEmail()
    {
        await Assert.ThrowsAsync<ArgumentException>(() => InviteAsync("nolock@example.com", ""));
        await Assert.ThrowsAsync<ArgumentException>(() => InviteAsync(""));
        // An empty lock secret, an empty username and a username that is not an address each throw
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => InviteAsync("not an address"));
    }

    [Fact]
    public async Task Unlock_WithTheLockSecretSetsThePassword_AWrongOneLeavesItLocked()
    {
        var invited = await InviteAsync("unlock@example.com");
        // Every attempt carries the new password, token and cookie secret; only the lock secret
        // differs.
        CyveTorUser Unlocking(string secret) => new("unlock@example.com", password: "new-password", token: "token", cookieSecret: "cookie", lockSecret: secret);

        // A wrong lock secret returns null and leaves the stored lock secret in place.
        Assert.Null(await _users.UnlockUserAsync(Unlocking("wrong"), CancellationToken.None));
        Assert.NotNull((await ReloadAsync(invited)).LockSecret);

        var unlocked = await _users.UnlockUserAsync(Unlocking("lock-secret"), CancellationToken.None);

        // Success clears the lock secret, stores the password as a hash that PasswordHasher
        // verifies, and stores the token encrypted.
        Assert.Null(unlocked.LockSecret);
        Assert.True(_server.Resolve<PasswordHasher>().VerifyPassword(unlocked.Password!, "new-password"));
        Assert.Equal("token", TripleDesCipher.Decrypt(unlocked.Token!));
    }

    [Fact]
    public async Task ForgetThenReset_NeedsTheResetSecret()
    {
        // The saved user already has a password, so the test can tell whether a reset changed it;
        // the reset date passed in is the current time.
        var user = await SaveAsync(ServerUser.CreateNew("CyveTor", "reset@example.com", "reset@example.com", "Reset", password: "old-hash"));
        await _users.ForgetPasswordAsync(new CyveTorUser("reset@example.com", passwordResetSecret: "reset-secret") { PasswordResetDate = DateTime.Now }, CancellationToken.None);
        CyveTorUser Resetting(string secret) => new("reset@example.com", password: "new-password", token: "t", cookieSecret: "c", passwordResetSecret: secret);

        // A wrong reset secret returns null and leaves the stored password value unchanged.
        Assert.Null(await _users.ResetPasswordAsync(Resetting("wrong"), CancellationToken.None));
        Assert.Equal("old-hash", (await ReloadAsync(user)).Password);

        var reset = await _users.ResetPasswordAsync(Resetting("reset-secret"), CancellationToken.None);

        Assert.True(_server.Resolve<PasswordHasher>().VerifyPassword(reset!.Password!, "new-password"));
        // A successful reset hashes the new password and clears the reset secret.
        Assert.Null(reset.PasswordResetSecret);
    }

    [Fact]
    public async Task Lock_EndsSignIn()
    {
        await _server.CreateUserAsync("lockme@example.com", "lockme-secret");

        // Locking with a new lock secret makes the user's earlier password fail with 401.
        await _users.LockUserAsync(new CyveTorUser("lockme@example.com", lockSecret: "again"));

        var response = await ServerFactory.PostRequestAsync(_server.CreateClient("lockme@example.com", "lockme-secret"), "GetUserTeamsRequest", new { userId = 1 });
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task Delete_RemovesEveryReferenceAndThenTheUser()
    {
        var user = await SaveAsync(ServerUser.CreateNew("CyveTor", "leaving@example.com", "leaving@example.com", "Leaving"));
        var id = user.UserId;
        // Every kind of reference is seeded twice, once for the new user and once for user 1, so
        // the assertions can show that only the deleted user's entries go.
        _server.WriteDataFile("timelines", $$"""[{"timelineKey": "mine", "ownerId": {{id}}, "schemaName": "CyveTor/Tags"}, {"timelineKey": "other", "ownerId": 1, "schemaName": "CyveTor/Tags"}]""");
        _server.WriteDataFile("teams", $$"""[{"teamId": 1, "name": "Support", "members": [{"userId": 1}, {"userId": {{id}}}]}]""");
        _server.WriteDataFile("leaves", $$"""[{"userId": {{id}}}, {"userId": 1}]""");
        _server.WriteDataFile("annualLeaves", $$"""[{"id": 7, "userId": {{id}}}, {"id": 8, "userId": 1}]""");
        Directory.CreateDirectory(Path.Combine(_server.DataDirectory, "screenshots", id.ToString()));
        var settings = _server.Resolve<GlobalAppSettings>();
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync(CancellationToken.None))
        {
            updater.SetWorkTimeCustomWorkTime([new CustomWorkTime(id), new CustomWorkTime(1)]);
            // The assignment is for the new user only, so after deletion the assignment list must
            // be empty.
            updater.SetProductivityAndCategoryAssignments([new Assignment(new AssignmentKey(new Assignee(AssigneeType.User, id),
                new AssignmentGroup(AssignmentGroupType.Application, "a.exe")), new AssignmentValue(ProductivityType.Productive, null))]);
            await updater.CommitAsync(CancellationToken.None);
        }
        // The language setting sits in a User scope keyed by the id as text, the same scope the
        // final settings assertion reads.
        using (var updater = await settings.GetUpdaterAsync([new SettingsScope("User", id.ToString())], null, CancellationToken.None))
        {
            updater.Update("language", "de");
            await updater.CommitAsync(CancellationToken.None);
        }

        // DeleteAsync must clear timelines, team membership, leaves, annual leaves, the
        // screenshots folder, work time, assignments and user settings, and then remove the user
        // record.
        await _users.DeleteAsync(id, CancellationToken.None);

        Assert.Equal(["other"], (await _server.Resolve<ITimelineService>().GetTimelinesAsync(CancellationToken.None)).Select(a => a.TimelineKey));
        Assert.Equal([1], (await _server.Resolve<TeamDatabase>().GetAllAsync(CancellationToken.None)).Single().Members.Select(a => a.UserId));
        // These checks search the raw JSON text of the leave files.
        Assert.DoesNotContain($"\"userId\": {id}", File.ReadAllText(Path.Combine(_server.DataDirectory, "leaves.json")));
        Assert.DoesNotContain("\"id\": 7", File.ReadAllText(Path.Combine(_server.DataDirectory, "annualLeaves.json")));
        Assert.False(Directory.Exists(Path.Combine(_server.DataDirectory, "screenshots", id.ToString())));
        Assert.Equal([1], settings.GetSnapshot().GetWorkTimeCustomWorkTime().Select(a => a.UserId));
        Assert.Empty(settings.GetSnapshot().GetProductivityAndCategoryAssignments());
        Assert.Null(settings.GetSnapshot([new SettingsScope("User", id.ToString())]).Get<string>("language"));
        Assert.Null(await FindAsync(id));
    }

    [Fact]
    public async Task UsersMarkedAsDeleted_AreRemovedWithTheirReferences_DeleteUserOnlyDeactivates()
    {
        // Delete() only marks the record; RemoveAllDeletedUserReferences removes marked users
        // entirely, while DeleteUserAsync on an unmarked user keeps it stored but disabled.
        var marked = await SaveAsync(ServerUser.CreateNew("CyveTor", "marked@example.com", "marked@example.com", "").Delete());
        var kept = await SaveAsync(ServerUser.CreateNew("CyveTor", "kept@example.com", "kept@example.com", ""));

        await _users.RemoveAllDeletedUserReferences();
        await _users.DeleteUserAsync(kept, CancellationToken.None);

        Assert.Null(await FindAsync(marked.UserId));
        Assert.True((await ReloadAsync(kept)).Disabled);
    }

    [Fact]
    public async Task DuplicateUsernames_AreRenamedInOrder()
    {
        var first = await SaveAsync(ServerUser.CreateNew("Windows", "S-1", "dup@example.com", ""));
        var second = await SaveAsync(ServerUser.CreateNew("Windows", "S-2", "DUP@example.com", ""));
        // Usernames are compared without regard to case, so all three clash, including the one
        // already marked deleted.
        var third = await SaveAsync(ServerUser.CreateNew("CyveTor", "dup@example.com", "dup@example.com", "").Delete());

        await _users.RenameDuplicateUsernamesAsync(CancellationToken.None);

        // The first user keeps its name, the second gets "_old", and the third gets "_old1", so
        // later renames count up in save order.
        Assert.Equal(["dup@example.com", "DUP@example.com_old", "dup@example.com_old1"],
            new[] { first, second, third }.Select(a => ReloadAsync(a).Result.Username));
    }

    [Fact]
    public async Task ExpiredPasswordResets_AreRemoved_NewerOnesKept()
    {
        // One reset is 25 hours old and the other 23 hours old, so the cutoff lies between the
        // two.
        var expired = await SaveAsync(ServerUser.CreateNew("CyveTor", "expired@example.com", "expired@example.com", "").ForgetPassword("s", DateTime.Now.AddHours(-25)));
        var recent = await SaveAsync(ServerUser.CreateNew("CyveTor", "recent@example.com", "recent@example.com", "").ForgetPassword("s", DateTime.Now.AddHours(-23)));

        await _users.RemoveAllExpiredPasswordResetsAsync(CancellationToken.None);

        Assert.Null((await ReloadAsync(expired)).PasswordResetSecret);
        Assert.Equal("s", (await ReloadAsync(recent)).PasswordResetSecret);
    }

    [Fact]
    public async Task SignInSources_AreFoundOrCreated_ButCyveTorUsersAreNeverCreated()
    {
        var windows = new WindowsUser("S-1-5-21-7", @"DOM\ann");

        // On first lookup a Windows user is created and UserWasChanged is set; later lookups by
        // list or through GetAsync return the same record.
        var created = await _users.GetOrCreateUserAsync(windows, CancellationToken.None);
        var found = await _users.GetOrCreateUsersAsync([windows]);

        Assert.True(created.UserWasChanged);
        Assert.Equal(created.ServerUser, Assert.Single(found));
        Assert.Equal(created.ServerUser, await _users.GetAsync(windows, CancellationToken.None));
        // A CyveTor user that does not exist is never created and throws UserNotFoundException
        // instead.
        await Assert.ThrowsAsync<UserNotFoundException>(() => _users.GetOrCreateUserAsync(new CyveTorUser("ghost@example.com"), CancellationToken.None));
    }

    [Fact]
    public async Task AccountChanges_EmailMailErrorAndDeactivation()
    {
        var invited = await InviteAsync("mail@example.com");
        // The mail error is set before the address change, so the assertion also shows that
        // changing the address keeps it.
        await _users.SetMailErrorAsync(invited.UserId, "mailbox full", CancellationToken.None);
        await _users.ChangeUserEmailAsync(invited.UserId, "Moved@example.com", CancellationToken.None);
        var changed = await ReloadAsync(invited);

        var deactivated = await _users.DeactivateAsync(changed, CancellationToken.None);

        // The username keeps its case, while the key is its lower-cased form.
        Assert.Equal(("Moved@example.com", "moved@example.com", "mailbox full"), (changed.Username, changed.UserKey, changed.MailError));
        Assert.True((await ReloadAsync(deactivated)).Disabled);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _users.SetMailErrorAsync(1, "x", CancellationToken.None));
    }

    [Fact]
    public async Task AllowedOperations_FollowSelfSignInTypeArchiveAndDeletion()
    {
        // These users are never saved and get fixed ids: 50 is an archived CyveTor user, 51 a
        // Windows user, and 52 a deleted copy of 50.
        var other = ServerUser.CreateNew("CyveTor", "o", "o", "") with { UserId = 50, Archived = true };
        var windows = ServerUser.CreateNew("Windows", "S", "w", "") with { UserId = 51 };

        var operations = await _users.GetAllowedOperationsAsync([other, windows, other.Delete() with { UserId = 52 }], 1);
        var own = await _users.GetAllowedOperationsAsync((await FindAsync(1))!, 1);

        // The result is keyed by user id, and each list follows a fixed operation order.
        Assert.Equal([ServerUserOperation.SetPrimaryTeam, ServerUserOperation.ChangeEmail, ServerUserOperation.Lock, ServerUserOperation.Deactivate, ServerUserOperation.Delete], operations[50]);
        // Windows users lose ChangeEmail and Lock, deleted users allow nothing, and user 1 acting
        // on itself gets only SetPrimaryTeam and ChangeEmail.
        Assert.Equal([ServerUserOperation.SetPrimaryTeam, ServerUserOperation.Deactivate, ServerUserOperation.Delete], operations[51]);
        Assert.Empty(operations[52]);
        Assert.Equal([ServerUserOperation.SetPrimaryTeam, ServerUserOperation.ChangeEmail], own);
        // The single-operation check follows the same rules, so Lock is refused for a Windows
        // user.
        Assert.False(await _users.CheckAllowedOperationsAsync(windows, 1, ServerUserOperation.Lock));
    }
}
