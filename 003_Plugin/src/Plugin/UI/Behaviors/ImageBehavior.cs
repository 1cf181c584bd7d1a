/*
 * Loads an image source string into a WPF Image through a behavior. The string is classified as a
 * remote URL, a pack or slash-rooted resource, or a local file, then loaded with linearly growing
 * retry delays while the placeholder shows and IsLoading is true. Each new load cancels the
 * previous one through a single CancellationTokenSource guarded by _loadingLock, and only the load
 * that still owns that source clears IsLoading in its finally. Remote images go through a disk
 * cache in the temp folder keyed by the SHA-256 of the URL, with a JSON .meta sidecar holding
 * ETag, Last-Modified and expiry, revalidated by a conditional HEAD request. A failed load or a
 * null result ends on the error image instead of an exception.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Xaml.Behaviors;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;

namespace Plugin.UI.Behaviors
{
    /// <summary>
    /// Holds one HttpClient and at most one in-flight load per instance. OnAttached must run before
    /// any load, because it creates the client and fills in the placeholder and error images that
    /// the load path reads.
    /// </summary>
    public class ImageBehavior : Behavior<Image>, INotifyPropertyChanged, IDisposable
    {
        #region DependencyProperties

        /// <summary>
        /// Changing Source triggers OnSourceChanged. A null, empty or whitespace string shows the
        /// placeholder instead of loading.
        /// </summary>
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.RegisterAttached("Source", typeof(string), typeof(ImageBehavior),
                new PropertyMetadata(null, OnSourceChanged));

        /// <summary>
        /// When true (the default), remote loads read and write the disk cache. Local file and
        /// resource loads never use it.
        /// </summary>
        public static readonly DependencyProperty EnableCacheProperty =
            DependencyProperty.RegisterAttached("EnableCache", typeof(bool), typeof(ImageBehavior),
                new PropertyMetadata(true));

        /// <summary>
        /// Total attempts, not extra retries. With 3, LoadImageWithRetryAsync tries at most three
        /// times. With 0 or less no attempt runs, the result is null and the error image is shown.
        /// </summary>
        public static readonly DependencyProperty MaxRetryCountProperty =
            DependencyProperty.RegisterAttached("MaxRetryCount", typeof(int), typeof(ImageBehavior),
                new PropertyMetadata(3));

        /// <summary>
        /// Base delay in milliseconds, multiplied by the attempt number. With 1000 and three
        /// attempts, it waits 1000 ms after the first failure and 2000 ms after the second, with no
        /// wait after the last.
        /// </summary>
        public static readonly DependencyProperty RetryDelayProperty =
            DependencyProperty.RegisterAttached("RetryDelay", typeof(int), typeof(ImageBehavior),
                new PropertyMetadata(1000));

        /// <summary>
        /// Left null, OnAttached replaces it with a drawn gray box with a cross.
        /// </summary>
        public static readonly DependencyProperty PlaceholderImageProperty =
            DependencyProperty.RegisterAttached("PlaceholderImage", typeof(ImageSource), typeof(ImageBehavior),
                new PropertyMetadata(null));

        /// <summary>
        /// Left null, OnAttached replaces it with a drawn pink box with a red X.
        /// </summary>
        public static readonly DependencyProperty ErrorImageProperty =
            DependencyProperty.RegisterAttached("ErrorImage", typeof(ImageSource), typeof(ImageBehavior),
                new PropertyMetadata(null));

        /// <summary>
        /// Set true when a load starts, and false when the owning load finishes or CancelLoading
        /// runs.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty =
            DependencyProperty.RegisterAttached("IsLoading", typeof(bool), typeof(ImageBehavior),
                new PropertyMetadata(false));

        #endregion

        #region Attached Property Accessors

        public static string GetSource(DependencyObject obj) => (string)obj.GetValue(SourceProperty);
        public static void SetSource(DependencyObject obj, string value) => obj.SetValue(SourceProperty, value);

        public static bool GetEnableCache(DependencyObject obj) => (bool)obj.GetValue(EnableCacheProperty);
        public static void SetEnableCache(DependencyObject obj, bool value) => obj.SetValue(EnableCacheProperty, value);

        public static int GetMaxRetryCount(DependencyObject obj) => (int)obj.GetValue(MaxRetryCountProperty);
        public static void SetMaxRetryCount(DependencyObject obj, int value) => obj.SetValue(MaxRetryCountProperty, value);

        public static int GetRetryDelay(DependencyObject obj) => (int)obj.GetValue(RetryDelayProperty);
        public static void SetRetryDelay(DependencyObject obj, int value) => obj.SetValue(RetryDelayProperty, value);

        public static ImageSource GetPlaceholderImage(DependencyObject obj) => (ImageSource)obj.GetValue(PlaceholderImageProperty);
        public static void SetPlaceholderImage(DependencyObject obj, ImageSource value) => obj.SetValue(PlaceholderImageProperty, value);

        public static ImageSource GetErrorImage(DependencyObject obj) => (ImageSource)obj.GetValue(ErrorImageProperty);
        public static void SetErrorImage(DependencyObject obj, ImageSource value) => obj.SetValue(ErrorImageProperty, value);

        public static bool GetIsLoading(DependencyObject obj) => (bool)obj.GetValue(IsLoadingProperty);
        public static void SetIsLoading(DependencyObject obj, bool value) => obj.SetValue(IsLoadingProperty, value);

        #endregion

        #region Fields

        /// <summary>
        /// Created in OnAttached and disposed in Dispose. Every download and HEAD check goes
        /// through it.
        /// </summary>
        private HttpClient _httpClient;
        private bool _disposed;
        /// <summary>
        /// Token source of the current load. A load that still finds its own cts here owns it.
        /// Every read and write happens under _loadingLock.
        /// </summary>
        private CancellationTokenSource _loadingCts;
        private readonly object _loadingLock = new object();
        /// <summary>
        /// Set in OnAttached. Until then, OnSourceChanged stores the new value in _pendingSource
        /// instead of loading it.
        /// </summary>
        private bool _isAttached;
        /// <summary>
        /// The last Source set before attach. OnAttached loads it once and then clears it.
        /// </summary>
        private string _pendingSource;

        #endregion

        #region Initialization and Cleanup

        protected override void OnAttached()
        {
            base.OnAttached();
            _isAttached = true;

            // The client must exist before the pending load below can reach a remote download.
            InitHttpClient();

            // Defaults are written back to the attached properties, so later GetPlaceholderImage
            // and GetErrorImage calls in the load path get an image and not null.
            var placeholder = GetPlaceholderImage(AssociatedObject) ?? CreateDefaultPlaceholder();
            var errorImage = GetErrorImage(AssociatedObject) ?? CreateDefaultErrorImage();

            SetPlaceholderImage(AssociatedObject, placeholder);
            SetErrorImage(AssociatedObject, errorImage);

            // Shows the placeholder at once, before any source has been loaded.
            AssociatedObject.Source =
                placeholder;

            // LoadImageAsync is async void, so it returns at its first await and the field is
            // cleared while the load carries on.
            if (_pendingSource != null)
            {
                LoadImageAsync(_pendingSource);
                _pendingSource = null;
            }
        }

        /// <summary>
        /// Runs Dispose, which cancels any running load and disposes the HttpClient.
        /// </summary>
        protected override void OnDetaching()
        {
            base.OnDetaching();
            Dispose();
        }

        #endregion

        #region Source Change Handler

        /// <summary>
        /// Reacts only when d is an ImageBehavior itself. The new value (null for a non-string) is
        /// loaded at once if attached, otherwise kept for OnAttached.
        /// </summary>
        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ImageBehavior behavior)
            {
                if (behavior._isAttached)
                {
                    behavior.LoadImageAsync(e.NewValue as string);
                }
                else
                {
                    behavior._pendingSource = e.NewValue as string;
                }
            }
        }

        #endregion

        #region Image Loading

        /// <summary>
        /// Entry point for each load: it cancels the previous load, shows the placeholder, runs the
        /// retry loop, then sets the result or the error image. It is async void, so no caller
        /// awaits it, and every exception is handled inside.
        /// </summary>
        private async void LoadImageAsync(string source)
        {
            // Cancelling first means that an empty source also stops a load that is still running.
            CancelLoading();

            if (string.IsNullOrWhiteSpace(source))
            {
                SetImageSafely(GetPlaceholderImage(AssociatedObject));
                return;
            }

            // A fresh token source per load. Storing it under the lock makes this load the owner
            // until another call replaces it.
            var cts = new CancellationTokenSource();
            lock (_loadingLock)
            {
                _loadingCts = cts;
            }

            SetIsLoadingSafely(true);
            SetImageSafely(GetPlaceholderImage(AssociatedObject));

            var token = cts.Token;

            try
            {
                var image = await LoadImageWithRetryAsync(source, token);

                // A newer load may have cancelled this one after the image arrived. Skipping the
                // set keeps the newer load's image from being overwritten.
                if (!token.IsCancellationRequested)
                {
                    // A null result falls back to the error image. This happens when a local file
                    // read failed or when no attempt ran.
                    SetImageSafely(image ?? GetErrorImage(AssociatedObject));
                }
            }
            catch (OperationCanceledException)
            {
                // 忽略
            }
            catch (Exception)
            {
                if (!token.IsCancellationRequested)
                {
                    SetImageSafely(GetErrorImage(AssociatedObject));
                }
            }
            finally
            {
                lock (_loadingLock)
                {
                    // Only the load that still owns _loadingCts resets IsLoading and disposes it.
                    // A newer load's flag and token source are never touched.
                    if (_loadingCts == cts)
                    {
                        SetIsLoadingSafely(false);
                        cts.Dispose();
                        _loadingCts = null;
                    }
                }
            }
        }

        /// <summary>
        /// Tries LoadImageInternalAsync up to MaxRetryCount times, stopping early on cancellation.
        /// Cancellation exceptions pass straight out. Any other failure is counted and, if attempts
        /// remain, followed by a wait. After the last failure the most recent exception is
        /// rethrown. If no attempt ran, the method returns null.
        /// </summary>
        private async Task<ImageSource> LoadImageWithRetryAsync(string source, CancellationToken cancellationToken)
        {
            int retryCount = 0;
            Exception lastException = null;

            // The limit is read again on each pass, so a change to MaxRetryCount during a load
            // applies at the next check.
            while (retryCount < GetMaxRetryCount(AssociatedObject) && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    return await LoadImageInternalAsync(source, cancellationToken);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    lastException = ex;
                    retryCount++;

                    // 延迟后重试（线性递增）
                    if (retryCount < GetMaxRetryCount(AssociatedObject))
                    {
                        // Delay grows linearly. With a RetryDelay of 500, the waits are 500 ms and
                        // then 1000 ms. A cancel during the wait throws OperationCanceledException
                        // out of this method.
                        await Task.Delay(GetRetryDelay(AssociatedObject) * retryCount, cancellationToken);
                    }
                }
            }
            if (lastException != null)
            {
                throw lastException;
            }
            return null;
        }

        /// <summary>
        /// Dispatches one attempt by the classified source type. DetectSourceType never returns
        /// Auto, so only the default branch would reject it.
        /// </summary>
        private async Task<ImageSource> LoadImageInternalAsync(string source, CancellationToken cancellationToken)
        {
            ImageSourceType sourceType = DetectSourceType(source);

            switch (sourceType)
            {
                case ImageSourceType.LocalFile:
                    // No token is passed here, so a cancelled load still finishes reading the
                    // file.
                    return await LoadLocalImageAsync(source);
                case ImageSourceType.RemoteUrl:
                    return await LoadRemoteImageAsync(source, cancellationToken);
                case ImageSourceType.EmbeddedResource:
                    return LoadEmbeddedResourceImage(source);
                default:
                    throw new NotSupportedException($"不支持的图片源类型: {sourceType}");
            }
        }

        /// <summary>
        /// Order matters: http(s) is checked first, then pack URIs and paths starting with '/',
        /// then an existing file. For example, 'images/a.png' with no such file becomes
        /// EmbeddedResource and is handed to BitmapImage as a relative Uri.
        /// </summary>
        private ImageSourceType DetectSourceType(string source)
        {
            if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return ImageSourceType.RemoteUrl;
            }

            if (source.StartsWith("pack://application:,,,/", StringComparison.OrdinalIgnoreCase) ||
                source.StartsWith("/", StringComparison.Ordinal))
            {
                return ImageSourceType.EmbeddedResource;
            }

            if (File.Exists(source))
            {
                return ImageSourceType.LocalFile;
            }

            // 其他情况，尝试作为嵌入式资源加载
            if (!File.Exists(Path.GetFullPath(source)))
            {
                return ImageSourceType.EmbeddedResource;
            }
            return ImageSourceType.LocalFile;
        }

        /// <summary>
        /// Decodes on the application dispatcher. OnLoad reads the whole file during EndInit, so
        /// the stream can close right after, and freezing lets the bitmap be used from any thread.
        /// Any failure returns null instead of throwing, so a bad file is not retried and ends on
        /// the error image.
        /// </summary>
        private async Task<ImageSource> LoadLocalImageAsync(string filePath)
        {
            return await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    var bitmap = new BitmapImage();
                    using (var stream = File.OpenRead(filePath))
                    {
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = stream;
                        bitmap.EndInit();
                        if (bitmap.CanFreeze)
                        {
                            bitmap.Freeze();
                        }
                    }

                    return bitmap;
                }
                catch (Exception)
                {
                    // 静默处理加载失败
                }

                return null;
            });
        }

        /// <summary>
        /// With caching on, tries a revalidated cache hit first, then any cache file younger than
        /// DefaultCacheDuration by write time, and downloads only after both miss. The body is
        /// buffered in memory so it can be both decoded and written to the cache file.
        /// </summary>
        private async Task<ImageSource> LoadRemoteImageAsync(string imageUrl, CancellationToken cancellationToken)
        {
            // 先检查缓存（包括 ETag 和过期时间）
            if (GetEnableCache(AssociatedObject))
            {
                var (cacheValid, cachedImage) = await CheckAndGetValidCacheAsync(imageUrl, cancellationToken);
                if (cacheValid && cachedImage != null)
                {
                    return cachedImage;
                }

                // 如果缓存无效，尝试加载未过期的本地缓存
                cachedImage = await TryLoadFromCacheAsync(imageUrl);
                if (cachedImage != null)
                {
                    return cachedImage;
                }
            }

            // 下载图片
            using var response = await _httpClient.GetAsync(imageUrl, cancellationToken);
            // A non-success status throws HttpRequestException, which the retry loop counts as a
            // failed attempt.
            response.EnsureSuccessStatusCode();

            using var imageStream = await response.Content.ReadAsStreamAsync();
            using var memoryStream = new MemoryStream();
            await imageStream.CopyToAsync(memoryStream, 81920, cancellationToken);
            // Rewound for decoding. CacheImageAsync rewinds it again before writing.
            memoryStream.Position = 0;

            // 检查是否已取消
            cancellationToken.ThrowIfCancellationRequested();

            // 创建图片
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the pixels inside EndInit, so the bitmap no longer needs the memory
            // stream once this method disposes it.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = memoryStream;
            bitmap.EndInit();
            if (bitmap.CanFreeze)
            {
                bitmap.Freeze();
            }

            // 缓存图片
            if (GetEnableCache(AssociatedObject) && !cancellationToken.IsCancellationRequested)
            {
                // The response is still open here, so its ETag and Last-Modified headers can go
                // into the .meta file.
                await CacheImageAsync(imageUrl, memoryStream, response);
            }

            return bitmap;
        }

        /// <summary>
        /// Builds a BitmapImage from the path as an absolute or relative Uri. Failures propagate to
        /// the retry loop.
        /// </summary>
        private ImageSource LoadEmbeddedResourceImage(string resourcePath)
        {
            try
            {
                return new BitmapImage(new Uri(resourcePath, UriKind.RelativeOrAbsolute));
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        #region Cache Management

        /// <summary>
        /// Returns (true, image) only when the cache file and its .meta both exist, the stored
        /// expiry is still ahead, and a conditional HEAD request gets 304 Not Modified. Any other
        /// status, a missing file or an exception yields (false, null).
        /// </summary>
        private async Task<(bool isValid, ImageSource image)> CheckAndGetValidCacheAsync(string imageUrl, CancellationToken cancellationToken)
        {
            var cacheFile = GetCacheFilePath(imageUrl);
            var metaFile = cacheFile + ".meta";

            if (!File.Exists(cacheFile) || !File.Exists(metaFile))
            {
                return (false, null);
            }

            try
            {
                var metaJson = await File.ReadAllTextAsync(metaFile, cancellationToken);
                var meta = JsonConvert.DeserializeObject<CacheMeta>(metaJson);

                // 检查是否过期
                if (DateTime.UtcNow > meta.ExpiryTime)
                {
                    return (false, null);
                }

                // 发送 HEAD 请求检查服务器资源是否变化
                var request = new HttpRequestMessage(HttpMethod.Head, imageUrl);

                if (!string.IsNullOrEmpty(meta.ETag))
                {
                    request.Headers.IfNoneMatch.Add(new EntityTagHeaderValue(meta.ETag));
                }

                // MinValue marks a response that had no Last-Modified header.
                if (meta.LastModified != DateTime.MinValue)
                {
                    request.Headers.IfModifiedSince = meta.LastModified;
                }

                // ResponseHeadersRead is used because only the status code is needed from a HEAD
                // request. A success to a conditional request means the image changed, so the
                // cached file is removed and not used as a fallback.
                using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    if (response.IsSuccessStatusCode && (request.Headers.IfNoneMatch.Count > 0 || request.Headers.IfModifiedSince != null))
                        File.Delete(cacheFile);
                    // Only a 304 reuses the file, and the image is decoded again from disk.
                    if (response.StatusCode == HttpStatusCode.NotModified)
                    {
                        // 资源未变化，返回缓存
                        var cachedImage = await LoadImageFromFileAsync(cacheFile);
                        return (true, cachedImage);
                    }
                }
            }
            catch (Exception)
            {
                // 静默处理
            }

            return (false, null);
        }

        /// <summary>
        /// Ignores the .meta file and trusts the cache file's last write time. With the one-day
        /// DefaultCacheDuration, a file written 23 hours ago loads and one written 25 hours ago
        /// does not. Errors return null.
        /// </summary>
        private async Task<ImageSource> TryLoadFromCacheAsync(string imageUrl)
        {
            try
            {
                var cacheFile = GetCacheFilePath(imageUrl);
                if (!File.Exists(cacheFile))
                {
                    return null;
                }

                var fileInfo = new FileInfo(cacheFile);

                // 使用文件最后写入时间来判断是否过期
                if (DateTime.Now - fileInfo.LastWriteTime < ImageCacheHelper.DefaultCacheDuration)
                {
                    return await LoadImageFromFileAsync(cacheFile);
                }
            }
            catch (Exception)
            {
                // 静默处理
            }

            return null;
        }

        /// <summary>
        /// Writes the downloaded bytes to the hashed cache path, then writes the .meta JSON beside
        /// it with the response validators and an expiry one DefaultCacheDuration from now. Errors
        /// are swallowed, so a failed write never fails the image load.
        /// </summary>
        private async Task CacheImageAsync(string imageUrl, Stream imageStream, HttpResponseMessage response)
        {
            try
            {
                var cachePath = GetCacheFilePath(imageUrl);
                var directory = Path.GetDirectoryName(cachePath);

                // 确保目录存在
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Decoding moved the stream's position, so it is rewound before the copy.
                imageStream.Position = 0;
                using (var fileStream = File.Create(cachePath))
                {
                    await imageStream.CopyToAsync(fileStream);

                    // 保存缓存元数据
                    var meta = new CacheMeta
                    {
                        ETag = response.Headers.ETag?.Tag,
                        LastModified = response.Content.Headers.LastModified?.UtcDateTime ?? DateTime.MinValue,
                        ContentType = response.Content.Headers.ContentType?.MediaType,
                        ContentLength = response.Content.Headers.ContentLength,
                        ExpiryTime = DateTime.UtcNow.Add(ImageCacheHelper.DefaultCacheDuration)
                    };

                    // If only this write fails, the cache file stays without meta.
                    // CheckAndGetValidCacheAsync then returns false, but TryLoadFromCacheAsync can
                    // still use the file.
                    await File.WriteAllTextAsync(
                        cachePath + ".meta",
                        JsonConvert.SerializeObject(meta));
                }
            }
            catch (Exception)
            {
                // 静默处理缓存失败
            }
        }

        /// <summary>
        /// Same decode as LoadLocalImageAsync but with no catch, so a read error reaches the
        /// caller's catch.
        /// </summary>
        private async Task<ImageSource> LoadImageFromFileAsync(string filePath)
        {
            return await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var bitmap = new BitmapImage();
                using (var stream = File.OpenRead(filePath))
                {
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    bitmap.Freeze();
                }

                return bitmap;
            });
        }

        /// <summary>
        /// The same URL always maps to the same file, '&lt;temp&gt;\ImageCache\&lt;64 hex
        /// chars&gt;.cache'. The 64 characters come from the 32 SHA-256 bytes printed as lowercase
        /// hex with the dashes removed.
        /// </summary>
        private string GetCacheFilePath(string imageUrl)
        {
            var hash = ComputeHash(imageUrl);
            return Path.Combine(ImageCacheHelper.CacheDirectory, $"{hash}.cache");
        }

        private string ComputeHash(string input)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
                return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Disables the proxy, decodes gzip and deflate automatically and follows redirects. The
        /// 15-second timeout applies to each request made through this client.
        /// </summary>
        private void InitHttpClient()
        {
            var handler = new HttpClientHandler
            {
                UseProxy = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                AllowAutoRedirect = true,
            };

            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(15), // 图片加载一般较快，设短一点
            };
            
            // 模拟请求头
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
        }

        /// <summary>
        /// Image.Source may only be set on the Image's own thread, so calls from other threads go
        /// through a synchronous Dispatcher.Invoke.
        /// </summary>
        private void SetImageSafely(ImageSource imageSource)
        {
            if (AssociatedObject.Dispatcher.CheckAccess())
            {
                AssociatedObject.Source = imageSource;
            }
            else
            {
                AssociatedObject.Dispatcher.Invoke(() => AssociatedObject.Source = imageSource);
            }
        }

        /// <summary>
        /// Same dispatch rule as SetImageSafely, applied to the IsLoading attached property.
        /// </summary>
        private void SetIsLoadingSafely(bool isLoading)
        {
            if (AssociatedObject.Dispatcher.CheckAccess())
            {
                SetIsLoading(AssociatedObject, isLoading);
            }
            else
            {
                AssociatedObject.Dispatcher.Invoke(() => SetIsLoading(AssociatedObject, isLoading));
            }
        }

        /// <summary>
        /// Draws a 100×100 light gray box with a gray border and both diagonals. It is frozen so it
        /// can be shared across threads.
        /// </summary>
        private ImageSource CreateDefaultPlaceholder()
        {
            var drawingVisual = new DrawingVisual();
            using (var drawingContext = drawingVisual.RenderOpen())
            {
                drawingContext.DrawRectangle(
                    Brushes.LightGray,
                    new Pen(Brushes.Gray, 1),
                    new Rect(0, 0, 100, 100));
                drawingContext.DrawLine(
                    new Pen(Brushes.Gray, 1),
                    new Point(0, 0),
                    new Point(100, 100));
                drawingContext.DrawLine(
                    new Pen(Brushes.Gray, 1),
                    new Point(100, 0),
                    new Point(0, 100));
            }

            var drawingImage = new DrawingImage(drawingVisual.Drawing);
            drawingImage.Freeze();
            return drawingImage;
        }

        /// <summary>
        /// Draws a 100×100 pink box with a red "X" at 60 DIP, at the image's own pixelsPerDip.
        /// </summary>
        private ImageSource CreateDefaultErrorImage()
        {
            var drawingVisual = new DrawingVisual();
            using (var drawingContext = drawingVisual.RenderOpen())
            {
                drawingContext.DrawRectangle(
                    Brushes.LightPink,
                    new Pen(Brushes.Red, 1),
                    new Rect(0, 0, 100, 100));
                drawingContext.DrawText(
                    new FormattedText(
                        "X",
                        CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        new Typeface("Arial"),
                        60,
                        Brushes.Red,
                        VisualTreeHelper.GetDpi(AssociatedObject).PixelsPerDip),
                    new Point(20, 10));
            }

            var drawingImage = new DrawingImage(drawingVisual.Drawing);
            drawingImage.Freeze();
            return drawingImage;
        }

        /// <summary>
        /// Signals cancellation and clears IsLoading. The cancelled load no longer owns
        /// _loadingCts, so its finally block leaves both the flag and the token source alone.
        /// </summary>
        public void CancelLoading()
        {
            lock (_loadingLock)
            {
                if (_loadingCts != null) SetIsLoadingSafely(false);
                _loadingCts?.Cancel();
                _loadingCts = null;
            }
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Raised through OnPropertyChanged with the calling member's name as the property name.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Guarded by _disposed, so calling it again does nothing. It cancels and disposes the
        /// current token source under the lock, then disposes the HttpClient.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                lock (_loadingLock)
                {
                    _loadingCts?.Cancel();
                    _loadingCts?.Dispose();
                    // A load still in flight then no longer owns it, and its finally leaves the
                    // detached AssociatedObject alone.
                    _loadingCts = null;
                }

                _httpClient?.Dispose();
            }

            _disposed = true;
        }

        /// <summary>
        /// DetectSourceType returns LocalFile, RemoteUrl or EmbeddedResource, never Auto.
        /// </summary>
        public enum ImageSourceType
        {
            Auto,            // 自动判断
            LocalFile,       // 本地文件
            RemoteUrl,       // 远程URL
            EmbeddedResource // 嵌入资源
        }

        #endregion
    }

    #region Helper Classes

    /// <summary>
    /// Serialized with Json.NET as the .meta sidecar of a cache file. LastModified holds
    /// DateTime.MinValue when the server sent no Last-Modified header.
    /// </summary>
    class CacheMeta
    {
        public string ETag { get; set; }
        public DateTime LastModified { get; set; }
        public DateTime ExpiryTime { get; set; }

        public long? ContentLength { get; set; }

        // 内容类型
        public string ContentType { get; set; }
    }

    /// <summary>
    /// The static constructor creates '&lt;temp&gt;\ImageCache' on first use of any member, before
    /// GetCacheFilePath builds a path inside it.
    /// </summary>
    static class ImageCacheHelper
    {
        public static readonly string CacheDirectory;
        public static readonly string CacheFolderName = "ImageCache";

        public static readonly TimeSpan DefaultCacheDuration = TimeSpan.FromDays(1); // 1天过期

        static ImageCacheHelper()
        {
            CacheDirectory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), CacheFolderName);
            if (!Directory.Exists(CacheDirectory))
            {
                Directory.CreateDirectory(CacheDirectory);
            }
        }

        // 清理过期缓存
        public static void CleanupCache()
        {
            // Deletes every .cache file last accessed more than DefaultCacheDuration ago, together
            // with its .meta file. A file that cannot be deleted is skipped and the rest continue.
            try
            {
                if (!Directory.Exists(CacheDirectory))
                    return;

                var cacheFiles = Directory.GetFiles(CacheDirectory, "*.cache");
                if (cacheFiles.Length == 0)
                    return;

                // Ordering by access time changes only the order of deletion, not which files are
                // removed.
                var files = cacheFiles.Select(f => new FileInfo(f))
                                      .OrderBy(f => f.LastAccessTime)
                                      .Where(f => (DateTime.Now - f.LastAccessTime) > DefaultCacheDuration)
                                      .ToList();

                foreach (var file in files)
                {
                    try
                    {
                        // If this delete throws, the matching .meta file is left in place too.
                        file.Delete();
                        var metaFile = file.FullName + ".meta";
                        if (File.Exists(metaFile))
                        {
                            File.Delete(metaFile);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception)
            {
                // 静默处理
            }
        }
    }

    #endregion
}
