/*
 * Hooks the plugin into AutoCAD and decides whether the current session is licensed. On load,
 * Initialize runs TurnPath's initialization call. CheckLicence passes in any of three cases: a
 * flag set from LISP is on; a removable volume holds a license file whose first line equals that
 * volume's serial number after a digit-to-character mapping; or the USERR5 system variable equals
 * a fixed value. Otherwise it prints a message and returns false. GETUSBSERIAL prints each
 * removable volume's serial number, which is the input to that mapping.
 */
using System;
using System.IO;
using System.Management;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.EditorInput;

using acAppNS = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NordaZo {
    public class AppExtension : IExtensionApplication {
        private static bool _testLicence = false;

        public void Initialize() {
            TurnPath.ProVozInitCmd();
        }
        public void Terminate() {}

        public static bool CheckLicence() {
            var doc = acAppNS.DocumentManager.MdiActiveDocument;

            // The LISP-set flag is checked before any volume is queried, so once it is on the WMI
            // scan never runs.
            if (_testLicence)
                return true;


            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Volume");
            foreach (ManagementObject obj in searcher.Get()) {
                // In Win32_Volume, DriveType 2 means a removable disk, so fixed, network and
                // optical volumes are skipped.
                if (obj.GetPropertyValue("DriveType").ToString() == "2") {
                    // These defaults survive when a property is missing or no license file exists,
                    // because GetFiles(...)[0] then throws and the exception is swallowed. The
                    // read below then uses the default path, and its exception is also caught, so
                    // the loop simply moves on to the next volume.
                    string serialno = "000";
                    string vallor = "NISTA";
                    try {
                        serialno = obj.GetPropertyValue("SerialNumber").ToString();
                        vallor = Directory.GetFiles(obj.GetPropertyValue("DriveLetter").ToString() + "\\", "ProVoz-lic.lic")[0];
                    }
                    catch (System.Exception ex) {
                    }

                    try {
                        string[] appBat = System.IO.File.ReadAllLines(vallor);
                        // The chained replacements turn each digit into a character that is not a
                        // digit, so later replacements never touch earlier output. For example,
                        // serial 1203 gives S-CP. Because 3 and 8 both map to P, and 4 and 9 both
                        // map to R, different serials can produce the same expected line.
                        if (appBat[0] == serialno.Replace("0", "C").Replace("1", "S").Replace("2", "-").Replace("3", "P").Replace("4", "R").Replace("5", "O").Replace("6", "V").Replace("7", "Z").Replace("8", "P").Replace("9", "R"))
                            return true;
                    }
                    catch (System.Exception exL) {
                    }
                }
            }



            // The check is an exact double equality against a fixed number, so a value that
            // differs even slightly does not pass.
            if (double.Parse(acAppNS.GetSystemVariable("USERR5").ToString()) - 2945.2511 == 0)
                return true;

            doc.Editor.WriteMessage("\nNO LICENSE FOUND!!!");
            return false;
        }


        /// <summary>
        /// Prints 000 for a volume whose serial number could not be read. The license file lookup
        /// here does not affect the output.
        /// </summary>
        [CommandMethod("GETUSBSERIAL")]
        public static void GetUSBSerial()// MUST be same name as in the .cuix file
        {
            var doc = acAppNS.DocumentManager.MdiActiveDocument;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Volume");
            foreach (ManagementObject obj in searcher.Get()) {
                if (obj.GetPropertyValue("DriveType").ToString() == "2") {
                    string serialno = "000";
                    string vallor = "NISTA";
                    try {
                        serialno = obj.GetPropertyValue("SerialNumber").ToString();
                        vallor = Directory.GetFiles(obj.GetPropertyValue("DriveLetter").ToString() + "\\", "ProVoz-lic.lic")[0];
                    }
                    catch (System.Exception ex) {
                    }
                    doc.Editor.WriteMessage("\nSerial numner:" + serialno);
                }
            }
        }
        /// <summary>
        /// Sets the static flag for the rest of the AutoCAD session and returns 1 to LISP.
        /// </summary>
        [LispFunction("CS__LICENCE")]
        public int TestPurposeLicence(ResultBuffer rb) {
            _testLicence = true;
            return 1;
        }
    }
}
