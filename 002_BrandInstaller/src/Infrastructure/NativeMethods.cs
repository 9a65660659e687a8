/*
 * Declares P/Invoke signatures and the constants, enums and structs they need for kernel32,
 * shell32, user32, advapi32 and userenv. It contains no logic of its own. Callers own every handle
 * these calls return and must release it with CloseHandle, and must free an environment block from
 * CreateEnvironmentBlock with DestroyEnvironmentBlock. For calls marked SetLastError, callers read
 * the Win32 error through Marshal.GetLastWin32Error after a false return.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace BrandInstaller.Infrastructure;

/// <summary>
/// Win32 calls used by file cleanup (delete on reboot), DLL registration (shell notification) and
/// the Explorer restart (tokens of the interactive user). Windows only.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// MoveFileEx flag: passed with a null new name, the file is deleted at the next reboot instead
    /// of now.
    /// </summary>
    public const int MoveFileFlagDelayUntilReboot = 0x4;
    /// <summary>
    /// Event id for SHChangeNotify telling the shell that file associations changed; it is sent
    /// with null item pointers.
    /// </summary>
    public const int SHCNE_ASSOCCHANGED = 0x08000000;
    /// <summary>
    /// Token access rights for OpenProcessToken: duplicate is what DuplicateTokenEx needs, and
    /// query is what GetTokenInformation needs.
    /// </summary>
    public const uint TOKEN_DUPLICATE = 0x0002;
    public const uint TOKEN_QUERY = 0x0008;
    /// <summary>
    /// Needed by CreateProcessWithTokenW when the block from CreateEnvironmentBlock is passed,
    /// because that block is Unicode.
    /// </summary>
    public const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;

    /// <summary>
    /// The values must equal the native numbering; only two classes are declared, so they are given
    /// explicitly.
    /// </summary>
    public enum TOKEN_INFORMATION_CLASS
    {
        TokenElevation = 20,
        TokenIntegrityLevel = 25
    }

    /// <summary>
    /// The implicit values 0 to 3 match the native enum, so the member order must not change.
    /// </summary>
    public enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityAnonymous,
        SecurityIdentification,
        SecurityImpersonation,
        SecurityDelegation
    }

    public enum TOKEN_TYPE
    {
        /// <summary>
        /// CreateProcessWithTokenW requires a primary token, so DuplicateTokenEx is asked for this
        /// type.
        /// </summary>
        TokenPrimary = 1,
        TokenImpersonation
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TOKEN_ELEVATION
    {
        /// <summary>
        /// Nonzero when the token belongs to an elevated process.
        /// </summary>
        public int TokenIsElevated;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SID_AND_ATTRIBUTES
    {
        public IntPtr Sid;
        public uint Attributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TOKEN_MANDATORY_LABEL
    {
        /// <summary>
        /// Sid points into the same buffer GetTokenInformation filled; its last sub-authority is
        /// the integrity level.
        /// </summary>
        public SID_AND_ATTRIBUTES Label;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct STARTUPINFO
    {
        /// <summary>
        /// cb must be set to Marshal.SizeOf of this struct before the call.
        /// </summary>
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_INFORMATION
    {
        /// <summary>
        /// The caller closes both hProcess and hThread once it no longer needs them.
        /// </summary>
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool MoveFileEx(string lpExistingFileName, string? lpNewFileName, int dwFlags);

    [DllImport("shell32.dll")]
    public static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

    [DllImport("user32.dll")]
    public static extern IntPtr GetShellWindow();

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [DllImport("kernel32.dll")]
    public static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr hObject);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    /// <summary>
    /// For a variable-size class such as TokenIntegrityLevel, a first call with length 0 fails but
    /// reports the size needed in returnLength.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool GetTokenInformation(IntPtr tokenHandle, TOKEN_INFORMATION_CLASS tokenInformationClass,
        IntPtr tokenInformation, int tokenInformationLength, out int returnLength);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, IntPtr lpTokenAttributes,
        SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType, out IntPtr phNewToken);

    [DllImport("advapi32.dll")]
    public static extern IntPtr GetSidSubAuthority(IntPtr pSid, int nSubAuthority);

    /// <summary>
    /// Returns a pointer to a single byte holding the count; the last sub-authority index is that
    /// count minus one.
    /// </summary>
    [DllImport("advapi32.dll")]
    public static extern IntPtr GetSidSubAuthorityCount(IntPtr pSid);

    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

    /// <summary>
    /// The command line is a StringBuilder because the function may write into that buffer.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool CreateProcessWithTokenW(IntPtr hToken, int dwLogonFlags, string? lpApplicationName,
        StringBuilder lpCommandLine, int dwCreationFlags, IntPtr lpEnvironment, string? lpCurrentDirectory,
        ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);
}
