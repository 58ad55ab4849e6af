/*
 * Declares P/Invoke bindings into a native library for opening and closing a database, finding
 * patients, storing and reading text, building document names, adding entries and reading printer
 * settings. Every import uses stdcall, ANSI strings and exact entry-point names, and records the
 * last Win32 error. String results come back through StringBuilder buffers that the caller
 * creates, and ten of the eighteen imports return a bool. The library loads on the first call to
 * any import.
 */
#pragma warning disable CS1591

/// <summary>
/// Hilfsklasse für die nativen DB-Funktionen
/// </summary>
[System.Security.SuppressUnmanagedCodeSecurity]
internal static class RtextDbInterop
{		
    /// <summary>
    /// Backed by int with explicit values 0 to 6, so a cast to int gives exactly the number written
    /// beside each member.
    /// </summary>
    public enum ProcessingMode : int
    {
        Mode0 = 0,
        Mode1 = 1,
        Mode2 = 2,
        Mode3 = 3,
        Mode4 = 4,
        Mode5 = 5,
        Mode6 = 6
    }

    /// <summary>
    /// IntPtr passes a pointer-sized handle unchanged, so this signature fits both 32- and 64-bit
    /// processes as long as the native library matches the process bitness. Because SetLastError is
    /// set, Marshal.GetLastWin32Error can be read right after the call, before another native call
    /// overwrites it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, EntryPoint="SetApplicationHandle", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern void SetApplicationHandle(System.IntPtr AppHwnd);

    /// <summary>
    /// Takes and returns nothing, so any failure shows only through the recorded last Win32 error,
    /// if the library sets one.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, EntryPoint="RestoreApplicationHandle", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern void RestoreApplicationHandle();

    /// <summary>
    /// The string is converted to the system ANSI code page before the call, and characters outside
    /// that code page do not arrive unchanged. The result is read as a four-byte Win32 BOOL, where
    /// any nonzero value becomes true.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, EntryPoint="OpenDB", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern bool OpenDB([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string PName);

    /// <summary>
    /// Has no arguments and no result, and this class holds no state of its own to reset.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, EntryPoint="CloseDB", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern void CloseDB();

    /// <summary>
    /// Sucht einen Patienten in der Brasarex-DB
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, EntryPoint="PatSuchen", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern bool PatSuchen(
        ref int UsedAccessType, 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
        System.Text.StringBuilder PatientName, 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
        System.Text.StringBuilder PatientVorname, 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
        System.Text.StringBuilder PatientGeb);

    /// <summary>
    /// Fügt einen Text in die Brasarex-DB ein
    /// </summary>
    /// <param name="Text">Text der eingefügt werden soll</param>
    [System.Runtime.InteropServices.DllImport(DllName, EntryPoint="SetData", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern bool SetData(
        int BlockID, 
        int PatientID, 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string Text, 
        int SourceBlockID, 
        int ArztID, 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string BatterieID);

    /// <summary>
    /// The marshaler copies cText into a native buffer sized from the builder's capacity, the
    /// native code writes into it, and the text is copied back, so the capacity must cover the
    /// longest expected result. lLen goes by reference, so the native side can read the value
    /// passed in and may overwrite it, which means it should be read again after the call.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, EntryPoint="GetText", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern bool GetText(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string cKeyWord, 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
        System.Text.StringBuilder cText, 
        ref int lLen);

    /// <summary>
    /// As with the other StringBuilder outputs, the capacity has to be set before the call so that
    /// it can hold the whole result.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, EntryPoint="GetTextBlock", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern bool GetTextBlock(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string BlockName, 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
        System.Text.StringBuilder lpPacket);

    /// <summary>
    /// cDocName and cDruckerName are both filled by the native side, while cPatientName is only an
    /// input that is converted to ANSI on the way in.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, EntryPoint="Create_Brasarex_DocName", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern bool Create_Brasarex_DocName(
        int BlockID, 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string cPatientName, 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
        System.Text.StringBuilder cDocName, 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
        System.Text.StringBuilder cDruckerName);

    /// <summary>
    /// Has the same shape as Create_Brasarex_DocName plus bUseDruckerName, which default marshaling
    /// sends as a four-byte BOOL, 1 for true and 0 for false.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, EntryPoint="Create_DMArchiv_DocName", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern bool Create_DMArchiv_DocName(
        int BlockID, 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string cPatientName, 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
        System.Text.StringBuilder cDocName, 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
        System.Text.StringBuilder cDruckerName, bool bUseDruckerName);

    /// <summary>
    /// All arguments are inputs: UsedAccessType goes by value here, unlike the ref int in
    /// PatSuchen. Because the strings are ANSI copies, the bool is the only thing returned.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, EntryPoint="AddKarteiEintrag", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern bool AddKarteiEintrag(
        int UsedAccessType, 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string cPatientName, 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string cKarteiPfad, 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string cDocName, 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string cErzeugungsDatum);

    /// <summary>
    /// The builder's contents are copied in and back out, so starting from an empty builder keeps
    /// leftover text from being taken for a result.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, EntryPoint="GetEmailAddresse", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern void GetEmailAddresse(
        int BlockID,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
        System.Text.StringBuilder cEmailAddresse);

    /// <summary>
    /// Looks up a record by its integer ID and fills three separate buffers, each of which needs
    /// its own capacity set beforehand.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, EntryPoint="GetPatient", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern bool GetPatient(
        int lPatientenID, 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
        System.Text.StringBuilder sName, 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
        System.Text.StringBuilder vName, 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
        System.Text.StringBuilder sGebDat);

    /// <summary>
    /// Fills an output-only buffer with no success flag, and the same rule of setting the builder's
    /// size beforehand applies.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, EntryPoint="GetDruckerName", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern void GetDruckerName([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] System.Text.StringBuilder cDruckerName);

    /// <summary>
    /// Writes a name string into the builder, and no return value tells whether anything was found.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, EntryPoint="GetDruckerSchacht1", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern void GetDruckerSchacht1([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] System.Text.StringBuilder cSchachtName);

    /// <summary>
    /// Has the same signature as GetDruckerSchacht1 but writes into its own buffer.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, EntryPoint="GetDruckerSchacht2", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern void GetDruckerSchacht2([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] System.Text.StringBuilder cSchachtName);

    /// <summary>
    /// Takes no input, and the four-byte BOOL result maps any nonzero value to true.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, EntryPoint="GetDruckerDuplex", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern bool GetDruckerDuplex();

    /// <summary>
    /// Because the class carries SuppressUnmanagedCodeSecurity, calls like this skip the per-call
    /// stack walk for unmanaged-code permission under .NET Framework code access security.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, EntryPoint="ProcessMessages", ExactSpelling=true, SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    public static extern void ProcessMessages();
    
    /// <summary>
    /// Must be a compile-time constant because attribute arguments require one. The name is
    /// resolved through the normal DLL search on the first import call, so a missing file raises
    /// DllNotFoundException at that point rather than at startup.
    /// </summary>
    private const string DllName = "rtext_db.dll";
}
#pragma warning restore CS1591
