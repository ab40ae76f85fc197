// A plain stand-in for Exchange Server 2007's snap-in "Microsoft.Exchange.Management.PowerShell.Admin", which
// drives a server that can't be had here: one organization in memory, shared by every runspace of the process,
// and the cmdlets that src/ runs, doing their work on it. The model is public, so that a test can read what a
// job changed and do what only an outside actor does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;

namespace ExchangeStandIn
{
	public class ExchangeServer
	{
		public string Name { get; set; }
		public string DataPath { get; set; }
		public Guid Guid { get; } = Guid.NewGuid();
		public string Identity => Name;
	}

	public class StorageGroup
	{
		public Guid Guid { get; } = Guid.NewGuid();
		public string Name { get; set; }
		public ExchangeServer Server { get; set; }
		public bool Recovery { get; set; }
		public bool CircularLogEnabled { get; set; }
		public string LogFolderPath { get; set; }
		public string SystemFolderPath { get; set; }
		public string Identity => Server.Identity + "\\" + Name;
	}

	public abstract class Database
	{
		public string Name { get; set; }
		public StorageGroup StorageGroup { get; set; }
		public Guid DatabaseGuid { get; } = Guid.NewGuid();
		public bool IsMounted { get; set; }
		public bool AllowFileRestore { get; set; }
		public string EdbFilePath { get; set; }
		/// <summary>
		/// Null until a backup program records a full backup.
		/// </summary>
		public DateTime? DatabaseLastFullBackup { get; set; }
		public string Identity => StorageGroup.Identity + "\\" + Name;
	}

	public class MailboxDatabase : Database
	{
		public string OfflineAddressBook { get; set; }
		public string DefaultPublicFolderDatabase { get; set; }
	}

	public class PublicFolderDatabase : Database
	{
	}

	public class Mailbox
	{
		/// <summary>
		/// The user identity that Enable-Mailbox was given.
		/// </summary>
		public string Name { get; set; }
		public MailboxDatabase Database { get; set; }
		/// <summary>
		/// Every mailbox gets these seven fixed folder names, and Get-MailboxFolderStatistics
		/// writes objects that carry only a Name, unlike Exchange, whose folder statistics also
		/// carry item counts, sizes and other properties.
		/// </summary>
		public List<string> Folders { get; } = new List<string> { "Inbox", "Outbox", "Sent Items", "Deleted Items", "Drafts", "Calendar", "Contacts" };
		public override string ToString() => Name;
	}

	public class AddressList
	{
		public string Name { get; set; }
		public DateTime? LastUpdated { get; set; }
	}

	/// <summary>
	/// The organization, shared by every runspace of the process.
	/// </summary>
	public static class Organization
	{
		public static readonly List<ExchangeServer> Servers = new List<ExchangeServer>
		{
			new ExchangeServer { Name = Environment.MachineName, DataPath = Path.Combine(Path.GetTempPath(), "ExchangeServer") },
		};
		public static readonly List<StorageGroup> StorageGroups = new List<StorageGroup>();
		public static readonly List<Database> Databases = new List<Database>();
		public static readonly List<Mailbox> Mailboxes = new List<Mailbox>();
		public static readonly List<AddressList> AddressLists = new List<AddressList> { new AddressList { Name = @"\Default Offline Address Book" } };
	}

	internal class AdminSnapIn : PSSnapIn
	{
		public override string Name => "Microsoft.Exchange.Management.PowerShell.Admin";

		internal override IDictionary<string, CmdletBody> Cmdlets => AdminCmdlets.All;
	}

	/// <summary>
	/// Get- cmdlets write what matches, and nothing when nothing does; the others throw when the identity
	/// matches nothing or the action is refused.
	/// </summary>
	internal static class AdminCmdlets
	{
		static readonly object[] None = new object[0];

