/*
 * Ends a pipeline with a specific ExitCodes value, so whatever catches it can report that code as
 * the process result.
 */
namespace BrandInstaller.Infrastructure;

public sealed class PipelineException : Exception
{
    public PipelineException(ExitCodes exitCode, string message)
        : base(message)
    {
        ExitCode = exitCode;
    }

    public PipelineException(ExitCodes exitCode, string message, Exception innerException)
        : base(message, innerException)
    {
        ExitCode = exitCode;
    }

    public ExitCodes ExitCode { get; }
}
