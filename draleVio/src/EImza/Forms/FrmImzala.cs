using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarviRen.EImza.SignLib;
using Quadatro.SignerLibrary;
using Quadatro.SignerLibrary.Helper;
using Quadatro.SignerLibrary.Models;
using SignLib;

namespace draleVio.EImza.Forms
{
    /// <summary>
    /// Asks for the card's PIN and signs one file: an XML file through SignLib (after its licence
    /// check), or any file in a signature format such as "CAdES" through the signing library,
    /// written beside it as FILE.p7s. SignResult holds the signed file's path, or the reason.
    /// </summary>
    public partial class FrmImzala : Form
    {
        private readonly string _dosyaYolu;
        private readonly string _imzaFormati;

        public FrmImzala(string xmlDosyaYolu) : this(xmlDosyaYolu, null)
        {
        }

        public FrmImzala(string dosyaYolu, string imzaFormati)
        {
            _dosyaYolu = dosyaYolu;
            _imzaFormati = imzaFormati;
            InitializeComponent();
            lblDosya.Text = Path.GetFileName(dosyaYolu);
        }

        public IslemSonuc SignResult { get; private set; }

        /// <summary>Shows the form; OK only when the file was signed.</summary>
        public DialogResult IslemYap() => ShowDialog();

        private async void btnImzala_Click(object sender, EventArgs e)
        {
            btnImzala.Enabled = false;
            try
            {
                SignResult = _imzaFormati == null
                    ? await Task.Run(() => XmlImzala(txtPin.Text))
                    : await DosyaImzalaAsync(txtPin.Text);
            }
            catch (Exception ex)
            {
                SignResult = new IslemSonuc { sonuc = false, msj = ex.Message };
            }
            finally
            {
                btnImzala.Enabled = true;
            }

            if (SignResult.sonuc)
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            lblSonuc.Text = SignResult.msj;
            txtPin.Clear();
            txtPin.Focus();
        }

        private void btnIptal_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private IslemSonuc XmlImzala(string pin)
        {
            LisansHelper.LoadFullLicense();
            return new SignHelper().Sign(_dosyaYolu, pin, SmartCardManager.getInstance());
        }

        private async Task<IslemSonuc> DosyaImzalaAsync(string pin)
        {
            // The signing library lists Windows driver paths only; a PKCS#11 module of this
            // machine is named by the setting Pkcs11Module.
            string modul = ConfigurationManager.AppSettings["Pkcs11Module"];
            var yollar = Pkcs11PathConfiguration.GetAvailablePaths();
            if (!string.IsNullOrEmpty(modul) && !yollar.Contains(modul)) yollar.Add(modul);

            using (var servis = new QuadatroSignerService())
            {
                var cihaz = (await servis.DetectDevicesAsync()).FirstOrDefault(c => c.HasCertificate);
                if (cihaz == null)
                    return new IslemSonuc { sonuc = false, msj = "Sertifikalı imza cihazı bulunamadı." };

                var cevap = await servis.SignFileAsync(_dosyaYolu, cihaz, pin, new SignRequest { SignatureFormat = _imzaFormati });
                if (!cevap.Success)
                    return new IslemSonuc { sonuc = false, msj = cevap.ErrorMessage };

                string imzaliDosya = _dosyaYolu + ".p7s";
                File.WriteAllBytes(imzaliDosya, cevap.SignedData);
                return new IslemSonuc { sonuc = true, msj = imzaliDosya };
            }
        }
    }
}
