using System;
using System.IO.Compression;


namespace GarbeBex.Syndication
{
    public class RssUtils
    {
        /// <summary>
        /// hashes the string and returns the hash as a Base64 string;
        /// an empty string yields an empty signature
        /// 
        /// this method should be used in all cases where we're creating new GUIDs
        /// </summary>        
        public static string GetGuidSignature(System.Security.Cryptography.HashAlgorithm hasher, string strToHash)
        {
            // An empty string returns "" without hashing. A null string throws at this line.
            if (strToHash.Length == 0) { return ""; }

            // The signature depends on UTF-8 bytes, and changing the encoding would change every
            // identifier built from it.
            byte[] toHash = System.Text.Encoding.UTF8.GetBytes(strToHash);

            byte[] hash = hasher.ComputeHash(toHash);
            return Convert(hash);
        }

        /// <summary>
        /// note that the convert methods that we used for almost a year actually broke
        /// the normal guid convention; that method is preserved here for backwards compatibility
        /// </summary>        
        public static string GetOldGuidSignature(System.Security.Cryptography.HashAlgorithm hasher, string strToHash)
        {
            if (strToHash.Length == 0) { return ""; }

            byte[] toHash = System.Text.Encoding.UTF8.GetBytes(strToHash);
            byte[] hash = hasher.ComputeHash(toHash);

            // This must stay on the old digit format so identifiers stored earlier still match.
            return ConvertOld(hash);
        }

        /// <summary>this is the normal Signature function; 
        /// it returns the hash as a Base64 string
        /// </summary>
        public static string GetSignature(System.Security.Cryptography.HashAlgorithm hasher, string strToHash)
        {
            // There is no empty check here, so "" gives the signature of the zero-length input
            // rather than an empty string.
            byte[] toHash = System.Text.Encoding.UTF8.GetBytes(strToHash);
            byte[] hash = hasher.ComputeHash(toHash);

            return Convert(hash);
        }

        /// <summary>this is the old Signature function; 
        /// it returns the hash bytes written one after another as numbers
        /// </summary>
        public static string GetOldSignature(System.Security.Cryptography.HashAlgorithm hasher, string strToHash)
        {

            byte[] toHash = System.Text.Encoding.UTF8.GetBytes(strToHash);
            byte[] hash = hasher.ComputeHash(toHash);

            return ConvertOld(hash);
            
        }

        private static string ConvertOld(byte[] hash)
        {
            string retVal = "";
            // Digits are joined with no separator, so each byte gives one to three digits and the
            // length varies. Different hashes can collide: bytes {1, 23} and {12, 3} both give
            // "123".
            for (int x=0; x<hash.Length; x++)
            {
                retVal +=  hash[x].ToString();  
            }

            return retVal;          
        }


        /// <summary>
        /// Base64 emits four characters per three bytes, so a 20-byte hash gives 28 characters
        /// ending in one '='.
        /// </summary>
        private static string Convert(byte[] hash)
        {
            // return Base64 instead of integers b/c it's too big
            return System.Convert.ToBase64String(hash);
        }


    }
}
