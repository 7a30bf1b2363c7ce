/*
 * Outcome of a license operation: a success flag plus output and error text, settable only when
 * the object is created. Failed and Ok build the two common shapes.
 */
namespace C1.Licensing.Models
{
    public class LicenseResult
    {
        public bool Success { get; init; }
        public string Output { get; init; }
        public string Error { get; init; }

        /// <summary>
        /// for common error cases
        /// </summary>
        public static LicenseResult Failed(string error) =>
            new() { Success = false, Error = error };

        public static LicenseResult Ok(string output = "") =>
            new() { Success = true, Output = output };
    }
}
