/*
 * Runs as a command-line entry point. After pinning the working directory, forcing TLS 1.2 and
 * deleting .tmp files, it opens FrmImzala in CAdES mode for a JSON first argument. Otherwise it
 * looks up each argument as a .srg file under Sorgu and hands each existing one to Process.Start.
 * Exceptions are logged to hata.txt.
 */
using draleVio.Business;
using draleVio.EImza.Forms;
using draleVio.Model;

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace draleVio
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Relative paths such as hata.txt below resolve against the executable's folder
            // instead of the folder the program was launched from.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            CleanupTempFiles();

            try
            {

                if (args.Length == 0) return;
                string Parametre = args[0];

                // Only the first argument is tested here. A name like SignRequest.json.bak also
                // matches through the second test, and any further arguments are ignored.
                if (Parametre.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || Parametre.Contains("SignRequest.json"))
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new FrmImzala(Parametre, "CAdES"));
                    return;
                }

                foreach (string r in args)
                {
                    string dosyaYolu = Application.StartupPath + "\\Sorgu\\" + r + ".srg";

                    // GetFullPath resolves .. segments, so an argument such as ..\x becomes
                    // StartupPath\x.srg, fails the case-insensitive prefix test and is skipped.
                    if (File.Exists(dosyaYolu) && Path.GetFullPath(dosyaYolu).ToUpper().StartsWith((Application.StartupPath + "\\Sorgu\\").ToUpper()))
                    {
                        new Process().Start(dosyaYolu);
                    }
                }
            }
            catch (Exception ex)
            {
                // WriteAllText replaces the file, so it keeps only the latest failure's message
                // followed by its stack trace.
                File.WriteAllText("hata.txt", ex.Message);
                File.AppendAllText("hata.txt", ex.StackTrace);
            }
        }

        /// <summary>
        /// Each failed delete is swallowed on its own so one locked file does not stop the rest,
        /// and a failure to list the folder is swallowed too.
        /// </summary>
        private static void CleanupTempFiles()
        {
            try
            {
                string klasor = AppDomain.CurrentDomain.BaseDirectory;
                string[] dosyalar = Directory.GetFiles(klasor, "*.tmp");

                foreach (string dosya in dosyalar)
                {
                    try
                    {
                        File.Delete(dosya);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }
    }
}
