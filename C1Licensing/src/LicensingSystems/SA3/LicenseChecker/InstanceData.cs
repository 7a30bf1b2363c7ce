/*
 * Describes the machine instance a license is bound to and turns it into a comma-separated record.
 * Names and OS text go out as unpadded Base64, while user and domain names are reduced to
 * 8-character SHA-256 hashes. InstanceDataHelper derives a small integer token from the instance
 * id and name.
 */
using System;
using System.Linq;
using System.Text;

namespace C1.Licensing.LicensingSystems.SA3.LicenseChecker
{
    internal class InstanceData
    {
        public InstanceData(string instanceName, Guid instanceID, string userName, string userDomain, string osVersion, string extraData = "")
        {
            InstanceName = instanceName;
            InstanceID = instanceID;
            UserName = userName;
            UserDomain = userDomain;
            OSVersion = osVersion;
            ExtraData = extraData;
        }

        public string InstanceName { get; private set; }

        public Guid InstanceID { get; private set; }

        public string UserName { get; private set; }

        public string UserDomain { get; private set; }

        public string OSVersion { get; private set; }

        public string ExtraData { get; private set; }

        /// <summary>
        /// Shortens the "Microsoft Windows NT" prefix before encoding. Null text fields become
        /// empty through Crypto.ToBase64, but a null UserName or UserDomain reaches
        /// Encoding.GetBytes inside Crypto.Hash and throws.
        /// </summary>
        public string Format()
        {
            var temp = OSVersion?.Replace("Microsoft Windows NT", "Win");
            return FormattableString.Invariant($"{Crypto.ToBase64(InstanceName)},{Crypto.ToBase64(InstanceID.ToByteArray())},{Crypto.Hash(UserName, 8)},{Crypto.Hash(UserDomain, 8)},{Crypto.ToBase64(temp)},{Crypto.ToBase64(ExtraData)}");
        }
    }

    internal static class InstanceDataHelper
    {
        /// <summary>
        /// Calculate the hash code of the instance.
        /// Note: The value is fixed. Don't need to consider platform and version.
        /// </summary>
        public static int GetInstanceToken(this InstanceData instance)
        {
            return GetInstanceToken(instance.InstanceID, instance.InstanceName);
        }

        /// <summary>
        /// Walks the 16 Guid bytes followed by the UTF-8 name. Each byte shifts the token left by
        /// one bit and is XOR-ed in, and the token is reduced modulo 997 once it reaches 997. It
        /// therefore stays within 0..996, and after the final +2 the result lies in 2..998. For
        /// example, a first byte of 5 gives 0 &lt;&lt; 1 = 0, then 0 ^ 5 = 5.
        /// </summary>
        public static int GetInstanceToken(Guid instanceId, string instanceName)
        {
            int token = 0;
            var data = instanceId.ToByteArray().Concat(Encoding.UTF8.GetBytes(instanceName));
            foreach (var c in data)
            {
                token <<= 1;
                token ^= c;
                if (token >= 997)
                {
                    token %= 997;
                }
            }

            token += 2;

            return token;
        }
    }
}
