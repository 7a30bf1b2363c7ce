using C1.Licensing.Models;

namespace C1.Licensing.Infrastructure
{
    /// <summary>
    /// Runs an outside license tool and reports its exit status and output.
    /// </summary>
    internal interface IProcessRunner
    {
        LicenseResult Execute(string executable, string arguments);
    }
}
