using System;
using System.Linq;
using System.Threading.Tasks;
using HCNetSDK;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms.Integration;
using System.Windows.Interop;
using System.Reflection;
using System.Configuration;
using System.Globalization;
using System.Threading;

namespace IPCamReader.Controllers
{
    /// <summary>
    /// Camera controller backed by the native HCNetSDK library; the SDK is initialised once per
    /// process and shared by every instance through lockVar, isSDKInitialized and loggedInCount.
    /// </summary>
    public class HikVisionController : VideoControllerBase
    {

        private bool isLogin;
        public WindowsFormsHost wfh;
        private int LoggedInUserID = -1;
        private int RealtimePlayHandle = -1;
        private HCNetSDK.HCNetSDK.MSGCallBack m_falarmData = null;
        /// <summary>
        /// Shared lock object for SDK initialisation and cleanup across all instances.
        /// </summary>
        public static string lockVar = "";
        /// <summary>
        /// Process-wide flag; StopVideo on the last logged-in instance calls NET_DVR_Cleanup and
        /// resets it, so the next StartVideo initialises the SDK again.
        /// </summary>
        public static bool isSDKInitialized = false;
        /// <summary>
        /// Number of instances logged in through the shared SDK, guarded by lockVar.
        /// </summary>
        private static int loggedInCount = 0;
        /// <summary>
        /// Native window that receives the decoded preview; its handle is passed to the SDK as the
        /// render target.
        /// </summary>
        System.Windows.Forms.PictureBox pbCamera;
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        public HikVisionController(string _Url, string _IpAddress, ushort _Port, string _UserName, string _Password) : base(_Url, _IpAddress, _Port, _UserName, _Password)
        {
            wfh = new WindowsFormsHost();
            pbCamera = new System.Windows.Forms.PictureBox();
            wfh.Child = pbCamera;
            VideoDisplay = wfh;
            
            // Points native DLL lookup at the HCNetSDK folder beside this assembly, so the SDK
            // libraries are found on first call.
            SetDllDirectory(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + @"\HCNetSDK");
        }
        /// <summary>
        /// Logs in if needed, then opens the preview on channel 1. Returns silently, raising no
        /// event, when connection details are missing or SDK init fails.
        /// </summary>
        public override async Task StartVideo()
        {
            try
            {
                if (!this.isLogin)
                {
                    if (string.IsNullOrEmpty(this.IpAddress) || this.Port <= 0 || string.IsNullOrEmpty(this.UserName) || string.IsNullOrEmpty(this.Password))
                        return;

                    // Initialisation is guarded so two controllers starting together do not both
                    // run NET_DVR_Init; connect timeout 5000 ms with 3 tries, reconnect interval
                    // 10000 ms.
                    lock (lockVar)
                    {
                        if (!HikVisionController.isSDKInitialized)
                        {
                            HikVisionController.isSDKInitialized = HCNetSDK.HCNetSDK.NET_DVR_Init();

                            if (!isSDKInitialized)
                                return;

                            HCNetSDK.HCNetSDK.NET_DVR_SetConnectTime(5 * 1000, 3);
                            HCNetSDK.HCNetSDK.NET_DVR_SetReconnect(10 * 1000, 1);
                        }
                    }
                    if (HikVisionController.isSDKInitialized)
                    {
                        HCNetSDK.HCNetSDK.NET_DVR_DEVICEINFO_V30 structDeviceInfo = new HCNetSDK.HCNetSDK.NET_DVR_DEVICEINFO_V30();
                        // Login blocks on the network, so it runs off the UI thread; a negative
                        // user ID means failure and isLogin stays false.
                        await Task.Run(() => this.LoggedInUserID = HCNetSDK.HCNetSDK.NET_DVR_Login_V30(this.IpAddress, this.Port, this.UserName, this.Password, ref structDeviceInfo));
                        if (this.LoggedInUserID >= 0)
                        {
                            this.isLogin = true;
                            lock (lockVar)
                            {
                                HikVisionController.loggedInCount++;
                            }
                        }

                    }
                }
                if (this.isLogin)
                {
                    uint streamType = 1;

                    try
                    {
                        // StreamType comes from app settings; a missing, empty or unparsable value
                        // falls back to 1.
                        string strVal = !string.IsNullOrEmpty(ConfigurationManager.AppSettings["StreamType"]) ? ConfigurationManager.AppSettings["StreamType"] : "";

                        streamType = !string.IsNullOrEmpty(strVal) ? Convert.ToUInt32(strVal) : 1;
                    }
                    catch
                    {
                        streamType = 1;
                    }


                    HCNetSDK.HCNetSDK.NET_DVR_PREVIEWINFO lpPreviewInfo = new HCNetSDK.HCNetSDK.NET_DVR_PREVIEWINFO();
                    lpPreviewInfo.hPlayWnd = pbCamera.Handle;
                    lpPreviewInfo.lChannel = 1;//预览通道号
                    lpPreviewInfo.dwStreamType = streamType;//0-主码流，1-子码流
                    lpPreviewInfo.dwLinkMode = 0;//0- TCP方式，1- UDP方式，2- 多播方式，3- RTP方式，4-RTP/RTSP，5-RSTP/HTTP
                    lpPreviewInfo.bBlocked = true;//0- 非阻塞取流，1- 阻塞取流
                    lpPreviewInfo.byProtoType = 0;//应用层取流协议：0-私有协议，1-RTSP协议                                
                    lpPreviewInfo.byPreviewMode = 0; // normal preview

                    // A negative handle means the preview did not start; in that case no event is
                    // raised.
                    await Task.Run(() => this.RealtimePlayHandle = HCNetSDK.HCNetSDK.NET_DVR_RealPlay_V40(this.LoggedInUserID, ref lpPreviewInfo, null, IntPtr.Zero));
                    if (this.RealtimePlayHandle >= 0)
                    {
                        RaiseVideoPlayStarted();
                    }
                }
                else
                {
                    this.RaiseVideoPlayFailed();
                }
            }
            catch(Exception ex)
            {
                this.RaiseVideoPlayFailed();
            }

        }

