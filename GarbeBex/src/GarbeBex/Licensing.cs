/*
 * Decides whether the program is licensed and how many trial days remain. The static constructor
 * verifies the stored key once and caches the result, which IsLicensed then returns, and
 * LicenseUpdated must be called to re-check after the key or its dates change. A key is valid when
 * it is a DSA signature, checked against an embedded public key, over machine name, user name and
 * two dates taken from ConfigInfo, and the last check date is not after the expiration date. Trial
 * days come from a separate expiry string.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Text;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Win32;

using GarbeBex.Util;

namespace GarbeBex
{
	public partial class Licensing
	{
        /// <summary>
        /// Written only by LicenseUpdated; read by IsLicensed.
        /// </summary>
        private static bool licensed_ = false;

        /// <summary>
        /// Cannot instantiate
        /// </summary>
        private Licensing() { }

        static Licensing()
        {
            // Runs once before any static member is used, so IsLicensed reflects the stored key
            // from the start.
            LicenseUpdated();
        }

        public static bool IsLicensed
        {
            get { return licensed_; }
        }

        public static bool IsTrialExpired()
        {
            return (GetTrialDaysRemaining() <= 0);
        }

        /// <summary>
        /// Returns 0 when the expiry string fails to parse, the date has passed, or it is more than
        /// 15 days ahead; an expiry 10 days after today gives 10, while expiry today gives 0, so
        /// IsTrialExpired is true.
        /// </summary>
        public static int GetTrialDaysRemaining()
        {
            string time = GetRegExpireString();
            DateTime expTime;

            expTime = new DateTime();

            if (!GetTrialExpDate(time, ref expTime))
            {
                return 0;
            }

            DateTime curDate = DateTime.Now.Date;

            if (expTime.Date < curDate)
            {
                return 0;
            }

            TimeSpan diff = expTime.Date - curDate;

            if (diff.Days > 15)
            {
                return 0;
            }

            return diff.Days;
        }

        public static bool IsLicenseKeyValid(string licKey)
        {
            try
            {
                Logger.Info("Verifying licence key");

                string expDate = ConfigInfo.ExpirationDate;
                string lastCheckDate = ConfigInfo.LastCheckDate;

                // Changing any part, its case or the order here makes every existing key fail
                // verification.
                string combined = System.Environment.MachineName + "_" + ConfigInfo.NORLAZAUsername.ToLower(System.Globalization.CultureInfo.InvariantCulture) + 
                    "_" + expDate + "_" + lastCheckDate;

                // These code page 1252 bytes must match the bytes that were signed when the key
                // was issued.
                byte[] bData = Encoding.GetEncoding(1252).GetBytes(combined);

                Logger.Info("License Key: " + combined);

                SHA1 sha1 = SHA1.Create();
                byte[] hash = sha1.ComputeHash(bData);

                string publicKey;
                StreamReader st = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("GarbeBex.dsapub.xml"));
                publicKey = st.ReadToEnd();

                DSACryptoServiceProvider DSA = new DSACryptoServiceProvider();
                DSA.FromXmlString(publicKey);

                // Bad base64 throws and is caught below, giving false.
                byte[] sigBytes = Convert.FromBase64String(licKey);

                if(!DSA.VerifySignature(hash, sigBytes))
                {
                    Logger.Log(Logger.Level.INFO, "Digital signatures do not match");
                    return false;
                }

                Logger.Log(Logger.Level.INFO, "currentDate: {0}, expDate {1}", lastCheckDate, expDate);

                DateTime currentDate = DateTime.Parse(lastCheckDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
                DateTime expirationDate = DateTime.Parse(expDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);

                // For example, a last check on the same day as expiration still passes, because
                // the comparison allows equality.
                if (currentDate.CompareTo(expirationDate) <= 0)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a missing resource or an unparsable date, ends as false.
                Logger.Log(Logger.Level.WARN, "Error verifying license", e);
            }

            return false;
        }

        public static void LicenseUpdated()
        {
            string licKey = ConfigInfo.LicenseKey;

            licensed_ = IsLicenseKeyValid(licKey);
        }

        private static string GetRegExpireString()
        {
            return ConfigInfo.ExpInfo;
        }

        public static bool HasOldStyleLicenseKey()
        {
            // An empty key also counts as old style.
            return (ConfigInfo.LicenseKey.Length == 29) || (ConfigInfo.LicenseKey.Length == 0);
        }
	}
}
