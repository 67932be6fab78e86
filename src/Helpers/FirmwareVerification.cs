/*
 * Checks a firmware file against a detached RSA signature over its SHA-256 hash, stored as Base64
 * text, using the public key of a certificate shipped beside the running assembly. VerifySignature
 * passes straight to Verify, which picks the certificate from the program's version string, reads
 * both files and calls VerifyData. Any exception raised during the check is logged and counts as a
 * failed verification. On failure a SetupToolException is thrown whose error type separates a
 * missing signature file from every other failure; success returns with no result.
 */
using Newtonsoft.Json;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Reflection;
using System.IO;
using NLog;

namespace SetupTool.Helpers
{
    public static class FirmwareVerification
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private static readonly string CERTIFICATE = "certificates\\certificate.crt";
        private static readonly string CERTIFICATE_DEVELOPERVERSION = "certificates\\certificate_dv.crt";

        private static void Verify(string firmwarePath, string signaturePath)
        {
            // Starts false so that a non-RSA key, or an exception caught below, ends in the
            // failure throw after the try block.
            bool isVerified = false;
            // Set only when the signature file is absent, and then picks the missing-signature
            // error type.
            bool isSignaturefileMissing = false;
            bool checkCertificateChain = true;

            try
            {
                if (File.Exists(signaturePath))
                {
                    string versionInfo = "";
                    Program.GetVersionInfo(ref versionInfo);
                    // Version strings starting with "0." select the developer-version certificate.
                    // Every other version uses the release certificate.
                    bool isNormalVersion = !versionInfo.StartsWith("0.");

                    // Certificate paths are built from the directory holding the executing
                    // assembly, not the process working directory.
                    string currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    logger.Debug("currentDirectory: {0}", currentDirectory);

                    string certificatePath;
                    if (isNormalVersion)
                    {
                        certificatePath = Path.Combine(currentDirectory, CERTIFICATE);
                    }
                    else
                    {
                        certificatePath = Path.Combine(currentDirectory, CERTIFICATE_DEVELOPERVERSION);
                    }

                    X509Certificate2 certificate = new X509Certificate2(certificatePath);

                    if (checkCertificateChain)
                    {
                        // The `as` cast yields null instead of throwing when the key is not an
                        // RSACryptoServiceProvider, which leads to the warning branch with
                        // isVerified still false.
                        RSACryptoServiceProvider csp = certificate.PublicKey.Key as RSACryptoServiceProvider;

                        if (csp != null)
                        {
                            // Load the signature
                            byte[] signedMessage = Convert.FromBase64String(File.ReadAllText(signaturePath));
                            // The whole firmware is read into memory. Malformed Base64 in the
                            // signature file throws a FormatException that is caught below.
                            byte[] data = File.ReadAllBytes(firmwarePath);

                            // Perform verification
                            isVerified = csp.VerifyData(data, "SHA256", signedMessage);

                            if (!isVerified)
                            {
                                logger.Warn("Verification of signed firmware failed. firmwarePath: {0}", firmwarePath);
                            }
                        }
                        else
                        {
                            logger.Warn("The public key in certificate {0} is not using RSA", certificatePath);
                        }
                    }
                }
                else
                {
                    isSignaturefileMissing = true;
                    logger.Warn("Verification of signed firmware failed. The signature file is missing. firmwarePath: {0}", firmwarePath);
                }
            }
            catch (Exception ex)
            {
                // Covers a missing firmware file, an unreadable certificate or bad Base64; each
                // leaves the result unverified, so the general verification-failure error follows.
                logger.Warn(ex, "Signature file could not be validated. firmwarePath: {0}", firmwarePath);
            }

            if (!isVerified)
            {
                if (isSignaturefileMissing)
                {
                    throw new SetupToolException("Firmware verification failed!", SetupToolErrorType.ERROR_FWU_MISSING_SIGNATURE_FILE);
                }
                else
                {
                    throw new SetupToolException("Firmware verification failed!", SetupToolErrorType.ERROR_FWU_VERIFICATION_FAIL);
                }
            }
        }

        /// <summary>
        /// Returns normally only when the signature matched, so callers must be ready to handle
        /// SetupToolException.
        /// </summary>
        public static void VerifySignature(String firmwarePath, String signaturePath)
        {
            Verify(firmwarePath, signaturePath);            
        }
    }
}
