/*
 * Supplies the license to the signing API: LoadFullLicense opens Lisans/lisans.xml under the entry
 * executable's folder and hands that stream to LicenseUtil.setLicenseXml, while
 * GenerateStreamFromString turns a string into a readable stream.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using log4net;

namespace SignLib
{
    public class LisansHelper
    {
        private static bool freeLicenseLoaded = false;
        private static bool testLicenseLoaded = false;

        public static Stream GenerateStreamFromString(string s)
        {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            // Writing leaves the position at the end, so the stream is rewound before a reader
            // gets it.
            stream.Position = 0;
            return stream;
        }

        public static void LoadFullLicense()
        {
            // With an entry location of C:\App\GarviRen.exe, Replace leaves C:\App\ and
            // GetDirectoryName returns C:\App.
            string RootAppPath = Path.GetDirectoryName(
                System.Reflection.Assembly.GetEntryAssembly().Location.ToString().Replace("GarviRen.exe", ""));

            string PathOFLicenseFile = RootAppPath + "/Lisans/lisans.xml";

            tr.gov.tubitak.uekae.esya.api.common.util.LicenseUtil.setLicenseXml(
                new FileStream(PathOFLicenseFile, FileMode.Open, FileAccess.Read));
        }
    }
}
