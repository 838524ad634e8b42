using System;

namespace Brirelia.ServicesCalculator.Domain.Core.Exceptions
{
    /// <summary>
    /// Raised when a calculation is given inputs that do not fit together.
    /// </summary>
    public class ReportServiceException : Exception
    {
        public ReportServiceException(string message) : base(message)
        {
        }
    }
}
