/*
 * Loads a password-protected certificate blob and adds its certificates to the current user's
 * personal store. It then exposes, through the static clientCert field, the store entries whose
 * hash matches the certificate parsed from the blob.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;

namespace FENNEDOR
{
    public class ClientCertificate {
        public static X509Certificate2Collection clientCert = null;
        internal static byte[] certData = null;
        internal static string certPass = "";
        public static int loadClientCertificate(string format, byte[] data, string password)
        {
            try
            {
                // The raw bytes and password are kept in static fields even when loading fails
                // later.
                certData = data;
                certPass = password;
                X509Certificate2 cert = new X509Certificate2(data, password);
                X509Certificate2Collection col = new X509Certificate2Collection();
                col.Import(data, password,
                X509KeyStorageFlags.Exportable 
                | X509KeyStorageFlags.PersistKeySet
                );
                X509Store st = new X509Store(StoreName.My);
                st.Open(OpenFlags.MaxAllowed);
                try
                {
                    if (col!=null && col.Count > 0) st.AddRange(col);
                }
                catch { }
                X509Certificate2Collection results = new X509Certificate2Collection();
                var everything = st.Certificates.GetEnumerator();
                while (everything.MoveNext())
                {
                    X509Certificate2 c = everything.Current;
                    // Hash matching picks the store entry equal to the parsed certificate, so
                    // results stays empty if adding failed and no earlier copy exists.
                    if (c.GetCertHashString() == cert.GetCertHashString())
                            results.Add(c);
                }
                clientCert = results;                    
                return 0;
            }
            catch
            {
            }
            // Any failure leaves clientCert null and returns 1; success returns 0.
            clientCert = null;
            return 1;            
        }            
    }
}
