/*
 * Signs a file on disk through the Mssign32 SignerSign API, using a certificate loaded from PFX
 * bytes, and then timestamps it if a server is given. Sign builds four unmanaged structures, each
 * made by its own Create helper, which allocates HGlobal memory and copies a managed struct into
 * it. It passes the pointers to SignerSign, and then calls SignerTimeStamp when tsaServer is not
 * null. The finally block reads each structure back to find the nested blocks and the certificate
 * context the helpers allocated, and frees them. So each allocation made in a helper must have a
 * matching release in that block. A nonzero HRESULT from either call becomes an exception that
 * includes the code in hex.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;

namespace SaaS.WebUI.AdminUI.handlers
{
    public static class CodeSigner
    {

        #region Constant definitions. See wintrust.h for values

        // For internal use.
        private const int X509_ASN_ENCODING = 0x00000001;
        /// <summary>
        /// Combined with X509_ASN_ENCODING when the certificate context is created in
        /// CreateSignerCert.
        /// </summary>
        private const int PKCS_7_ASN_ENCODING = 0x00010000;
        // For pvkChoice
        // Private key is accessed through a CryptoAPI key container.
        private const uint PVK_TYPE_KEYCONTAINER = 0x00000002;
        // For dwSubjectChoice
        private const uint SIGNER_SUBJECT_FILE = 0x00000001;
        // For dwCertChoice
        private const uint SIGNER_CERT_STORE = 0x00000002;
        // For dwCertPolicy
        private const uint SIGNER_CERT_POLICY_CHAIN = 0x00000002;
        // For dwSignatureHashAlg
        private const uint CALG_SHA1 = 0x00008004;
        // For dwAttrChoice
        private const uint SIGNER_NO_ATTR = 0x00000000;

        #endregion Constant definitions

        #region WINTRUST.dll P/Invokes

        /// <summary>
        /// Returns an HRESULT that Sign treats as success only when it is zero; CharSet.Unicode
        /// marshals the timestamp string as UTF-16.
        /// </summary>
        [DllImport("Mssign32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int SignerSign(
            IntPtr /*SIGNER_SUBJECT_INFO* */ pSubjectInfo,
            IntPtr /*SIGNER_CERT* */ pSignerCert,
            IntPtr /*SIGNER_SIGNATURE_INFO* */ pSignatureInfo,
            IntPtr /*SIGNER_PROVIDER_INFO* */ pProviderInfo,
            string pwszHttpTimeStamp,             // PCWSTR
            IntPtr psRequest,                     // PCRYPT_ATTRIBUTES
            IntPtr pSipData                       // LPVOID
            );

        /// <summary>
        /// Called after SignerSign with the same subject info pointer, so it stamps the file that
        /// was just signed.
        /// </summary>
        [DllImport("Mssign32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        //  Return an HRESULT with S_OK or a Win32-compatible error code.
        private static extern int SignerTimeStamp(
            IntPtr /*SIGNER_SUBJECT_INFO* */ pSubjectInfo,
             string pwszHttpTimeStamp,             // PCWSTR
             IntPtr psRequest,                     // PCRYPT_ATTRIBUTES
             IntPtr pSipData                       // LPVOID
             );

        /// <summary>
        /// Builds a native certificate context from the DER bytes; the returned handle must be
        /// released with CertFreeCertificateContext, which the finally block of Sign does.
        /// </summary>
        [DllImport("Crypt32.DLL", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr CertCreateCertificateContext(
            int dwCertEncodingType,     // Certificate encoding type
            byte[] pbCertEncoded,       // Pointer to the encoded certificate
            int cbCertEncoded           // The encoded certificate size
            );

        /// <summary>
        /// Its bool result is ignored during cleanup.
        /// </summary>
        [DllImport("Crypt32.DLL", SetLastError = true)]
        private static extern bool CertFreeCertificateContext(
            IntPtr pCertContext         // The certificate context to be freed
            );

        #endregion WINTRUST.dll P/Invokes

        #region Win32 Structures

        /// <summary>
        /// Sequential layout keeps the fields in declaration order to match the native struct;
        /// cbSize is set to the marshalled size of this type.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SIGNER_SUBJECT_INFO
        {
            public uint cbSize;
            /// <summary>
            /// Points to a separately allocated DWORD that CreateSignerSubjectInfo sets to zero;
            /// Sign frees it on its own.
            /// </summary>
            public IntPtr pdwIndex;
            public uint dwSubjectChoice;
            public SubjectChoiceUnion Union1;
            /// <summary>
            /// Explicit layout with every member at offset 0 mimics a C union: there is one pointer
            /// slot, which can be read through either name.
            /// </summary>
            [StructLayout(LayoutKind.Explicit)]
            internal struct SubjectChoiceUnion
            {
                [FieldOffset(0)]
                public IntPtr pSignerFileInfo;   // PSIGNER_FILE_INFO

                [FieldOffset(0)]
                public IntPtr pSignerBlobInfo;   // PSIGNER_BLOB_INFO
            }
        }

        /// <summary>
        /// dwCertChoice tells the API which union member is meant; CreateSignerCert always sets the
        /// store form.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SIGNER_CERT
        {
            public uint cbSize;
            public uint dwCertChoice;
            public SignerCertUnion Union1;
            /// <summary>
            /// Always zero here, so no window handle is passed.
            /// </summary>
            public IntPtr hwnd;
            [StructLayout(LayoutKind.Explicit)]
            internal struct SignerCertUnion
            {
                [FieldOffset(0)]
                public IntPtr pwszSpcFile;

                [FieldOffset(0)]
                public IntPtr pCertStoreInfo;         // PSIGNER_CERT_STORE_INFO

                [FieldOffset(0)]
                public IntPtr pSpcChainInfo;          // PSIGNER_CERT_SPC_CHAIN_INFO
            }
        }

        /// <summary>
        /// The file is given by name only; hFile stays zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SIGNER_FILE_INFO
        {
            public uint cbSize;
            public IntPtr pwszFileName;
            public IntPtr hFile;
        }

        /// <summary>
        /// Tells the API where to find the private key: provider name, provider type and key
        /// container name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SIGNER_PROVIDER_INFO
        {
            public uint cbSize;
            public IntPtr pwszProviderName;
            public uint dwProviderType;
            /// <summary>
            /// Never assigned in CreateSignerProviderInfo, so it is passed as 0.
            /// </summary>
            public uint dwKeySpec;
            public uint dwPvkChoice;
            public SignerProviderUnion Union1;
            [StructLayout(LayoutKind.Explicit)]
            internal struct SignerProviderUnion
            {
                [FieldOffset(0)]
                public IntPtr pwszPvkFileName;

                [FieldOffset(0)]
                public IntPtr pwszKeyContainer;
            }
        }

        /// <summary>
        /// pSigningCert holds the context from CertCreateCertificateContext; hCertStore stays zero,
        /// so no extra store is supplied.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SIGNER_CERT_STORE_INFO
        {
            public uint cbSize;
            public IntPtr pSigningCert;
            public uint dwCertPolicy;
            public IntPtr hCertStore;
        }
        /// <summary>
        /// Only the hash algorithm and "no attributes" are set; every pointer stays zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SIGNER_SIGNATURE_INFO
        {
            public uint cbSize;
            public uint algidHash;
            public uint dwAttrChoice;
            public IntPtr pAttrAuthCode;
            public IntPtr psAuthenticated;
            public IntPtr psUnauthenticated;
        }
        #endregion Win32 Structures

        /// <summary>
        /// Sign file <paramref name="appPath" /> using 
        /// certificate <paramref name="pfxCertPath" />, certificate password <paramref name="certPassword" />
        /// and a timestamp server <paramref name="tsaServer" />.
        /// </summary>
        /// <param name="appPath">File to be signed</param>
        /// <param name="pfxCertPath">Certificate</param>
        /// <param name="certPassword">Certificate password</param>
        /// <param name="tsaServer">timestamp server</param>
        public static void Sign(string appPath, byte[] pfxCertPath, string certPassword, string tsaServer)
        {
            // All four start at zero so the finally block frees only what was created before a
            // failure; e.g. if CreateSignerSubjectInfo throws, only pSignerCert is released.
            IntPtr pSignerCert = IntPtr.Zero;
            IntPtr pSubjectInfo = IntPtr.Zero;
            IntPtr pSignatureInfo = IntPtr.Zero;
            IntPtr pProviderInfo = IntPtr.Zero;
            try
            {
                // pfxCertPath holds the PFX bytes, not a path; a wrong password makes this
                // constructor throw before anything unmanaged is allocated.
                X509Certificate2 signingCertificate = new X509Certificate2(pfxCertPath, certPassword);
                pSignerCert = CreateSignerCert(signingCertificate);
                pSubjectInfo = CreateSignerSubjectInfo(appPath);
                pSignatureInfo = CreateSignerSignatureInfo();
                pProviderInfo = CreateSignerProviderInfo(signingCertificate);

                // making the signature
                int hr = SignerSign(
                    pSubjectInfo,
                    pSignerCert,
                    pSignatureInfo,
                    pProviderInfo,
                    null,       // Optional (“In”). Pointer to a buffer containing a URL of the location of a timestamp authority server to timestamp the file being signed.
                    IntPtr.Zero, // Optional (“In”). Pointer to a buffer containing extra attributes to include in the signature
                    IntPtr.Zero // Optional (“In, Out”). Pointer to a buffer containing provider-specific input and output parameters
                    );

                // Any nonzero HRESULT aborts before timestamping; the finally block still runs.
                if (hr != 0)
                {
                    throw new Exception(string.Format("Error: Sign file {0} using certificate {1} failed, "
                        + "return error code 0x{2:X}", appPath, pfxCertPath, hr));
                }

                // Timestamp file if needed.
                if (tsaServer != null)
                {
                    // The server URL goes here rather than to SignerSign, so signing and stamping
                    // are two calls with separate error messages.
                    hr = SignerTimeStamp(pSubjectInfo, tsaServer, IntPtr.Zero, IntPtr.Zero);
                    if (hr != 0)
                    {
                        throw new Exception(string.Format("Error: time stamps the signed certificate "
                            + "via {0} failed, "
                            + "return error code 0x{1:X}", tsaServer, hr));
                    }
                }
            }
            finally // Clean up.
            {
                if (pSignerCert != IntPtr.Zero)
                {
                    // A copy is read before DestroyStructure because the nested pointers are
                    // needed afterwards; DestroyStructure does not free blocks referenced by
                    // IntPtr fields.
                    var signerCert = (SIGNER_CERT)Marshal.PtrToStructure(pSignerCert, typeof(SIGNER_CERT));
                    Marshal.DestroyStructure(pSignerCert, typeof(SIGNER_CERT));
                    // Read as pCertStoreInfo because CreateSignerCert fills the union with the
                    // store form.
                    if (signerCert.Union1.pCertStoreInfo != IntPtr.Zero)
                    {
                        var storeInfo = (SIGNER_CERT_STORE_INFO)Marshal.PtrToStructure(signerCert.Union1.pCertStoreInfo, typeof(SIGNER_CERT_STORE_INFO));
                        if (storeInfo.pSigningCert != IntPtr.Zero)
                        {
                            // Releases the context created in CreateSignerCert before its holder
                            // block is freed.
                            CertFreeCertificateContext(storeInfo.pSigningCert);
                        }
                        Marshal.FreeHGlobal(signerCert.Union1.pCertStoreInfo);
                    }
                    Marshal.FreeHGlobal(pSignerCert);
                }
                if (pSubjectInfo != IntPtr.Zero)
                {
                    var subjectInfo = (SIGNER_SUBJECT_INFO)Marshal.PtrToStructure(pSubjectInfo, typeof(SIGNER_SUBJECT_INFO));
                    Marshal.DestroyStructure(pSubjectInfo, typeof(SIGNER_SUBJECT_INFO));
                    // Frees the index DWORD allocated in CreateSignerSubjectInfo.
                    Marshal.FreeHGlobal(subjectInfo.pdwIndex);
                    if (subjectInfo.Union1.pSignerFileInfo != IntPtr.Zero)
                    {
                        var fileInfo = (SIGNER_FILE_INFO)Marshal.PtrToStructure(subjectInfo.Union1.pSignerFileInfo, typeof(SIGNER_FILE_INFO));
                        // Frees the UTF-16 copy of the file name before the SIGNER_FILE_INFO block
                        // that points to it.
                        Marshal.FreeHGlobal(fileInfo.pwszFileName);
                        Marshal.FreeHGlobal(subjectInfo.Union1.pSignerFileInfo);
                    }
                    Marshal.FreeHGlobal(pSubjectInfo);
                }
                if (pSignatureInfo != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(pSignatureInfo, typeof(SIGNER_SIGNATURE_INFO));
                    Marshal.FreeHGlobal(pSignatureInfo);
                }
                if (pProviderInfo != IntPtr.Zero)
                {
                    var providerInfo = (SIGNER_PROVIDER_INFO)Marshal.PtrToStructure(pProviderInfo, typeof(SIGNER_PROVIDER_INFO));
                    Marshal.DestroyStructure(pProviderInfo, typeof(SIGNER_PROVIDER_INFO));
                    Marshal.FreeHGlobal(providerInfo.pwszProviderName);
                    // Read through pwszKeyContainer, the union name that CreateSignerProviderInfo
                    // set.
                    Marshal.FreeHGlobal(providerInfo.Union1.pwszKeyContainer);
                    Marshal.FreeHGlobal(pProviderInfo);
                }
            }
        }

        /// <summary>
        /// Takes the provider name, type and container name from the certificate's CSP key info; a
        /// private key that is not CSP-based makes the cast throw InvalidCastException. The two
        /// strings it allocates are freed in Sign.
        /// </summary>
        private static IntPtr CreateSignerProviderInfo(X509Certificate2 cert)
        {
            // https://docs.microsoft.com/en-us/windows/win32/api/mssip/ns-mssip-signer_provider_info
            var privateKey = (ICspAsymmetricAlgorithm)cert.PrivateKey;
            var signerProviderInfo = new SIGNER_PROVIDER_INFO
            {
                cbSize = (uint)Marshal.SizeOf(typeof(SIGNER_PROVIDER_INFO)),
                pwszProviderName = Marshal.StringToHGlobalUni(privateKey.CspKeyContainerInfo.ProviderName),
                // https://docs.microsoft.com/en-us/windows/win32/seccrypto/cryptographic-provider-types
                dwProviderType = (uint)privateKey.CspKeyContainerInfo.ProviderType,
                dwPvkChoice = PVK_TYPE_KEYCONTAINER,
                Union1 = new SIGNER_PROVIDER_INFO.SignerProviderUnion
                {
                    pwszKeyContainer = Marshal.StringToHGlobalUni(privateKey.CspKeyContainerInfo.KeyContainerName),
                }
            };

            //// https://www.pinvoke.net/default.aspx/Structures/SIGNER_PROVIDER_INFO.html
            var ptr = Marshal.AllocHGlobal(Marshal.SizeOf(signerProviderInfo));
            // fDeleteOld is false because the fresh block holds no earlier structure to release.
            Marshal.StructureToPtr(signerProviderInfo, ptr, false);
            return ptr;
        }

        /// <summary>
        /// Makes three HGlobal blocks (the index, the file info and the outer subject info) plus
        /// one string, all of which Sign frees afterwards.
        /// </summary>
        private static IntPtr CreateSignerSubjectInfo(string pathToAssembly)
        {
            // https://docs.microsoft.com/en-us/windows/win32/api/mssip/ns-mssip-signer_subject_info
            var signerSubjectInfo = new SIGNER_SUBJECT_INFO
            {
                cbSize = (uint)Marshal.SizeOf(typeof(SIGNER_SUBJECT_INFO)),
                pdwIndex = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint))),
                dwSubjectChoice = SIGNER_SUBJECT_FILE,
                Union1 = new SIGNER_SUBJECT_INFO.SubjectChoiceUnion
                {
                    pSignerFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SIGNER_FILE_INFO))),
                }
            };

            // Writes a boxed int 0 into the four-byte index block, so the index passed to the API
            // is zero.
            Marshal.StructureToPtr(0, signerSubjectInfo.pdwIndex, false);

            var signerFileInfo = new SIGNER_FILE_INFO
            {
                cbSize = (uint)Marshal.SizeOf(typeof(SIGNER_FILE_INFO)),
                pwszFileName = Marshal.StringToHGlobalUni(pathToAssembly),
                hFile = IntPtr.Zero
            };
            // Fills the block that the union already points at, so the pointer refers to
            // initialized data.
            Marshal.StructureToPtr(signerFileInfo, signerSubjectInfo.Union1.pSignerFileInfo, false);

            //// https://www.pinvoke.net/default.aspx/Structures/SIGNER_SUBJECT_INFO.html
            var ptr = Marshal.AllocHGlobal(Marshal.SizeOf(signerSubjectInfo));
            Marshal.StructureToPtr(signerSubjectInfo, ptr, false);
            return ptr;
        }

        /// <summary>
        /// Puts a store-info block inside the union and a certificate context inside that block;
        /// both are freed in this order in the finally block of Sign.
        /// </summary>
        private static IntPtr CreateSignerCert(X509Certificate2 cert)
        {
            // https://docs.microsoft.com/en-us/windows/win32/api/mssip/ns-mssip-signer_cert
            var signerCert = new SIGNER_CERT
            {
                cbSize = (uint)Marshal.SizeOf(typeof(SIGNER_CERT)),
                dwCertChoice = SIGNER_CERT_STORE,
                Union1 = new SIGNER_CERT.SignerCertUnion
                {
                    //// NOTE: SIGNER_CERT_STORE is used to specify a certificate as a store. This is the only certificate option for SipStore.
                    //// https://docs.microsoft.com/en-us/windows/win32/seccrypto/cert-structure
                    //// https://docs.microsoft.com/en-us/windows/win32/api/mssip/ns-mssip-signer_cert
                    pCertStoreInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SIGNER_CERT_STORE_INFO)))
                },
                hwnd = IntPtr.Zero
            };

            // Create the certificate context to be used as pSigningCert
            // in SIGNER_CERT_STORE_INFO
            IntPtr pSigningCert = CertCreateCertificateContext(PKCS_7_ASN_ENCODING | X509_ASN_ENCODING, cert.GetRawCertData(), cert.GetRawCertData().Length);
            // hCertStore stays zero, so only the signing certificate itself is given, with the
            // chain policy constant.
            var signerCertStoreInfo = new SIGNER_CERT_STORE_INFO
            {
                cbSize = (uint)Marshal.SizeOf(typeof(SIGNER_CERT_STORE_INFO)),
                pSigningCert = pSigningCert,
                dwCertPolicy = SIGNER_CERT_POLICY_CHAIN,
                hCertStore = IntPtr.Zero
            };
            // Copies the store info into the block the union points to before the outer struct is
            // marshalled.
            Marshal.StructureToPtr(signerCertStoreInfo, signerCert.Union1.pCertStoreInfo, false);

            //// https://www.pinvoke.net/default.aspx/Structures/SIGNER_CERT.html
            //// sizeof(SIGNER_CERT) = 24 bytes
            var ptr = Marshal.AllocHGlobal(Marshal.SizeOf(signerCert));
            Marshal.StructureToPtr(signerCert, ptr, false);
            return ptr;
        }

        /// <summary>
        /// Asks for a SHA-1 hash with no extra attributes; because it has no nested allocations,
        /// Sign only needs to free the outer block.
        /// </summary>
        private static IntPtr CreateSignerSignatureInfo()
        {
            // https://docs.microsoft.com/en-us/windows/win32/api/mssip/ns-mssip-signer_signature_info
            var signerSignatureInfo = new SIGNER_SIGNATURE_INFO
            {
                cbSize = (uint)Marshal.SizeOf(typeof(SIGNER_SIGNATURE_INFO)),
                algidHash = CALG_SHA1,
                dwAttrChoice = SIGNER_NO_ATTR,
                pAttrAuthCode = IntPtr.Zero,
                psAuthenticated = IntPtr.Zero,
                psUnauthenticated = IntPtr.Zero
            };

            // Allocated by the size of the value so the native side sees cbSize bytes.
            var ptr = Marshal.AllocHGlobal(Marshal.SizeOf(signerSignatureInfo));
            Marshal.StructureToPtr(signerSignatureInfo, ptr, false);
            return ptr;
        }
    }
}
