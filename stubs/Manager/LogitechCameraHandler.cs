// Stand-in for the Logitech webcam handler of the Manager library (no camera here): frames come from
// the image file named by the SELFUI_CAMERA_IMAGE environment variable or the "CameraImage" appSetting,
// else from a plain generated picture, raised on a timer while live view runs.
using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Manager.CameraHandlers
{
    /// <summary>
    /// Kamera işleminin sonucu.
    /// </summary>
    public class CameraResult
    {
        public bool Success { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// Logitech kamera: bağlantı, canlı görüntü ve fotoğraf çekimi.
    /// </summary>
    public class LogitechCameraHandler
    {
        private const int FrameInterval = 66; // ~15 fps

        private static readonly LogitechCameraHandler _instance = new LogitechCameraHandler();

        private readonly object _sync = new object();
        private readonly object _frameSync = new object();
        private Bitmap _source;
        private Timer _timer;
        private int _frameCount;
        private DateTime _fpsStart;

        public static LogitechCameraHandler Instance
        {
            get { return _instance; }
        }

        public event Action<Bitmap> OnFrameReceived;

        public event Action<Bitmap> OnSnapshot;

        public event Action<int> OnFpsUpdated;

        public CameraResult Connect(int index, bool flag, string orientation)
        {
            lock (_sync)
            {
                try
                {
                    if (index < 0)
                        return new CameraResult { Success = false, Message = "Kamera bulunamadı." };

                    string file = Environment.GetEnvironmentVariable("SELFUI_CAMERA_IMAGE");
                    if (string.IsNullOrEmpty(file))
                        file = ConfigurationManager.AppSettings["CameraImage"];

                    Bitmap source;
                    if (!string.IsNullOrEmpty(file))
                    {
                        if (!File.Exists(file))
                            return new CameraResult { Success = false, Message = "Kamera görüntü dosyası bulunamadı: " + file };
                        using (var loaded = new Bitmap(file))
                            source = new Bitmap(loaded);
                    }
                    else
                    {
                        source = GeneratePicture(1920, 1080);
                    }

                    _source?.Dispose();
                    _source = source;
                    return new CameraResult { Success = true, Message = "Kamera bağlandı." };
                }
                catch (Exception ex)
                {
                    return new CameraResult { Success = false, Message = ex.Message };
                }
            }
        }

        public void Settings(string antiFlicker, string autoFocus, string autoExposure, string exposure, string gain, string autoWhiteBalance,
            string whiteBalanceTemperature, string brightness, string contrast, string saturation, string sharpness)
        {
            // Görüntü bir dosyadan ya da üretilmiş resimden geldiği için ayarlanacak bir donanım yok.
        }

        public void StartLiveView()
        {
            lock (_sync)
            {
                if (_source == null || _timer != null)
                    return;
                _frameCount = 0;
                _fpsStart = DateTime.Now;
                _timer = new Timer(_ => SendFrame(), null, 0, FrameInterval);
            }
        }

        public void StopLiveView()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void TakePhoto()
        {
            Bitmap photo = CopySource();
            if (photo != null)
                Task.Run(() => OnSnapshot?.Invoke(photo));
        }

        public void Disconnect()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
                _source?.Dispose();
                _source = null;
            }
        }

        private void SendFrame()
        {
            if (!Monitor.TryEnter(_frameSync))
                return; // önceki kare hâlâ işleniyor
            try
            {
                Bitmap frame = CopySource();
                if (frame == null)
                    return;
                OnFrameReceived?.Invoke(frame);

                _frameCount++;
                double seconds = (DateTime.Now - _fpsStart).TotalSeconds;
                if (seconds >= 1)
                {
                    OnFpsUpdated?.Invoke((int)Math.Round(_frameCount / seconds));
                    _frameCount = 0;
                    _fpsStart = DateTime.Now;
                }
            }
            finally
            {
                Monitor.Exit(_frameSync);
            }
        }

        private Bitmap CopySource()
        {
            lock (_sync)
            {
                return _source == null ? null : new Bitmap(_source);
            }
        }

        private static Bitmap GeneratePicture(int width, int height)
        {
            var bitmap = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bitmap))
            using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, width, height), Color.SlateGray, Color.Gainsboro, 90f))
            using (var face = new SolidBrush(Color.Tan))
            {
                g.FillRectangle(brush, 0, 0, width, height);
                g.FillEllipse(face, width / 2 - height / 6, height / 5, height / 3, height * 2 / 5);
                g.FillEllipse(face, width / 2 - height / 3, height * 3 / 5, height * 2 / 3, height * 3 / 5);
            }
            return bitmap;
        }
    }
}
