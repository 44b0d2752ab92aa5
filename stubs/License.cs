// Stand-in for the licence server of the outside signature API that SignLib calls: it refuses
// every licence. No licence file or key is made for it.
using System;
using System.IO;

namespace tr.gov.tubitak.uekae.esya.api.common.util
{
    public static class LicenseUtil
    {
        public static void setLicenseXml(Stream licenseXml)
        {
            licenseXml?.Dispose();
            throw new InvalidOperationException("Lisans reddedildi: imza API'sinin lisansı bu ortamda kabul edilmez.");
        }
    }
}
