namespace C1.Licensing.LicensingSystems.SA3.LicenseChecker
{
    /// <summary>
    /// A license's state, worst first: SA3ComponentLicense.Compare subtracts states so that the
    /// higher one sorts first.
    /// </summary>
    internal enum ActivationState
    {
        None,
        Invalid,
        Expired,
        GracePeriod,
        Valid
    }
}
