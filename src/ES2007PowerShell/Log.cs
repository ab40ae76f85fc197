namespace ES2007PowerShell
{
	/// <summary>
	/// Informational messages of the wrapper, written to the same event log as Module1's failures.
	/// </summary>
	internal static class Log
	{
		internal static void Info(string message)
		{
			Module1.WriteToEventLog(message);
		}
	}
}
