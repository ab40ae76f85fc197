/*
 * Drives PowerShell cmdlets from managed code through one lazily created shared instance whose
 * runspace has the server management snap-in loaded. Most operations build a CommandParameter
 * array, create the shared instance if the static field is null, and pass the cmdlet name and
 * array to InvokeCommand. InvokeCommand runs them in a fresh pipeline and returns the PSObject
 * results. Callers then read result counts or named properties such as Name, IsMounted or
 * DatabaseGuid, and database lookups try the mailbox-database cmdlet before the public-folder one.
 * CloseRunSpace, or Dispose, closes the runspace and clears the instance, so the next call opens a
 * new one.
 */
using System;

using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;

namespace ES2007PowerShell
{
	/// <summary>
	/// For more information on how to operate PowerShell programmatically, please visit:
	///         http://blogs.msdn.com/PowerShell/archive/2006/11/28/pipeline-execution-and-rich-object-results.aspx
	/// </summary>
	public class ES2007PowerShellWrapper : IDisposable
	{
		/// <summary>
		/// Shared instance used by the static operations; each caller creates it on demand when
		/// null, and CloseRunSpace sets it back to null.
		/// </summary>
		private static ES2007PowerShellWrapper instance = null;
		/// <summary>
		/// Static flag: OpenRunSpace sets it true only after Open returns, and CloseRunSpace acts
		/// only while it is true and clears it.
		/// </summary>
		private static bool RunSpaceOpened = false;
		/// <summary>
		/// Runspace that InvokeCommand runs pipelines on; it stays null when OpenRunSpace returns
		/// before creating one.
		/// </summary>
		Runspace ES2007RunSpace;
		
		#region " Constructors and Destructor "
		/// <summary>
		/// Clearing the static flag first makes OpenRunSpace build a runspace for this new instance
		/// whatever the flag held before; callers reach this only through the null checks on the
		/// static field.
		/// </summary>
		private ES2007PowerShellWrapper()
		{
			RunSpaceOpened = false;
			OpenRunSpace();
		}
		
		/// <summary>
		/// Delegates to the static CloseRunSpace, which closes the runspace held by the shared
		/// instance and clears that instance.
		/// </summary>
		private void DisposeRunSpace()
		{
			CloseRunSpace();
		}

