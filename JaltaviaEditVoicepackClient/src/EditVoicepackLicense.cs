using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using Jaltavia.EditVoicepack.Client.Properties;

namespace Jaltavia.EditVoicepack.Client
{
    /// <summary>
    /// The user's licence, checked offline. A key is "payload.signature", both Base64: the
    /// payload is the UTF-8 lines "EditVoicepack", licensee name, e-mail, issuer key, order id and
    /// administrator flag ("1"), signed (RSA, PKCS#1, SHA-256) with the issuer's private key.
    /// Without a valid key the program runs in evaluation mode.
    /// </summary>
    public class EditVoicepackLicense : INotifyPropertyChanged
    {
        // Stand-in for the issuer's public key, which cannot be had: the modulus is the SHA-512
        // hashes of "EditVoicepack licence stand-in 0" to "... 3" with the top and bottom bits
        // set. Nobody holds a matching private key, so no key passes the check.
        private const string PublicKeyModulus = "2eSGeqDeF94V+oCvPMEVCxVwQcL7KrW0qBk+83ymcAfBratgBTaOktQdNrps+qNEjVPSMIPpOQY9yzeHMHUk8e2bRrxEpjl/rSBg/cc2PDmxnygAFjXrfOfXPQ4RowYpX8jf3bifVYvexi0gCrTItTqZR/IvXY0/nJNp11v07B87DmBc7OftK7xN6bKEXt7ATMOaRRTccLGgBpj+7pk+GPpB+DyUg8qincj81WrTJPhTtkwxPpS6BTLEfMEJMt/x5sUBfGYMO21jRC2xC3mj+26EQHZJU4keptAnJbicDQuqvmg8XR0LJKdfULApMtWPPYDu6cIgeSTVc156q/6FIQ==";

        private string licenseKey;

        /// <summary>
        /// The payload lines of the valid key; null in evaluation mode.
        /// </summary>
        private string[] license;

        /// <summary>
        /// Loads the key stored in the user settings; an invalid one sets ConfiguredLicenseKeyError.
        /// </summary>
        private EditVoicepackLicense()
        {
            var storedKey = Settings.Default.LicenseKey;
            if (string.IsNullOrEmpty(storedKey)) return;
            try
            {
                this.license = Verify(storedKey);
                this.licenseKey = storedKey;
            }
            catch (Exception ex)
            {
                ConfiguredLicenseKeyError = new Exception("The stored licence key is not valid, so EditVoicepack runs in evaluation mode. Please enter your licence key again from the main menu.", ex);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public static EditVoicepackLicense Instance { get; } = new EditVoicepackLicense();

        /// <summary>
        /// Set when a key was stored but is not valid; null otherwise.
        /// </summary>
        public static Exception ConfiguredLicenseKeyError { get; private set; }

        /// <summary>
        /// The setter throws for a key that is not valid and then changes nothing. A valid key is
        /// stored in the user settings, and PropertyChanged is raised for all properties.
        /// </summary>
        public string LicenseKey
        {
            get => this.licenseKey;
            set
            {
                this.license = Verify(value);
                this.licenseKey = value;
                Settings.Default.LicenseKey = value;
                Settings.Default.Save();
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
            }
        }

        public bool IsLicensed => this.license != null;

        public bool IsEvaluation => !this.IsLicensed;

        public string UserName => this.license?[1];

        public string LicenseeEmail => this.license?[2];

        public string LicenseIssuerKey => this.license?[3];

        public string OrderId => this.license?[4];

        public bool IsAdministrator => this.license?[5] == "1";

        /// <summary>
        /// Returns the payload lines of a valid key; throws for any other text.
        /// </summary>
        private static string[] Verify(string key)
        {
            var parts = key.Split('.');
            if (parts.Length != 2)
            {
                throw new FormatException("A licence key has two parts.");
            }
            var payload = Convert.FromBase64String(parts[0]);
            using (var rsa = RSA.Create())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(PublicKeyModulus), Exponent = new byte[] { 1, 0, 1 } });
                if (!rsa.VerifyData(payload, Convert.FromBase64String(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    throw new CryptographicException("The licence key's signature is not valid.");
                }
            }
            var lines = Encoding.UTF8.GetString(payload).Split('\n');
            if (lines.Length != 6 || lines[0] != "EditVoicepack")
            {
                throw new FormatException("The licence key is not one for EditVoicepack.");
            }
            return lines;
        }
    }
}
