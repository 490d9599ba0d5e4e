/*
 * Computes a CRC-32 checksum through the .NET HashAlgorithm pipeline. Initialize loads the
 * register with all ones. HashCore folds each byte in through a 256-entry table that is built once
 * per process. HashFinal inverts the register and emits it most significant byte first.
 */
using System;
using System.Security.Cryptography;

namespace MeltaLio.Common.Messaging {
    /// <summary>
    /// Standard CRC-32 (polynomial 0xEDB88320) as a 32-bit HashAlgorithm, big-endian result.
    /// </summary>
    public class Crc32 : HashAlgorithm {
        private static readonly uint[] table = makeTable();
        private uint crc;

        public Crc32() {
            HashSizeValue = 32;
            Initialize();
        }

        public override void Initialize() {
            crc = 0xFFFFFFFF;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize) {
            for (int i = ibStart; i < ibStart + cbSize; i++) {
                crc = table[(crc ^ array[i]) & 0xFF] ^ (crc >> 8);
            }
        }

        protected override byte[] HashFinal() {
            uint value = ~crc;
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static uint[] makeTable() {
            uint[] t = new uint[256];
            for (uint n = 0; n < 256; n++) {
                uint c = n;
                for (int k = 0; k < 8; k++) {
                    // Uses the reflected form: shift right, and XOR in the polynomial whenever the
                    // bit shifted out is 1, eight times for each table entry.
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                t[n] = c;
            }
            return t;
        }
    }
}
