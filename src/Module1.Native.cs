/// <summary>
/// The native GUID struct that the backup agent passes by pointer.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal unsafe struct _GUID {
    internal uint Data1;
    internal ushort Data2;
    internal ushort Data3;
    internal fixed byte Data4[8];
}
internal partial class Module1 {
    // The event log that WriteToEventLog writes to: log name, machine name and source.
    internal static readonly char[] gr = "Application".ToCharArray();
    internal static readonly char[] hr = ".".ToCharArray();
    internal static readonly char[] ik = "ES2007PowerShell".ToCharArray();
    /// <summary>
    /// Gives the System.Guid that a native GUID holds.
    /// </summary>
    internal static unsafe System.Guid ko(_GUID* guid) {
        byte* d = guid->Data4;
        return new System.Guid(guid->Data1, guid->Data2, guid->Data3, d[0], d[1], d[2], d[3], d[4], d[5], d[6], d[7]);
    }
}
