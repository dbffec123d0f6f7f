/*
 * Wraps a LicenseSpot license that is stored in a file under an install folder read from the
 * current user's registry. Instance lazily creates one shared manager. License lazily loads the
 * file and validates it with the public key, then caches the result until Reset or an activation
 * clears it, so the next access reloads. TestValid is the main gate: it asks a LISP function
 * first, then a static flag, then activates through a serial-number dialog if needed, then checks
 * genuineness online. When the server cannot be reached, it allows a limited offline period.
 * Commands and LISP functions expose license info, reactivation and validity checks.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using acAppNS = Autodesk.AutoCAD.ApplicationServices.Core.Application;

using LicenseSpot.Framework;

namespace NordaZo {
    public class LicenseManager {
        public string licFileLocation {
            get {

                // Any missing subkey makes OpenSubKey return null, and the resulting
                // NullReferenceException is a SystemException. The user then sees an alert and an
                // empty string is returned, so the file name is resolved as a relative path.
                RegistryKey previousKeyFinal = Registry.CurrentUser;
                string final = "";
                try {
                    final = (string)previousKeyFinal.OpenSubKey("Software").OpenSubKey("ValnoTro")
                        .OpenSubKey("ProVoz").GetValue("InstallFolder");
                }
                catch (SystemException exc) {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(exc.Message);
                }
                // The folder value is concatenated directly with the file name, so it must end
                // with a path separator.
                return final;
            }
        }

        private LicenseSpot.Framework.ExtendedLicense license;

        private static LicenseManager manager;

        private static DateTime _offlineStartPeriod;

        private const string PublicKey = "<RSAKeyValue><Modulus>YOUR_LICENSESPOT_PUBLIC_KEY_MODULUS</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static LicenseManager Instance {
            get {
                if (manager == null) {
                    manager = new LicenseManager();
                }
                return manager;
            }
        }

        /// <summary>
        /// The cached object is reused until Reset, Activate or TestValid sets it to null, which
        /// forces the file to be loaded and validated again.
        /// </summary>
        public LicenseSpot.Framework.ExtendedLicense License {
            get {
                if (license == null) {
                    var testLicense = new LicenseFile();
                    testLicense.Load(licFileLocation + "licenseProDrive.lic");

                    var info = new LicenseValidationInfo();
                    info.LicenseFile = testLicense;

                    license = LicenseSpot.Framework.ExtendedLicenseManager.GetLicense(typeof(LicenseManager), this, info, PublicKey);
                }
                return license;
            }
        }

        /// <summary>
        /// Returns false when the license is already activated, without contacting the server.
        /// After a successful Activate call, clearing the cache makes IsActivated reflect the
        /// reloaded file.
        /// </summary>
        public bool Activate(string serialNumber) {
            if (!License.IsActivated) {
                License.Activate(serialNumber, true);
                license = null;
                return License.IsActivated;
            }
            else {
                return false;
            }
        }


        private bool _offline = false;
        static TimeSpan _offlinePeriodLimit = TimeSpan.FromMinutes(30);
        public static bool _superLicense = false;
        /// <summary>
        /// The LISP function _testlicense must return a boolean as its first value, because the
        /// cast requires it. A true result skips every other check.
        /// </summary>
        public bool TestValid() {
            TypedValue[] args = { new TypedValue((int)DxfCode.Text, "_testlicense") };
            ResultBuffer rb = acAppNS.Invoke(new ResultBuffer(args));
            if ((bool)rb.AsArray()[0].Value)
                return true;


            if (_superLicense)
                return true;

            bool licenseGenuine = false;

            if (!License.IsActivated) {

                LicenseSpotServer server = new LicenseSpotServer("YOUR-LICENSESPOT-APP-ID");

                LicenseSN frmt = new LicenseSN();
                // Cancelling the serial-number dialog returns false without showing any alert.
                if (frmt.ShowDialog() != DialogResult.OK) return false;
                // Activates with the serial number typed in the dialog and writes the result to
                // the license file. The cache is then cleared so that the genuineness check reads
                // the new state.
                License.Activate(frmt._SN, true, licFileLocation + "licenseProDrive.lic");
                license = null;
            }
            try {
                GenuineResult result = License.IsGenuineEx();
                // Both the extended result and IsGenuine with the public key must succeed.
                licenseGenuine = License.IsGenuine(true, PublicKey) && result == GenuineResult.Genuine;
            }
            catch (System.Exception exc) {
                // Only an exception with exactly this message triggers offline handling. Any other
                // exception leaves licenseGenuine false.
                if (exc.Message == "The LicenseSpot server cannot be reach at this time") {
                    if (!_offline)
                    {
                        // The first unreachable call starts a 30-minute window and passes.
                        // _offline is not cleared when the server answers again, so the window
                        // keeps counting from that first start: a failure at 10:00 lets a call at
                        // 10:29 pass, and a call at 10:30 fails.
                        _offline = true;
                        _offlineStartPeriod = DateTime.Now;
                        licenseGenuine = true;
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("ProDrive license server: No internet connection!\nSession will be limited to " + _offlinePeriodLimit.TotalMinutes.ToString() + " minutes!");
                    }
                    else
                    {
                        licenseGenuine = DateTime.Now.Subtract(_offlineStartPeriod) < _offlinePeriodLimit;
                    }
                }
            }
            if (!licenseGenuine) {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(License.InvalidReason);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("License S/N: " + License.SerialNumber);
            }
            return licenseGenuine;
        }

        public bool GetLicenseInfo() {
            // Reset first, so the information shown comes from a fresh load of the license file.
            // The method always returns true.
            Reset();
            var doc = acAppNS.DocumentManager.MdiActiveDocument;

            string info = "ProDrive License information:\n\n";
            info += "S/N:" + License.SerialNumber.ToString();
            info += "\n\nUser: " + License.GetProperty("User");
            info += "\nE-mail: " + License.GetProperty("E-mail");
            info += "\nCompany: " + License.GetProperty("Company");
            info += "\n\n\nLicense created: " + License.CreatedDate.ToShortDateString();
            var valid = License.GetTimeLimit();
            info += "\nValid until: " + valid.EndDate.ToShortDateString();


            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(info);
            return true;
        }

        public void Reset() {
            license = null;
        }

        [CommandMethod("PDLICENSEUPDATE")]
        public void ReActivate() {
            // Clears the cache, then deactivates and reactivates the license with its own serial
            // number.
            Reset();
            License.Deactivate();
            License.Activate(License.SerialNumber, true);
        }

        [LispFunction("_PDtestLicense")]
        public bool TestLicenseValid(ResultBuffer args) {
            // Each LISP call reloads the license before validating it.
            Reset();
            return TestValid();
        }

        [LispFunction("__PDLicenseON")]
        public int SuperLicense(ResultBuffer args) {
            // Sets a static flag that makes every later TestValid call pass. Returns -1 to LISP.
            _superLicense = true;
            return -1;
        }

        [CommandMethod("PDLICENSEINFO")]
        public void FuncCommand_1() //this method can have any name
        {
            var doc = acAppNS.DocumentManager.MdiActiveDocument;
            // Uses the shared Instance rather than the command's own object, so the cached license
            // state stays in one place.
            LicenseManager LIC = LicenseManager.Instance;
            LIC.GetLicenseInfo();
        }
    }
}
