using System.Text.Json;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Infrastructure.Signing;

namespace TelvoBex.Features.Modules;

/// <summary>
/// The local cache of the module list the cloud has signed, under the local data directory. It is checked against the cloud's
/// signature and this POS's device id on every read. A missing or unreadable file is the safe default: the Core till.
/// </summary>
public sealed class FileModuleGrantStore(IFiscalKeyStore keys, IDataAtRestProtector protector, LocalDataDirectory paths,
	ModuleGrantVerifier verifier, ILogger<FileModuleGrantStore> logger) : IModuleGrantSource, IModuleGrantStore
{
	/// <summary>
	/// Static, so every instance in the process shares one lock over the single file.
	/// </summary>
	private static readonly object Gate = new();

	private string FilePath => paths.ModuleGrantPath;

	/// <summary>
	/// Null until the device has a cloud identity; every read and every accept then fails closed to
	/// the Core till.
	/// </summary>
	private Guid? DeviceId => keys.ReadMetadata()?.CloudDeviceId;

	/// <inheritdoc />
	public Task<ModuleGrant?> GetAsync(CancellationToken ct = default)
	{
		Guid? deviceId = DeviceId;
		SignedModuleGrant? signed = deviceId is { } id ? ReadSigned() : null;
		// Verification binds the grant to this POS's device id, so a grant copied from another
		// till reads as null, the same as no grant.
		ModuleGrantPayload? payload = deviceId is { } d && signed is not null ? verifier.Verify(signed, d) : null;
		return Task.FromResult(payload is null ? null : new ModuleGrant(payload.Plan, payload.Modules, payload.IssuedAt));
	}

	/// <inheritdoc />
	public bool Accept(SignedModuleGrant grant)
	{
		if (DeviceId is not { } deviceId)
		{
			return false;
		}
		ModuleGrantPayload? payload = verifier.Verify(grant, deviceId);
		if (payload is null)
		{
			logger.LogWarning("A module list that is not signed by the cloud for this POS was refused.");
			return false;
		}
		// The check of the stored grant and the write sit under one lock, so two accepts cannot
		// both pass the age check and the older one land last.
		lock (Gate)
		{
			// An older grant never replaces a newer one.
			ModuleGrantPayload? current = ReadSigned() is { } stored ? verifier.Verify(stored, deviceId) : null;
			// An equal IssuedAt still replaces the stored grant, so the cloud can resend the same
			// grant; a stored grant that no longer verifies counts as absent.
			if (current is not null && current.IssuedAt > payload.IssuedAt)
			{
				return false;
			}
			Directory.CreateDirectory(paths.DataDirectory);
			File.WriteAllText(FilePath, protector.ProtectString(JsonSerializer.Serialize(grant)));
			// Only the service account may replace it: a licence it trusts is code it runs.
			DataDirectoryPermissions.TryLockFile(FilePath, logger);
		}
		return true;
	}

	private SignedModuleGrant? ReadSigned()
	{
		lock (Gate)
		{
			try
			{
				return File.Exists(FilePath) ? JsonSerializer.Deserialize<SignedModuleGrant>(protector.UnprotectString(File.ReadAllText(FilePath).Trim())) : null;
			}
			catch (Exception e) when (e is JsonException or System.Security.Cryptography.CryptographicException or FormatException or IOException)
			{
				logger.LogWarning(e, "The module list is unreadable; the till runs as Core until the cloud sends a new one.");
				return null;
			}
		}
	}
}