		internal static readonly IDictionary<string, CmdletBody> All = new Dictionary<string, CmdletBody>(StringComparer.OrdinalIgnoreCase)
		{
			["Get-ExchangeServer"] = p => Servers(p.Text("Identity")),
			["New-StorageGroup"] = p =>
			{
				ExchangeServer server = Single(Servers(p.Text("Server")), p.Text("Server"));
				string name = p.Text("Name");
				if (Organization.StorageGroups.Any(other => other.Server == server && Same(other.Name, name)))
				{
					throw new InvalidOperationException("The server " + server.Name + " already has a storage group named " + name + ".");
				}
				// Nothing here stops a second recovery storage group on the same server, unlike
				// Exchange 2007, which allows one recovery storage group per server.
				StorageGroup group = new StorageGroup
				{
					Name = name,
					Server = server,
					Recovery = p.Flag("Recovery"),
					CircularLogEnabled = p.Flag("CircularLogEnabled"),
					LogFolderPath = p.Text("LogFolderPath") ?? Path.Combine(server.DataPath, name),
					SystemFolderPath = p.Text("SystemFolderPath") ?? Path.Combine(server.DataPath, name),
				};
				Organization.StorageGroups.Add(group);
				return new[] { group };
			},
			["Get-StorageGroup"] = p => Organization.StorageGroups.Where(group => Matches(p.Text("Server"), group.Server.Guid, group.Server.Identity)).ToList(),
			["Move-StorageGroupPath"] = p =>
			{
				StorageGroup group = Single(Groups(p.Text("Identity")), p.Text("Identity"));
				group.LogFolderPath = p.Text("LogFolderPath") ?? group.LogFolderPath;
				group.SystemFolderPath = p.Text("SystemFolderPath") ?? group.SystemFolderPath;
				return None;
			},
			["Remove-StorageGroup"] = p =>
			{
				StorageGroup group = Single(Groups(p.Text("Identity")), p.Text("Identity"));
				if (Organization.Databases.Any(database => database.StorageGroup == group))
				{
					throw new InvalidOperationException("The storage group " + group.Identity + " still holds databases.");
				}
				Organization.StorageGroups.Remove(group);
				return None;
			},
			["New-MailboxDatabase"] = p => Add(new MailboxDatabase
			{
				// Given Identity, the database to recover, the new one is named as that one.
				Name = p.Text("Name") ?? OneDatabase<MailboxDatabase>(p.Text("Identity")).Name,
				OfflineAddressBook = p.Text("OfflineAddressBook"),
				DefaultPublicFolderDatabase = p.Text("DefaultPublicFolderDatabase"),
			}, p.Text("StorageGroup")),
			["New-PublicFolderDatabase"] = p => Add(new PublicFolderDatabase { Name = p.Text("Name") }, p.Text("StorageGroup")),
			["Get-MailboxDatabase"] = p => Databases<MailboxDatabase>(p.Text("Identity"), p.Text("StorageGroup")),
			["Get-PublicFolderDatabase"] = p => Databases<PublicFolderDatabase>(p.Text("Identity"), p.Text("StorageGroup")),
			["Mount-Database"] = p => SetMounted(p, true),
			["Dismount-Database"] = p => SetMounted(p, false),
			["Move-DatabasePath"] = p =>
			{
				Database database = OneDatabase<Database>(p.Text("Identity"));
				if (database.IsMounted)
				{
					throw new InvalidOperationException("The database " + database.Identity + " is mounted; dismount it first.");
				}
				// Only the recorded path changes and no file is moved, unlike Exchange, which
				// moves the database file unless told to change the configuration only.
				database.EdbFilePath = p.Text("EdbFilePath");
				return None;
			},
			["Set-MailboxDatabase"] = p =>
			{
				OneDatabase<MailboxDatabase>(p.Text("Identity")).AllowFileRestore = p.Flag("AllowFileRestore");
				return None;
			},
			["Remove-MailboxDatabase"] = p => Remove(OneDatabase<MailboxDatabase>(p.Text("Identity"))),
			["Remove-PublicFolderDatabase"] = p => Remove(OneDatabase<PublicFolderDatabase>(p.Text("Identity"))),
			["Enable-Mailbox"] = p =>
			{
				string user = p.Text("Identity");
				MailboxDatabase database = OneDatabase<MailboxDatabase>(p.Text("Database"));
				if (Organization.Mailboxes.Any(other => Same(other.Name, user)))
				{
					throw new InvalidOperationException("The user " + user + " already has a mailbox.");
				}
				Mailbox mailbox = new Mailbox { Name = user, Database = database };
				Organization.Mailboxes.Add(mailbox);
				return new[] { mailbox };
			},
			["Get-Mailbox"] = p => Organization.Mailboxes.Where(mailbox => Matches(p.Text("Database"), mailbox.Database.DatabaseGuid, mailbox.Database.Identity)).ToList(),
			["Get-MailboxFolderStatistics"] = p => Organization.Mailboxes.Where(mailbox => Same(mailbox.Name, p.Text("Identity")))
				.SelectMany(mailbox => mailbox.Folders).Select(folder => new { Name = folder }).ToList(),
			["Update-OfflineAddressBook"] = p =>
			{
				Single(Organization.AddressLists.Where(list => Same(list.Name, p.Text("Identity"))), p.Text("Identity")).LastUpdated = DateTime.Now;
				return None;
			},
		};

