using System;
using System.Linq;
using ExchangeStandIn;
using Xunit;
using static ES2007PowerShell.ES2007PowerShellWrapper;

/// <summary>
/// Mailboxes, backup time, server, address book and the recovery storage group.
/// </summary>
public class WrapperMailboxTests : ExchangeTest
{
	[Fact]
	public void CreateMailbox_IsListedInItsDatabase_WithEveryFolderName()
	{
		string group = NewGroup();
		string database = NewMailboxDatabase(group);
		Guid user = Guid.NewGuid();
		string mailbox = CreateMailbox(user, group, database);
		// The returned mailbox name is the user GUID in its default string form.
		Assert.Equal(user.ToString(), mailbox);
		Assert.Equal(new[] { mailbox }, GetMailboxes(StandInDatabase(group, database).DatabaseGuid));
		Assert.Equal(new[] { "Inbox", "Outbox", "Sent Items", "Deleted Items", "Drafts", "Calendar", "Contacts" }, GetMailboxFolderStatistics(mailbox));
	}

	[Fact]
	public void GetDatabaseLastFullBackupTime_GivesTheRecordedBackupAsAFileTime_ZeroWhenNoDatabaseMatches()
	{
		string group = NewGroup();
		string database = NewMailboxDatabase(group), publicFolders = Unique("PF");
		CreatePublicFolderDatabase(Server, group, publicFolders);
		// ToFileTime converts this local time to UTC, so the wrapper must give the same UTC-based
		// file time for the recorded backup.
		DateTime backup = new DateTime(2026, 12, 1, 3, 30, 0, DateTimeKind.Local);
		StandInDatabase(group, database).DatabaseLastFullBackup = backup;
		StandInDatabase(group, publicFolders).DatabaseLastFullBackup = backup.AddDays(1);
		Assert.Equal(backup.ToFileTime(), GetDatabaseLastFullBackupTime(group, database));
		Assert.Equal(backup.AddDays(1).ToFileTime(), GetDatabaseLastFullBackupTime(group, publicFolders));
		// An unknown database gives 0 rather than throwing.
		Assert.Equal(0, GetDatabaseLastFullBackupTime(group, "NoSuchDatabase"));
	}

	[Fact]
	public void ServerDataPathAndGuid_EmptyForAnUnknownServer()
	{
		ExchangeServer server = Organization.Servers.Single();
		Assert.Equal(server.DataPath, GetMailboxDataPath(Server));
		Assert.Equal(server.Guid, GetServerGuid(Server));
		Assert.Equal("", GetMailboxDataPath("NoSuchServer"));
		Assert.Equal(Guid.Empty, GetServerGuid("NoSuchServer"));
	}

	[Fact]
	public void UpdateOAB_UpdatesTheDefaultOfflineAddressBook()
	{
		DateTime before = DateTime.Now;
		UpdateOAB();
		// Using >= before allows for the clock not moving between the two reads.
		Assert.True(Organization.AddressLists.Single(list => list.Name == @"\Default Offline Address Book").LastUpdated >= before);
	}

	[Fact]
	public void RecoveryStorageGroup_CreateAddListAndRemove()
	{
		string group = NewGroup();
		string first = NewMailboxDatabase(group), second = NewMailboxDatabase(group), recovery = Unique("RSG");
		Assert.Equal("", GetRecoveryStorageGroupName(Server));
		// With no recovery group on the server, adding a database to one gives false.
		Assert.False(AddMailboxDatabaseToRecoveryStorageGroup(Server, group, first));

		Assert.True(CreateRecoveryStorageGroup(Server, recovery));
		// A second recovery group on the same server is refused with false while the first one
		// exists.
		Assert.False(CreateRecoveryStorageGroup(Server, Unique("RSG")));
		Assert.Equal(recovery, GetRecoveryStorageGroupName(Server));
		Assert.True(AddMailboxDatabaseToRecoveryStorageGroup(Server, group, first));
		Assert.True(AddMailboxDatabaseToRecoveryStorageGroup(Server, group, second));
		// The database added to the recovery group keeps its name and is marked as overwritable by
		// restore.
		Assert.True(StandInDatabase(recovery, first).AllowFileRestore);
		Assert.Equal(new[] { first, second }, GetRecoveryStorageGroupDatabases(Server));

		RemoveMailboxDatabaseFromRecoveryStorageGroup(Server, first);
		Assert.Equal(new[] { second }, GetRecoveryStorageGroupDatabases(Server));
		// Removing it from the recovery group leaves the source database in its own group.
		Assert.NotNull(StandInDatabase(group, first));

		// A mounted recovery database does not stop RemoveRecoveryStorageGroup, which also leaves
		// the source database in place.
		MountDatabase(recovery, second, true);
		RemoveRecoveryStorageGroup(Server);
		Assert.Null(StandInGroup(recovery));
		Assert.Equal("", GetRecoveryStorageGroupName(Server));
		Assert.NotNull(StandInDatabase(group, second));
	}
}
