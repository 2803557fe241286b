/*
 * Produces MD5 digests as 32-character lowercase hex strings. The overloads that take a customer
 * number build their input by concatenating the number, the secret key and a tick count, and then
 * hash that string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace QuaneVex.Utilities {
    public class MD5Hash {

        public static string MD5(DateTime time, int customerNr, string secretKey) {
            // The order is customer number, then key, then ticks. For example, 42, "k" and 100
            // hash the string "42k100".
            return MD5(customerNr + secretKey + time.Ticks);
        }

        public static string MD5(long ticks, int customerNr, string secretKey) {
            return MD5(customerNr + secretKey + ticks);
        }

        public static string MD5(string value) {
            byte[] tmpSource;
            byte[] tmpHash;

            //Create a MD5 Hash
            tmpSource = System.Text.Encoding.Default.GetBytes(value);
            try {
                tmpHash = new MD5CryptoServiceProvider().ComputeHash(tmpSource);

                string hash_str = "";

                foreach(byte n in tmpHash) {
                    // Bytes below 16 get a leading zero, so each byte adds exactly two characters.
                    if(n < 16)
                        hash_str = hash_str + ("0" + n.ToString("x"));
                    else
                        hash_str = hash_str + n.ToString("x");
                }

                return hash_str;
            } catch(Exception e) {
                throw e;
            }
        }

    }
}
