/*
 * Contract for signing a file with a device and an optional PIN into a response, signing raw data
 * from a request alone, and listing supported formats.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Quadatro.SignerLibrary.Models;

namespace Quadatro.SignerLibrary.Services;

public interface IAdvancedSignatureService
{
    Dictionary<string, object> GetSupportedFormats();
    Task<SignedDataResponse> SignFileAsync(string filePath, DeviceInfo deviceInfo, string? pin, SignRequest request);
    Task<byte[]> SignDataAsync(byte[] data, SignRequest request);
}
