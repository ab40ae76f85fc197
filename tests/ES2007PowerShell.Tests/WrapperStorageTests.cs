using System;
using System.IO;
using System.Linq;
using ExchangeStandIn;
using Xunit;
using static ES2007PowerShell.ES2007PowerShellWrapper;

/// <summary>
/// Storage groups and databases through ES2007PowerShellWrapper.
/// </summary>
public class WrapperStorageTests : ExchangeTest
{
	[Fact]
	public void MountDatabase_ByNamesOrGuid_ReachesTheStateThatIsMountedReports()
	{
		string group = NewGroup();
		string database = NewMailboxDatabase(group);
		Assert.True(MountDatabase(group, database, true));
		Assert.True(IsMounted(group, database));
		Guid id = StandInDatabase(group, database).DatabaseGuid;
		// The GUID overloads reach the same database that the names did.
		Assert.True(MountDatabase(id, false));
		Assert.False(IsMounted(id));
		Assert.False(StandInDatabase(group, database).IsMounted);

		// A public folder database is found when no mailbox database matches.
		string publicFolders = Unique("PF");
		Assert.True(CreatePublicFolderDatabase(Server, group, publicFolders));
		Assert.True(MountDatabase(group, publicFolders, true));
		Assert.True(StandInDatabase(group, publicFolders).IsMounted);

		// An unknown database reports not mounted rather than throwing.
		Assert.False(IsMounted(group, "NoSuchDatabase"));
	}

	[Fact]
	public void CreateStorageGroup_TakesTheGivenPathsAndDefaultsTheOthers()
	{
		string both = Unique("SG"), neither = Unique("SG"), systemOnly = Unique("SG");
		Assert.True(CreateStorageGroup(Server, both, true, @"L:\Logs", @"S:\System"));
		// An empty log path and a null system path both count as not given, so both default to the
		// server's DataPath joined with the group name, as checked below.
		Assert.True(CreateStorageGroup(Server, neither, false, "", null));
		Assert.True(CreateStorageGroup(Server, systemOnly, false, null, @"S:\Only"));

		StorageGroup group = StandInGroup(both);
		// CircularLogEnabled follows the third argument: true here and false for the other two
		// groups.
		Assert.Equal((@"L:\Logs", @"S:\System", true), (group.LogFolderPath, group.SystemFolderPath, group.CircularLogEnabled));
		string dataPath = Organization.Servers.Single().DataPath;
		group = StandInGroup(neither);
		Assert.Equal((Path.Combine(dataPath, neither), Path.Combine(dataPath, neither), false), (group.LogFolderPath, group.SystemFolderPath, group.CircularLogEnabled));
		group = StandInGroup(systemOnly);
		Assert.Equal((Path.Combine(dataPath, systemOnly), @"S:\Only"), (group.LogFolderPath, group.SystemFolderPath));
	}

	[Fact]
	public void MoveStorageGroupPath_SetsOnlyThePathsGiven()
	{
		string name = NewGroup();
		Assert.True(MoveStorageGroupPath(Server, name, @"L:\Moved", @"S:\Moved"));
		Assert.Equal((@"L:\Moved", @"S:\Moved"), (StandInGroup(name).LogFolderPath, StandInGroup(name).SystemFolderPath));
		// A null log path leaves the earlier moved log path in place while the system path
		// changes.
		Assert.True(MoveStorageGroupPath(Server, name, null, @"S:\Again"));
		Assert.Equal((@"L:\Moved", @"S:\Again"), (StandInGroup(name).LogFolderPath, StandInGroup(name).SystemFolderPath));
	}

	[Fact]
	public void MoveDatabaseEdbPath_MovesADismountedDatabaseOnly()
	{
		string group = NewGroup();
		string database = NewMailboxDatabase(group);
		// The default EDB path is kept so that the refused move can be shown to leave it
		// unchanged.
		string before = StandInDatabase(group, database).EdbFilePath;
		MountDatabase(group, database, true);
		// A mounted database can't be moved, and the wrapper reports that as false.
		Assert.False(MoveDatabaseEdbPath(group, database, @"E:\Mounted.edb"));
		Assert.Equal(before, StandInDatabase(group, database).EdbFilePath);

		MountDatabase(group, database, false);
		Assert.True(MoveDatabaseEdbPath(group, database, @"E:\Moved.edb"));
		Assert.Equal(@"E:\Moved.edb", StandInDatabase(group, database).EdbFilePath);
	}

