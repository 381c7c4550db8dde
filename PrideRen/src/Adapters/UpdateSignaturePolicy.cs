/*
 * Loads a built-in public key and checks signatures made with it, and separately relays system
 * power-mode changes to subscribers. PublicKeyProvider turns the embedded Base64 key into a
 * SignatureVerifier, or null when decoding or validation fails, so callers must handle a missing
 * verifier. The verifier accepts only a P-256 key in SubjectPublicKeyInfo form and checks SHA-256
 * ECDSA signatures given as 64 raw bytes. PowerModeListener keeps its subscriber list in a
 * delegate field updated without locks and forwards SystemEvents power-mode notifications only
 * between Start and Dispose.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using StringTables;

namespace Adapters
{
	internal static class PublicKeyProvider
	{
		internal const string EncodedPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEcSWxTHoaYvN32CT+O2nSDEMkWhvbAKiTEojNxtDCC/t6jsoMqHzqVeLNjPhwBvV3/J/P4u2O3KT3xkSgmXvctg==";

		/// <summary>
		/// Returns null rather than throwing when the constant is blank, is not valid Base64, or is
		/// rejected by the SignatureVerifier constructor.
		/// </summary>
		public static SignatureVerifier LoadVerifier()
		{
			if (string.IsNullOrWhiteSpace(EncodedPublicKey))
			{
				return null;
			}
			try
			{
				return new SignatureVerifier(Convert.FromBase64String(EncodedPublicKey));
			}
			catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
			{
				return null;
			}
		}
	}
	internal sealed class SignatureVerifier
	{
		internal const int SignatureLength = 64;

		private const string P256CurveOid = "1.2.840.10045.3.1.7";

		private readonly byte[] publicKeyInfo;

		/// <summary>
		/// The whole span must be consumed, so trailing bytes after the key are rejected, and the
		/// key must be 256-bit on the P-256 curve; otherwise a CryptographicException is thrown.
		/// Only a copy of the bytes is kept, and the ECDsa instance is disposed when the
		/// constructor ends.
		/// </summary>
		public SignatureVerifier(ReadOnlySpan<byte> subjectPublicKeyInfo)
		{
			using ECDsa ecDsa = ECDsa.Create();
			ecDsa.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out int bytesRead);
			if (bytesRead != subjectPublicKeyInfo.Length || ecDsa.KeySize != 256 || !string.Equals(ecDsa.ExportParameters(includePrivateParameters: false).Curve.Oid.Value, P256CurveOid, StringComparison.Ordinal))
			{
				throw new CryptographicException(StringTable.InvalidPublicKeyMessage());
			}
			publicKeyInfo = subjectPublicKeyInfo.ToArray();
		}

		/// <summary>
		/// Rebuilds an ECDsa from the stored bytes on each call and repeats the key checks,
		/// returning false instead of throwing on any mismatch or cryptographic failure. The
		/// signature must be the fixed-width form of r and s as two 32-byte halves, so a
		/// DER-encoded signature, usually around 70 bytes, fails the length check at once.
		/// </summary>
		public bool Verify(ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
		{
			if (signature.Length != 64)
			{
				return false;
			}
			try
			{
				using ECDsa eCDsa = ECDsa.Create();
				eCDsa.ImportSubjectPublicKeyInfo(publicKeyInfo, out var bytesRead);
				if (bytesRead != publicKeyInfo.Length || eCDsa.KeySize != 256 || !string.Equals(eCDsa.ExportParameters(includePrivateParameters: false).Curve.Oid.Value, P256CurveOid, StringComparison.Ordinal))
				{
					return false;
				}
				return eCDsa.VerifyData(message, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
			}
			catch (CryptographicException)
			{
				return false;
			}
		}
	}
}

namespace PowerEvents
{
	/// <summary>
	/// Bridges the static SystemEvents.PowerModeChanged event to an instance-level subscriber list;
	/// handlers added before Start receive nothing until Start is called.
	/// </summary>
	internal sealed class PowerModeListener : Adapters.IPowerModeNotifier, IDisposable
	{
		private bool subscribed;

		private Action<Microsoft.Win32.PowerModes>? powerModeChanged;

		/// <summary>
		/// Compare-and-swap loop: the combined delegate is stored only if the field still holds the
		/// delegate it was built from; if another thread changed it meanwhile, the loop retries
		/// with the newer value, so concurrent subscriptions are not lost.
		/// </summary>
		public void SubscribePowerMode(Action<Microsoft.Win32.PowerModes> handler)
		{
			Action<Microsoft.Win32.PowerModes>? current = powerModeChanged;
			Action<Microsoft.Win32.PowerModes>? observed;
			do
			{
				observed = current;
				Action<Microsoft.Win32.PowerModes>? combined = (Action<Microsoft.Win32.PowerModes>?)Delegate.Combine(observed, handler);
				current = Interlocked.CompareExchange(ref powerModeChanged, combined, observed);
			}
			while (current != observed);
		}

		/// <summary>
		/// Same retry loop as subscribing; removing a handler that was never added leaves the list
		/// unchanged.
		/// </summary>
		public void UnsubscribePowerMode(Action<Microsoft.Win32.PowerModes> handler)
		{
			Action<Microsoft.Win32.PowerModes>? current = powerModeChanged;
			Action<Microsoft.Win32.PowerModes>? observed;
			do
			{
				observed = current;
				Action<Microsoft.Win32.PowerModes>? remaining = (Action<Microsoft.Win32.PowerModes>?)Delegate.Remove(observed, handler);
				current = Interlocked.CompareExchange(ref powerModeChanged, remaining, observed);
			}
			while (current != observed);
		}

		/// <summary>
		/// A second call does not attach the handler twice.
		/// </summary>
		public void Start()
		{
			if (!subscribed)
			{
				Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
				subscribed = true;
			}
		}

		/// <summary>
		/// The field is read once by the null-conditional call, so a list replaced concurrently is
		/// invoked either entirely old or entirely new, and with no subscribers nothing happens.
		/// </summary>
		private void OnPowerModeChanged(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
		{
			powerModeChanged?.Invoke(e.Mode);
		}

		/// <summary>
		/// Detaching matters because the static event otherwise keeps this listener reachable; the
		/// subscriber delegates themselves are left in place.
		/// </summary>
		public void Dispose()
		{
			if (subscribed)
			{
				Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
				subscribed = false;
			}
		}
	}
}
