/*
 * Checks that an assembly calling into this library embeds a licence resource whose contents carry
 * an RSA signature made with the key pair matching the public key held by DataSigner.
 * ThrowIfLicenceNotValid finds a resource whose name contains this library's assembly name plus
 * ".lic", reads LicenceData and Signature from its XML, verifies a SHA-256 signature over the
 * UTF-8 bytes of LicenceData, then XOR-decodes LicenceData with the library's assembly name as the
 * pad and parses the result as XML. Assemblies that pass are cached by full name so later checks
 * return at once. Every failure becomes one generic LicenceException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace JalroTix.Framework.Interactivity.Tools
{
    /// <summary>
    /// The only exception type ThrowIfLicenceNotValid lets escape, because its catch block replaces
    /// every other error with one of these.
    /// </summary>
    public class LicenceException : Exception
    {
        public LicenceException()
        {
        }

        public LicenceException( string message ) : base( message )
        {
        }
    }

    internal static class LicenceManager
    {
        #region Fields
        /// <summary>
        /// Built once in the static constructor; the key XML has only Modulus and Exponent
        /// elements, so the provider holds a public key and can verify but not sign.
        /// </summary>
        private static DataSigner signer;
        /// <summary>
        /// Full names of assemblies that passed verification; it gains one entry per newly verified
        /// assembly and Contains is a linear scan.
        /// </summary>
        private static List<string> authenticatedAssemblies;
        private static RNGCryptoServiceProvider cryptoRandom;
        #endregion

        #region Construction
        static LicenceManager()
        {
            signer = new DataSigner(
@"<RSAKeyValue><Modulus>xjxnA/ptfWJLA/Ir92+fLqVbdVI5j4yuKyKLBI1WrWLAAfi0Hnzg+X7NUXh5b4j6nLZWdmLyOC5/F+JCN+oabHsptqv+NVsYeoZXXqxpZcgCr9dCqZwHZ2WkVn0FFoxSBtdF9WI/+GVlgpqLrBOiKbwkHEVYDHH4tzU3evNHvyE=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>" );
            authenticatedAssemblies = new List<string>();
            cryptoRandom = new RNGCryptoServiceProvider();
        }
        #endregion

        #region Implementation
        internal static void ThrowIfLicenceNotValid( Assembly callingAssembly )
        {
            try
            {
                if (callingAssembly == null)
                {
                    throw new LicenceException( "Calling assembly cannot be null" );
                }

                // A cached caller skips resource reading and signature verification entirely.
                if (authenticatedAssemblies.Contains( callingAssembly.FullName ))
                {
                    return;
                }

                // The resource is matched by substring, not by exact name: if this library's
                // assembly name were Lib, any resource name containing "Lib.lic" qualifies and the
                // first such name is used.
                var executingAssemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                var partialResourceName = $"{executingAssemblyName}.lic";

                var resourceName = callingAssembly.GetManifestResourceNames()
                    .FirstOrDefault( resource => resource.Contains( partialResourceName ) );

                if (resourceName == null)
                {
                    throw new LicenceException( $"Unable to locate resource '{callingAssembly.FullName}' embedded in assembly '{partialResourceName}" );
                }

                // Read in the private licence data as an XML element and convert it to text
                using (var resourceStream = callingAssembly.GetManifestResourceStream( resourceName ))
                    using (var reader = new StreamReader( resourceStream ))
                    {
                        // A malformed resource makes Parse throw, and a missing LicenceData or
                        // Signature element makes Element return null so reading Value throws; the
                        // catch below turns both into LicenceException.
                        var licenceElement = XElement.Parse( reader.ReadToEnd() );

                        var licenceData = licenceElement.Element( "LicenceData" ).Value;
                        var signature = licenceElement.Element( "Signature" ).Value;

                        // Ensure the signature hasn't been tampered with - this proves the licence key is valid!
                        if (!signer.Verify( Encoding.UTF8.GetBytes( licenceData ), Convert.FromBase64String( signature ) ))
                        {
                            throw new LicenceException( "Signature of the licence could not be verified" );
                        }

                        // Decoded with this library's assembly name as the XOR pad; parsing the
                        // result only succeeds if the decoded text is well-formed XML, and a parse
                        // failure is caught like any other.
                        var deobfuscated = Deobfuscate( licenceData, executingAssemblyName );
                        var licence = XElement.Parse( deobfuscated ); // should not throw exception!

                        // Reached only after every step above succeeds, so failed assemblies are
                        // never cached and are checked again on the next call.
                        authenticatedAssemblies.Add( callingAssembly.FullName );
                    }
            }
            catch
            {
                // Ensure that any exception is on purpose (i.e. hide inner details and prevent reverse lookup)
                throw new LicenceException( "Unable to obtain valid licence" );
            }
        }

        #region Helpers
        /// <summary>
        /// XORs each UTF-8 byte at position i with pad byte i % pad length, then Base64-encodes;
        /// with a 5-byte pad, byte 7 uses pad byte 2. XOR with the same pad reverses it, which the
        /// method below does.
        /// </summary>
        private static string Obfuscate( string plainText, string pad )
        {
            var plainBytes = Encoding.UTF8.GetBytes( plainText );
            var padBytes = Encoding.UTF8.GetBytes( pad );

            var obfuscatedBytes = plainBytes.Select( ( b, i ) => (byte)( b ^ padBytes[ i % padBytes.Length ] ) ).ToArray();
            return Convert.ToBase64String( obfuscatedBytes );
        }

        /// <summary>
        /// Reverses the method above: Base64-decode, XOR each byte with the cycled pad bytes, then
        /// read the bytes back as UTF-8.
        /// </summary>
        private static string Deobfuscate( string obfuscatedText, string pad )
        {
            var obfuscatedBytes = Convert.FromBase64String( obfuscatedText );
            var padBytes = Encoding.UTF8.GetBytes( pad );

            var unobfuscatedBytes = obfuscatedBytes.Select( ( b, i ) => (byte)( b ^ padBytes[ i % padBytes.Length ] ) ).ToArray();

            return Encoding.UTF8.GetString( unobfuscatedBytes );
        }


        /// <summary>
        /// Wraps RSACryptoServiceProvider with SHA-256 hashing for signing and verifying byte
        /// arrays.
        /// </summary>
        private class DataSigner
        {
            private RSACryptoServiceProvider provider;
            /// <summary>
            /// Resolved to an OID through CryptoConfig.MapNameToOID on every Sign or Verify call.
            /// </summary>
            private string hashAlgorithm = "System.Security.Cryptography.SHA256CryptoServiceProvider";
            /// <summary>
            /// Only the size the provider is constructed with; FromXmlString then replaces the key,
            /// so the loaded key's own size is what applies.
            /// </summary>
            private int keySize = 1024;

            public DataSigner( string publicOrPrivateKey )
            {
                // A null or empty key string throws ArgumentException; malformed key XML makes
                // FromXmlString throw.
                if (String.IsNullOrEmpty( publicOrPrivateKey ))
                {
                    throw new ArgumentException();
                }

                provider = new RSACryptoServiceProvider( keySize );
                provider.FromXmlString( publicOrPrivateKey );
            }


            public byte[] Sign( byte[] data )
            {
                // Signing needs a private key, so a provider loaded from a public-only key throws
                // InvalidOperationException.
                if (provider.PublicOnly)
                {
                    throw new InvalidOperationException();
                }

                return provider.SignData( data, CryptoConfig.MapNameToOID( hashAlgorithm ) );
            }


            public bool Verify( byte[] data, byte[] signature )
            {
                // Returns false rather than throwing when the signature does not match the data.
                return provider.VerifyData( data, CryptoConfig.MapNameToOID( hashAlgorithm ), signature );
            }
        }
        #endregion
        #endregion
    }
}