	[Fact]
	public void CreateMailboxDatabase_PassesTheOptionalSettingsGiven_AndCreatePublicFolderDatabase()
	{
		string group = NewGroup();
		string publicFolders = Unique("PF"), both = Unique("MDB"), neither = Unique("MDB"), publicOnly = Unique("MDB");
		Assert.True(CreatePublicFolderDatabase(Server, group, publicFolders));
		// IsType checks the exact type, so this call made a PublicFolderDatabase and not a mailbox
		// database.
		Assert.IsType<PublicFolderDatabase>(StandInDatabase(group, publicFolders));
		Assert.True(CreateMailboxDatabase(Server, group, both, @"\Default Offline Address Book", publicFolders));
		// Null and empty settings both count as not given and read back as null; publicOnly below
		// mixes the two cases.
		Assert.True(CreateMailboxDatabase(Server, group, neither, null, ""));
		Assert.True(CreateMailboxDatabase(Server, group, publicOnly, "", publicFolders));

		MailboxDatabase database = (MailboxDatabase)StandInDatabase(group, both);
		Assert.Equal((@"\Default Offline Address Book", publicFolders), (database.OfflineAddressBook, database.DefaultPublicFolderDatabase));
		database = (MailboxDatabase)StandInDatabase(group, neither);
		Assert.Equal((null, null), (database.OfflineAddressBook, database.DefaultPublicFolderDatabase));
		database = (MailboxDatabase)StandInDatabase(group, publicOnly);
		Assert.Equal((null, publicFolders), (database.OfflineAddressBook, database.DefaultPublicFolderDatabase));
	}

	[Fact]
	public void RemoveDatabase_RemovesAMailboxOrPublicFolderDatabase_FalseWhenNeitherMatches()
	{
		string group = NewGroup();
		string mailboxes = NewMailboxDatabase(group), publicFolders = Unique("PF");
		CreatePublicFolderDatabase(Server, group, publicFolders);
		Assert.True(RemoveDatabase(Server, group, mailboxes));
		Assert.True(RemoveDatabase(Server, group, publicFolders));
		Assert.Null(StandInDatabase(group, mailboxes));
		Assert.Null(StandInDatabase(group, publicFolders));
		// A second removal of the same name matches neither kind and gives false.
		Assert.False(RemoveDatabase(Server, group, mailboxes));
	}

	[Fact]
	public void SetDatabaseCanBeOverwrittenByRestore_SetsAndClearsAllowFileRestore()
	{
		string group = NewGroup();
		string database = NewMailboxDatabase(group);
		SetDatabaseCanBeOverwrittenByRestore(group, database, true);
		Assert.True(StandInDatabase(group, database).AllowFileRestore);
		SetDatabaseCanBeOverwrittenByRestore(group, database, false);
		Assert.False(StandInDatabase(group, database).AllowFileRestore);
	}

	[Fact]
	public void FindDatabases_ByGroupByPathAndTheFirstPublicFolderDatabase()
	{
		string group = NewGroup();
		string mailboxes = NewMailboxDatabase(group), publicFolders = Unique("PF");
		CreatePublicFolderDatabase(Server, group, publicFolders);
		// The group is named with its server prefix, and the names are expected in creation order,
		// with the mailbox database first.
		Assert.Equal(new[] { mailboxes, publicFolders }, GetStorageGroupDatabases(Server + "\\" + group));
		Assert.Empty(GetStorageGroupDatabases(NewGroup()));

		// GetDbGuid is given group\database without the server.
		Assert.Equal(StandInDatabase(group, mailboxes).DatabaseGuid, GetDbGuid(group + "\\" + mailboxes));
		Assert.Equal(StandInDatabase(group, publicFolders).DatabaseGuid, GetDbGuid(group + "\\" + publicFolders));
		Assert.Equal(Guid.Empty, GetDbGuid(group + "\\NoSuchDatabase"));

		// The expected database is the first public folder database in the whole shared
		// Organization, which may belong to another test's group.
		Database first = Organization.Databases.OfType<PublicFolderDatabase>().First();
		Assert.Equal(first.Name, GetPublicFolderDatabase());
		Assert.Equal(first.DatabaseGuid, GetPublicFolderDb());
	}

	[Fact]
	public void RemoveStorageGroup_ByNameOrByServerAndName()
	{
		string byName = NewGroup(), byFullName = NewGroup();
		RemoveStorageGroup(Server, byName);
		// The server argument matches nothing, yet the group is still found because the identity
		// already holds the server's name.
		RemoveStorageGroup("IgnoredServer", Server + "\\" + byFullName);
		Assert.Null(StandInGroup(byName));
		Assert.Null(StandInGroup(byFullName));
	}
}
