/*
 * Wraps an unpacked license, or null data for one that failed to load, and derives display, expiry
 * and state values from it. Edition, features and flags are read once in the constructor from the
 * Features and ExtraData strings through JsonHelper. State compares the days left with the grace
 * period. Compare orders licenses best-first, which ProductManager uses for sorting and SA3License
 * uses to pick its current license. Design-time trials can expire relative to an install date, and
 * run-time trials relative to a build date.
 */
using System;
using System.Collections.Generic;

namespace C1.Licensing.LicensingSystems.SA3.LicenseChecker
{
    internal abstract class SA3ComponentLicense
    {
        private LicenseData _data;
        private string _nativeData;

        protected SA3ComponentLicense(LicenseData data, string nativeData)
        {
            _data = data;
            _nativeData = nativeData;

            // With null data or a missing key, string values become empty and int values 0, so a
            // license without data has no features, no grace period and every flag false.
            Edition = JsonHelper.GetLicenseValue<string>(_data?.Features, "E") ?? string.Empty;

            var features = JsonHelper.GetLicenseValue<string>(_data?.Features, "F");
            // A comma-separated list; for example "A,B" gives {"A","B"}, and the entries are not
            // trimmed.
            var featuresList = features?.Split(',');
            Features = new HashSet<string>(featuresList ?? Array.Empty<string>());

            GracePeriod = JsonHelper.GetLicenseValue<int>(_data?.Features, "GP");
            AllowPlugIn = JsonHelper.GetLicenseValue<int>(_data?.Features, "P") == 1;
            BuiltInTrial = JsonHelper.GetLicenseValue<int>(_data?.Features, "T") == 1;
            LocalUsage = JsonHelper.GetLicenseValue<string>(_data?.ExtraData, "LOCAL") ?? string.Empty;
        }

        protected LicenseData Data
        {
            get
            {
                return _data;
            }
        }

        public string NativeData
        {
            get
            {
                return _nativeData;
            }
        }

        public abstract string DisplayName { get; }

        public Guid ProductId
        {
            get
            {
                return _data == null ? Guid.Empty : _data.ProductId;
            }
        }

        public string SerialKey
        {
            get
            {
                return _data?.MaskedSerialKey ?? string.Empty;
            }
        }

        public string BasedSerialKey
        {
            get
            {
                return _data == null ? string.Empty : GetBaseKey(_data);
            }
        }

        public DateTimeOffset Date
        {
            get
            {
                return _data == null ? DateTimeOffset.MinValue : _data.Date;
            }
        }

        public Version Version
        {
            get
            {
                return _data?.Version ?? new Version();
            }
        }

        public bool ApplyToAllVersion
        {
            get
            {
                // True only when data exists and its version number is 0, the same any-version
                // case that ProductDescriptor.Accepts admits.
                return _data != null && Crypto.VersionToNumber(_data.Version) == (ulong)0;
            }
        }

        public string Edition
        {
            get;
            private set;
        }

        public HashSet<string> Features
        {
            get;
            private set;
        }

        public int GracePeriod
        {
            get;
            private set;
        }

        public bool AllowPlugIn
        {
            get;
            private set;
        }

        public bool BuiltInTrial
        {
            get;
            private set;
        }

        public string LocalUsage
        {
            get;
            private set;
        }

        public bool CanRefresh
        {
            get
            {
                return _data == null ? false : _data.ActivationParameters.AllowDeactivation;
            }
        }

        public bool CanDeactivate
        {
            get
            {
                return _data == null ? false : _data.ActivationParameters.AllowDeactivation;
            }
        }

        public bool Trial
        {
            get
            {
                return _data == null ? false : _data.ActivationParameters.Trial;
            }
        }

        /// <summary>
        /// Whole days from today to the local expiry date: expiry tomorrow gives 1, today gives 0,
        /// yesterday gives -1; null when there is no expiry date.
        /// </summary>
        public int? LeftDays
        {
            get
            {
                if (!ExpiredDate.HasValue)
                    return null;

                return (int)(ExpiredDate.Value.LocalDateTime.Date - DateTime.Today.Date).TotalDays;
            }
        }

        /// <summary>
        /// Adds the grace period to LeftDays; for example -3 days with GracePeriod 7 gives 4.
        /// </summary>
        public int? LeftGraceDays
        {
            get
            {
                int? leftDays = LeftDays;
                if (!leftDays.HasValue)
                    return null;
                else
                    return leftDays + GracePeriod;
            }
        }

        public virtual DateTimeOffset? ExpiredDate
        {
            get
            {
                return Data?.ActivationParameters.ExpiredDate?.ToLocalTime();
            }
        }

        /// <summary>
        /// Null data gives Invalid, and no expiry or days &gt;= 0 gives Valid. Otherwise, expired 3
        /// days ago with a grace period of 7 gives -3 + 7 = 4, which is GracePeriod; with a grace
        /// period of 2 it gives -1, which is Expired.
        /// </summary>
        public ActivationState State
        {
            get
            {
                if (_data == null)
                    return ActivationState.Invalid;

                var days = LeftDays;
                if (!days.HasValue)
                    return ActivationState.Valid;

                if (days >= 0)
                    return ActivationState.Valid;

                var gracePeriod = GracePeriod;
                days = LeftDays;
                days += gracePeriod;

                if (days >= 0)
                    return ActivationState.GracePeriod;

                return ActivationState.Expired;
            }
        }

