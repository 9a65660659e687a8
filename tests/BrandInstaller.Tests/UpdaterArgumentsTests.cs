/*
 * Tests command-line parsing for the updater: the wait pid and the shell-extension path are read,
 * while bad values are dropped instead of failing.
 */
using BrandInstaller.Infrastructure;

namespace BrandInstaller.Tests;

public class UpdaterArgumentsTests
{
    [Fact]
    public void Parse_reads_wait_pid_and_shell_extension_path()
    {
        // The uppercase switch still parses, so switch names are matched without regard to case. A
        // registration path makes the run an elevated registration run.
        var args = UpdaterArguments.Parse(new[] { "--WAIT-PID", "4242", "--register-shell-extension", @"C:\Apps\Test" });

        Assert.Equal(4242, args.WaitPid);
        Assert.Equal(@"C:\Apps\Test", args.RegisterShellExtensionFor);
        Assert.True(args.IsElevatedRegistrationRun);
    }

    [Fact]
    public void Parse_ignores_bad_pid_and_switch_without_value()
    {
        // A non-numeric pid leaves WaitPid null, and a trailing switch with no value sets nothing.
        // The leading "uninstall" does not stop the parsing.
        var args = UpdaterArguments.Parse(new[] { "uninstall", "--wait-pid", "abc", "--register-shell-extension" });

        Assert.Null(args.WaitPid);
        Assert.False(args.IsElevatedRegistrationRun);
    }
}