		/// <summary>
		/// With disposing false nothing is released; the class declares no finalizer, so only
		/// Dispose calls this, passing true.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				DisposeRunSpace();
			}
		}

		/// <summary>
		/// Disposing closes the runspace shared by the static members and drops the static
		/// instance, so a later static call builds a new one with a runspace of its own.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			// Suppressing finalization follows the standard dispose pattern, for any derived type
			// that adds a finalizer.
			GC.SuppressFinalize(this);
		}
		#endregion

		#region " Methods "
		private void OpenRunSpace()
		{
			Runspace runSpace;
			PSSnapInInfo snapIn = null;
			PSSnapInException warning = null;
			PSArgumentException argumentException = null;
			Exception exception = null;

			// The static flag gates the whole open; the constructor clears it just before calling
			// here, so a new instance always reaches the body.
			if (!RunSpaceOpened)
			{
				// @see http://msdn2.microsoft.com/en-us/library/system.management.automation.runspaces.runspaceconfiguration.runspaceconfiguration.aspx
				RunspaceConfiguration runSpaceConfiguration = RunspaceConfiguration.Create();
				// @see http://msdn2.microsoft.com/en-us/library/bb396568.aspx
				warning = null;

				// The snap-in is added to the configuration before CreateRunspace, so the runspace
				// is built with the snap-in's cmdlets available.
				try
				{
					snapIn = runSpaceConfiguration.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin", out warning);

					// On a null result the method returns without creating a runspace and without
					// setting the flag, so ES2007RunSpace stays null.
					if (snapIn == null)
					{
						Log.Info("Failed to load Microsoft.Exchange.Management.PowerShell.Admin, try the additional loading method.");
						return;
					}
					else
					{
						Log.Info("Successfully loaded Microsoft.Exchange.Management.PowerShell.Admin.");
					}
					// @see http://msdn2.microsoft.com/en-us/library/system.management.automation.runspaces.runspacefactory.aspx
					runSpace = RunspaceFactory.CreateRunspace(runSpaceConfiguration);
					// The field is assigned before Open, so if Open throws, the instance still
					// holds the unopened runspace while the flag stays false.
					this.ES2007RunSpace = runSpace;
					// @see http://blogs.msdn.com/PowerShell/archive/2006/11/28/pipeline-execution-and-rich-object-results.aspx
					runSpace.Open();
				}
				catch (PSArgumentException argEx)
				{
					// Both handlers rethrow the original exception unchanged, so the failure
					// reaches whoever called the constructor and the static field is never
					// assigned.
					argumentException = argEx;
					throw;
				}
				catch (Exception ex)
				{
					exception = ex;
					throw;
				}

				// Reached only when Open returned normally.
				RunSpaceOpened = true;
			}
		}
				
		private void ExceptionHandling(Exception exception)
		{
		}
		
		/// <summary>
		/// Builds one Command from the cmdlet name, copies the parameters onto it in array order,
		/// and runs it alone in a new pipeline on the runspace. Invoke blocks until the cmdlet
		/// finishes and returns every output object. A null array runs the cmdlet with no
		/// parameters, as GetPublicFolderDatabase and GetPublicFolderDb do.
		/// </summary>
		private Collection<PSObject> InvokeCommand(string invoked_command, CommandParameter[] parameters)
		{
			Collection<PSObject> results = null;
			// @see http://msdn2.microsoft.com/en-us/library/system.management.automation.runspaces.command.aspx
			Command command = new Command(invoked_command);
			if (parameters != null)
			{
				for (int i = 0; i < parameters.Length; i++)
				{
					command.Parameters.Add(parameters[i]);
				}
			}

			Pipeline pipeLine;

			try
			{
				// @see http://blogs.msdn.com/PowerShell/archive/2006/11/28/pipeline-execution-and-rich-object-results.aspx
				pipeLine = ES2007RunSpace.CreatePipeline();
				pipeLine.Commands.Add(command);
				results = pipeLine.Invoke();
				pipeLine = null;
			}
			catch (NullReferenceException)
			{
				// If no runspace was created, CreatePipeline on the null field raises
				// NullReferenceException, which is rethrown as is.
				throw;
			}

			return results;
		}		
		#endregion

		#region "database operation"
		// @see http://technet.microsoft.com/en-us/library/bb739752.aspx
		public static bool MountDatabase(string storageGroupName, string databaseName, bool mount)
		{
			// Builds the group-qualified identity; for example, SG1 and DB1 give SG1\DB1.
			return MountDatabase(String.Format("{0}\\{1}", storageGroupName, databaseName), mount);
		}

		public static bool MountDatabase(Guid guid, bool mount)
		{
			// The Guid's string form is passed as the identity.
			return MountDatabase(guid.ToString(), mount);
		}

		/// <summary>
		/// Mounting passes Identity, Confirm set to false to suppress the prompt, and the name-only
		/// IgnoreStateDetails switch; dismounting passes only Identity and Confirm. The result says
		/// whether the mounted state read back through IsMounted matches the request. A dismount
		/// therefore returns true whenever IsMounted reports false, including when no database
		/// matches the identity.
		/// </summary>
		private static bool MountDatabase(string dbIdentity, bool mount)
		{
			CommandParameter[] parameters;
			CommandParameter identity;
			SwitchParameter confirm;
			if (mount)
			{
				parameters = new CommandParameter[3];
				identity = new CommandParameter("Identity", dbIdentity);
				confirm = new SwitchParameter(false);
				parameters[0] = identity;
				parameters[1] = new CommandParameter("Confirm", confirm);
				parameters[2] = new CommandParameter("IgnoreStateDetails");

				if (ES2007PowerShellWrapper.instance == null)
				{
					ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
				}
				// The cmdlet output is discarded; success is judged only by the IsMounted check at
				// the end.
				ES2007PowerShellWrapper.instance.InvokeCommand("Mount-Database", parameters);
			}
			else
			{
				parameters = new CommandParameter[2];
				identity = new CommandParameter("Identity", dbIdentity);
				confirm = new SwitchParameter(false);
				parameters[0] = identity;
				parameters[1] = new CommandParameter("Confirm", confirm);

				if (ES2007PowerShellWrapper.instance == null)
				{
					ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
				}
				ES2007PowerShellWrapper.instance.InvokeCommand("Dismount-Database", parameters);
			}

			return mount == ES2007PowerShellWrapper.IsMounted(dbIdentity);
		}
		#endregion

		#region "compondant and server"
		public static bool IsMounted(string storageGroupName, string databaseName)
		{
			return IsMounted(String.Format("{0}\\{1}", storageGroupName, databaseName));
		}

		public static bool IsMounted(Guid guid)
		{
			return IsMounted(guid.ToString());
		}
		
		/// <summary>
		/// Queries the mailbox database first and, when that yields no objects, queries the public
		/// folder database with the same parameters. The IsMounted property of the first object is
		/// unboxed to bool. With no match from either query it returns false without reading any
		/// property.
		/// </summary>
		private static bool IsMounted(string dbIdentity)
		{			
			CommandParameter identity = new CommandParameter("Identity", dbIdentity);
			// Given by name alone, this parameter is passed as a set switch.
			CommandParameter includeDatabaseLastFullBackup = new CommandParameter("IncludeDatabaseLastFullBackup");			
			CommandParameter[] parameters = new CommandParameter[2];
			parameters[0] = identity;
			parameters[1] = includeDatabaseLastFullBackup;

			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			Collection<PSObject> results = ES2007PowerShellWrapper.instance.InvokeCommand("Get-MailboxDatabase", parameters);
			if (results.Count == 0)
			{
				if (ES2007PowerShellWrapper.instance == null)
				{
					ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
				}
				results = ES2007PowerShellWrapper.instance.InvokeCommand("Get-PublicFolderDatabase", parameters);
			}

			return results.Count != 0 && (bool)results[0].Properties["IsMounted"].Value;
		}
		#endregion
		
		#region "static methods"
		/// <summary>
		/// Creates the shared instance on first access, and its constructor opens the runspace.
		/// </summary>
		public static ES2007PowerShellWrapper Instance
		{
			get
			{
				if (ES2007PowerShellWrapper.instance == null)
				{
					ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
				}
				return ES2007PowerShellWrapper.instance;
			}
		}

		/// <summary>
		/// Acts only while the flag is set: it closes the shared runspace, clears the flag and the
		/// static instance, then logs. When the flag is false the call does nothing.
		/// </summary>
		public static void CloseRunSpace()
		{
			if (RunSpaceOpened)
			{
				// If the flag is set but no instance exists, one is constructed first; its
				// constructor opens a fresh runspace, which is then the one closed here.
				if (ES2007PowerShellWrapper.instance == null)
				{
					ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
				}
				ES2007PowerShellWrapper.instance.ES2007RunSpace.Close();
				RunSpaceOpened = false;
				ES2007PowerShellWrapper.instance = null;
				Log.Info("Exchange Runspace closed.");
			}
		}

		/// <summary>
		/// Always sends Name, Server and CircularLogEnabled, and adds LogFolderPath and
		/// SystemFolderPath only when they are non-empty, sizing the array to match. For example, a
		/// log path with no system path gives 4 entries, with LogFolderPath at index 3. Returns
		/// true when the cmdlet yields exactly one object.
		/// </summary>
		public static bool CreateStorageGroup(string serverName, string groupName,
			bool circularLogEnabled, string logFolderPath, string systemFolderPath)
		{
			CommandParameter[] parameters;
			int paramArrayLen = 3;
			if (string.IsNullOrEmpty(logFolderPath) == false)
				paramArrayLen ++;
			if (string.IsNullOrEmpty(systemFolderPath) == false)
				paramArrayLen ++;

			parameters = new CommandParameter[paramArrayLen];
			
			CommandParameter name = new CommandParameter("Name", groupName);
			CommandParameter server = new CommandParameter("Server", serverName);
			CommandParameter circularLog = new CommandParameter("CircularLogEnabled", circularLogEnabled);

			parameters[0] = name;
			parameters[1] = server;
			parameters[2] = circularLog;

			// index tracks the next free slot, so SystemFolderPath lands at 3 or 4 depending on
			// whether LogFolderPath was added.
			int index = 3;
			if (string.IsNullOrEmpty(logFolderPath) == false)
			{
				parameters[index] = new CommandParameter("LogFolderPath", logFolderPath);
				index ++;
			}

			if (string.IsNullOrEmpty(systemFolderPath) == false)
			{
				parameters[index] = new CommandParameter("SystemFolderPath", systemFolderPath);
			}

			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}

			return ES2007PowerShellWrapper.instance.InvokeCommand("New-StorageGroup", parameters).Count == 1;
		}

		/// <summary>
		/// Uses the same optional-path sizing as CreateStorageGroup, but starts from Identity and
		/// Confirm (false) at indexes 0 and 1.
		/// </summary>
		public static bool MoveStorageGroupPath(string serverName, string groupName, string logFolderPath, string systemFolderPath)
		{
			CommandParameter[] parameters;
			int paramArrayLen = 2;
			if (string.IsNullOrEmpty(logFolderPath) == false)
				paramArrayLen++;
			if (string.IsNullOrEmpty(systemFolderPath) == false)
				paramArrayLen++;

			parameters = new CommandParameter[paramArrayLen];
			CommandParameter identity = new CommandParameter("Identity", groupName);			
			CommandParameter confirm = new CommandParameter("Confirm", new SwitchParameter(false));			
			parameters[0] = identity;
			parameters[1] = confirm;

			int index = 2;
			if (string.IsNullOrEmpty(logFolderPath) == false)
			{
				parameters[index] = new CommandParameter("LogFolderPath", logFolderPath);
				index++;
			}

			if (string.IsNullOrEmpty(systemFolderPath) == false)
			{
				parameters[index] = new CommandParameter("SystemFolderPath", systemFolderPath);
			}

			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			ES2007PowerShellWrapper.instance.InvokeCommand("Move-StorageGroupPath", parameters);
			// The result is true whenever InvokeCommand returns; the cmdlet output is not
			// inspected.
			return true;
		}

		public static bool MoveDatabaseEdbPath(string groupName, string dbName, string newEdbPath)
		{
			// Refuses to move a mounted database, returning false before any state-changing cmdlet
			// runs.
			if (IsMounted(groupName + "\\" + dbName))
			{
				return false;
			}

			// Five entries: the group\database identity, the new file path, the name-only
			// ConfigurationOnly and IgnoreStateDetails switches, and Confirm set to false.
			CommandParameter[] parameters = new CommandParameter[5];
			CommandParameter identity = new CommandParameter("Identity", groupName + "\\" + dbName);
			CommandParameter edbPath = new CommandParameter("EdbFilePath", newEdbPath);
			CommandParameter configurationOnly = new CommandParameter("ConfigurationOnly");
			CommandParameter ignoreStateDetails = new CommandParameter("IgnoreStateDetails");
			CommandParameter confirm = new CommandParameter("Confirm", new SwitchParameter(false));
			parameters[0] = identity;
			parameters[1] = edbPath;
			parameters[2] = configurationOnly;
			parameters[3] = ignoreStateDetails;
			parameters[4] = confirm;

			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			ES2007PowerShellWrapper.instance.InvokeCommand("Move-DatabasePath", parameters);
			return true;
		}

		/// <summary>
		/// Sizing follows CreateStorageGroup: two fixed entries plus one for each non-empty
		/// optional value. The storage group is identified as server\group; for example, SRV and
		/// SG1 give SRV\SG1. Returns true when exactly one object comes back.
		/// </summary>
		public static bool CreateMailboxDatabase(string serverName, string groupName, 
			string databaseName, string offlineAddressBook, string defaultPublicFolderDatabase)
		{
			CommandParameter[] parameters;
			int paramArrayLen = 2;
			if (string.IsNullOrEmpty(offlineAddressBook) == false)
				paramArrayLen ++;
			if (string.IsNullOrEmpty(defaultPublicFolderDatabase) == false)
				paramArrayLen ++;

			parameters = new CommandParameter[paramArrayLen];
			CommandParameter name = new CommandParameter("Name", databaseName);
			CommandParameter storageGroupIdentity = new CommandParameter("StorageGroup",
				serverName + @"\" + groupName);
			parameters[0] = name;
			parameters[1] = storageGroupIdentity;

			int index = 2;
			if (string.IsNullOrEmpty(offlineAddressBook) == false)
			{
				parameters[index] = new CommandParameter("OfflineAddressBook", offlineAddressBook);
				index ++;
			}

			if (string.IsNullOrEmpty(defaultPublicFolderDatabase) == false)
			{
				parameters[index] = new CommandParameter("DefaultPublicFolderDatabase", defaultPublicFolderDatabase);
			}

			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}

			return ES2007PowerShellWrapper.instance.InvokeCommand("New-MailboxDatabase", parameters).Count == 1;
		}
		
		/// <summary>
		/// A fixed two-entry form of CreateMailboxDatabase with no optional values; returns true
		/// when exactly one object comes back.
		/// </summary>
		public static bool CreatePublicFolderDatabase(string serverName,
			string groupName, string databaseName)
		{
			CommandParameter[] parameters;
			int paramArrayLen = 2;

			parameters = new CommandParameter[paramArrayLen];
			CommandParameter name = new CommandParameter("Name", databaseName);
			CommandParameter storageGroupIdentity = new CommandParameter("StorageGroup", serverName + @"\" + groupName);
			parameters[0] = name;
			parameters[1] = storageGroupIdentity;

			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			return ES2007PowerShellWrapper.instance.InvokeCommand("New-PublicFolderDatabase", parameters).Count == 1;
		}

		/// <summary>
		/// Looks the group\database identity up as a mailbox database first, and removes it that
		/// way if found. Otherwise it looks the identity up as a public folder database and removes
		/// that with RemoveThroughMigration set to true. Returns false when neither lookup returns
		/// an object.
		/// </summary>
		public static bool RemoveDatabase(string serverName, string groupName, string databaseName)
		{			
			CommandParameter identity = new CommandParameter("Identity", groupName + "\\" + databaseName);
			CommandParameter[] parameters = new CommandParameter[1];
			parameters[0] = identity;
			
			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			Collection<PSObject> results = ES2007PowerShellWrapper.instance.InvokeCommand("Get-MailboxDatabase", parameters);
			if (results.Count > 0)
			{
				// The same identity object used for the lookup is reused here, alongside Confirm
				// set to false.
				CommandParameter confirm = new CommandParameter("Confirm", new SwitchParameter(false));
				CommandParameter[] removeMailboxParameters = new CommandParameter[2];
				removeMailboxParameters[0] = identity;
				removeMailboxParameters[1] = confirm;

				if (ES2007PowerShellWrapper.instance == null)
				{
					ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
				}
				ES2007PowerShellWrapper.instance.InvokeCommand("Remove-MailboxDatabase", removeMailboxParameters);
				return true;
			}
			else
			{
				if (ES2007PowerShellWrapper.instance == null)
				{
					ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
				}
				results = ES2007PowerShellWrapper.instance.InvokeCommand("Get-PublicFolderDatabase", parameters);
				if (results.Count > 0)
				{
					CommandParameter confirm = new CommandParameter("Confirm", new SwitchParameter(false));
					CommandParameter[] removePublicParameters = new CommandParameter[3];
					removePublicParameters[0] = identity;
					removePublicParameters[1] = confirm;
					removePublicParameters[2] = new CommandParameter("RemoveThroughMigration", true);

					if (ES2007PowerShellWrapper.instance == null)
					{
						ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
					}
					ES2007PowerShellWrapper.instance.InvokeCommand("Remove-PublicFolderDatabase", removePublicParameters);
					return true;
				}
				else
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Sends AllowFileRestore with the given value for storageGroupName\databaseName, using
		/// only the mailbox database cmdlet.
		/// </summary>
		public static void SetDatabaseCanBeOverwrittenByRestore(
			string storageGroupName, string databaseName,
			bool state)
		{
			CommandParameter[] parameters = new CommandParameter[2];
			CommandParameter identity = new CommandParameter("Identity", storageGroupName + @"\" + databaseName);
			CommandParameter allowFileRestore = new CommandParameter("AllowFileRestore",	state);
			parameters[0] = identity;
			parameters[1] = allowFileRestore;

			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}			
			ES2007PowerShellWrapper.instance.InvokeCommand("Set-MailboxDatabase", parameters);
		}

		/// <summary>
		/// Takes the Name of the first public folder database from an unfiltered query, or returns
		/// an empty string when there is none.
		/// </summary>
		public static string GetPublicFolderDatabase()
		{
			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			Collection<PSObject> results = ES2007PowerShellWrapper.instance.InvokeCommand("Get-PublicFolderDatabase", null);
			if (results.Count != 0)
			{
				return results[0].Properties["Name"].Value.ToString();
			}
			else
			{
				return "";
			}			
		}

		/// <summary>
		/// Collects names from both database cmdlets, filtered by StorageGroup, with mailbox names
		/// first. For example, two mailbox databases and one public folder database give a
		/// three-element array with the public one at index 2. j is the shared write position
		/// across both loops.
		/// </summary>
		public static string[] GetStorageGroupDatabases(string storageGroupName)
		{
			CommandParameter storageGroup = new CommandParameter("StorageGroup", storageGroupName);
			CommandParameter[] parameters = new CommandParameter[1];
			parameters[0] = storageGroup;
			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			Collection<PSObject> resultsMail = ES2007PowerShellWrapper.instance.InvokeCommand("Get-MailboxDatabase", parameters);
			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			Collection<PSObject> resultsPublic = ES2007PowerShellWrapper.instance.InvokeCommand("Get-PublicFolderDatabase", parameters);
			string[] result = new string[resultsPublic.Count + resultsMail.Count];
			int j = 0;
			for (int i = 0; i < resultsMail.Count; i++)
			{
				result[j++] = resultsMail[i].Properties["Name"].Value.ToString();
			}
			for (int i = 0; i < resultsPublic.Count; i++)
			{
				result[j++] = resultsPublic[i].Properties["Name"].Value.ToString();
			}

			return result;
		}

		/// <summary>
		/// Uses the same mailbox-then-public-folder lookup as IsMounted, without the backup switch.
		/// The first object's DatabaseGuid is unboxed, and Guid.Empty comes back when neither query
		/// finds anything.
		/// </summary>
		public static Guid GetDbGuid(string dbPath)
		{
			CommandParameter[] parameters = new CommandParameter[1];
			CommandParameter identity = new CommandParameter("Identity", dbPath);			
			parameters[0] = identity;
			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			Collection<PSObject> results = ES2007PowerShellWrapper.instance.InvokeCommand("Get-MailboxDatabase", parameters);
			if (results.Count == 0)
			{
				if (ES2007PowerShellWrapper.instance == null)
				{
					ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
				}
				results = ES2007PowerShellWrapper.instance.InvokeCommand("Get-PublicFolderDatabase", parameters);
			}

			Guid result = new Guid();
			if (results.Count != 0)
			{
				result = (Guid)results[0].Properties["DatabaseGuid"].Value;
			}

			return result;
		}

		/// <summary>
		/// Takes the DatabaseGuid of the first public folder database from an unfiltered query, or
		/// returns Guid.Empty when there is none.
		/// </summary>
		public static Guid GetPublicFolderDb()
		{
			CommandParameter[] parameters = null;
			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			Collection<PSObject> results = ES2007PowerShellWrapper.instance.InvokeCommand("Get-PublicFolderDatabase", parameters);
			Guid result = new Guid();
			if (results.Count != 0)
			{
				result = (Guid)results[0].Properties["DatabaseGuid"].Value;
			}

			return result;
		}

		/// <summary>
		/// Filters mailboxes by the database Guid's string form and returns each result's PSObject
		/// string form, in output order; an empty array means no mailboxes matched.
		/// </summary>
		public static string[] GetMailboxes(Guid mailboxDatabaseGuid)
		{
			CommandParameter database = new CommandParameter("Database", mailboxDatabaseGuid.ToString());

			CommandParameter[] parameters = new CommandParameter[1];
			parameters[0] = database;
			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			Collection<PSObject> results = ES2007PowerShellWrapper.instance.InvokeCommand("Get-Mailbox", parameters);
			string[] mailboxes = new string[results.Count];
			for (int i = 0; i < mailboxes.Length; i++)
			{
				mailboxes[i] = results[i].ToString();
			}
			
			return mailboxes;
		}

		// Backup
		public static long GetDatabaseLastFullBackupTime(string storageGroupName, string databaseName)
		{
			// Uses the same mailbox-then-public-folder lookup as IsMounted and returns 0 when
			// neither finds the database. Otherwise DatabaseLastFullBackup is unboxed to DateTime
			// and converted by ToFileTime, which gives the Windows file-time count of
			// 100-nanosecond intervals after converting to UTC.
			CommandParameter[] parameters = new CommandParameter[2];
			CommandParameter identity = new CommandParameter("Identity", string.Format("{0}\\{1}", storageGroupName, databaseName));
			CommandParameter includeDatabaseLastFullBackup = new CommandParameter("IncludeDatabaseLastFullBackup");
			parameters[0] = identity;
			parameters[1] = includeDatabaseLastFullBackup;
			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			Collection<PSObject> results = ES2007PowerShellWrapper.instance.InvokeCommand("Get-MailboxDatabase", parameters);

			if (results.Count == 0)
			{
				if (ES2007PowerShellWrapper.instance == null)
				{
					ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
				}
				results = ES2007PowerShellWrapper.instance.InvokeCommand("Get-PublicFolderDatabase", parameters);
			}
			if (results.Count == 0)
			{
				return 0;
			}

			DateTime lastFullBackupTime = (DateTime)results[0].Properties["DatabaseLastFullBackup"].Value;
			
			return lastFullBackupTime.ToFileTime();
		}
		
		/// <summary>
		/// Enables a mailbox for the user given by Guid in storageGroupName\dbName. Returns the
		/// first output object's string form, or an empty string when the cmdlet yields nothing.
		/// </summary>
		public static String CreateMailbox(Guid userGuid, string storageGroupName, string dbName)
		{
			CommandParameter[] parameters = new CommandParameter[2];
			CommandParameter identity = new CommandParameter("Identity", userGuid.ToString());
			CommandParameter database = new CommandParameter("Database", storageGroupName + @"\" + dbName);
			parameters[0] = identity;
			parameters[1] = database;
			
			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			Collection<PSObject> results = ES2007PowerShellWrapper.instance.InvokeCommand("Enable-Mailbox", parameters);
			if (results.Count != 0)
			{
				return results[0].ToString();
			}
			else
			{
				return "";
			}
		}
		
		/// <summary>
		/// Returns the Name of every folder statistics object for the mailbox, in output order, or
		/// an empty array when none come back.
		/// </summary>
		public static string[] GetMailboxFolderStatistics(string mailbox)
		{
			CommandParameter identity = new CommandParameter("Identity", mailbox);
			CommandParameter[] parameters = new CommandParameter[1];
			parameters[0] = identity;
			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			Collection<PSObject> results = ES2007PowerShellWrapper.instance.InvokeCommand("Get-MailboxFolderStatistics", parameters);
			string[] folders = new string[results.Count];
			for (int i = 0; i < folders.Length; i++)
			{
				folders[i] = results[i].Properties["Name"].Value.ToString();
			}

			return folders;
		}
		
		/// <summary>
		/// Reads DataPath from the first server object as a string, or returns an empty string when
		/// the server lookup yields nothing.
		/// </summary>
		public static string GetMailboxDataPath(string serverName)
		{
			CommandParameter identity = new CommandParameter("Identity", serverName);
			CommandParameter[] parameters = new CommandParameter[1];
			parameters[0] = identity;
			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			Collection<PSObject> results = ES2007PowerShellWrapper.instance.InvokeCommand("Get-ExchangeServer", parameters);
			if (results.Count != 0)
			{
				return results[0].Properties["DataPath"].Value.ToString();
			}
			else
			{
				return "";
			}
		}

		public static Guid GetServerGuid(string serverName)
		{
			CommandParameter identity = new CommandParameter("Identity", serverName);
			CommandParameter[] parameters = new CommandParameter[1];
			parameters[0] = identity;
			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			Collection<PSObject> results = ES2007PowerShellWrapper.instance.InvokeCommand("Get-ExchangeServer", parameters);
			if (results.Count != 0)
			{
				// Reads Guid from the server object; Guid.Empty is returned when the
				// server is not found.
				return (Guid)results[0].Properties["Guid"].Value;
			}
			else
			{
				return new Guid();
			}
		}

		/// <summary>
		/// Runs the update against one fixed address book identity and discards the output.
		/// </summary>
		public static void UpdateOAB()
		{
			CommandParameter identity = new CommandParameter("Identity", @"\Default Offline Address Book");
			CommandParameter[] parameters = new CommandParameter[1];
			parameters[0] = identity;
			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			ES2007PowerShellWrapper.instance.InvokeCommand("Update-OfflineAddressBook", parameters);
		}

		/// <summary>
		/// A groupName containing a backslash is taken as a full identity; otherwise the server is
		/// prefixed. For example, SRV and SG1 give SRV\SG1, while SRV and OTHER\SG1 keep OTHER\SG1.
		/// </summary>
		public static void RemoveStorageGroup(string serverName, string groupName)
		{
			CommandParameter[] parameters = new CommandParameter[2];
			string identityStringContent;
			if (groupName.Contains(@"\"))
			{
				identityStringContent = groupName;
			}
			else
			{
				identityStringContent = serverName + @"\" + groupName;
			}

			CommandParameter identity = new CommandParameter(
				"Identity", identityStringContent);
			SwitchParameter confirm = new SwitchParameter(false);

			parameters[0] = identity;
			parameters[1] = new CommandParameter("Confirm", confirm);
			
			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			ES2007PowerShellWrapper.instance.InvokeCommand("Remove-StorageGroup", parameters);
		}

		/// <summary>
		/// Returns false without creating anything when any recovery group already exists on the
		/// server. Otherwise it runs the storage group creation with the name-only Recovery switch
		/// and reports whether exactly one object came back.
		/// </summary>
		public static bool CreateRecoveryStorageGroup(string serverName, string groupName)
		{
			if (ES2007PowerShellWrapper.GetRecoveryStorageGroupName(serverName).Length != 0)
			{
				// There are recovery storage group exists. 
				// Please remove them manually if you are sure they are really recovery group.
				return false;
			}

			CommandParameter server = new CommandParameter(
				"Server", serverName);
			CommandParameter name = new CommandParameter(
				"Name", groupName);			
			CommandParameter recovery = new CommandParameter(
				"Recovery");

			CommandParameter[] parameters = new CommandParameter[3];
			parameters[0] = server;
			parameters[1] = name;
			parameters[2] = recovery;
			
			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			Collection<PSObject> results = ES2007PowerShellWrapper.instance.InvokeCommand(
				"New-StorageGroup", parameters);

			return results.Count == 1;
		}
		
		/// <summary>
		/// Removes each database of the server's recovery group, dismounting it first, then removes
		/// the group itself. The group name is read again on every pass, and a pass is skipped when
		/// that comes back empty. The final group removal uses the name read at the start.
		/// </summary>
		public static void RemoveRecoveryStorageGroup(string serverName)
		{
			string recoveryStorageGroupName = GetRecoveryStorageGroupName(serverName);
			if (recoveryStorageGroupName.Length != 0)
			{
				string[] mailboxDbs = ES2007PowerShellWrapper.GetRecoveryStorageGroupDatabases(serverName);
				string mailboxDbName;
				string currentRecoveryStorageGroupName;
				for(int i=0;i<mailboxDbs.Length;i++)
				{
					mailboxDbName = mailboxDbs[i];
					currentRecoveryStorageGroupName = ES2007PowerShellWrapper.GetRecoveryStorageGroupName(serverName);
					if(currentRecoveryStorageGroupName.Length != 0)
					{
						// Goes through the private MountDatabase overload with
						// recoveryGroup\database as the identity; its bool result is not checked
						// before the removal.
						ES2007PowerShellWrapper.MountDatabase(currentRecoveryStorageGroupName + @"\" + mailboxDbName, false);
						ES2007PowerShellWrapper.RemoveDatabase(serverName, currentRecoveryStorageGroupName, mailboxDbName);				
					}
				}

				ES2007PowerShellWrapper.RemoveStorageGroup(serverName, recoveryStorageGroupName);
			}
		}

		// Exchange recovery procedure
		// @see http://technet.microsoft.com/en-us/library/aa996439.aspx
		// @see http://technet.microsoft.com/en-us/library/ms701407.aspx
		public static string GetRecoveryStorageGroupName(string serverName)
		{
			// Lists the server's storage groups and returns the Name of the first one, in output
			// order, whose Recovery property is true. Returns an empty string when no group has
			// it, and callers treat a zero Length as no recovery group.
			CommandParameter server = new CommandParameter("Server", serverName);
			CommandParameter[] parameters = new CommandParameter[1];
			parameters[0] = server;

			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			Collection<PSObject> results = ES2007PowerShellWrapper.instance.InvokeCommand(
				"Get-StorageGroup", parameters);
			for (int i = 0; i < results.Count; i++)
			{
				if ((bool)results[i].Properties["Recovery"].Value)
				{
					return results[i].Properties["Name"].Value.ToString();					
				}
			}

			return "";
		}


		/// <summary>
		/// Does nothing when the server has no recovery group; otherwise dismounts
		/// recoveryGroup\database and then removes it using the same group and database names.
		/// </summary>
		public static void RemoveMailboxDatabaseFromRecoveryStorageGroup(string serverName, 
			string mailboxDatabaseName)
		{
			string recoveryStorageGroupName = ES2007PowerShellWrapper.GetRecoveryStorageGroupName(serverName);
			if(recoveryStorageGroupName.Length != 0)
			{
				ES2007PowerShellWrapper.MountDatabase(recoveryStorageGroupName + "\\" + 
					mailboxDatabaseName, false);
				ES2007PowerShellWrapper.RemoveDatabase(serverName,recoveryStorageGroupName,  
					mailboxDatabaseName);
			}
		}
		
		/// <summary>
		/// Returns an empty array when there is no recovery group; otherwise lists that group's
		/// databases through the server-qualified identity, for example SRV\RSG.
		/// </summary>
		public static string[] GetRecoveryStorageGroupDatabases(string serverName)
		{
			string recoveryStorageGroupName = ES2007PowerShellWrapper.GetRecoveryStorageGroupName(serverName);
			if (recoveryStorageGroupName.Length == 0)
			{
				return new string[] {};
			}			
			return ES2007PowerShellWrapper.GetStorageGroupDatabases(serverName + @"\" + 
				recoveryStorageGroupName);
		}

		// Exchange recovery procedure 
		// @see http://technet.microsoft.com/en-us/library/aa996439.aspx
		public static bool AddMailboxDatabaseToRecoveryStorageGroup( 
			string serverName, string storageGroupName, 
			string mailboxDatabaseName)
		{
			// Returns false when the server has no recovery group. Otherwise it creates a mailbox
			// database in that group whose Identity names the source database, group-qualified
			// when storageGroupName is non-empty. When exactly one object comes back, it sets
			// AllowFileRestore to true on the new copy.
			string recoverySGName = ES2007PowerShellWrapper.GetRecoveryStorageGroupName(serverName);
			if (recoverySGName.Length == 0)
			{
				return false;
			}
			string actualMailboxDatabaseName = mailboxDatabaseName;
			if (string.IsNullOrEmpty(storageGroupName) == false)
			{
				actualMailboxDatabaseName = storageGroupName + @"\" + mailboxDatabaseName;
			}
			CommandParameter identity = new CommandParameter(
				"Identity", actualMailboxDatabaseName);
			CommandParameter storageGroup = new CommandParameter(
				"StorageGroup", serverName + @"\" + recoverySGName);
			
			CommandParameter[] parameters = new CommandParameter[2];
			parameters[0] = identity;
			parameters[1] = storageGroup;

			if (ES2007PowerShellWrapper.instance == null)
			{
				ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
			}
			Collection<PSObject> results = ES2007PowerShellWrapper.instance.InvokeCommand(
				"New-MailboxDatabase", parameters);
			if (results.Count == 1)
			{
				// The new copy is addressed as server\group\database; for example, SRV, RSG and
				// DB1 give SRV\RSG\DB1.
				string separator = "\\";
				CommandParameter[] parameters2 = new CommandParameter[2];
				CommandParameter identity2 = new CommandParameter(
					"Identity", 
					serverName + separator + recoverySGName + separator + mailboxDatabaseName);
				CommandParameter allowFileRestore = new CommandParameter(
					"AllowFileRestore", true);

				parameters2[0] = identity2;
				parameters2[1] = allowFileRestore;

				if (ES2007PowerShellWrapper.instance == null)
				{
					ES2007PowerShellWrapper.instance = new ES2007PowerShellWrapper();
				}
				ES2007PowerShellWrapper.instance.InvokeCommand(
					"Set-MailboxDatabase", parameters2);
			}

			// Success reflects only the creation count; the output of the AllowFileRestore update
			// is ignored.
			return results.Count == 1;
		}
		#endregion 
	}
}
