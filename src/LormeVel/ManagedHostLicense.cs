/*
 * Decides whether the current Windows user holds a managed license. It reads a host ID and a
 * signed roster from a 64-bit local-machine registry key, verifies the roster against a
 * caller-supplied public key, and checks the user's SID against it. The verified roster is cached
 * with the raw envelope text under a lock, so verification reruns only when the stored envelope
 * changes or the last attempt failed.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using LormeVel.Core;
using Microsoft.Win32;

namespace LormeVel;

static class ManagedHostLicense
{
    private const string RegistryPath = @"SOFTWARE\selvabex GmbH\lormeVel\ManagedHost";
    private static readonly object Gate = new();
    private static string? _lastEnvelope;
    private static ManagedLicenseRoster? _roster;

    internal static bool IsManaged
    {
        get
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = root.OpenSubKey(RegistryPath);
                return key is not null;
            }
            catch
            {
                // Any failure while opening the key counts as managed rather than unmanaged.
                return true;
            }
        }
    }

    internal static bool IsPro(Func<string> publicKey)
    {
        lock (Gate)
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = root.OpenSubKey(RegistryPath);
                // A missing key, non-string values or an envelope longer than 135,000 characters
                // return false before any parsing.
                if (key?.GetValue("HostId") is not string hostId || key.GetValue("Roster") is not string envelope || envelope.Length > 135_000)
                    return false;

                // The public key delegate is only invoked when verification actually runs.
                if (_lastEnvelope != envelope || _roster is null)
                {
                    _roster = CommercialProtocol.Verify<ManagedLicenseRoster>(
                        JsonSerializer.Deserialize<SignedEnvelope>(envelope, CommercialProtocol.Json) ??
                        throw new InvalidDataException("Invalid managed roster."),
                        publicKey());
                    _lastEnvelope = envelope;
                }

                using var identity = WindowsIdentity.GetCurrent();
                var sid = identity.User?.Value;
                return sid is not null && ManagedLicense.Allows(_roster, hostId, sid, DateTimeOffset.UtcNow);
            }
            catch
            {
                // Clearing both cache fields forces a fresh verification on the next call.
                _roster = null;
                _lastEnvelope = null;
                return false;
            }
        }
    }
}