        /// <summary>
        /// A negative result puts lic1 first. Nulls go last. Then the larger numeric State wins, a
        /// non-trial beats a trial, and more remaining grace days win. Ties fall back to ordinal
        /// DisplayName order.
        /// </summary>
        public static int Compare(SA3ComponentLicense lic1, SA3ComponentLicense lic2)
        {
            if (lic1 == lic2)
                return 0;

            if (lic1 == null || lic2 == null)
                return lic1 == null ? 1 : -1;

            // Negative when lic1 has the larger numeric ActivationState value, so that license
            // sorts first.
            if (lic1.State != lic2.State)
                return lic2.State - lic1.State;

            if (lic1.Trial != lic2.Trial)
                return lic1.Trial ? 1 : -1;

            // A license with no expiry is given a very large day count, so it outranks any dated
            // license.
            var leftDays1 = lic1.LeftGraceDays ?? 3650000;
            var leftDays2 = lic2.LeftGraceDays ?? 3650000;

            if (leftDays1 != leftDays2)
                return leftDays2 - leftDays1;

            return string.CompareOrdinal(lic1.DisplayName, lic2.DisplayName);
        }

        /// <summary>
        /// Reads "BK" from ExtraData and formats it; null ExtraData, a missing key or any
        /// exception, including null licenseData, gives an empty string.
        /// </summary>
        public static string GetBaseKey(LicenseData licenseData)
        {
            try
            {
                if (licenseData.ExtraData != null)
                {
                    string sk = JsonHelper.GetLicenseValue<string>(licenseData.ExtraData, "BK");
                    if (!string.IsNullOrEmpty(sk))
                        SerialKeyHelper.TryFormatSerialKey(ref sk, false, true, string.Empty);

                    return sk ?? string.Empty;
                }
            }
            catch { }

            return string.Empty;
        }
    }

    /// <summary>
    /// A license loaded from a product's license file; its display name is the file name after
    /// formatting.
    /// </summary>
    internal sealed class SA3DesignTimeLicense : SA3ComponentLicense
    {
        private Product _product;
        private string _filename;
        private string _displayName;

        public SA3DesignTimeLicense(Product product, string filename, LicenseData data, string nativeData) : base(data, nativeData)
        {
            _product = product;
            _filename = filename;

            // The formatting applies to the local copy of the parameter, so _filename keeps the
            // raw name and only _displayName is formatted.
            SerialKeyHelper.TryFormatSerialKey(ref filename, true, true, string.Empty);
            _displayName = filename;
        }

        public Product Product
        {
            get { return _product; }
        }

        public string FileName
        {
            get { return _filename; }
        }

        public override string DisplayName
        {
            get { return _displayName; }
        }

        /// <summary>
        /// A license that is both a built-in trial and a trial expires 30 days after its recorded
        /// install date, for example installed on the 10th and expiring on the 40th day after month
        /// start, as long as that date is no more than a day in the future; otherwise the base
        /// expiry applies.
        /// </summary>
        public override DateTimeOffset? ExpiredDate
        {
            get
            {
                if (this.BuiltInTrial && this.Trial)
                {
                    if (this.Data == null)
                        return base.ExpiredDate;

                    var dtInstall = this.Product.Data.GetLicenseInstallDate(this.Data.ActivationCode);
                    if (dtInstall != null && dtInstall <= DateTimeOffset.UtcNow.AddDays(1))
                        return dtInstall.Value.AddDays(30);
                }

                return base.ExpiredDate;
            }
        }
    }

    /// <summary>
    /// A license built into a compiled output; its display name is the base key, or the masked
    /// serial key when there is no base key.
    /// </summary>
    internal sealed class SA3RunTimeLicense : SA3ComponentLicense
    {
        private DateTimeOffset _buildDate;
        private string _buildMachine;
        private string _displayName;

        public SA3RunTimeLicense(LicenseData data, string nativeData, DateTimeOffset buildDate, string buildMachine) : base(data, nativeData)
        {
            _buildDate = buildDate;
            _buildMachine = buildMachine;

            var key = BasedSerialKey;
            _displayName = string.IsNullOrEmpty(key) ? SerialKey : key;
        }

        public override string DisplayName
        {
            get { return _displayName; }
        }

        public DateTimeOffset BuildDate
        {
            get
            {
                return _buildDate;
            }
        }

        public string BuildMachine
        {
            get
            {
                return _buildMachine;
            }
        }

        /// <summary>
        /// A non-trial run-time license has no expiry, so it is always Valid while it has data. A
        /// trial expires 30 days after the build date, unless the build date is in the future, in
        /// which case the base expiry applies.
        /// </summary>
        public override DateTimeOffset? ExpiredDate
        {
            get
            {
                if (Trial)
                {
                    var dtBuild = _buildDate;
                    if (dtBuild > DateTimeOffset.UtcNow)
                        return base.ExpiredDate;
                    else
                        return dtBuild.AddDays(30);
                }

                return null;
            }
        }
    }
}