        public override async Task PauseVideo()
        {
            try
            {
                // A handle below zero means no preview is open, so there is nothing to pause.
                if (this.RealtimePlayHandle >= 0)
                {
                    // Pause only stops the stream and keeps the login, so StartVideo can resume
                    // without logging in again.
                    if (await Task.Run(() => HCNetSDK.HCNetSDK.NET_DVR_StopRealPlay(this.RealtimePlayHandle)))
                    {
                        this.RealtimePlayHandle = -1;
                        this.RaiseVideoPlayPaused();
                    }
                }

            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Stops the preview if one is open, logs out, then cleans up the SDK once no other instance
        /// is logged in; each step runs only if the previous one succeeded, and nothing happens
        /// when not logged in.
        /// </summary>
        public override async Task StopVideo()
        {
            try
            {
                if (this.isLogin)
                {
                    if (this.RealtimePlayHandle < 0 || await Task.Run(() => HCNetSDK.HCNetSDK.NET_DVR_StopRealPlay(this.RealtimePlayHandle)))
                    {
                        this.RealtimePlayHandle = -1;

                        this.RaiseVideoPlayStopped();

                        if (await Task.Run(() => HCNetSDK.HCNetSDK.NET_DVR_Logout_V30(this.LoggedInUserID)))
                        {
                            this.isLogin = false;
                            this.LoggedInUserID = -1;

                            lock (lockVar)
                            {
                                // Cleanup is shared state, so it is done under the same lock as
                                // initialisation, and only by the last instance to log out.
                                if (--HikVisionController.loggedInCount == 0 && HikVisionController.isSDKInitialized && HCNetSDK.HCNetSDK.NET_DVR_Cleanup())
                                {
                                    HikVisionController.isSDKInitialized = false;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Saves a still from the live preview. If no preview was open, it starts one for the
        /// capture and pauses it again afterwards. Throws IOException when no still was saved.
        /// </summary>
        public override async Task TakeSnapshot(string FilePath)
        {

            int oldHandle = this.RealtimePlayHandle;
            bool captured = false;

            if (oldHandle < 0)
            {
                await StartVideo();
            }

            try
            {
                if (this.RealtimePlayHandle >= 0)
                {
                    // A preview that has just started has no decoded frame yet, so the capture is
                    // tried every 100 ms until it succeeds, for up to 5 s.
                    for (int tries = 0; tries < 50 && !(captured = HCNetSDK.HCNetSDK.NET_DVR_CapturePicture(this.RealtimePlayHandle, FilePath)); tries++)
                    {
                        await Task.Delay(100);
                    }
                }

            }
            catch (Exception ex)
            {

            }

            // Waits about 100 ms after the capture before continuing.
            await System.Threading.Tasks.Task.Factory.StartNew(() => { SpinWait.SpinUntil(() => { return false; }, 100); return true; });

            if (oldHandle < 0)
            {
                // The pause is queued to the UI thread after a 1000 ms delay, because pbCamera and
                // the events belong to that thread; the await, which does not block the caller's
                // thread, only covers scheduling the BeginInvoke.
                await Task.Delay(1000).ContinueWith(t => wfh.Dispatcher.BeginInvoke(new Action(() =>
                {
                    PauseVideo();

                })));

            }

            if (!captured)
            {
                throw new IOException("NET_DVR_CapturePicture fail: " + FilePath);
            }
        }

        /// <summary>
        /// Asks the camera for a plate recognition result without any image buffers; "NOTFOUND"
        /// means the SDK call failed and an exception gives "unknown".
        /// </summary>
        public override void TakePlateSnapshot(out string PlateNumber)
        {
            try
            {
                HCNetSDK.HCNetSDK.NET_DVR_MANUALSNAP struSnap = new HCNetSDK.HCNetSDK.NET_DVR_MANUALSNAP();
                HCNetSDK.HCNetSDK.NET_DVR_PLATE_RESULT struResult = new HCNetSDK.HCNetSDK.NET_DVR_PLATE_RESULT();

                bool snapped = HCNetSDK.HCNetSDK.NET_DVR_ManualSnap(this.LoggedInUserID, ref struSnap, ref struResult);

                PlateNumber = snapped ? struResult.struPlateInfo.sLicense : "NOTFOUND";

            }
            catch (Exception ex)
            {
                PlateNumber = "unknown";
            }

        }
        /// <summary>
        /// Triggers plate recognition, writes the first returned image to FilePath and returns the
        /// plate text. "NOTFOUND" means the SDK call failed and "ERROR" means an exception; both
        /// append to AnprError.txt in the folder of FilePath.
        /// </summary>
        public override void TakePlateSnapshotWithNumber(string FilePath, out string PlateNumber)
        {
            try
            {
                
                PlateNumber = "CAll";
                HCNetSDK.HCNetSDK.NET_DVR_MANUALSNAP struSnap = new HCNetSDK.HCNetSDK.NET_DVR_MANUALSNAP();
                HCNetSDK.HCNetSDK.NET_DVR_PLATE_RESULT struResult = new HCNetSDK.HCNetSDK.NET_DVR_PLATE_RESULT();
                struSnap.byOSDEnable = 1; //车牌贴边图是否保留 0-保留 1-不保留                

                // Two 2 MB unmanaged buffers are given to the SDK to fill with images; they are
                // freed on both the success and the failure path, even when writing the image throws.
                struResult.pBuffer1 = Marshal.AllocHGlobal(2 * 1024 * 1024); // alloc buffer
                struResult.pBuffer2 = Marshal.AllocHGlobal(2 * 1024 * 1024); // alloc buffer

                try
                {
                    if (HCNetSDK.HCNetSDK.NET_DVR_ManualSnap(LoggedInUserID, ref struSnap, ref struResult))
                    {
                        PlateNumber = struResult.struPlateInfo.sLicense;

                        if (struResult.pBuffer1 != IntPtr.Zero && struResult.dwPicLen != 0)
                        {
                            using (FileStream fs = new FileStream(FilePath, FileMode.Create))
                            {
                                // dwPicLen is the byte count the SDK wrote into pBuffer1, so only that
                                // many bytes are copied out.
                                int iLen = (int)struResult.dwPicLen;
                                byte[] by = new byte[iLen];
                                Marshal.Copy(struResult.pBuffer1, by, 0, iLen);
                                fs.Write(by, 0, iLen);
                            }
                        }

                    }
                    else
                    {
                        // Must be read right after the failed call, before another SDK call overwrites
                        // the error code.
                        uint iErr = HCNetSDK.HCNetSDK.NET_DVR_GetLastError();

                        string str = "NET_DVR_ManualSnap fail, Err：" + iErr;

                        File.AppendAllText(Path.GetDirectoryName(FilePath) + "\\AnprError.txt", str);

                        PlateNumber = "NOTFOUND";
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(struResult.pBuffer1);
                    Marshal.FreeHGlobal(struResult.pBuffer2);
                }
            }
            catch (Exception ex)
            {
                File.AppendAllText(Path.GetDirectoryName(FilePath) + "\\AnprError.txt", Newtonsoft.Json.JsonConvert.SerializeObject(ex));
                PlateNumber = "ERROR";
            }

        }
        /// <summary>
        /// Returns the digits after the decimal point as an integer, e.g. 3.25f gives 25, and a
        /// whole number returns itself, e.g. 4f gives 4.
        /// </summary>
        public static int FractionPart(float instance)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            if (instance.ToString(ci).Contains(ci.NumberFormat.NumberDecimalSeparator))
            {
                // The invariant culture always uses "." here, whatever the machine's regional
                // settings.
                return Convert.ToInt32(instance.ToString(ci).Split(new[] { ci.NumberFormat.NumberDecimalSeparator }, StringSplitOptions.RemoveEmptyEntries)[1]);
            }
            else
            {
                return Convert.ToInt32(instance);
            }

        }
        private void RealDataCallBack_New(Int32 lRealHandle, UInt32 dwDataType, byte[] pBuffer, UInt32 dwBufSize, IntPtr pUser)
        {

        }
        public void RealDataCallBack(Int32 lRealHandle, UInt32 dwDataType, IntPtr pBuffer, UInt32 dwBufSize, IntPtr pUser)
        {// avsdk.dll可以解析ps流，接收到的ps包，直接写文件保存到本地，可以Potplayer播放
            if (dwBufSize > 0)
            {
                byte[] sData = new byte[dwBufSize];
                Marshal.Copy(pBuffer, sData, 0, (Int32)dwBufSize);
                FileStream fs = new FileStream("ÊµÊ±Á÷Êý¾Ý.ps", FileMode.Append);
                fs.Write(sData, 0, sData.Length);
                fs.Close();
            }

        }
    }
}
