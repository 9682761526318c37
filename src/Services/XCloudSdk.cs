/*
 * Declares the managed entry points into the native XCloudSDK.dll together with the integer codes
 * used in its messages, plus two helpers that turn native char pointers into strings. Device calls
 * take an hUser value, and the pause, stop, seek and Play_ calls take an nPlayHandle. The message
 * callback delegate is handed to the library through XCloudSDK_RegisterCallback. Several functions
 * are declared twice under different managed names bound by EntryPoint to one native export,
 * differing only in whether one text parameter is marshalled as ANSI or UTF-8.
 */
using System;
using System.Runtime.InteropServices;

namespace RenraTo.Services
{
    internal static class XCloudSdk
    {
        /// <summary>
        /// Only a file name is given, so the runtime searches the usual DLL load paths, starting
        /// with the application directory. A missing DLL surfaces as DllNotFoundException at the
        /// first call, not at startup.
        /// </summary>
        private const string Dll = "XCloudSDK.dll";

        // ========== Callback delegate ==========
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int XsdkMessageCallback(
            int hObject, int nMsgId,
            int nParam1, int nParam2, int nParam3,
            [MarshalAs(UnmanagedType.LPStr)] string szString,
            IntPtr pObject, long lParam, int nSeq,
            IntPtr pUserData, IntPtr pMsg);

        #region Constants

        // ---------- Function IDs ----------
        public const int ESXSDK_DEV_SNAP = 12106;
        /// <summary>
        /// These are plain int constants, and their values must equal the native library's
        /// numbering exactly, since nothing here checks them.
        /// </summary>
        public const int ESXSDK_MEDIA_START_REAL_PLAY = 12002;
        public const int EUIMSG_PLAY_SAVE_IMAGE_FILE = 30007;
        public const int ESXSDK_ON_SEARCH_DEVICES = 13001;
        public const int ESXSDK_MEDIA_ON_PLAY_STATE = 13002;

        public const int ESXSDK_DEV_LOGIN = 12001;   // RS login result
        public const int ESXSDK_MEDIA_START_RECORD_PLAY = 12004;   // playback begin
        public const int ESXSDK_MEDIA_DOWN_RECORD_FILE = 12005;   // download begin
        public const int ESXSDK_MEDIA_DOWN_IMAGES_FILE = 12006;
        public const int ESXSDK_DEV_FIND_FILE = 12105;   // file search result (SD card)
        public const int ESXSDK_DEV_FIND_FILE_BYTIME = 12111;   // file search result (CloudStorage)

        public const int EState_Media_DataEnd = 9;  // state == this → complete
        public const int EXCMD_DOWNLOAD_DATA = 1426;

        public const int ESXSDK_DEV_UPGRADE = 13006;  // upgrade result
        public const int ESXSDK_DEV_UPGRADE_DOWNLOAD = 13401;  // upgrade progress (0~100)

        #endregion

        #region External method declarations

        // ----- Library Initialization -----
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Init(string sJsonParam);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        public static extern void XCloudSDK_UnInit();

        /// <summary>
        /// The marshaller builds a native function pointer from the delegate but does not keep the
        /// delegate alive. The caller must hold a reference to it for as long as the library may
        /// call back, or the garbage collector can free it and a later callback crashes the
        /// process.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int XCloudSDK_RegisterCallback(XsdkMessageCallback pMsgCallback, IntPtr pUserData);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        public static extern void XCloudSDK_UnRegister(int hUser);

        // ----- Set Device's Username and Password -----
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_SetLocalUserNameAndPwd(
            string szDevId, string szUser, string szPwd);

        // ----- Login Device -----
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_DevLogin(int hUser, string szDevId, int nSeq = 0);

        // ----- Logout Device -----
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_DevLogout(string szDevId);

        // ----- Search local resources (SD card) -----
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_FindRecordFile(
            int hUser, string szDevId, string szParam, int nSeq = 0);

        // ----- Search cloud storage (by time) -----
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_FindRecordFileByTime(
            int hUser, string szDevId, string szParam, int nSeq = 0);

        // ----- Playback -----
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_MediaRecordPlay(
            int hUser, string szDevId, string szParam, IntPtr hWnd, int nSeq = 0);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_MediaRecordPlayByTime(
            int hUser, string sDevId, string sParam, IntPtr hWnd, int nSeq = 0);

        /// <summary>
        /// Returns void, so stopping playback reports no result code.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        public static extern void XCloudSDK_Device_StopMediaPlay(int nPlayHandle);

        /// <summary>
        /// UnmanagedType.Bool sends the flag as a 4-byte Win32 BOOL: 1 for true, 0 for false.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int XCloudSDK_Device_MediaPause(
            int nPlayHandle, [MarshalAs(UnmanagedType.Bool)] bool bPause);

        // ----- SD/Cloud video download -----
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_MediaRecordDownloadByTime(
            int hUser, string szDevId, string szParam, int nSeq = 0);

