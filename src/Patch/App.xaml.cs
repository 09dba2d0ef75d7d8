/*
 * Two parts sit here. One is a process-wide cache that loads WPF bitmaps by path and freezes them.
 * The other is the application class, which allows one launcher process at a time through a named
 * global mutex. Before base startup runs, it removes old launcher backups, forces TLS 1.2 and
 * writes embedded native DLLs to disk only when their bytes differ. Managed assemblies that fail
 * to resolve are loaded from embedded resources under the webview2 folder. The mutex is released
 * on exit, or earlier through ReleaseSingleInstanceLock.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;

namespace Patch
{
    // 이미지 캐싱을 위한 서비스
    public class ImageResourceCache
    {
        private static ImageResourceCache _instance;
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so "Img/A.png" and "img/a.png" share one cached
        /// bitmap.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, System.Windows.Media.Imaging.BitmapImage> _imageCache;

        public static ImageResourceCache Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ImageResourceCache();
                }
                return _instance;
            }
        }

        private ImageResourceCache()
        {
            _imageCache = new System.Collections.Generic.Dictionary<string, System.Windows.Media.Imaging.BitmapImage>(System.StringComparer.OrdinalIgnoreCase);
        }

        // 이미지 경로로부터 캐시된 BitmapImage를 가져옴
        public System.Windows.Media.Imaging.BitmapImage GetImage(string imagePath)
        {
            // Null or empty paths return null without touching the cache.
            if (string.IsNullOrEmpty(imagePath))
                return null;

            // 캐시에 있으면 반환
            if (_imageCache.TryGetValue(imagePath, out var cachedImage))
                return cachedImage;

            // 캐시에 없으면 로드
            try
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                // RelativeOrAbsolute accepts both absolute URIs and relative paths.
                bitmap.UriSource = new Uri(imagePath, UriKind.RelativeOrAbsolute);
                // OnLoad decodes the whole image during EndInit, so the source is not held open
                // afterwards. IgnoreImageCache makes WPF decode afresh instead of reusing its own
                // URI cache.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                bitmap.EndInit();
                
                // 고정된(freeze) 이미지는 UI 스레드 외부에서도 사용 가능
                if (bitmap.CanFreeze)
                    bitmap.Freeze();

                // Only successful loads are stored. A path that failed returns null and is tried
                // again on the next call, because nothing was cached for it.
                _imageCache[imagePath] = bitmap;
                return bitmap;
            }
            catch (Exception)
            {
                // 이미지 로드 실패 시 null 반환
                return null;
            }
        }

        // 캐시 프리로드 - 자주 사용하는 이미지를 미리 로드
        public void Preload(params string[] imagePaths)
        {
            if (imagePaths == null)
                return;

            foreach (var path in imagePaths)
            {
                // The returned bitmap is discarded; the call is made only for its caching side
                // effect, and failed paths are skipped silently.
                GetImage(path); // GetImage가 캐시에 추가함
            }
        }

        // 캐시에서 특정 이미지 제거
        public void Remove(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath))
                return;

            // Removing a path that is not cached does nothing.
            _imageCache.Remove(imagePath);
        }

        // 캐시 비우기
        public void Clear()
        {
            _imageCache.Clear();
        }

        // 캐시 상태 확인
        public int Count => _imageCache.Count;
    }

    public partial class App : Application
    {
        /// <summary>
        /// Static, so ReleaseSingleInstanceLock can drop the lock from outside the App instance; it
        /// stays held for the process lifetime otherwise.
        /// </summary>
        private static Mutex _singleInstanceMutex;
        private const string ResourceRootNamespace = "FreeStyleLauncher";

        /// <summary>
        /// The resolve handler is attached in the constructor, before OnStartup or any window loads
        /// dependent assemblies.
        /// </summary>
        public App()
        {
            // 이게 있으면 빌드된 exe를 독립적으로 실행가능
            System.AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            bool createdNew;
            // With initiallyOwned true, the first process owns the mutex at once. The Global\
            // prefix makes the name visible across sessions, so createdNew is false whenever any
            // other session already runs the launcher.
            _singleInstanceMutex = new Mutex(true, @"Global\FreeStyleLauncher_SingleInstance", out createdNew);

            if (!createdNew)
            {
                // This process never owned the mutex, so it is only disposed, not released.
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
                ShowTopmostMessage("런처가 이미 실행 중입니다.");
                Shutdown();
                return;
            }

            // 자가 업데이트가 남긴 이전 런처(.old*)를 지운다.
            LauncherSelfUpdate.CleanupBackups();

            // 다운로드 실패 방지
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // WebView2Loader.dll goes to the base directory, giving resource
            // "FreeStyleLauncher.webview2.WebView2Loader.dll". Apply_DLL_Release.dll goes into a
            // DLL subfolder, from "FreeStyleLauncher.DLL.Apply_DLL_Release.dll".
            ExtractEmbeddedNativeDll("WebView2Loader.dll", "webview2", null);
            ExtractEmbeddedNativeDll("Apply_DLL_Release.dll", "DLL", "DLL");

            // base.OnStartup runs only after extraction, so Startup event handlers find the DLLs
            // already on disk.
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            ReleaseSingleInstanceLock();
            base.OnExit(e);
        }

        /// <summary>
        /// 런처 자가 업데이트 중, 새 런처가 뜰 수 있도록 단일 실행 뮤텍스를 먼저 놓는다.
        /// </summary>
        public static void ReleaseSingleInstanceLock()
        {
            // The field is nulled after release, so a second call, such as OnExit after an early
            // release, does nothing.
            if (_singleInstanceMutex != null)
            {
                _singleInstanceMutex.ReleaseMutex();
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
            }
        }

        private void ExtractEmbeddedNativeDll(string dllName, string resourceFolder, string outputSubFolder)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string outputDir = string.IsNullOrEmpty(outputSubFolder)
                ? baseDir
                : Path.Combine(baseDir, outputSubFolder);
            string targetPath = Path.Combine(outputDir, dllName);

            var assembly = Assembly.GetExecutingAssembly();
            string resName = string.IsNullOrEmpty(resourceFolder)
                ? $"{ResourceRootNamespace}.{dllName}"
                : $"{ResourceRootNamespace}.{resourceFolder}.{dllName}";

            try
            {
                using (var stream = assembly.GetManifestResourceStream(resName))
                {
                    // A missing resource is skipped without logging.
                    if (stream == null)
                    {
                        return;
                    }

                    // A file whose bytes already match is left untouched; otherwise
                    // FileMode.Create below truncates and rewrites it.
                    if (File.Exists(targetPath) && IsSameContent(targetPath, stream))
                    {
                        return;
                    }

                    if (!Directory.Exists(outputDir)) Directory.CreateDirectory(outputDir);

                    // IsSameContent may have read the stream to its end, so it is rewound before
                    // copying.
                    stream.Position = 0;
                    using (var file = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
                    {
                        stream.CopyTo(file);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only IO and access errors are logged and swallowed; any other exception
                // propagates out of OnStartup.
                Logger.LogFile($"ExtractEmbeddedNativeDll('{dllName}') failed: {ex.Message}", Logger.LogLevel.DevLog);
            }
        }

        // resourceStream (포지션이 어디에 있든 처음부터) 

        private static bool IsSameContent(string existingFilePath, Stream resourceStream)
        {
            var fileInfo = new FileInfo(existingFilePath);
            // Lengths are compared first, so a 100,000-byte file against a 120,000-byte resource
            // returns false without hashing either.
            if (fileInfo.Length != resourceStream.Length)
                return false;

            using (var fileStream = File.OpenRead(existingFilePath))
            {
                string fileHash = ComputeStreamHash(fileStream);

                // The resource stream is rewound before hashing, since the caller's position is
                // unknown.
                resourceStream.Position = 0;
                string resourceHash = ComputeStreamHash(resourceStream);

                return string.Equals(fileHash, resourceHash, StringComparison.Ordinal);
            }
        }

        private static void ShowTopmostMessage(string message)
        {
            // A zero-size, transparent, topmost owner window lets the message box appear above
            // other windows before any main window exists.
            var owner = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                Width = 0,
                Height = 0,
                ShowInTaskbar = false,
                Topmost = true,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            owner.Show();
            owner.Activate();
            MessageBox.Show(owner, message);
            // MessageBox.Show blocks until dismissed, so the owner is closed only afterwards.
            owner.Close();
        }

        private static string ComputeStreamHash(Stream stream)
        {
            using (var sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(stream);
                // Each byte becomes two lowercase hex characters, so the 32-byte SHA-256 digest
                // yields a 64-character string for the ordinal comparison.
                var builder = new StringBuilder(hashBytes.Length * 2);
                foreach (byte b in hashBytes)
                {
                    builder.Append(b.ToString("x2"));
                }

                return builder.ToString();
            }
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var dllName = new AssemblyName(args.Name).Name + ".dll";
            var assembly = Assembly.GetExecutingAssembly();
            // Only the webview2 resource folder is searched; returning null lets the runtime's
            // normal resolution failure continue.
            var resourceName = $"{ResourceRootNamespace}.webview2." + dllName;

            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;
                byte[] assemblyData = new byte[stream.Length];
                stream.Read(assemblyData, 0, assemblyData.Length);
                // The assembly is loaded from the in-memory bytes, so no copy is written to disk.
                return Assembly.Load(assemblyData);
            }
        }
    }
}
