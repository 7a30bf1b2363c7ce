namespace C1DataUsageCommon.Models.DataUsage
{
    //These are the encryption and decryption password and salt values
    public class EncryptionCredentials
    {
        /// <summary>
        /// Fed with Salt into PBKDF2; both must match between encrypt and decrypt.
        /// </summary>
        public string Password { get; set; }
        public string Salt { get; set; }
    }
}
