using System;
using ES2007PowerShell;

/// <summary>
/// Plays the native backup agent's part: creates a storage group and a mailbox database on this machine's
/// server, then calls Module1's entry points with pointers, as the agent does.
/// Usage: Example [storage group] [database]
/// </summary>
internal static unsafe class Program
{
	private static void Main(string[] args)
	{
		string server = Environment.MachineName;
		string group = args.Length > 0 ? args[0] : "First Storage Group";
		string database = args.Length > 1 ? args[1] : "Mailbox Database";

		Console.WriteLine("CreateStorageGroup {0}\\{1}: {2}", server, group,
			ES2007PowerShellWrapper.CreateStorageGroup(server, group, false, null, null));
		Console.WriteLine("CreateMailboxDatabase {0}\\{1}: {2}", group, database,
			ES2007PowerShellWrapper.CreateMailboxDatabase(server, group, database, null, null));
		fixed (char* groupName = group, databaseName = database)
		{
			Console.WriteLine("MountDatabase2 (mount): {0}", Module1.MountDatabase2(groupName, databaseName, true));
			Module1.SetDatabaseCanBeOverwrittenByRestore(groupName, databaseName, true);
			Console.WriteLine("SetDatabaseCanBeOverwrittenByRestore: done");
		}
		Guid id = ES2007PowerShellWrapper.GetDbGuid(group + "\\" + database);
		Console.WriteLine("GetDbGuid: {0}", id);
		Console.WriteLine("MountDatabase by GUID (dismount): {0}", Module1.MountDatabase((_GUID*)&id, false));
		Module1.CleanupES2007PowerShell();
		Console.WriteLine("CleanupES2007PowerShell: done");
	}
}
