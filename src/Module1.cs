internal partial class Module1 {
    /// <summary>
    /// Builds a single text of the message, source and stack trace, each after a labelled line, and
    /// writes it to the event log through WriteToEventLog.
    /// </summary>
    internal static void LogException(System.Exception exception) {
        string text = string.Empty;
        text += "Exception:\n" + exception.Message;
        text += "\nSource:\n" + exception.Source;
        text += "\nStackTrace:\n" + exception.StackTrace;
        WriteToEventLog(text);
    }
    internal static void CleanupES2007PowerShell() {
        try {
            // A failure while closing the run space is logged and then rethrown, so the caller
            // still sees the original exception.
            ES2007PowerShell.ES2007PowerShellWrapper.CloseRunSpace();
        } catch (System.Exception exception) {
            LogException(exception);
            throw;
        }
    }
    /// <summary>
    /// Returns true only if the database ends up in the requested state: when mounting, IsMounted
    /// must report true; when dismounting, it must report false. For example, mount false with
    /// IsMounted false gives true. The bool is marshalled as one byte for native callers.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool MountDatabase(_GUID* guid, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool mount) {
        System.Guid databaseId;
        bool result;
        try {
            // The native GUID pointer becomes a System.Guid through ko before any wrapper call.
            databaseId = ko(guid);
            ES2007PowerShell.ES2007PowerShellWrapper.MountDatabase(databaseId, mount);
            if (mount) {
                result = ES2007PowerShell.ES2007PowerShellWrapper.IsMounted(databaseId);
            } else {
                result = !ES2007PowerShell.ES2007PowerShellWrapper.IsMounted(databaseId);
            }
        } catch (System.Exception exception) {
            LogException(exception);
            // A bare throw keeps the original stack trace after logging.
            throw;
        }
        return result;
    }
    /// <summary>
    /// Works like MountDatabase, but names the database by storage group and database name instead
    /// of by GUID.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool MountDatabase2(char* storageGroupName, char* databaseName, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool mount) {
        string database, storageGroup;
        bool result;
        try {
            // Each pointer is read as a null-terminated UTF-16 string.
            storageGroup = new string(storageGroupName);
            database = new string(databaseName);
            ES2007PowerShell.ES2007PowerShellWrapper.MountDatabase(storageGroup, database, mount);
            if (mount) {
                result = ES2007PowerShell.ES2007PowerShellWrapper.IsMounted(storageGroup, database);
            } else {
                result = !ES2007PowerShell.ES2007PowerShellWrapper.IsMounted(storageGroup, database);
            }
        } catch (System.Exception exception) {
            LogException(exception);
            throw;
        }
        return result;
    }
    internal static unsafe void SetDatabaseCanBeOverwrittenByRestore(char* storageGroupName, char* databaseName, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool state) {
        try {
            string storageGroup = new string(storageGroupName);
            string database = new string(databaseName);
            // The state flag is passed straight to the wrapper, and no result is checked.
            ES2007PowerShell.ES2007PowerShellWrapper.SetDatabaseCanBeOverwrittenByRestore(storageGroup, database, state);
        } catch (System.Exception exception) {
            LogException(exception);
            throw;
        }
    }
    internal static unsafe void WriteToEventLog(string message) {
        // Any failure to write is swallowed, so logging inside the other methods' catch blocks
        // cannot throw a second exception.
        try {
            // The EventLog constructor takes the log name, machine name and source from gr, hr and
            // ik in that order.
            using (System.Diagnostics.EventLog eventLog = new System.Diagnostics.EventLog(new string(gr), new string(hr), new string(ik))) {
                eventLog.WriteEntry(message);
            }
        } catch (System.Exception) {
        }
    }
}