        /// <summary>
        /// With CharSet.Ansi, szParam is converted to the system ANSI code page, and characters
        /// outside it are replaced, typically by '?'. The _Utf8 declarations below bind the same
        /// native exports but send szParam as UTF-8 bytes, while szDevId stays ANSI in both.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_MediaRecordDownload(
            int hUser, string szDevId, string szParam, int nSeq = 0);

        // UTF-8 version for file names that cannot be converted to ANSI (e.g. Hindi, Nepali, etc.)
        [DllImport(Dll, EntryPoint = "XCloudSDK_Device_MediaRecordDownloadByTime",
            CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_MediaRecordDownloadByTime_Utf8(
            int hUser, string szDevId,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string szParam, int nSeq = 0);

        // UTF-8 version of SD card video download
        [DllImport(Dll, EntryPoint = "XCloudSDK_Device_MediaRecordDownload",
            CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_MediaRecordDownload_Utf8(
            int hUser, string szDevId,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string szParam, int nSeq = 0);

        // File upgrade — szFileName may contain non-ANSI characters, so use CharSet.Ansi + UTF-8 overload
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_UpgradeByFile(
            int hUser,
            string szDevId,
            string szFileName,
            int nTimeout, int nSeq);

        /// <summary>
        /// This is the same native function as XCloudSDK_Device_UpgradeByFile, except that
        /// szFileName is marshalled as UTF-8. Which overload works depends on the encoding the
        /// native side expects for the path.
        /// </summary>
        [DllImport(Dll, EntryPoint = "XCloudSDK_Device_UpgradeByFile",
            CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_UpgradeByFile_Utf8(
            int hUser,
            string szDevId,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string szFileName,
            int nTimeout, int nSeq);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_MediaSeekToTime(int nPlayHandle, string szTime);

        /// <summary>
        /// Only szTime changes encoding here. For plain ASCII text both overloads send identical
        /// bytes.
        /// </summary>
        [DllImport(Dll, EntryPoint = "XCloudSDK_Device_MediaSeekToTime",
            CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_MediaSeekToTime_Utf8(
            int nPlayHandle,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string szTime);

        // ----- Device discovery -----
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int XCloudSDK_Device_SearchDevices(
            int hUser, int nSearchTime = 10000, int nSeq = 0);

        // ----- Snapshot -----
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_DevSnap(
            int hUser, string szDevId, int nChannel, string szParam, int nSeq);

        // ----- Error string -----
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr XSDK_StrError(int code);

        // ----- Playback control -----
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int XCloudSDK_Play_PlaySound(int nPlayHandle, int nVolume, int nSeq);

        /// <summary>
        /// Unlike most declarations here, this one uses Cdecl. The convention must match the native
        /// export, because on 32-bit x86 a mismatch leaves the stack unbalanced after the call,
        /// while 64-bit Windows has one convention and ignores the setting.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern long XCloudSDK_Play_GetPlayedTimeMS(int nPlayHandle);

        /// <summary>
        /// The return type is declared as long, which is 64-bit in C#, so the native function must
        /// return a 64-bit value for the result to be complete.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern long XCloudSDK_Play_GetTotalTimeMS(int nPlayHandle);

        /// <summary>
        /// nPosMS is 64-bit, unlike nPos in XCloudSDK_Play_SetPlayPosition, which is a 32-bit int.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XCloudSDK_Play_SetPlayPositionMS(int nPlayHandle, long nPosMS);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XCloudSDK_Play_PlayFast(int nPlayHandle);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XCloudSDK_Play_PlaySlow(int nPlayHandle);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int XCloudSDK_Play_StopRecord(int nPlayHandle);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XCloudSDK_Play_SetPlaySpeed(int nPlayHandle, int nSpeed);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Play_OpenFilePlay(
            int hUser, string szFileName, IntPtr hWnd, int nDecodeType, IntPtr pParam);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XCloudSDK_Play_SetPlayPosition(int nPlayHandle, int nPos);

        /// <summary>
        /// No CharSet is given, and C# DllImport then marshals strings as ANSI, so szDevId and
        /// szJsonParam convert like the declarations marked Ansi. The optional szJsonParam defaults
        /// to an empty string, not null, so a zero-length string is sent when the argument is
        /// omitted.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int XCloudSDK_Device_MediaRealPlay(
            int hUser, string szDevId,
            int nChannel, int nStreamType,
            IntPtr hWnd, int nSeq = 0,
            string szJsonParam = "");

        // ----- Screenshot (Ex version) -----
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Play_MediaSnapImageEx(
            int nPlayHandle, string szFileName, int nChannel_index, string param = "");

        #endregion

        #region Helper

        /// <summary>
        /// XSDK_StrError is declared as returning IntPtr rather than string, because a string
        /// return would make the marshaller free the native buffer with CoTaskMemFree. Here
        /// PtrToStringAnsi only copies up to the first zero byte and leaves the buffer alone. A
        /// zero pointer maps to null, so callers must handle a null result.
        /// </summary>
        public static string StrError(int code)
        {
            var ptr = XSDK_StrError(code);
            return ptr != IntPtr.Zero ? Marshal.PtrToStringAnsi(ptr) : null;
        }

        /// <summary>
        /// Applies the same null-or-copy rule to any native char pointer, such as the IntPtr
        /// parameters of XsdkMessageCallback. szString in that callback is already copied by the
        /// marshaller, but raw pointers must be read while they are still valid.
        /// </summary>
        public static string PtrToAnsi(IntPtr p)
            => p != IntPtr.Zero ? Marshal.PtrToStringAnsi(p) : null;

        #endregion
    }
}
