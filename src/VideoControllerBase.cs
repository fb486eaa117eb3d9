/*
 * Defines the camera controller contract that subclasses implement: start, pause and stop video,
 * snapshots, plate reads, and four lifecycle events that subclasses raise through the Raise
 * methods. The constructor stores the connection details and, only when a URL is given, builds
 * CompleteURL with the credentials embedded. CreateVideoController picks a subclass by CameraType,
 * puts its VideoDisplay into an optional Grid, attaches the four handlers and, when autoplay is
 * set, awaits StartVideo.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Drawing.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Net;

namespace IPCamReader.Controllers
{
    public enum CameraType
    {
        HikVision = 0,
        RTSPMJPEG = 1
    }

    public abstract class VideoControllerBase
    {
        public abstract Task StartVideo();
        public abstract Task PauseVideo();
        public abstract Task StopVideo();
        public abstract Task TakeSnapshot(string FilePath);
        public abstract void TakePlateSnapshot(out string PlateNumber);
        public abstract void TakePlateSnapshotWithNumber(string FilePath, out string PlateNumber);
        /// <summary>
        /// Stays null when Url is null or empty, since only the constructor sets it.
        /// </summary>
        protected Uri CompleteURL;
        protected string Url;
        protected string IpAddress;
        protected ushort Port;
        protected string UserName;
        protected string Password;

        public UIElement VideoDisplay { get; set; }

        public VideoControllerBase(string _Url, string _IpAddress, ushort _Port, string _UserName, string _Password)
        {
            this.Url = _Url;
            this.IpAddress = _IpAddress;
            this.Port = _Port;
            this.UserName = _UserName;
            this.Password = _Password;

            if (!string.IsNullOrEmpty(this.Url))
            {
                // UriBuilder takes a string without a scheme as http, and a malformed string makes
                // this constructor throw.
                UriBuilder builder = new UriBuilder(this.Url);

                // Encoding stops characters such as '@' or ':' in the credentials from breaking
                // the authority part; for example "p@ss" becomes "p%40ss".
                builder.UserName = WebUtility.UrlEncode(this.UserName);
                builder.Password = WebUtility.UrlEncode(this.Password);

                this.CompleteURL = builder.Uri;
            }
        }

        public event EventHandler<RoutedEventArgs> VideoPlayStarted;

        public virtual void RaiseVideoPlayStarted()
        {
            // With no subscribers nothing is raised; handlers run synchronously on whichever
            // thread calls this method.
            if (VideoPlayStarted != null)
            {
                VideoPlayStarted(this, new RoutedEventArgs());
            }
        }

        public event EventHandler<RoutedEventArgs> VideoPlayPaused;

        public virtual void RaiseVideoPlayPaused()
        {
            if (VideoPlayPaused != null)
            {
                VideoPlayPaused(this, new RoutedEventArgs());
            }
        }

        public event EventHandler<RoutedEventArgs> VideoPlayStopped;

        public virtual void RaiseVideoPlayStopped()
        {
            if (VideoPlayStopped != null)
            {
                VideoPlayStopped(this, new RoutedEventArgs());
            }
        }

        public event EventHandler<RoutedEventArgs> VideoPlayFailed;

        public virtual void RaiseVideoPlayFailed()
        {
            if (VideoPlayFailed != null)
            {
                VideoPlayFailed(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Returns null for any type without a controller, so callers must check the result before
        /// using it.
        /// </summary>
        public static async Task<VideoControllerBase> CreateVideoController(CameraType protocolType, string url, string ipaddress, ushort port, string username, string password, EventHandler<RoutedEventArgs> RaiseStreamFailedEvent, EventHandler<RoutedEventArgs> RaiseStreamStartedEvent, EventHandler<RoutedEventArgs> RaiseStreamPausedEvent, EventHandler<RoutedEventArgs> RaiseStreamStoppedEvent, bool autoplay = true, Grid PlayerContainer = null, bool autoLoad = false)
        {
            VideoControllerBase vc;

            switch (protocolType)
            {
                case CameraType.HikVision:
                    vc = new HikVisionController(url, ipaddress, port, username, password);
                    break;
                case CameraType.RTSPMJPEG:
                    // Returns before the container is cleared or any handler is attached, so the
                    // current display stays in place.
                    return null;
                default:
                    return null;
            }

            if (vc != null)
            {
                if (PlayerContainer != null)
                {
                    // Clearing first leaves only the new controller's display in the grid.
                    PlayerContainer.Children.Clear();
                    PlayerContainer.Children.Add(vc.VideoDisplay);
                }

                // Handlers are attached before StartVideo, so a start or failure raised during
                // autoplay reaches the caller.
                vc.VideoPlayFailed += RaiseStreamFailedEvent;
                vc.VideoPlayStarted += RaiseStreamStartedEvent;
                vc.VideoPlayPaused += RaiseStreamPausedEvent;
                vc.VideoPlayStopped += RaiseStreamStoppedEvent;


                if (autoplay)
                {
                    await vc.StartVideo();
                }
            }

            return vc;
        }

    }
}