		static string Text(this IDictionary<string, object> parameters, string name) =>
			parameters.TryGetValue(name, out object value) ? value?.ToString() : null;

		static bool Flag(this IDictionary<string, object> parameters, string name) =>
			parameters.TryGetValue(name, out object value) && (bool)value;

		static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// True when the identity is the GUID, the full identity, or a trailing part of that after a
		/// backslash, case ignored; a missing identity filters nothing.
		/// </summary>
		static bool Matches(string identity, Guid guid, string fullIdentity)
		{
			if (identity == null)
			{
				return true;
			}
			return Guid.TryParse(identity, out Guid asGuid)
				? asGuid == guid
				: Same(fullIdentity, identity) || fullIdentity.EndsWith("\\" + identity, StringComparison.OrdinalIgnoreCase);
		}

		static T Single<T>(IEnumerable<T> matches, string identity)
		{
			List<T> found = matches.ToList();
			if (found.Count != 1)
			{
				throw new InvalidOperationException("The " + typeof(T).Name + " '" + identity + "' " + (found.Count == 0 ? "was not found." : "is ambiguous."));
			}
			return found[0];
		}

		static IEnumerable<ExchangeServer> Servers(string identity) =>
			Organization.Servers.Where(server => Matches(identity, server.Guid, server.Identity)).ToList();

		static IEnumerable<StorageGroup> Groups(string identity) =>
			Organization.StorageGroups.Where(group => Matches(identity, group.Guid, group.Identity)).ToList();

		static IEnumerable<T> Databases<T>(string identity, string storageGroup = null) where T : Database =>
			Organization.Databases.OfType<T>().Where(database => Matches(identity, database.DatabaseGuid, database.Identity)
				&& Matches(storageGroup, database.StorageGroup.Guid, database.StorageGroup.Identity)).ToList();

		static T OneDatabase<T>(string identity) where T : Database => Single(Databases<T>(identity), identity);

		static IEnumerable<object> Add(Database database, string storageGroup)
		{
			StorageGroup group = Single(Groups(storageGroup), storageGroup);
			if (Organization.Databases.Any(other => other.StorageGroup == group && Same(other.Name, database.Name)))
			{
				throw new InvalidOperationException("The storage group " + group.Identity + " already has a database named " + database.Name + ".");
			}
			database.StorageGroup = group;
			database.EdbFilePath = Path.Combine(group.SystemFolderPath, database.Name + ".edb");
			Organization.Databases.Add(database);
			return new[] { database };
		}

		static IEnumerable<object> SetMounted(IDictionary<string, object> p, bool mounted)
		{
			// Mounting and dismounting only flip this flag and touch no database file, unlike
			// Exchange, which opens or closes the database on the server.
			OneDatabase<Database>(p.Text("Identity")).IsMounted = mounted;
			return None;
		}

		static IEnumerable<object> Remove(Database database)
		{
			Organization.Databases.Remove(database);
			// Removing a mailbox database here also drops the mailboxes in it, unlike Exchange,
			// which refuses to remove a mailbox database that still holds mailboxes.
			Organization.Mailboxes.RemoveAll(mailbox => mailbox.Database == database);
			return None;
		}
	}
}
