/*
 * Encrypts and decrypts byte arrays with the Windows Data Protection API (DPAPI) in crypt32, with
 * an extra entropy array that must be the same for both directions. Protect and Unprotect both go
 * through Transform. Transform copies each managed array into unmanaged memory, calls the native
 * function, copies the native output back into a new managed array, and then releases all three
 * buffers.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace AcadRibbon {
    internal static class DataProtector {
        /// <summary>
        /// This flag value is passed so that the native call fails instead of showing a prompt to
        /// the user.
        /// </summary>
        private const int UiForbidden = 1;
        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, EntryPoint = "CryptProtectData", SetLastError = true)]
        private static extern bool CryptProtectData(ref DataBlob dataIn, string description, ref DataBlob entropy, nint reserved, nint prompt, int flags, out DataBlob dataOut);

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, EntryPoint = "CryptUnprotectData", SetLastError = true)]
        private static extern bool CryptUnprotectData(ref DataBlob dataIn, nint description, ref DataBlob entropy, nint reserved, nint prompt, int flags, out DataBlob dataOut);

        /// <summary>
        /// The output buffer of both crypt32 calls is allocated by the API, so it is released here
        /// and not with FreeHGlobal.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
        private static extern nint LocalFree(nint memory);

        public static byte[] Protect(byte[] data, byte[] entropy) {
            return Transform(data, entropy, true);
        }

        public static byte[] Unprotect(byte[] data, byte[] entropy) {
            return Transform(data, entropy, false);
        }

        /// <summary>
        /// A false return from the native call throws a CryptographicException carrying the Win32
        /// error code. The outer finally still frees both input buffers when that happens.
        /// </summary>
        private static byte[] Transform(byte[] data, byte[] entropy, bool protect) {
            DataBlob dataBlob = CreateBlob(data);
            DataBlob entropyBlob = CreateBlob(entropy);
            byte[] result;
            try {
                DataBlob outputBlob;
                if (!(protect ? CryptProtectData(ref dataBlob, null, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, out outputBlob) : CryptUnprotectData(ref dataBlob, IntPtr.Zero, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, out outputBlob))) {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                // The output bytes are copied into managed memory before the inner finally frees
                // the native buffer, so the returned array does not depend on that buffer.
                try {
                    result = new byte[outputBlob.Size];
                    Marshal.Copy(outputBlob.Data, result, 0, outputBlob.Size);
                }
                finally {
                    LocalFree(outputBlob.Data);
                }
            }
            finally {
                Marshal.FreeHGlobal(dataBlob.Data);
                Marshal.FreeHGlobal(entropyBlob.Data);
            }
            return result;
        }

        /// <summary>
        /// Allocates at least one byte, so an empty array still gets a real pointer while Size
        /// stays 0. For example, empty entropy gives a 1-byte allocation, Size 0, and nothing
        /// copied. The caller frees Data with FreeHGlobal.
        /// </summary>
        private static DataBlob CreateBlob(byte[] bytes) {
            DataBlob blob = new DataBlob();
            blob.Size = bytes.Length;
            blob.Data = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
            if (bytes.Length != 0) {
                Marshal.Copy(bytes, 0, blob.Data, bytes.Length);
            }
            return blob;
        }

        /// <summary>
        /// The field order, a 32-bit size followed by a pointer, has to match the native blob
        /// layout that crypt32 reads and writes.
        /// </summary>
        private struct DataBlob {
            public int Size;

            public nint Data;
        }
    }
}
