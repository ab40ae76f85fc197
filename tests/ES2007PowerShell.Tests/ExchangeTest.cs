using System;
using System.IO;
using System.Linq;
using ES2007PowerShell;
using ExchangeStandIn;
using Xunit;

// The wrapper and the Exchange stand-in hold static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Base of the test classes. Its static constructor points Mono's event log at a folder of the tests' own
/// before any test makes the first call into the library.
/// </summary>
public abstract class ExchangeTest
{
	protected static readonly string Server = Environment.MachineName;
	protected static readonly string EventLogFolder = Path.Combine(Path.GetTempPath(), "ES2007PowerShell.Tests", Guid.NewGuid().ToString("N"));

	static ExchangeTest()
	{
		Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
	}

	protected static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

	protected static string NewGroup()
	{
		string name = Unique("SG");
		Assert.True(ES2007PowerShellWrapper.CreateStorageGroup(Server, name, false, null, null));
		return name;
	}

	protected static string NewMailboxDatabase(string group)
	{
		string name = Unique("MDB");
		Assert.True(ES2007PowerShellWrapper.CreateMailboxDatabase(Server, group, name, null, null));
		return name;
	}

	protected static StorageGroup StandInGroup(string group) => Organization.StorageGroups.SingleOrDefault(g => g.Name == group);

	protected static Database StandInDatabase(string group, string database) =>
		Organization.Databases.SingleOrDefault(d => d.StorageGroup.Name == group && d.Name == database);
}
