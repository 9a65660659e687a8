using System.Globalization;

namespace BrandInstaller.Infrastructure;

/// <summary>
/// Reads the updater's command-line switches. --wait-pid takes a process id, and the
/// shell-extension switch takes the value that follows it; the presence of that value marks an
/// elevated registration run. Switches ignore case. Unknown arguments, and switches missing their
/// value, are skipped, and a later repeat of a switch overrides an earlier one.
/// </summary>
public sealed class UpdaterArguments
{
    public const string RegisterShellExtensionSwitch = "--register-shell-extension";
    private const string WaitPidSwitch = "--wait-pid";

    public int? WaitPid { get; private init; }
    public string? RegisterShellExtensionFor { get; private init; }

    public bool IsElevatedRegistrationRun => RegisterShellExtensionFor is not null;

    public static UpdaterArguments Parse(string[] args)
    {
        int? waitPid = null;
        string? registerFor = null;
        for (var i = 0; i < args.Length; i++)
        {
            // The pid is taken only if the next argument parses as an invariant integer; for
            // ["--wait-pid","abc"], WaitPid stays null and "abc" is then read as an ordinary
            // argument.
            if (args[i].Equals(WaitPidSwitch, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length
                && int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid))
            {
                waitPid = pid;
                // Skips the value just consumed so it is not read as a switch.
                i++;
            }
            else if (args[i].Equals(RegisterShellExtensionSwitch, StringComparison.OrdinalIgnoreCase)
                     && i + 1 < args.Length)
            {
                // The value is kept as given, with no check of its contents.
                registerFor = args[i + 1];
                i++;
            }
        }

        return new UpdaterArguments { WaitPid = waitPid, RegisterShellExtensionFor = registerFor };
    }
}
