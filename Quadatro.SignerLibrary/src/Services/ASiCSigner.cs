using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Quadatro.SignerLibrary.Models;

namespace Quadatro.SignerLibrary.Services
{
    /// <summary>
    /// ASiC (Associated Signature Container) imzalama servisi
    /// </summary>
    public class ASiCSigner
    {
        private readonly ISignatureDeviceService _deviceService;
        private readonly CAdESSigner _cadesSigner;
        private readonly ISimpleLogger<ASiCSigner>? _logger;

        /// <summary>
        /// ASiCSigner constructor
        /// </summary>
        /// <param name="deviceService">İmza cihazı servisi</param>
        /// <param name="cadesSigner">CAdES imzalama servisi</param>
        /// <param name="logger">Logger instance (opsiyonel)</param>
        public ASiCSigner(
            ISignatureDeviceService deviceService,
            CAdESSigner cadesSigner,
            ISimpleLogger<ASiCSigner>? logger = null)
        {
            if (deviceService == null)
                throw new ArgumentNullException(nameof(deviceService));
            if (cadesSigner == null)
                throw new ArgumentNullException(nameof(cadesSigner));

            _deviceService = deviceService;
            _cadesSigner = cadesSigner;
            _logger = logger;
        }

        /// <summary>
        /// ASiC formatında dosya imzalama
        /// </summary>
        /// <param name="files">İmzalanacak dosyalar</param>
        /// <param name="deviceInfo">İmza cihazı bilgileri</param>
        /// <param name="pin">İmza cihazı PIN kodu</param>
        /// <param name="request">İmzalama isteği</param>
        /// <returns>ASiC container (ZIP) byte array olarak</returns>
        public async Task<byte[]> SignFilesAsync(
            List<FileToSign> files,
            DeviceInfo deviceInfo,
            string pin,
            SignRequest request)
        {
            if (files == null || files.Count == 0)
            {
                throw new ArgumentException("İmzalanacak dosya listesi boş olamaz", nameof(files));
            }

            if (deviceInfo == null)
            {
                throw new ArgumentNullException(nameof(deviceInfo), "Cihaz bilgisi gerekli");
            }

            if (string.IsNullOrEmpty(pin))
            {
                throw new ArgumentException("PIN kodu gerekli", nameof(pin));
            }

            if (request == null)
            {
                throw new ArgumentNullException(nameof(request), "İmzalama isteği gerekli");
            }

            _logger?.LogInformation("ASiC imzalama başlatılıyor: Format={Format}, Dosya Sayısı={Count}, Cihaz={DeviceType}",
                request.SignatureFormat, files.Count, deviceInfo.Type);

            try
            {
                // ASiC container oluştur (ZIP formatında)
                using (var zipStream = new MemoryStream())
                {
                    // The mimetype entry must come first and stored uncompressed, which ZipArchive
                    // cannot write; the container starts as an archive holding only that entry,
                    // and the archive below is opened over it to add the rest after it.
                    WriteMimetypeArchive(zipStream, request.SignatureFormat == "ASiC-E" ? "application/vnd.etsi.asic-e+zip" : "application/vnd.etsi.asic-s+zip");

                    // leaveOpen is true so zipStream survives disposing the archive; the archive
                    // must be disposed before ToArray, or the central directory is not yet written
                    // and the bytes are not a valid ZIP.
                    using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Update, true))
                    {
                        // Dosyaları container'a ekle
                        _logger?.LogInformation("Dosyalar container'a ekleniyor...");
                        foreach (var file in files)
                        {
                            // A nameless file aborts the whole call rather than being skipped,
                            // while empty content is only skipped with a warning.
                            if (string.IsNullOrEmpty(file.Name))
                            {
                                throw new ArgumentException($"Dosya adı boş olamaz", nameof(files));
                            }

                            // Skipped empty files are still passed to CreateSignatureAsync and
                            // CreateManifest, which apply their own skip rules.
                            if (file.Content == null || file.Content.Length == 0)
                            {
                                _logger?.LogWarning("Boş dosya atlanıyor: {FileName}", file.Name);
                                continue;
                            }

                            var entry = zip.CreateEntry(file.Name);
                            using (var entryStream = entry.Open())
                            {
                                entryStream.Write(file.Content, 0, file.Content.Length);
                            }
                            _logger?.LogInformation("Dosya eklendi: {FileName}, Boyut={Size} bytes", file.Name, file.Content.Length);
                        }

                        // ASiC-S holds one data object under one signature; several files go into
                        // ASiC-E, where each file has a signature of its own.
                        if (request.SignatureFormat == "ASiC-S" && files.Count(IsStored) > 1)
                        {
                            throw new NotSupportedException("ASiC-S tek dosya içerir; birden fazla dosya için ASiC-E kullanın");
                        }

                        // İmza oluştur (CAdES formatında)
                        _logger?.LogInformation("İmza oluşturuluyor...");
                        // This combined signature is computed even for ASiC-E, where it is never
                        // written; it costs one extra device signing operation with the same PIN.
                        var signature = await CreateSignatureAsync(files, deviceInfo, pin, request);

                        // İmza dosyasını ekle (ASiC-S için META-INF/signature.p7s, ASiC-E için her dosya için ayrı)
                        if (request.SignatureFormat == "ASiC-S")
                        {
                            var signatureEntry = zip.CreateEntry("META-INF/signature.p7s");
                            using (var sigStream = signatureEntry.Open())
                            {
                                sigStream.Write(signature, 0, signature.Length);
                            }
                            _logger?.LogInformation("ASiC-S imza dosyası eklendi: signature.p7s, Boyut={Size} bytes", signature.Length);
                        }
                        else if (request.SignatureFormat == "ASiC-E")
                        {
                            // ASiC-E: Her dosya için ayrı imza oluştur
                            _logger?.LogInformation("ASiC-E formatı: Her dosya için ayrı imza oluşturuluyor...");
                            foreach (var file in files)
                            {
                                // Mirrors the skip rules of the first loop so that only files
                                // actually placed in the container get a signature.
                                if (!IsStored(file))
                                {
                                    continue;
                                }

                                // Tek dosya için imza oluştur
                                var singleFileList = new List<FileToSign> { file };
                                var fileSignature = await CreateSignatureAsync(singleFileList, deviceInfo, pin, request);

                                // The entry name repeats file.Name, so two files with the same
                                // name give duplicate entries both here and in the data section;
                                // ZipArchive does not reject duplicates.
                                var sigEntry = zip.CreateEntry($"META-INF/{file.Name}.p7s");
                                using (var sigStream = sigEntry.Open())
                                {
                                    sigStream.Write(fileSignature, 0, fileSignature.Length);
                                }
                                _logger?.LogInformation("Dosya imzası eklendi: {FileName}.p7s, Boyut={Size} bytes", file.Name, fileSignature.Length);
                            }
                        }
                        else
                        {
                            throw new NotSupportedException($"ASiC formatı desteklenmiyor: {request.SignatureFormat}. Desteklenen: ASiC-S, ASiC-E");
                        }

                        // Manifest dosyası ekle (ASiC-S ve ASiC-E için)
                        _logger?.LogInformation("Manifest dosyası oluşturuluyor...");
                        // The manifest lists the files placed in the container under the signature
                        // that covers them: META-INF/signature.p7s for ASiC-S, each file's own
                        // META-INF/<name>.p7s for ASiC-E.
                        var manifest = CreateManifest(files, request.SignatureFormat);
                        var manifestEntry = zip.CreateEntry("META-INF/manifest.xml");
                        using (var manifestStream = manifestEntry.Open())
                        {
                            var manifestBytes = System.Text.Encoding.UTF8.GetBytes(manifest);
                            manifestStream.Write(manifestBytes, 0, manifestBytes.Length);
                            _logger?.LogInformation("Manifest dosyası eklendi: manifest.xml, Boyut={Size} bytes", manifestBytes.Length);
                        }
                    }

                    // ZIP içeriğini byte array olarak döndür
                    var containerBytes = zipStream.ToArray();
                    _logger?.LogInformation("ASiC imzalama başarılı: Container Boyutu={Size} bytes", containerBytes.Length);
                    return containerBytes;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown unchanged, so callers see the original exception
                // type.
                _logger?.LogError(ex, "ASiC imzalama hatası: {Error}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Dosyalar için CAdES formatında imza oluştur
        /// </summary>
        private async Task<byte[]> CreateSignatureAsync(
            List<FileToSign> files,
            DeviceInfo deviceInfo,
            string pin,
            SignRequest request)
        {
            if (files == null || files.Count == 0)
            {
                throw new ArgumentException("İmzalanacak dosya listesi boş olamaz", nameof(files));
            }

            _logger?.LogInformation("CAdES imzası oluşturuluyor: Dosya Sayısı={Count}", files.Count);

            // Tüm dosyaları birleştir (verilen dosyaların tamamı için tek imza)
            using (var combinedStream = new MemoryStream())
            {
                // Contents are joined back to back with no separator or length, so ASiC-S, whose
                // container keeps this one signature, takes a single file.
                foreach (var file in files)
                {
                    // If every file is empty the combined content is zero bytes and that empty
                    // buffer is still sent for signing.
                    if (file.Content == null || file.Content.Length == 0)
                    {
                        continue;
                    }
                    combinedStream.Write(file.Content, 0, file.Content.Length);
                }

                var combinedContent = combinedStream.ToArray();
                _logger?.LogInformation("Birleştirilmiş içerik boyutu: {Size} bytes", combinedContent.Length);

                // CAdES formatında imza oluştur
                var cadesRequest = new SignRequest
                {
                    DeviceInfo = deviceInfo,
                    Pin = pin,
                    HashAlgorithm = request.HashAlgorithm,
                    SignatureFormat = "CAdES-BES",
                    IncludeTimestamp = request.IncludeTimestamp,
                    IncludeRevocationInfo = request.IncludeRevocationInfo,
                    TimestampServer = request.TimestampServer
                };

                var signature = await _cadesSigner.SignFileAsync(combinedContent, deviceInfo, pin, cadesRequest);
                _logger?.LogInformation("CAdES imzası oluşturuldu: Boyut={Size} bytes", signature.Length);
                return signature;
            }
        }

        /// <summary>
        /// Manifest XML dosyası oluştur (ASiC standard)
        /// </summary>
        private string CreateManifest(List<FileToSign> files, string signatureFormat)
        {
            var manifest = new System.Text.StringBuilder();
            manifest.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            manifest.AppendLine("<asic:ASiCManifest xmlns:asic=\"http://uri.etsi.org/02918/v1.2.1#\" xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">");

            // Only the files placed in the container, by the same skip rules, are listed.
            var stored = files.Where(IsStored).ToList();
            var signatures = signatureFormat == "ASiC-E"
                ? stored.Select(f => new KeyValuePair<string, List<FileToSign>>($"META-INF/{f.Name}.p7s", new List<FileToSign> { f }))
                : new[] { new KeyValuePair<string, List<FileToSign>>("META-INF/signature.p7s", stored) };

            foreach (var signature in signatures)
            {
                manifest.AppendLine($"  <asic:SigReference URI=\"{SecurityElement.Escape(signature.Key)}\" MimeType=\"application/pkcs7-signature\">");
                manifest.AppendLine("    <asic:DataObjectReference>");

                foreach (var file in signature.Value)
                {
                    // The constructor defaults MimeType to application/octet-stream, so the
                    // extension lookup runs only when a caller sets it to null or empty.
                    var mimeType = !string.IsNullOrEmpty(file.MimeType) 
                        ? file.MimeType 
                        : GetMimeType(file.Name);
                    // Name and MIME type are escaped, so a quote, ampersand or angle bracket in
                    // either stays text.
                    manifest.AppendLine($"      <asic:DataObjectReference URI=\"{SecurityElement.Escape(file.Name)}\" MimeType=\"{SecurityElement.Escape(mimeType)}\"/>");
                }

                manifest.AppendLine("    </asic:DataObjectReference>");
                manifest.AppendLine("  </asic:SigReference>");
            }
            manifest.AppendLine("</asic:ASiCManifest>");

            return manifest.ToString();
        }

        /// <summary>
        /// The skip rules of the first loop: only a named file with content is placed in the
        /// container.
        /// </summary>
        private static bool IsStored(FileToSign file)
        {
            return !string.IsNullOrEmpty(file.Name) && file.Content != null && file.Content.Length > 0;
        }

        /// <summary>
        /// Writes a ZIP archive that holds only the "mimetype" entry, stored (method 0) with no
        /// extra field, as ASiC requires of a container's first entry.
        /// </summary>
        private static void WriteMimetypeArchive(Stream stream, string mimeType)
        {
            byte[] name = System.Text.Encoding.ASCII.GetBytes("mimetype");
            byte[] data = System.Text.Encoding.ASCII.GetBytes(mimeType);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            crc = ~crc;

            var writer = new BinaryWriter(stream);
            // Local file header
            writer.Write(0x04034b50u);            // signature
            writer.Write((ushort)10);             // version needed: 1.0
            writer.Write((ushort)0);              // flags
            writer.Write((ushort)0);              // method: stored
            writer.Write((ushort)0);              // time 00:00
            writer.Write((ushort)0x21);           // date 1980-01-01
            writer.Write(crc);
            writer.Write(data.Length);            // compressed size
            writer.Write(data.Length);            // uncompressed size
            writer.Write((ushort)name.Length);
            writer.Write((ushort)0);              // extra field length
            writer.Write(name);
            writer.Write(data);

            // Central directory header of the same entry
            long directoryStart = stream.Position;
            writer.Write(0x02014b50u);            // signature
            writer.Write((ushort)10);             // version made by
            writer.Write((ushort)10);             // version needed
            writer.Write((ushort)0);              // flags
            writer.Write((ushort)0);              // method: stored
            writer.Write((ushort)0);              // time
            writer.Write((ushort)0x21);           // date
            writer.Write(crc);
            writer.Write(data.Length);            // compressed size
            writer.Write(data.Length);            // uncompressed size
            writer.Write((ushort)name.Length);
            writer.Write((ushort)0);              // extra field length
            writer.Write((ushort)0);              // comment length
            writer.Write((ushort)0);              // disk number
            writer.Write((ushort)0);              // internal attributes
            writer.Write(0u);                     // external attributes
            writer.Write(0u);                     // local header offset
            writer.Write(name);

            // End of central directory
            long directoryEnd = stream.Position;
            writer.Write(0x06054b50u);            // signature
            writer.Write((ushort)0);              // this disk
            writer.Write((ushort)0);              // directory's disk
            writer.Write((ushort)1);              // entries on this disk
            writer.Write((ushort)1);              // entries in all
            writer.Write((uint)(directoryEnd - directoryStart));
            writer.Write((uint)directoryStart);
            writer.Write((ushort)0);              // comment length
            writer.Flush();
        }

        /// <summary>
        /// Dosya uzantısına göre MIME type döndürür
        /// </summary>
        private string GetMimeType(string fileName)
        {
            // Lowercased so ".PDF" matches ".pdf"; a name with no extension gives an empty string
            // and falls to octet-stream.
            var ext = Path.GetExtension(fileName).ToLowerInvariant();
            return ext switch
            {
                ".xml" => "application/xml",
                ".pdf" => "application/pdf",
                ".zip" => "application/zip",
                _ => "application/octet-stream"
            };
        }
    }

    /// <summary>
    /// İmzalanacak dosya bilgisi
    /// </summary>
    public class FileToSign
    {
        /// <summary>
        /// Dosya adı
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Dosya içeriği (byte[])
        /// </summary>
        public byte[] Content { get; set; }

        /// <summary>
        /// Dosya MIME type'ı (opsiyonel, belirtilmezse dosya adından tahmin edilir)
        /// </summary>
        public string? MimeType { get; set; }

        /// <summary>
        /// Defaults give non-null Name and Content, but an empty Name is rejected by SignFilesAsync
        /// and empty Content is skipped.
        /// </summary>
        public FileToSign()
        {
            Name = string.Empty;
            Content = new byte[0];
            MimeType = "application/octet-stream";
        }
    }
}
