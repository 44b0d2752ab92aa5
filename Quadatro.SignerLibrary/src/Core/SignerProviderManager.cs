/*
 * Holds the providers that were available at construction and serves device detection and provider
 * lookups over them. Detection re-checks availability, queries the remaining providers
 * concurrently, merges their lists and keeps one device per name, type, serial number and slot.
 * Lookups match ProviderName case-insensitively. Logging is optional and is skipped when no logger
 * is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quadatro.SignerLibrary.Models;
using Quadatro.SignerLibrary.Services;

namespace Quadatro.SignerLibrary.Core;

public class SignerProviderManager
{
    private readonly List<ISignerProvider> _providers;
    private readonly ISimpleLogger<SignerProviderManager>? _logger;

    public SignerProviderManager(IEnumerable<ISignerProvider> providers, ISimpleLogger<SignerProviderManager>? logger = null)
    {
        // Availability is checked once here and the result is copied into a list, so a provider
        // that is unavailable now is never added later; the other methods call IsAvailable again,
        // so a provider can still drop out.
        _providers = providers.Where(p => p.IsAvailable()).ToList();
        _logger = logger;
        
        if (_logger != null)
        {
            _logger.LogInformation("SignerProviderManager initialized with {Count} available providers", _providers.Count);
        }
    }

    /// <summary>
    /// Быстрый параллельный поиск всех устройств
    /// </summary>
    public async Task<List<DeviceInfo>> DetectAllAsync()
    {
        // Параллельный поиск на всех провайдерах для ускорения
        var availableProviders = _providers.Where(p => p.IsAvailable()).ToList();
        
        // When no provider is left, detection returns an empty list rather than null.
        if (availableProviders.Count == 0)
        {
            if (_logger != null)
            {
                _logger.LogWarning("No available providers found");
            }
            return new List<DeviceInfo>();
        }

        if (_logger != null)
        {
            _logger.LogDebug("Starting parallel device detection with {Count} providers", availableProviders.Count);
        }

        // Запускаем поиск параллельно для всех провайдеров
        var tasks = availableProviders.Select(async p => 
        {
            // The detection is awaited here, so a provider whose task faults later gives an empty
            // list like one that throws at once, and the other providers' devices are kept.
            try
            {
                return await p.DetectDevicesAsync();
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogError(ex, "Error detecting devices from provider {Provider}", p.ProviderName);
                }
                return new List<DeviceInfo>();
            }
        });

        // Each task catches its own errors, so WhenAll does not fault. The results follow the
        // order of availableProviders, so First below keeps the copy from the earliest provider.
        // For example, Name "A", Type "B", a null SerialNumber and Slot 1 give the key "A_B__1".
        var results = await Task.WhenAll(tasks);
        
        // Объединяем результаты
        var allDevices = results.SelectMany(x => x).ToList();

        // Удаляем дубликаты (на случай если несколько провайдеров находят одно устройство)
        var uniqueDevices = allDevices
            .GroupBy(d => $"{d.Name}_{d.Type}_{d.SerialNumber}_{d.Slot}")
            .Select(g => g.First())
            .ToList();

        if (_logger != null)
        {
            _logger.LogInformation("Device detection completed: {Total} devices found from {ProviderCount} providers", 
                uniqueDevices.Count, availableProviders.Count);
        }

        return uniqueDevices;
    }

    public ISignerProvider? GetProvider(string providerName)
    {
        // This lookup skips the IsAvailable re-check. When several providers match, the first in
        // constructor order wins, and a miss returns null.
        var provider = _providers.FirstOrDefault(p => 
            p.ProviderName.Equals(providerName, StringComparison.OrdinalIgnoreCase));
        
        if (provider == null && _logger != null)
        {
            _logger.LogWarning("Provider not found: {ProviderName}", providerName);
        }
        
        return provider;
    }

    public IEnumerable<ISignerProvider> GetAll()
    {
        // The filter is deferred, so IsAvailable runs each time the result is enumerated, not when
        // this method returns.
        return _providers.Where(p => p.IsAvailable());
    }

    public ISignerProvider? GetProviderForDevice(DeviceInfo device)
    {
        // Routes a device by matching its Type against ProviderName; a miss returns null without
        // logging.
        return _providers.FirstOrDefault(p => 
            p.IsAvailable() && 
            p.ProviderName.Equals(device.Type, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// The contract each provider meets; the manager itself uses only ProviderName, IsAvailable and
/// DetectDevicesAsync.
/// </summary>
public interface ISignerProvider
{
    string ProviderName { get; }
    bool IsAvailable();
    Task<List<DeviceInfo>> DetectDevicesAsync();
    Task<bool> VerifyPinAsync(DeviceInfo device, string pin);
    Task<byte[]> SignAsync(byte[] data, DeviceInfo device, string pin, string hashAlg);
    System.Security.Cryptography.X509Certificates.X509Certificate2 LoadCertificate(DeviceInfo deviceInfo);
}
