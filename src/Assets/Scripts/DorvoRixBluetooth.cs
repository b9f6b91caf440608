/*
 * Declares P/Invoke entry points into a native library named "plugin" that handles Bluetooth LE
 * scanning, connecting to an address, service discovery, notifications and reading or writing
 * characteristics by UUID. Results arrive asynchronously through the delegate types at the end,
 * which native code calls once they are registered with the _set...Handler functions. Strings
 * cross the boundary as null-terminated UTF-16 with a separate length argument, and most calls
 * return an int status that these bindings pass back unchanged.
 */
using System.Runtime.InteropServices;

namespace Velsalio.Services {
    public static class DorvoRixBluetooth {
        /// <summary>
        /// Each handler setter passes its delegate to native code as a function pointer, which
        /// stays valid only while the delegate object is reachable from managed code, so callers
        /// must keep a reference for as long as native code may call it.
        /// </summary>
        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _setScanStateChangedHandler(ScanStateChangedHandler cbHandler);

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _setScanResultHandler(ScanResultHandler cbHandler);

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _setConnectionStateChangedHandler(ConnectionStateChangedHandler cbHandler);

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _setServiceDiscoveredHandler(ServiceDiscoveredHandler cbHandler);

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _setCharacteristicValueChangedHandler(CharacteristicValueChangedHandler cbHandler);

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _setNotificationHandler(NotificationHandler cbHandler);

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _open();

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _close();

        /// <summary>
        /// enableFilter has no MarshalAs, so it is marshalled as a 4-byte Win32 BOOL by default.
        /// </summary>
        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _startScan(
            bool enableFilter
        );

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _stopScan();

        /// <summary>
        /// The bool return is also read as a 4-byte BOOL, so any non-zero native value becomes
        /// true.
        /// </summary>
        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool _isConnected();

        /// <summary>
        /// The address is marshalled as UTF-16 with a trailing null, and addrLength is passed
        /// separately without being checked against addr on the managed side.
        /// </summary>
        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _connect(
            [MarshalAs(UnmanagedType.LPWStr)] string addr,
            int addrLength
        );

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _disconnect();

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _discoverServices();

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _enableNotification(
            [MarshalAs(UnmanagedType.LPWStr)] string uuid,
            int uuidLength
        );

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _disableNotification(
            [MarshalAs(UnmanagedType.LPWStr)] string uuid,
            int uuidLength
        );

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _enableNotification();

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _disableNotification();

        /// <summary>
        /// valueLength is passed by reference, so native code can update it as well as the byte
        /// buffer.
        /// </summary>
        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _read(
            [MarshalAs(UnmanagedType.LPWStr)] string uuid,
            int uuidLength,
            [MarshalAs(UnmanagedType.LPArray)] ref byte[] value,
            ref int valueLength
        );

        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _write(
            [MarshalAs(UnmanagedType.LPWStr)] string uuid,
            int uuidLength,
            [MarshalAs(UnmanagedType.LPArray)] byte[] value,
            int valueLength
        );

        /// <summary>
        /// Unlike _write, this call also takes a filename and a progress delegate; that delegate is
        /// only kept alive for the duration of this call, so if native code reports progress after
        /// returning, the caller must keep its own reference.
        /// </summary>
        [DllImport("plugin", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _writeChunk(
            [MarshalAs(UnmanagedType.LPWStr)] string uuid,
            int uuidLength,
            [MarshalAs(UnmanagedType.LPArray)] byte[] value,
            int valueLength,
            [MarshalAs(UnmanagedType.LPWStr)] string filename,
            int filenameLength,
            DownloadProgressHandler cbHandler
        );


        /// <summary>
        /// The characteristic value arrives here as a UTF-16 string, whereas NotificationHandler
        /// receives raw bytes.
        /// </summary>
        public delegate void CharacteristicValueChangedHandler(
            [MarshalAs(UnmanagedType.LPWStr)] string uuid,
            int uuidLength,
            [MarshalAs(UnmanagedType.LPWStr)] string value,
            int valueLength
        );

        public delegate void ConnectionStateChangedHandler(
            int state
        );

        public delegate void DownloadProgressHandler(
            int state,
            int total,
            int current
        );

        /// <summary>
        /// SizeParamIndex = 3 tells the marshaller to size the managed array from valueLength, the
        /// zero-based fourth parameter, so a valueLength of 20 gives the handler a new 20-element
        /// byte array.
        /// </summary>
        public delegate void NotificationHandler(
            [MarshalAs(UnmanagedType.LPWStr)] string uuid,
            int uuidLength,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] value,
            int valueLength
        );

        /// <summary>
        /// The address and the name each arrive with their own length, and rssi arrives as a plain
        /// int.
        /// </summary>
        public delegate void ScanResultHandler(
            [MarshalAs(UnmanagedType.LPWStr)] string addr,
            int addrLength,
            [MarshalAs(UnmanagedType.LPWStr)] string name,
            int nameLength,
            int rssi
        );

        public delegate void ScanStateChangedHandler(
            int state
        );

        public delegate void ServiceDiscoveredHandler(
            int type,
            [MarshalAs(UnmanagedType.LPWStr)] string uuid,
            int uuidLength
        );
    }
}
