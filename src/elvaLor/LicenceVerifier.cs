using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Cryptography;

namespace elvaLor
{
    /// <summary>
    /// Checks a licence code against MD5 codes of system name, processor identity and product name.
    /// The processor serial number is tried first, then the MAC address.
    /// </summary>
    internal static class LicenceVerifier
    {
        /// <summary>
        /// Calculate a Crockford Base32 encoded string from the MD5 hash of the given text
        /// </summary>
        /// <param name="bytesToHash">The text to hash</param>
        /// <returns>The encoded hash, in blocks of four characters separated by '-'</returns>
        internal static string HashToCode(string bytesToHash)
        {
            // Create MD5 encryptor
            var provider = MD5.Create();
            // Create byte buffer for the text
            var bytesToHashName = System.Text.Encoding.ASCII.GetBytes(bytesToHash);
            // Hash using the MD5 algorithm
            var hashBytesName = provider.ComputeHash(bytesToHashName);
                       
            // Array for converting hash bytes into crockford base32
            var base32Chars1 = new[]
            {
                'A','C','E','G',
                'J','L','N','P',
                'R','T','V','X',
                'B','D','F','H'
            };

            var hash = string.Empty;
            // Each of the 16 hash bytes gives two characters, high nibble first, so 32 characters
            // in eight blocks of four. There is no dash after the last block, so a code is 39
            // characters long.
            for (var ctr = 0; ctr < 32; ctr++)
            {
                // Convert byte pair data into crockford base32
                hash += base32Chars1[(ctr%2 == 0) ? hashBytesName[ctr/2] >> 4 : hashBytesName[ctr/2] & 15];
                // Insert block delimiters which are ignored in crockford
                if ((ctr%4 == 3) && (ctr != 31)) hash += "-";
            }
            return hash;
        }

        #region internal
        /// <summary>
        /// Simpl+ available method for licence verification - implementation does not check trial mode period
        /// </summary>
        /// <param name="nameOfSystem"></param>
        /// <param name="nameOfProduct"></param>
        /// <param name="licenceString"></param>
        /// <param name="logErrors">Whether failures are written to the error log</param>
        /// <returns></returns>
        internal static bool VerifyLicence(string nameOfSystem, string nameOfProduct, string licenceString, bool logErrors)
        {
            // Either identity may stay empty. Only both empty aborts the check.
            var bUsed = string.Empty;
            var macAddress = string.Empty;
            var regexPattern = string.Empty;
            try
            {
                // Query console on the Processor
                var response = string.Empty;
                if (CrestronConsole.SendControlSystemCommand("ver", ref response))
                {
                    // Contains the entire response we need to extract our serial number
                    regexPattern = ".+?\\[.+#(.+?)\\]";                                                                                                       
                    var re = new Regex(regexPattern);
                    var m = re.Match(response);
                    // Check for a successful match before continuing
                    if (m.Success)
                    {
                        // Serial should be in the first group
                        var captureReturn = m.Groups[1].Value;
                        bUsed = captureReturn;
                    }
                }
            }
            catch (Exception ex)
            {
                if (logErrors)
                    ErrorLog.Warn("{0}: Unable to resolve processor serial number: {1}", nameOfSystem, ex.Message);
            }
            try
            {
                macAddress = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
                // Lower-cased with '.', '-' and ':' removed, so every separator style gives the
                // same hash input.
                macAddress = macAddress.ToLower();
                macAddress = macAddress.Replace(".", string.Empty);
                macAddress = macAddress.Replace("-", string.Empty);
                macAddress = macAddress.Replace(":", string.Empty);
            }
            catch (Exception ex)
            {
                if (logErrors)
                    ErrorLog.Warn("{0}: Unable to resolve processor MAC address: {1}", nameOfSystem, ex.Message);
            }
            if (string.IsNullOrEmpty(bUsed) && string.IsNullOrEmpty(macAddress))
            {
                if (logErrors)
                {
                    const string warnString = "{0}: Cannot verify licence [{1}] - unable to continue";
                    ErrorLog.Error(warnString, nameOfSystem, licenceString);
                }
                return false;
            }
            try
            {
                // Every part is lower-cased, and system and product are trimmed, so case and
                // padding never change the code. E.g. system " Sky", serial "AB1" and product "X"
                // hash "skyab1x".
                var bytesToHash1 = String.Format("{0}{1}{2}",
                    nameOfSystem.ToLower().Trim(),
                    bUsed.ToLower(),
                    nameOfProduct.ToLower().Trim());
                var hash1 = HashToCode(bytesToHash1);
                var bytesToHash2 = String.Format("{0}{1}{2}",
                    nameOfSystem.ToLower().Trim(),
                    macAddress.ToLower(),
                    nameOfProduct.ToLower().Trim());
                var hash2 = HashToCode(bytesToHash2);
                // Generated codes are upper case, so the licence is upper-cased before comparing.
                // The dashes must still match exactly.
                if (hash1 == licenceString.ToUpper())

                {
                    const string noticeString = "{0}: Licence verification successful against processor serial number";
                    ErrorLog.Notice(noticeString , nameOfSystem);
                return true;
                }
                if (hash2 == licenceString.ToUpper())
                {
                    const string noticeString = "{0}: Licence verification successful against processor MAC address";
                    ErrorLog.Notice(noticeString, nameOfSystem);
                    return true;
                }
                if (logErrors)
                {
                    const string errorString = "{0}: Licence verification failed [{1}] for MAC '{2}'";
                    ErrorLog.Error(errorString, nameOfSystem, licenceString, macAddress);
                }
            }
            catch (Exception ex)
            {
                // Any exception here, such as a null licenceString, ends with the licence
                // unverified.
                if (logErrors)
                {
                    const string errorString = "{0}: Licence verification failed [{1}] for MAC '{2}': {3}";
                    ErrorLog.Error(errorString, nameOfSystem, licenceString, macAddress, ex.Message);
                }
            }
            return false;
        }
    }
    #endregion
}
