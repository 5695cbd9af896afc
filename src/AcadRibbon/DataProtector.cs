using System;
using System.Windows;
using Autodesk.AutoCAD.Runtime;

namespace AcadRibbon {
    /// <summary>
    /// Wraps Windows DPAPI in current-user scope, so only the same Windows account can unprotect
    /// the data. Unprotect needs the same entropy bytes that Protect was given.
    /// </summary>
    internal static class DataProtector {
        /// <summary>
        /// Flag that makes the call fail instead of showing a prompt.
        /// </summary>
        private const int UiForbidden = 1;
        [System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "CryptProtectData", SetLastError = true)]
        private static extern bool CryptProtectData(ref DataProtector.DataBlob dataIn, string description, ref DataProtector.DataBlob entropy, nint reserved, nint prompt, int flags, out DataProtector.DataBlob dataOut);

        [System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "CryptUnprotectData", SetLastError = true)]
        private static extern bool CryptUnprotectData(ref DataProtector.DataBlob dataIn, nint description, ref DataProtector.DataBlob entropy, nint reserved, nint prompt, int flags, out DataProtector.DataBlob dataOut);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "LocalFree")]
        private static extern nint LocalFree(nint memory);

        public static byte[] Protect(byte[] data, byte[] entropy) {
            return DataProtector.Transform(data, entropy, true);
        }

        public static byte[] Unprotect(byte[] data, byte[] entropy) {
            return DataProtector.Transform(data, entropy, false);
        }

        /// <summary>
        /// Both arrays must be non-null, because CreateBlob reads their Length.
        /// </summary>
        private static byte[] Transform(byte[] data, byte[] entropy, bool protect) {
            DataProtector.DataBlob dataBlob;
            DataProtector.DataBlob entropyBlob;
            dataBlob = DataProtector.CreateBlob(data);
            entropyBlob = DataProtector.CreateBlob(entropy);
            byte[] toArray;
            try {
                DataProtector.DataBlob outputBlob;
                if (!(protect ? DataProtector.CryptProtectData(ref dataBlob, null, ref entropyBlob, System.IntPtr.Zero, System.IntPtr.Zero, DataProtector.UiForbidden, out outputBlob) : DataProtector.CryptUnprotectData(ref dataBlob, System.IntPtr.Zero, ref entropyBlob, System.IntPtr.Zero, System.IntPtr.Zero, DataProtector.UiForbidden, out outputBlob))) {
                    // The error is read straight after the failed call. SetLastError = true
                    // preserves it, and any interop call in between could overwrite it.
                    throw new System.Security.Cryptography.CryptographicException(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                }
                try {
                    byte[] byteArray = new byte[outputBlob.Size];
                    System.Runtime.InteropServices.Marshal.Copy(outputBlob.Data, byteArray, 0, outputBlob.Size);
                    toArray = byteArray;
                }
                finally {
                    // The system allocates the output buffer, so it is released with LocalFree.
                    // This inner finally frees it even if the copy throws.
                    DataProtector.LocalFree(outputBlob.Data);
                }
            }
            finally {
                // Input buffers are freed whether the call succeeded or threw.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(dataBlob.Data);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(entropyBlob.Data);
            }
            return toArray;
        }

        private static DataProtector.DataBlob CreateBlob(byte[] bytes) {
            int length;
            DataProtector.DataBlob blob = new DataProtector.DataBlob();
            length = bytes.Length;
            blob.Size = length;
            // At least one byte is allocated so an empty array still gets a real buffer for
            // FreeHGlobal. Size stays 0, so the API reads nothing from it. A 0-byte array
            // allocates 1 byte with Size 0.
            blob.Data = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Math.Max(1, bytes.Length));
            DataProtector.DataBlob result = blob;
            if (bytes.Length != 0) {
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, result.Data, bytes.Length);
            }
            return result;
        }

        /// <summary>
        /// Matches the native blob layout of a size followed by a pointer, so field order must not
        /// change.
        /// </summary>
        private struct DataBlob {
            public int Size;

            public nint Data;
        }
    }
}
