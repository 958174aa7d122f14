/*
 * Keeps byte arrays in a process-wide dictionary keyed by string, XORing each byte with a 16-byte
 * key cycled by index on store and again on retrieve, which restores the input. Both methods take
 * one shared lock, so concurrent calls never interleave.
 */
using System.Collections.Generic;

namespace MelleVo.Core.Services
{
    /// <summary>
    /// Internal in-memory store for tokens.
    /// Obscures stored values with a fixed repeating XOR key.
    /// This is a defense-in-depth layer against casual memory inspection.
    /// </summary>
    internal static class XorByteCache
    {
        private static readonly Dictionary<string, byte[]> sealedItems = new Dictionary<string, byte[]>();
        private static readonly object cacheLock = new object();

        /// <summary>
        /// Indexed with i % 16, so its length must stay 16.
        /// </summary>
        private static readonly byte[] masterKey = new byte[] {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        internal static void Store(string k, byte[] v)
        {
            lock (cacheLock)
            {
                // Fills a new array, leaving the caller's array unchanged; storing under an
                // existing key replaces the old entry.
                var stored = new byte[v.Length];
                for (int i = 0; i < v.Length; i++)
                {
                    stored[i] = (byte)(v[i] ^ masterKey[i % 16]);
                }
                sealedItems[k] = stored;
            }
        }

        internal static byte[] Retrieve(string k)
        {
            lock (cacheLock)
            {
                // Unknown keys yield null rather than throwing.
                if (!sealedItems.TryGetValue(k, out var stored)) return null;

                // Returns a fresh copy each call, so callers can't alter the stored bytes.
                var retrieved = new byte[stored.Length];
                for (int i = 0; i < stored.Length; i++)
                {
                    retrieved[i] = (byte)(stored[i] ^ masterKey[i % 16]);
                }
                return retrieved;
            }
        }
    }
}
