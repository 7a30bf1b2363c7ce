namespace C1.Licensing.LicensingSystems.SA3.LicenseChecker
{
    /// <summary>
    /// A serial key's kind is its digit three places from the end, 0 to 9; Error lies outside that
    /// range.
    /// </summary>
    internal enum SerialKeyKind
    {
        Error = -1
    }
}
