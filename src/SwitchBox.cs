/*
 * Finds one HID interface among the connected devices by the vendor ID, product ID and interface
 * number in its hardware ID. It opens that interface as two file handles and exchanges fixed
 * 64-byte command reports with it. Open and IsConnected run the same SetupAPI enumeration: Open
 * keeps the matching device path and handles, while IsConnected compares each match against that
 * kept path. Every public command method builds a 64-byte request and passes it to SendRecv, which
 * adds a leading report ID byte, writes the request, then reads one 65-byte reply under a lock.
 * Open must succeed before any command method is called, and Close releases both handles.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace bririvia
{
    /// <summary>
    /// USB-IO2.0を包含するメーカー型番不明のUSBスイッチボックスがある前提
    /// </summary>
    public class SwitchBox
    {
        /// <summary>
        /// The vendor and product IDs are formatted as four hex digits and lowercased, so 0x22EA
        /// becomes the substring "vid_22ea" that is searched for in the hardware ID.
        /// </summary>
        private const uint MyVendorID = 0x22EA;
        private const uint MyProductID = 0x001E;
        private const uint MyProductID2 = 0x0121;

        // シングルトンクラスにしていますが、
        // アプリケーションで複数インスタンスとか使わないと思う
        private static SwitchBox s_instance = null;

        /// <summary>
        /// Write and read handles on the same device path. Both are null until Open succeeds and
        /// again after Close. SendRecv writes through the first handle and reads through the
        /// second.
        /// </summary>
        private Microsoft.Win32.SafeHandles.SafeFileHandle m_usbIoDeviceWrite;
        private Microsoft.Win32.SafeHandles.SafeFileHandle m_usbIoDeviceRead;
        /// <summary>
        /// Set only when Open succeeds. Close leaves it as it is, so IsConnected keeps comparing
        /// against the last opened path.
        /// </summary>
        private string m_devicePath;

        /// <summary>
        /// Private, so instances come only from Instance. The handles start null so that Close can
        /// run before any Open.
        /// </summary>
        private SwitchBox()
        {
            m_usbIoDeviceWrite = null;
            m_usbIoDeviceRead = null;
            m_lockObj = new object();
        }
        /// <summary>
        /// The finalizer releases both handles through Close.
        /// </summary>
        ~SwitchBox()
        {
            this.Close();
        }

        /// <summary>
        /// Creates the single instance on first access and returns the same object afterwards.
        /// </summary>
        public static SwitchBox Instance
        {
            get
            {
                if (s_instance == null)
                {
                    s_instance = new SwitchBox();
                }
                return s_instance;
            }
        }

        /// <summary>
        /// True only between a successful Open and the next Close.
        /// </summary>
        public bool IsOpened { get; private set; }

        public void Open()
        {

            IntPtr ptrDevicesInfoSet = IntPtr.Zero;
            Win32Imports.SP_DEVICE_INTERFACE_DATA spDeviceInterfaceData = new Win32Imports.SP_DEVICE_INTERFACE_DATA();
            Win32Imports.SP_DEVINFO_DATA spDeviceInfoData = new Win32Imports.SP_DEVINFO_DATA();
            UInt32 iDevice = 0;
            UInt32 error;
            UInt32 propertyRegDataType = 0;
            UInt32 propertyBufferSize = 0;
            UInt32 propertyBufferSizeNeeded = 0;
            IntPtr ptrPropertyBuffer = IntPtr.Zero;
            Guid guidDeviceInterfaceHID = new Guid();
            // The HID interface class GUID is used both to build the device list and to enumerate
            // interfaces within it.
            Win32Imports.HidD_GetHidGuid(out guidDeviceInterfaceHID);

            try
            {
                //  デバイス情報を取得
                ptrDevicesInfoSet = Win32Imports.SetupDiGetClassDevs(ref guidDeviceInterfaceHID, IntPtr.Zero, IntPtr.Zero, Win32Imports.DiGetClassFlags.DIGCF_PRESENT | Win32Imports.DiGetClassFlags.DIGCF_PROFILE | Win32Imports.DiGetClassFlags.DIGCF_DEVICEINTERFACE);

                if (ptrDevicesInfoSet != IntPtr.Zero)
                {
                    while (true)
                    {
                        //  HIDインターフェースデータ構造体を初期化
                        spDeviceInterfaceData.cbSize = (UInt32)Marshal.SizeOf(spDeviceInterfaceData);

                        //  デバイスを列挙
                        if (!Win32Imports.SetupDiEnumDeviceInterfaces(ptrDevicesInfoSet, IntPtr.Zero, ref guidDeviceInterfaceHID, iDevice, ref spDeviceInterfaceData))
                        {
                            // Read right after the failed call, before any other call can
                            // overwrite the thread's last error.
                            error = (UInt32)Marshal.GetLastWin32Error();

                            //  指定されたデバイスコンテキストの終わりに到達した
                            if (error == (UInt32)Win32Imports.Error.ERROR_NO_MORE_ITEMS)
                            {
                                // Open reports failure only by throwing. Reaching the end of the
                                // list without a match that opens throws FileNotFoundException.
                                // IsOpened is left unchanged unless a match was found and refused.
                                throw new FileNotFoundException("USB-IO Device not found.");
                            }
                            // Any enumeration failure other than reaching the end of the list is
                            // passed up with its Win32 error code.
                            throw new System.ComponentModel.Win32Exception((int)error);
                        }

                        //  DEVINFO_DATA構造体のサイズ設定
                        spDeviceInfoData.cbSize = (UInt32)Marshal.SizeOf(spDeviceInfoData);

                        //  デバイス情報セットから、番号で指定されたデバイスに関する情報を取得
                        if (Win32Imports.SetupDiEnumDeviceInfo(ptrDevicesInfoSet, iDevice++, ref spDeviceInfoData))
                        {
                            // The first call passes no buffer and a size of 0 only to learn the
                            // needed size in propertyBufferSizeNeeded. The device is examined if
                            // that call succeeds or fails with ERROR_INSUFFICIENT_BUFFER;
                            // otherwise it is skipped.
                            if (Win32Imports.SetupDiGetDeviceRegistryProperty(ptrDevicesInfoSet, ref spDeviceInfoData, (UInt32)Win32Imports.SPDRP.SPDRP_HARDWAREID, ref propertyRegDataType, IntPtr.Zero, 0, ref propertyBufferSizeNeeded)
                              ||
                               Marshal.GetLastWin32Error() == (UInt32)Win32Imports.Error.ERROR_INSUFFICIENT_BUFFER)
                            {
                                try
                                {
                                    // The buffer is sized from the first call. The finally below
                                    // frees it on every path, including continue and break.
                                    ptrPropertyBuffer = Marshal.AllocHGlobal((int)propertyBufferSizeNeeded);
                                    // デバイスインスタンスレジストリプロパティを取得
                                    Win32Imports.SetupDiGetDeviceRegistryProperty(ptrDevicesInfoSet, ref spDeviceInfoData, (UInt32)Win32Imports.SPDRP.SPDRP_HARDWAREID, ref propertyRegDataType, ptrPropertyBuffer, propertyBufferSizeNeeded, ref propertyBufferSize);

                                    // The hardware ID property holds a list of null-terminated
                                    // strings. PtrToStringUni stops at the first null, so only the
                                    // first entry is examined. Lowercasing it makes the vid/pid
                                    // match case-insensitive.
                                    string sPropertyBuffer = Marshal.PtrToStringUni(ptrPropertyBuffer);
                                    sPropertyBuffer = sPropertyBuffer.ToLowerInvariant();
                                    // A device matches only if its hardware ID contains the vendor
                                    // ID, the product ID and the interface number "mi_03" (the
                                    // MI_xx part of a Windows hardware ID).
                                    if (sPropertyBuffer.Contains("vid_" + MyVendorID.ToString("X4").ToLowerInvariant()) &&
                                        sPropertyBuffer.Contains("pid_" + MyProductID.ToString("X4").ToLowerInvariant()) &&
                                        sPropertyBuffer.Contains("mi_03"))
                                    {
                                        IntPtr ptrDeviceInterfaceDetailData = IntPtr.Zero;

                                        try
                                        {
                                            // requiredSize is filled by the following
                                            // SetupDiGetDeviceInterfaceDetail call. That call
                                            // passes no buffer and is used only for the size it
                                            // reports.
                                            uint requiredSize = 0;
                                            spDeviceInfoData.cbSize = (UInt32)Marshal.SizeOf(spDeviceInfoData);

                                            // 必要なサイズを取得
                                            Win32Imports.SetupDiGetDeviceInterfaceDetail(ptrDevicesInfoSet, ref spDeviceInterfaceData, IntPtr.Zero, 0, ref requiredSize, IntPtr.Zero);

                                            // メモリ確保
                                            ptrDeviceInterfaceDetailData = Marshal.AllocHGlobal((int)requiredSize);
                                            // The detail structure's first field, cbSize, must
                                            // hold the size of its fixed part, not the whole
                                            // buffer. That is 8 on 64-bit, and 4 plus one
                                            // character on 32-bit (6 with 2-byte characters). It
                                            // must be written before the second call.
                                            Marshal.WriteInt32(ptrDeviceInterfaceDetailData, (IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize) : 8);

                                            // デバイス固有情報を取得
                                            if (!Win32Imports.SetupDiGetDeviceInterfaceDetail(ptrDevicesInfoSet, ref spDeviceInterfaceData, ptrDeviceInterfaceDetailData, requiredSize, ref requiredSize, IntPtr.Zero))
                                            {
                                                // continue moves on to the next device; the finally
                                                // blocks still free both buffers.
                                                continue;
                                            }

                                            // オフセット算出とデバイスパス取得
                                            IntPtr pDevicePathName = new IntPtr(ptrDeviceInterfaceDetailData.ToInt64() + 4);
                                            // The device path starts right after the 4-byte cbSize
                                            // field, and PtrToStringAuto reads it up to its null
                                            // terminator.
                                            string sDevicePathName = Marshal.PtrToStringAuto(pDevicePathName);

                                            // デバイスのオープン
                                            // Handles of an earlier Open are closed before they are replaced.
                                            this.Close();
                                            // Two handles are opened on the same path, one
                                            // write-only and one read-only. The share flags let
                                            // each open succeed while the other handle is held.
                                            m_usbIoDeviceWrite = Win32Imports.CreateFile(sDevicePathName, (uint)Win32Imports.EFileAccess.GenericWrite, (uint)Win32Imports.EFileShare.FileShareRead | (uint)Win32Imports.EFileShare.FileShareWrite, IntPtr.Zero, (uint)Win32Imports.ECreationDisposition.OpenExisting, 0, IntPtr.Zero);
                                            m_usbIoDeviceRead  = Win32Imports.CreateFile(sDevicePathName, (uint)Win32Imports.EFileAccess.GenericRead,  (uint)Win32Imports.EFileShare.FileShareRead | (uint)Win32Imports.EFileShare.FileShareWrite, IntPtr.Zero, (uint)Win32Imports.ECreationDisposition.OpenExisting, 0, IntPtr.Zero);
                                            // The device counts as opened only if both handles are
                                            // valid.
                                            if (m_usbIoDeviceWrite.IsInvalid || m_usbIoDeviceRead.IsInvalid)
                                            {
                                                // The device could not be opened, e.g. another process
                                                // holds it: its handles are dropped and the next device
                                                // is tried.
                                                this.Close();
                                                continue;
                                            }
                                            // The path is kept so that IsConnected can later
                                            // recognise this same interface.
                                            this.m_devicePath = sDevicePathName;
                                            this.IsOpened = true;
                                            // break leaves the enumeration loop. The inner finally
                                            // blocks free the buffers, and the outer one destroys
                                            // the device list.
                                            break;
                                        }
                                        finally
                                        {
                                            if (ptrDeviceInterfaceDetailData != IntPtr.Zero)
                                            {
                                                Marshal.FreeHGlobal(ptrDeviceInterfaceDetailData);
                                                ptrDeviceInterfaceDetailData = IntPtr.Zero;
                                            }
                                        }
                                    }
                                }
                                catch 
                                {
                                    // Any exception while reading the property or opening the
                                    // device is swallowed, and the scan moves on to the next
                                    // index.
                                    continue;
                                }
                                finally
                                {
                                    if (ptrPropertyBuffer != IntPtr.Zero)
                                    {
                                        Marshal.FreeHGlobal(ptrPropertyBuffer);
                                        ptrPropertyBuffer = IntPtr.Zero;
                                    }
                                }
                            }
                        }
                    }
                }

            }
            finally
            {
                if (ptrDevicesInfoSet != IntPtr.Zero)
                {
                    // The device info list is destroyed whether the scan breaks on a match,
                    // throws, or never starts.
                    Win32Imports.SetupDiDestroyDeviceInfoList(ptrDevicesInfoSet);
                    ptrDevicesInfoSet = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Repeats the Open scan without opening anything. It returns true when a matching
        /// interface has exactly the path kept by the last successful Open, and false when the list
        /// ends without such a match. If Open has never succeeded, m_devicePath is null, and
        /// String.Compare ranks null below any string, so no path matches.
        /// </summary>
        public bool IsConnected()
        {
            bool rst = false;
            IntPtr ptrDevicesInfoSet = IntPtr.Zero;
            Win32Imports.SP_DEVICE_INTERFACE_DATA spDeviceInterfaceData = new Win32Imports.SP_DEVICE_INTERFACE_DATA();
            Win32Imports.SP_DEVINFO_DATA spDeviceInfoData = new Win32Imports.SP_DEVINFO_DATA();
            UInt32 iDevice = 0;
            UInt32 error;
            UInt32 propertyRegDataType = 0;
            UInt32 propertyBufferSize = 0;
            UInt32 propertyBufferSizeNeeded = 0;
            IntPtr ptrPropertyBuffer = IntPtr.Zero;
            Guid guidDeviceInterfaceHID = new Guid();
            Win32Imports.HidD_GetHidGuid(out guidDeviceInterfaceHID);

            try
            {
                //  デバイス情報を取得
                ptrDevicesInfoSet = Win32Imports.SetupDiGetClassDevs(ref guidDeviceInterfaceHID, IntPtr.Zero, IntPtr.Zero, Win32Imports.DiGetClassFlags.DIGCF_PRESENT | Win32Imports.DiGetClassFlags.DIGCF_PROFILE | Win32Imports.DiGetClassFlags.DIGCF_DEVICEINTERFACE);

                if (ptrDevicesInfoSet != IntPtr.Zero)
                {
                    // Same scan as in Open; it differs only at the end of the list and at a
                    // matching interface.
                    while (true)
                    {
                        //  HIDインターフェースデータ構造体を初期化
                        spDeviceInterfaceData.cbSize = (UInt32)Marshal.SizeOf(spDeviceInterfaceData);

                        //  デバイスを列挙
                        if (!Win32Imports.SetupDiEnumDeviceInterfaces(ptrDevicesInfoSet, IntPtr.Zero, ref guidDeviceInterfaceHID, iDevice, ref spDeviceInterfaceData))
                        {
                            error = (UInt32)Marshal.GetLastWin32Error();

                            //  指定されたデバイスコンテキストの終わりに到達した
                            if (error == (UInt32)Win32Imports.Error.ERROR_NO_MORE_ITEMS)
                            {
                                // 一致したデバイスが見つからないまま、終端に到達した場合もここに到達する。
                                // エラーとせず、上位に返却して終わり。
                                break;
                            }
                            // エラー返却
                            throw new System.ComponentModel.Win32Exception((int)error);
                        }

                        //  DEVINFO_DATA構造体のサイズ設定
                        spDeviceInfoData.cbSize = (UInt32)Marshal.SizeOf(spDeviceInfoData);

                        //  デバイス情報セットから、番号で指定されたデバイスに関する情報を取得
                        if (Win32Imports.SetupDiEnumDeviceInfo(ptrDevicesInfoSet, iDevice++, ref spDeviceInfoData))
                        {
                            if (Win32Imports.SetupDiGetDeviceRegistryProperty(ptrDevicesInfoSet, ref spDeviceInfoData, (UInt32)Win32Imports.SPDRP.SPDRP_HARDWAREID, ref propertyRegDataType, IntPtr.Zero, 0, ref propertyBufferSizeNeeded)
                              ||
                               Marshal.GetLastWin32Error() == (UInt32)Win32Imports.Error.ERROR_INSUFFICIENT_BUFFER)
                            {
                                try
                                {
                                    ptrPropertyBuffer = Marshal.AllocHGlobal((int)propertyBufferSizeNeeded);
                                    // デバイスインスタンスレジストリプロパティを取得
                                    Win32Imports.SetupDiGetDeviceRegistryProperty(ptrDevicesInfoSet, ref spDeviceInfoData, (UInt32)Win32Imports.SPDRP.SPDRP_HARDWAREID, ref propertyRegDataType, ptrPropertyBuffer, propertyBufferSizeNeeded, ref propertyBufferSize);

                                    string sPropertyBuffer = Marshal.PtrToStringUni(ptrPropertyBuffer);
                                    sPropertyBuffer = sPropertyBuffer.ToLowerInvariant();
                                    if (sPropertyBuffer.Contains("vid_" + MyVendorID.ToString("X4").ToLowerInvariant()) &&
                                        sPropertyBuffer.Contains("pid_" + MyProductID.ToString("X4").ToLowerInvariant()) &&
                                        sPropertyBuffer.Contains("mi_03"))
                                    {
                                        IntPtr ptrDeviceInterfaceDetailData = IntPtr.Zero;

                                        try
                                        {
                                            uint requiredSize = 0;
                                            spDeviceInfoData.cbSize = (UInt32)Marshal.SizeOf(spDeviceInfoData);

                                            // 必要なサイズを取得
                                            Win32Imports.SetupDiGetDeviceInterfaceDetail(ptrDevicesInfoSet, ref spDeviceInterfaceData, IntPtr.Zero, 0, ref requiredSize, IntPtr.Zero);

                                            // メモリ確保
                                            ptrDeviceInterfaceDetailData = Marshal.AllocHGlobal((int)requiredSize);
                                            Marshal.WriteInt32(ptrDeviceInterfaceDetailData, (IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize) : 8);

                                            // デバイス固有情報を取得
                                            if (!Win32Imports.SetupDiGetDeviceInterfaceDetail(ptrDevicesInfoSet, ref spDeviceInterfaceData, ptrDeviceInterfaceDetailData, requiredSize, ref requiredSize, IntPtr.Zero))
                                            {
                                                continue;
                                            }

                                            // オフセット算出とデバイスパス取得
                                            IntPtr pDevicePathName = new IntPtr(ptrDeviceInterfaceDetailData.ToInt64() + 4);
                                            // The comparison below is exact and culture-based, so
                                            // paths that differ only in letter case count as
                                            // different.
                                            string sDevicePathName = Marshal.PtrToStringAuto(pDevicePathName);

                                            // 現在接続しているデバイスのデバイスパスと比較して同一であればtrueを返す
                                            if (String.Compare(this.m_devicePath, sDevicePathName, StringComparison.CurrentCulture) == 0)
                                            {
                                                rst = true;
                                                // break ends the scan with rst true; the finally
                                                // blocks still free the buffers and the list.
                                                break;
                                            }
                                        }
                                        finally
                                        {
                                            if (ptrDeviceInterfaceDetailData != IntPtr.Zero)
                                            {
                                                Marshal.FreeHGlobal(ptrDeviceInterfaceDetailData);
                                                ptrDeviceInterfaceDetailData = IntPtr.Zero;
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                    // An error on one device is ignored, so an unreadable device
                                    // does not end the scan early.
                                    continue;
                                }
                                finally
                                {
                                    if (ptrPropertyBuffer != IntPtr.Zero)
                                    {
                                        Marshal.FreeHGlobal(ptrPropertyBuffer);
                                        ptrPropertyBuffer = IntPtr.Zero;
                                    }
                                }
                            }
                        }
                    }
                }

            }
            finally
            {
                if (ptrDevicesInfoSet != IntPtr.Zero)
                {
                    Win32Imports.SetupDiDestroyDeviceInfoList(ptrDevicesInfoSet);
                    ptrDevicesInfoSet = IntPtr.Zero;
                }
            }
            return rst;

        }

        /// <summary>
        /// Can be called any number of times: each handle is closed only if present, then set to
        /// null.
        /// </summary>
        public void Close()
        {
            if (m_usbIoDeviceWrite != null)
            {
                m_usbIoDeviceWrite.Close();
                m_usbIoDeviceWrite = null;
            }
            if (m_usbIoDeviceRead != null)
            {
                m_usbIoDeviceRead.Close();
                m_usbIoDeviceRead = null;
            }
            // IsOpened is cleared even when no handles were open.
            this.IsOpened = false;
        }

        			// スイッチボックスにたいして読み込みをおこなう
			//（割り込み転送、接点切換1：出力ポート1、接点切換2：出力ポート2）
			//  リザーブ......63byte
			//  　　　 Byte 0  : 11111000b
			//  　　　 Byte 63 : 10011001b
			//  割り込み転送受信
			//  リザーブ......63byte
			//  　　　 Byte 0  : F8h
			//  　　　 Byte 1  : 00h
			//  　　　 Byte 2  : プルアップ停止設定値
			//  　　　 Byte 3  : 00h
			//  　　　 Byte 4  : 00h
			//  　　　 Byte 5  : 入力ポート1設定値
			//  　　　 Byte 6  : 入力ポート2設定値
			//  　　　 Byte 63 : 99h
        public void ReadProperty(ref bool PullUpStop, ref byte InputPort1, ref byte InputPort2)
        {
            // The request is the 0xF8 query with 0x99 in the last byte and all other bytes zero.
            // In the reply, byte 2 gives the pull-up stop flag (any nonzero value is true), and
            // bytes 5 and 6 give the two input port settings.
            Byte[] usbWriteBuffer = new Byte[64];
            Byte[] usbReadBuffer = new Byte[64];

            usbWriteBuffer[0] = 0xf8;
            usbWriteBuffer[63] = 0x99;

            // スイッチボックスにたいして処理を実行
            SendRecv(usbWriteBuffer, ref usbReadBuffer);

            // プルアップ停止設定値
            if (usbReadBuffer[2] == 0x00)
                PullUpStop = false;
            else
                PullUpStop = true;

            // 入力ポート1設定値
            InputPort1 = usbReadBuffer[5];

            // 入力ポート2設定値
            InputPort2 = usbReadBuffer[6];

            // Example: a reply with byte 2 = 1, byte 5 = 3 and byte 6 = 0 traces "R:[True][3][0]".
            Trace.WriteLine(string.Format("R:[{0}][{1}][{2}]", PullUpStop, InputPort1, InputPort2));
        }

        /// <summary>
        /// Writes the same fields that ReadProperty reads, using command 0xF9 and the same byte
        /// positions, with the flag sent as 0x01 or 0x00. The reply is read to complete the
        /// exchange but is not examined.
        /// </summary>
        public void WriteProperty(bool PullUpStop, Byte InputPort1, Byte InputPort2)
        {
            Byte[] usbWriteBuffer = new Byte[64];
            Byte[] usbReadBuffer = new Byte[64];

            usbWriteBuffer[0] = 0xF9;  // 設定変更

            usbWriteBuffer[1] = 0x00;  // Byte1 00は固定
            // プルアップ停止設定値 
            if (!PullUpStop)
                usbWriteBuffer[2] = 0x00;
            else
                usbWriteBuffer[2] = 0x01;

            usbWriteBuffer[3] = 0x00;  // Byte3 00は固定
            usbWriteBuffer[4] = 0x00;  // Byte4 00は固定

            usbWriteBuffer[5] = InputPort1;  // 入力ポート1設定値
            usbWriteBuffer[6] = InputPort2;  // 入力ポート2設定値

            usbWriteBuffer[63] = 0x99;
            SendRecv(usbWriteBuffer, ref usbReadBuffer);
        }

        /// <summary>
        /// Reads both ports with command 0x20 and packs them into a 12-bit value in which a bit is
        /// set where the pin reads 0. Port 2 bits 3..0 become result bits 11..8, and port 1 bits
        /// 7..0 become bits 7..0. Example: port 2 = 0x0E and port 1 = 0xFF give only bit 8, so the
        /// result is 0x0100 (256). The top four result bits and the upper half of port 2's byte are
        /// never used.
        /// </summary>
        public UInt16 GetData()
        {
			//                 Message to USB-IO2.0
			//  リザーブ......60byte
			//  　　　 Byte 0  :  20h
			//  　　　 Byte 1  :  00h
			//  　　　 Byte 2  :  FFh
			//  　　　 Byte 3  :  00h
			//  　　　 Byte 4  :  0Fh
			//  　　　 Byte 61 : 空白
			//  　　　 Byte 62 : inside HID
			//  　　　 Byte 63 :  99h
			//
			//                 Message from USB-IO2.0
			//  リザーブ......61byte
			//  　　　 Byte 0  : 空白
			//  　　　 Byte 1  : Port 1.0~1.7
			//  　　　 Byte 2  : Port 2.0~2.3
			//  　　　 Byte 62 : inside HID
			//  　　　 Byte 63 : エコー

            Byte[] usbWriteBuffer = new Byte[64];
            Byte[] usbReadBuffer = new Byte[64];

            UInt16 nData = 0;
            UInt16 nWk;
            int i;

            usbWriteBuffer[0] = 0x20;
            usbWriteBuffer[1] = 0x00;
            usbWriteBuffer[2] = 0xFF;
            usbWriteBuffer[3] = 0x00;
            usbWriteBuffer[4] = 0x0F;
            usbWriteBuffer[63] = 0x99;
            SendRecv(usbWriteBuffer, ref usbReadBuffer);

            byte port2 = usbReadBuffer[2];
            byte port2Mask = 0x08;
            // nWk starts at 2048 (bit 11) and is halved each step. It stands at 128 after the port
            // 2 loop, so the port 1 loop continues from there down to bit 0.
            nWk = 2048;
            for (i = 0; i < 4; i++)
            {
                if ((port2 & port2Mask) == 0)
                    nData |= nWk;
                port2Mask = (byte)(port2Mask >> 1);
                nWk = (ushort)(nWk >> 1);
            }

            byte port1 = usbReadBuffer[1];
            byte port1Mask = 0x80;
            for (i = 0; i < 8; i++)
            {
                if ((port1 & port1Mask) == 0)
                    nData |= nWk;
                port1Mask = (byte)(port1Mask >> 1);
                nWk = (ushort)(nWk >> 1);
            }

            return nData;
        }

        /// <summary>
        /// Writes both output ports in one 0x21 command. Each value is preceded by its register
        /// selector, 0x01 or 0x02, in bytes 1 and 3. The reply is read but not examined.
        /// </summary>
        public void PutData(byte InputPort1, byte InputPort2)
        {
			//            Message to USB-IO2.0
			//  リザーブ......60byte
			//  　　　 Byte 0  : 0x21  出力ポート1・2に書き込み
			//  　　　 Byte 1  : 0x01  Portレジスタを+01h
			//  　　　 Byte 2  : Port 1 設定値
			//  　　　 Byte 3  : 0x02  Portレジスタを+02h
			//  　　　 Byte 4  : Port 2 設定値
			//  　　　 Byte 61 : 空白
			//  　　　 Byte 62 : inside HID
			//  　　　 Byte 63 : 0x99
			//
			//                 Message from USB-IO2.0
			//  リザーブ......62byte
			//  　　　 Byte 0  : 空白
			//  　　　 Byte 1  : 空白
			//  　　　 Byte 2  : 空白
			//    リザーブ......59byte
			//  　　　 Byte 61 : 空白
			//  　　　 Byte 62 : inside HID
			//  　　　 Byte 63 : エコー

            Byte[] usbWriteBuffer = new Byte[64];
            Byte[] usbReadBuffer = new Byte[64];

            usbWriteBuffer[0] = 0x21;
            usbWriteBuffer[1] = 0x01;
            usbWriteBuffer[2] = InputPort1;
            usbWriteBuffer[3] = 0x02;
            usbWriteBuffer[4] = InputPort2;
            usbWriteBuffer[63] = 0x99;

            SendRecv(usbWriteBuffer, ref usbReadBuffer);
        }

        /// <summary>
        /// Sends command 0x02 with every other byte zero. Returns true when byte 1 of the reply is
        /// nonzero and false when it is 0x00.
        /// </summary>
        public bool GetInputSwitchState()
        {
			//   Message to USB-IO2.0
			//  リザーブ......62byte
			//  　　　 Byte 0  : 0x02  　IFに入力SWの状態を書き込む
			//  　　　 Byte 61 : 空白
			//  　　　 Byte 62 : inside HID
			//    Message from USB-IO2.0
			//  リザーブ......62bute
			//  　　　 Byte 0  : 空白
			//  　　　 Byte 1  : 03h 　ＩＦからの状態を入力。BitON=0SW ON
			//  　　　 Byte 61 : 空白
			//  　　　 Byte 62 : inside HID
			//  　　　 Byte 63 : エコー
            Byte[] usbWriteBuffer = new Byte[64];
            Byte[] usbReadBuffer = new Byte[64];

            usbWriteBuffer[0] = 0x02;
            SendRecv(usbWriteBuffer, ref usbReadBuffer);
            if (usbReadBuffer[1] != 0x00)
                return true;
            else
                return false; // OFF


        }
        /// <summary>
        /// Sends command 0x01 with byte 1 set to 0x01 for on or 0x00 for off; the reply is not
        /// examined.
        /// </summary>
        public void SetOutputSwitchState(bool isOn)
        {
			//   Message to USB-IO2.0
			//  リザーブ......62byte
			//  　　　 Byte 0  : 01h  出力SWON/OFF
			//  　　　 Byte 1  : 01h/00h  
			//  　　　 Byte 61 : 空白
			//  　　　 Byte 62 : 空白
			//  　　　 Byte 63 : inside HID
			//    Message from USB-IO2.0
			//  リザーブ......61byte
			//  　　　 Byte 0  : 空白
			//  　　　 Byte 1  : 空白
			//  　　　 Byte 62 : inside HID
			//  　　　 Byte 63 : エコー
            Byte[] usbWriteBuffer = new Byte[64];
            Byte[] usbReadBuffer = new Byte[64];

            usbWriteBuffer[0] = 0x01;
            usbWriteBuffer[1] = isOn ? (byte)0x01 : (byte)0x00;
            SendRecv(usbWriteBuffer, ref usbReadBuffer);

        }

        /// <summary>
        /// USB-IO2.0に送受信を行う関数
        /// </summary>
        /// <param name="sendData">送信buffer。64バイト</param>
        /// <param name="recvData">受信buffer。64バイト</param>
        private void SendRecv(Byte[] sendData, ref Byte[] recvData)
        {
            // The lock keeps each write together with its following read, so two threads cannot
            // take each other's replies.
            lock (m_lockObj)
            {
                int i;

                UInt32 dwBytesWritten = 0;
                UInt32 dwBytesRead = 0;
                // HID reports carry a leading report ID byte, so both buffers are one byte longer
                // than the 64-byte payload. Byte 0 stays 0.
                Byte[] usbWriteBuffer = new Byte[sendData.Length + 1];
                Byte[] usbReadBuffer = new Byte[recvData.Length + 1];
                bool bRet;

                usbWriteBuffer[0] = 0;
                // Copies exactly 64 bytes, so sendData must have at least 64 elements; every
                // caller passes 64.
                for (i = 0; i < 64; i++)
                {
                    usbWriteBuffer[i + 1] = sendData[i];
                }

                bRet = Win32Imports.WriteFile(m_usbIoDeviceWrite,
                                             usbWriteBuffer,
                                             (UInt32)usbWriteBuffer.Length,
                                             ref dwBytesWritten,
                                             IntPtr.Zero);

                // The write must succeed and transfer all 65 bytes; otherwise a Win32Exception
                // carrying the last error is thrown.
                if (!bRet || (UInt32)usbWriteBuffer.Length != dwBytesWritten)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }

                // The handle was opened without overlapped flags and no OVERLAPPED is passed, so
                // this read is synchronous and returns only once a report arrives or the call
                // fails.
                bRet = Win32Imports.ReadFile(m_usbIoDeviceRead,
                                             usbReadBuffer,
                                             (UInt32)usbReadBuffer.Length,
                                             ref dwBytesRead,
                                             IntPtr.Zero);

                // Only a full 65-byte read is accepted. The report ID in byte 0 is dropped, and
                // bytes 1 to 64 are copied into recvData, which must have at least 64 elements.
                // recvData itself is not replaced; only its contents change.
                if (bRet && (UInt32)usbReadBuffer.Length == dwBytesRead)
                {
                    for (i = 0; i < 64; i++)
                    {
                        recvData[i] = usbReadBuffer[i + 1];
                    }
                }
                else
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
            }
        }

        /// <summary>
        /// Created in the constructor and used only by SendRecv to serialize exchanges with the
        /// device.
        /// </summary>
        private object m_lockObj;
    }
}
