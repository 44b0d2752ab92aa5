/*
 * Signs one file from the command line. It adds the given PKCS#11 module path to the library's
 * path list and detects devices. It then takes the first device that reports a certificate, checks
 * the PIN on that device and signs the input in the requested format. The signed bytes are written
 * to the output path.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quadatro.SignerLibrary;
using Quadatro.SignerLibrary.Helper;
using Quadatro.SignerLibrary.Models;

namespace SignFile
{
    /// <summary>
    /// Signs a file on the first PKCS#11 device that holds a certificate:
    /// SignFile MODULE PIN INPUT OUTPUT [FORMAT], FORMAT defaulting to CAdES-BES.
    /// </summary>
    internal static class Program
    {
        private static async Task<int> Main(string[] args)
        {
            // The exit codes are 2 for a usage error (fewer than four arguments), 1 for any later
            // failure and 0 for success.
            if (args.Length < 4)
            {
                Console.Error.WriteLine("Kullanım: SignFile MODULE PIN INPUT OUTPUT [CAdES-BES|XAdES-BES|ASiC-S|ASiC-E|PAdES-BES]");
                return 2;
            }
            string module = args[0], pin = args[1], input = args[2], output = args[3];
            // The optional fifth argument is passed on as given; this program does not check it
            // against the formats in the usage line.
            string format = args.Length > 4 ? args[4] : "CAdES-BES";

            // The library lists Windows driver paths only; the caller adds its module to the cached list.
            var paths = Pkcs11PathConfiguration.GetAvailablePaths();
            // The Contains check keeps the module from being listed twice when the library's list
            // already holds it.
            if (!paths.Contains(module)) paths.Add(module);

            using (var service = new QuadatroSignerService())
            {
                var devices = await service.DetectDevicesAsync();
                // The first device reporting a certificate is used, whichever path it came from,
                // so it need not be the module given on the command line.
                var device = devices.FirstOrDefault(d => d.HasCertificate);
                if (device == null)
                {
                    Console.Error.WriteLine("Sertifikalı cihaz bulunamadı.");
                    return 1;
                }

                // A wrong PIN stops here with the device name in the message, before any signing
                // is tried.
                if (!await service.VerifyPinAsync(device, pin))
                {
                    Console.Error.WriteLine($"PIN hatalı: {device.Name}");
                    return 1;
                }

                // The same PIN is passed again because signing takes the device and PIN itself
                // rather than reusing the verified state.
                var response = await service.SignFileAsync(input, device, pin, new SignRequest { SignatureFormat = format });
                if (!response.Success)
                {
                    Console.Error.WriteLine($"İmzalanamadı: {response.ErrorMessage}");
                    return 1;
                }

                // SignedData is written only once Success is confirmed; File.WriteAllBytes
                // replaces any existing file at the output path.
                File.WriteAllBytes(output, response.SignedData);
                Console.WriteLine($"Cihaz: {device.Name}");
                Console.WriteLine($"İmzalı dosya: {output}");
                return 0;
            }
        }
    }
}
