/*
 * Contract for detecting devices from three sources, each switched by a flag that defaults to on,
 * and for checking a PIN and signing data with a named hash algorithm.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Quadatro.SignerLibrary.Core;
using Quadatro.SignerLibrary.Models;

namespace Quadatro.SignerLibrary.Services;

public interface ISignatureDeviceService
{
    Task<List<DeviceInfo>> DetectDevicesAsync(bool includeWindowsCng = true, bool includePkcs11 = true, bool includePcsc = true);
    Task<byte[]> SignDataAsync(byte[] data, DeviceInfo deviceInfo, string pin, string hashAlgorithm);
    Task<bool> VerifyPinAsync(DeviceInfo deviceInfo, string pin);
}
