// Stand-in for the network camera and the camera maker's native network SDK (HCNetSDK), which
// can't be had here. It opens no connection and shows no video: it only keeps the SDK's state
// (ready, logged-in users, open previews) and its last error, with the members that
// HikVisionController calls. Where the real SDK is installed, the SDK's own C# wrapper takes the
// place of this file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace HCNetSDK
{
    public class HCNetSDK
    {
        // Error codes of this stand-in, returned by NET_DVR_GetLastError after a failed call.
        private const uint ErrorNotReady = 1;
        private const uint ErrorNotLoggedIn = 2;
        private const uint ErrorNotOpen = 3;

        private static readonly object Sync = new object();
        private static readonly HashSet<int> LoggedInUsers = new HashSet<int>();
        private static readonly HashSet<int> OpenPreviews = new HashSet<int>();
        private static bool isReady;
        private static int nextUserID;
        private static int nextPlayHandle;
        private static uint lastError;

        /// <summary>
        /// Alarm and message callback; nothing calls it here.
        /// </summary>
        public delegate void MSGCallBack();

        /// <summary>
        /// Receives the raw stream of a preview, shaped like HikVisionController.RealDataCallBack.
        /// </summary>
        public delegate void REALDATACALLBACK(int lRealHandle, uint dwDataType, IntPtr pBuffer, uint dwBufSize, IntPtr pUser);

        public struct NET_DVR_DEVICEINFO_V30
        {
        }

        public struct NET_DVR_PREVIEWINFO
        {
            public IntPtr hPlayWnd;
            public int lChannel;
            public uint dwStreamType;
            public uint dwLinkMode;
            public bool bBlocked;
            public byte byProtoType;
            public byte byPreviewMode;
        }

        public struct NET_DVR_MANUALSNAP
        {
            public byte byOSDEnable;
        }

        public struct NET_DVR_PLATE_INFO
        {
            public string sLicense;
        }

        public struct NET_DVR_PLATE_RESULT
        {
            public NET_DVR_PLATE_INFO struPlateInfo;
            public IntPtr pBuffer1;
            public IntPtr pBuffer2;
            public uint dwPicLen;
        }

        public static bool NET_DVR_Init()
        {
            lock (Sync)
            {
                isReady = true;
                return true;
            }
        }

        public static bool NET_DVR_Cleanup()
        {
            lock (Sync)
            {
                if (!isReady)
                {
                    return Fail(ErrorNotReady);
                }

                isReady = false;
                LoggedInUsers.Clear();
                OpenPreviews.Clear();
                return true;
            }
        }

        public static bool NET_DVR_SetConnectTime(uint dwWaitTime, uint dwTryTimes)
        {
            lock (Sync)
            {
                return isReady || Fail(ErrorNotReady);
            }
        }

        public static bool NET_DVR_SetReconnect(uint dwInterval, int bEnableRecon)
        {
            lock (Sync)
            {
                return isReady || Fail(ErrorNotReady);
            }
        }

        public static int NET_DVR_Login_V30(string sDVRIP, int wDVRPort, string sUserName, string sPassword, ref NET_DVR_DEVICEINFO_V30 lpDeviceInfo)
        {
            lock (Sync)
            {
                if (!isReady)
                {
                    lastError = ErrorNotReady;
                    return -1;
                }

                LoggedInUsers.Add(nextUserID);
                return nextUserID++;
            }
        }

        public static bool NET_DVR_Logout_V30(int lUserID)
        {
            lock (Sync)
            {
                return LoggedInUsers.Remove(lUserID) || Fail(ErrorNotLoggedIn);
            }
        }

        public static int NET_DVR_RealPlay_V40(int iUserID, ref NET_DVR_PREVIEWINFO lpPreviewInfo, REALDATACALLBACK fRealDataCallBack, IntPtr pUser)
        {
            lock (Sync)
            {
                if (!LoggedInUsers.Contains(iUserID))
                {
                    lastError = ErrorNotLoggedIn;
                    return -1;
                }

                OpenPreviews.Add(nextPlayHandle);
                return nextPlayHandle++;
            }
        }

        public static bool NET_DVR_StopRealPlay(int lRealHandle)
        {
            lock (Sync)
            {
                return OpenPreviews.Remove(lRealHandle) || Fail(ErrorNotOpen);
            }
        }

        public static bool NET_DVR_CapturePicture(int lRealHandle, string sPicFileName)
        {
            lock (Sync)
            {
                if (!OpenPreviews.Contains(lRealHandle))
                {
                    return Fail(ErrorNotOpen);
                }
            }

            File.WriteAllBytes(sPicFileName, BlankPicture());
            return true;
        }

        /// <summary>
        /// The stand-in sees no plate: the licence text is empty and the picture, where a buffer
        /// is given, is blank.
        /// </summary>
        public static bool NET_DVR_ManualSnap(int lUserID, ref NET_DVR_MANUALSNAP lpInter, ref NET_DVR_PLATE_RESULT lpOuter)
        {
            lock (Sync)
            {
                if (!LoggedInUsers.Contains(lUserID))
                {
                    return Fail(ErrorNotLoggedIn);
                }
            }

            lpOuter.struPlateInfo.sLicense = "";
            if (lpOuter.pBuffer1 != IntPtr.Zero)
            {
                byte[] picture = BlankPicture();
                Marshal.Copy(picture, 0, lpOuter.pBuffer1, picture.Length);
                lpOuter.dwPicLen = (uint)picture.Length;
            }

            return true;
        }

        public static uint NET_DVR_GetLastError()
        {
            lock (Sync)
            {
                return lastError;
            }
        }

        private static bool Fail(uint errorCode)
        {
            lastError = errorCode;
            return false;
        }

        /// <summary>
        /// A bitmap of one white pixel: file header, info header, then the pixel row padded to
        /// four bytes.
        /// </summary>
        private static byte[] BlankPicture()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(new[] { (byte)'B', (byte)'M' });
                writer.Write(58);
                writer.Write(0);
                writer.Write(54);
                writer.Write(40);
                writer.Write(1);
                writer.Write(1);
                writer.Write((short)1);
                writer.Write((short)24);
                writer.Write(0);
                writer.Write(4);
                writer.Write(new byte[16]);
                writer.Write(new byte[] { 255, 255, 255, 0 });
                return stream.ToArray();
            }
        }
    }
}
