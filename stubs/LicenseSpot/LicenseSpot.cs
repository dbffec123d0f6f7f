// Stand-in for the LicenseSpot.Framework client library and its licence server: the server is
// not reachable here, so every licence is refused. Nothing in it can make a licence valid.
using System;

namespace LicenseSpot.Framework {
    public enum GenuineResult { Genuine, NotGenuine }

    /// <summary>No licence file can be read here: every file loads as an empty licence.</summary>
    public class LicenseFile {
        public void Load(string path) { }
    }

    public class LicenseValidationInfo {
        public LicenseFile LicenseFile { get; set; }
    }

    public class LicenseSpotServer {
        public LicenseSpotServer(string applicationId) { }
    }

    public class TimeLimit {
        public DateTime EndDate { get; internal set; }
    }

    public class ExtendedLicense {
        const string Refused = "The licence server is not available: the licence could not be validated.";

        internal ExtendedLicense() { }
        public bool IsActivated => false;
        public string SerialNumber => "";
        public DateTime CreatedDate => DateTime.MinValue;
        public string InvalidReason { get; private set; } = "The licence is not activated.";

        public void Activate(string serialNumber, bool generateNewHardwareId) { InvalidReason = Refused; }
        public void Activate(string serialNumber, bool generateNewHardwareId, string licenseFilePath) { InvalidReason = Refused; }
        public void Deactivate() { InvalidReason = Refused; }
        public bool IsGenuine(bool checkHardwareId, string publicKey) { InvalidReason = Refused; return false; }
        public GenuineResult IsGenuineEx() { InvalidReason = Refused; return GenuineResult.NotGenuine; }
        public string GetProperty(string name) { return ""; }
        public TimeLimit GetTimeLimit() { return new TimeLimit { EndDate = DateTime.MinValue }; }
    }

    public static class ExtendedLicenseManager {
        /// <summary>An empty, unactivated licence: no file or key can be read as valid here.</summary>
        public static ExtendedLicense GetLicense(Type type, object instance, LicenseValidationInfo info, string publicKey) {
            return new ExtendedLicense();
        }
    }
}
