using System;
using System.Diagnostics;
using System.Linq;
using ES2007PowerShell;
using Xunit;

/// <summary>
/// The native agent's entry points, with pointers as the agent passes them.
/// </summary>
public unsafe class Module1Tests : ExchangeTest
{
	/// <summary>
	/// Reads the local machine's Application log; under Mono that is the folder ExchangeTest names,
	/// which is fresh for each run.
	/// </summary>
	static string[] EventLogMessages() =>
		new EventLog("Application", ".").Entries.Cast<EventLogEntry>().Select(entry => entry.Message).ToArray();

	[Fact]
	public void MountDatabase_ByGuidPointerOrNamePointers_ReachesTheState()
	{
		string group = NewGroup();
		string database = NewMailboxDatabase(group);
		fixed (char* groupName = group, databaseName = database)
		{
			Assert.True(Module1.MountDatabase2(groupName, databaseName, true));
		}
		Assert.True(StandInDatabase(group, database).IsMounted);
		Guid id = StandInDatabase(group, database).DatabaseGuid;
		// A System.Guid's bytes are laid out as an int, two shorts and eight bytes, the same as
		// _GUID, so the pointer cast passes this database's GUID unchanged.
		Assert.True(Module1.MountDatabase((_GUID*)&id, false));
		Assert.False(StandInDatabase(group, database).IsMounted);
	}

	[Fact]
	public void SetDatabaseCanBeOverwrittenByRestore_ByNamePointers()
	{
		string group = NewGroup();
		string database = NewMailboxDatabase(group);
		fixed (char* groupName = group, databaseName = database)
		{
			Module1.SetDatabaseCanBeOverwrittenByRestore(groupName, databaseName, true);
			Assert.True(StandInDatabase(group, database).AllowFileRestore);
			Module1.SetDatabaseCanBeOverwrittenByRestore(groupName, databaseName, false);
		}
		Assert.False(StandInDatabase(group, database).AllowFileRestore);
	}

	[Fact]
	public void EachEntryPoint_LogsItsFailureToTheEventLogAndRethrowsIt()
	{
		string group = NewGroup();
		Action[] entryPoints =
		{
			() => { fixed (char* groupName = group, databaseName = "NoSuchDatabase") Module1.MountDatabase2(groupName, databaseName, true); },
			() => { fixed (char* groupName = group, databaseName = "NoSuchDatabase") Module1.SetDatabaseCanBeOverwrittenByRestore(groupName, databaseName, true); },
			() => { Guid unknown = Guid.NewGuid(); Module1.MountDatabase((_GUID*)&unknown, true); },
		};
		foreach (Action entryPoint in entryPoints)
		{
			Exception failure = Assert.ThrowsAny<Exception>(entryPoint);
			// Each failure's message must appear inside some logged message, which ties the log
			// entry to the rethrown exception.
			Assert.Contains(EventLogMessages(), message => message.Contains(failure.Message));
		}
		Assert.Contains("Successfully loaded Microsoft.Exchange.Management.PowerShell.Admin.", EventLogMessages());
	}

	[Fact]
	public void CleanupES2007PowerShell_ClosesTheRunspace_AndLaterCallsOpenANewOne()
	{
		// The wrapper's static state is per AppDomain: clean up in one of its own, so that the other tests
		// keep their open runspace.
		AppDomain domain = AppDomain.CreateDomain("Cleanup", null, AppDomain.CurrentDomain.SetupInformation);
		try
		{
			CleanupInOwnDomain cleanup = (CleanupInOwnDomain)domain.CreateInstanceAndUnwrap(
				typeof(CleanupInOwnDomain).Assembly.FullName, typeof(CleanupInOwnDomain).FullName);
			// The proxy runs the call inside the new domain, against that domain's own copy of the
			// wrapper's statics.
			Assert.True(cleanup.CallWorksAfterCleanup());
		}
		finally
		{
			AppDomain.Unload(domain);
		}
		Assert.Contains("Exchange Runspace closed.", EventLogMessages());
		// This domain's wrapper still answers after the other domain has cleaned up its own.
		Assert.Equal(Guid.Empty, ES2007PowerShellWrapper.GetDbGuid("NoSuchDatabase"));
	}
}

public class CleanupInOwnDomain : MarshalByRefObject
{
	public bool CallWorksAfterCleanup()
	{
		// A call before the cleanup means the cleanup runs after the wrapper has been used in this
		// domain.
		ES2007PowerShellWrapper.GetDbGuid("NoSuchDatabase");
		Module1.CleanupES2007PowerShell();
		return ES2007PowerShellWrapper.GetDbGuid("NoSuchDatabase") == Guid.Empty;
	}
}
