/*
 * Turns a string Source into an image for a WPF Image, loading it in the background from a remote
 * URL, a pack or relative resource URI, or a local file. Each change of Source cancels the running
 * load, stores a fresh token source in _loadingCts under _loadingLock, shows the placeholder, then
 * classifies the string and runs the matching loader inside a retry loop with linearly growing
 * delays. Remote images are buffered in memory, decoded, and written to a temp-folder cache named
 * by the SHA-256 of the URL, with a JSON sidecar holding validators. A later request tries that
 * cache first: a conditional HEAD that returns 304, then the file's age. Results, placeholder and
 * error images reach the inherited Source and IsLoading only through Application.Current's
 * dispatcher.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;

namespace Calabash.UI.Controls
{
    /**
         * Source设置不同有不同效果
         *
         * Source="http://{xxx}/Logo.png" 加载网络图片，默认支持异步加载和缓存
         * Source="/Assets/Logo.png" 或 Source="pack://application:,,,/..." 加载嵌入资源
         * Source="本地文件路径" 加载本地文件
         *
         * 用法:<local:EnhancedImage Width="30" Height="30" Source="http://127.0.0.1:17900/ICO/BaiDu.ico" />
         */
    [TemplatePart(Name = "PART_Image", Type = typeof(Image))]
    public class EnhancedImage : Image, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// 图片源类型
        /// </summary>
        public enum ImageSourceType
        {
            /// <summary>
            /// DetectSourceType never returns Auto, so this value would reach the default branch of
            /// LoadImageInternalAsync, which throws NotSupportedException.
            /// </summary>
            Auto,
            LocalFile,
            RemoteUrl,
            EmbeddedResource
        }

        #region 依赖属性

        // 图片源属性，依赖属性
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
            "Source",
            typeof(string),
            typeof(EnhancedImage),
            new PropertyMetadata(null, OnSourceUrlChanged));
        /// <summary>
        /// Setting this string runs OnSourceUrlChanged, which starts a load; the decoded picture
        /// goes to base.Source, the inherited ImageSource property, so the two properties hold
        /// different things.
        /// </summary>
        public string Source
        {
            get => (string)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        // 是否启用缓存，默认启用
        public static readonly DependencyProperty EnableCacheProperty = DependencyProperty.Register(
            "EnableCache",
            typeof(bool),
            typeof(EnhancedImage),
            new PropertyMetadata(true));
        /// <summary>
        /// Read in LoadRemoteImageAsync both before the request and after decoding; false skips
        /// both cache lookups and the cache write, so every remote load goes to the network.
        /// </summary>
        public bool EnableCache
        {
            get => (bool)GetValue(EnableCacheProperty);
            set => SetValue(EnableCacheProperty, value);
        }

        // 最大重试次数
        public static readonly DependencyProperty MaxRetryCountProperty = DependencyProperty.Register(
            "MaxRetryCount",
            typeof(int),
            typeof(EnhancedImage),
            new PropertyMetadata(3));
        /// <summary>
        /// Counts total attempts, not extra retries: with 3 the loader runs at most three times.
        /// With 0 or less no attempt runs, LoadImageWithRetryAsync returns null and the control
        /// shows ErrorImage.
        /// </summary>
        public int MaxRetryCount
        {
            get => (int)GetValue(MaxRetryCountProperty);
            set => SetValue(MaxRetryCountProperty, value);
        }

        // 重试延迟时间（毫秒）
        public static readonly DependencyProperty RetryDelayProperty = DependencyProperty.Register(
            "RetryDelay",
            typeof(int),
            typeof(EnhancedImage),
            new PropertyMetadata(1000));
        /// <summary>
        /// Base of the linear backoff: with 1000 and MaxRetryCount 3, the loop waits 1000 ms after
        /// the first failure, 2000 ms after the second, and not at all after the third.
        /// </summary>
        public int RetryDelay
        {
            get => (int)GetValue(RetryDelayProperty);
            set => SetValue(RetryDelayProperty, value);
        }

        // 添加占位图属性
        public static readonly DependencyProperty PlaceholderImageProperty =
            DependencyProperty.Register(
                "PlaceholderImage",
                typeof(ImageSource),
                typeof(EnhancedImage),
                new PropertyMetadata(null));
        /// <summary>
        /// Shown while a load runs and when Source is null or whitespace.
        /// </summary>
        public ImageSource PlaceholderImage
        {
            get => (ImageSource)GetValue(PlaceholderImageProperty);
            set => SetValue(PlaceholderImageProperty, value);
        }

        // 添加错误图片属性
        public static readonly DependencyProperty ErrorImageProperty =
            DependencyProperty.Register(
                "ErrorImage",
                typeof(ImageSource),
                typeof(EnhancedImage),
                new PropertyMetadata(null));
        /// <summary>
        /// Shown when every attempt fails or a loader returns null; if left null the control shows
        /// nothing in those cases.
        /// </summary>
        public ImageSource ErrorImage
        {
            get => (ImageSource)GetValue(ErrorImageProperty);
            set => SetValue(ErrorImageProperty, value);
        }

        // 是否正在加载
        public static readonly DependencyProperty IsLoadingProperty = DependencyProperty.Register(
            nameof(IsLoading),
            typeof(bool),
            typeof(EnhancedImage),
            new PropertyMetadata(false));
        /// <summary>
        /// The private setter is reached through SetIsLoadingSafely, so changes always happen on
        /// the dispatcher thread.
        /// </summary>
        public bool IsLoading
        {
            get => (bool)GetValue(IsLoadingProperty);
            private set => SetValue(IsLoadingProperty, value);
        }
        #endregion

        // 添加加载状态锁和取消令牌管理
        private readonly object _loadingLock = new object();
        /// <summary>
        /// Token source of the load that is current right now. LoadImageAsync compares it by
        /// reference in its finally block to tell whether it is still the current load, so every
        /// read and write happens under _loadingLock.
        /// </summary>
        private CancellationTokenSource _loadingCts;

        public EnhancedImage()
        {
            InitHttpClient();
            // PlaceholderImage still has its registered default, null, at this point, so the
            // control starts with no image.
            base.Source = PlaceholderImage;
        }

        private void InitHttpClient()
        {
            // Turns off the proxy, decompresses gzip and deflate bodies automatically, and follows
            // redirects.
            var handler = new HttpClientHandler
            {
                UseProxy = false, // 调试时禁用代理
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                AllowAutoRedirect = true,
            };

            // Each control owns its own client, disposed in Dispose(bool); the 15-second timeout
            // covers every request, the HEAD cache validation included.
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
        }

        /// <summary>
        /// A non-string or null new value becomes null, which LoadImageAsync handles as "show
        /// placeholder".
        /// </summary>
        private static void OnSourceUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is EnhancedImage image)
            {
                image.LoadImageAsync(e.NewValue as string);
            }
        }

        /// <summary>
        /// Because this is async void, every exception is caught here. The order matters: cancel
        /// the earlier load, publish the new token source, show the placeholder, await the result,
        /// apply it only if not cancelled, and in finally clear state only if this load is still
        /// the current one.
        /// </summary>
        private async void LoadImageAsync(string source)
        {
            // 取消之前的加载操作
            CancelLoading();

            // No load starts for empty or whitespace input; CancelLoading has already cleared
            // IsLoading if an earlier load was running.
            if (string.IsNullOrWhiteSpace(source))
            {
                SetImageSafely(PlaceholderImage);
                return;
            }

            // Published under the lock so a later Source change, through CancelLoading, can cancel
            // exactly this load.
            var cts = new CancellationTokenSource();
            lock (_loadingLock)
            {
                _loadingCts = cts;
            }

            SetIsLoadingSafely(true);
            SetImageSafely(PlaceholderImage);

            var token = cts.Token;

            try
            {
                var imageSource = await LoadImageWithRetryAsync(source, token);

                // A newer Source may have been set during the await; without this check a slow
                // earlier load could overwrite the newer image.
                if (!token.IsCancellationRequested)
                {
                    // A null result comes from a file that fails to decode or from zero attempts,
                    // and maps to ErrorImage.
                    SetImageSafely(imageSource ?? ErrorImage);
                }
            }
            catch (OperationCanceledException)
            {
                // 加载被取消，不需要处理
            }
            catch (Exception)
            {
                // The same guard applies on failure, so a cancelled load never replaces the newer
                // load's placeholder with ErrorImage.
                if (!token.IsCancellationRequested)
                {
                    SetImageSafely(ErrorImage);
                }
            }
            finally
            {
                lock (_loadingLock)
                {
                    // If CancelLoading or a newer load has replaced _loadingCts, this load leaves
                    // IsLoading and the current token source to that newer load.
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
        /// Worked example with MaxRetryCount 3: the first attempt fails, retryCount is 1, wait
        /// RetryDelay×1; the second fails, wait ×2; the third fails, retryCount is 3, no wait, the
        /// loop exits and the last exception is rethrown. The filter lets
        /// OperationCanceledException pass straight through, and a cancelled Task.Delay throws one
        /// as well.
        /// </summary>
        private async Task<ImageSource> LoadImageWithRetryAsync(string source, CancellationToken cancellationToken)
        {
            int retryCount = 0;
            Exception lastException = null;

            while (retryCount < MaxRetryCount && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    return await LoadImageInternalAsync(source, cancellationToken);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    lastException = ex;
                    retryCount++;

                    if (retryCount < MaxRetryCount)
                    {
                        // 线性递增延迟重试
                        await Task.Delay(RetryDelay * retryCount, cancellationToken);
                    }
                }
            }

            // 如果所有重试都失败，抛出最后一个异常或返回null
            if (lastException != null)
                throw lastException;

            // Reached with no exception recorded, which happens when MaxRetryCount is 0 or less or
            // the token was cancelled before the first attempt.
            return null;
        }

        /// <summary>
        /// 加载图片
        /// </summary>
        /// <param name="source"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <exception cref="NotSupportedException"></exception>
        private async Task<ImageSource> LoadImageInternalAsync(string source, CancellationToken cancellationToken)
        {
            // 判断图片来源类型
            var sourceType = DetectSourceType(source);
            
            // Picks the loader from the source kind.
            switch (sourceType)
            {
                case ImageSourceType.LocalFile:
                    // Decode errors inside LoadImageFromFileAsync turn into null rather than an
                    // exception, so a bad local file is not retried and ends on ErrorImage.
                    return await LoadImageFromFileAsync(source);

                case ImageSourceType.RemoteUrl:
                    // Network and HTTP status errors are thrown from here, so they count as failed
                    // attempts in the retry loop.
                    return await LoadRemoteImageAsync(source, cancellationToken);

                case ImageSourceType.EmbeddedResource:
                    // Runs synchronously; a bad URI or resource throws, and the retry loop counts
                    // that as a failed attempt.
                    return LoadEmbeddedResourceImage(source);

                default:
                    throw new NotSupportedException($"不支持的图片源类型: {sourceType}");
            }
        }

        private ImageSourceType DetectSourceType(string source)
        {
            // 网络URL判断
            if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return ImageSourceType.RemoteUrl;
            }

            // 嵌入资源判断
            if (source.StartsWith("pack://application:,,,/", StringComparison.OrdinalIgnoreCase) ||
                source.StartsWith("/", StringComparison.Ordinal))
            {
                return ImageSourceType.EmbeddedResource;
            }

            // 本地文件判断
            if (File.Exists(source))
            {
                return ImageSourceType.LocalFile;
            }

            // Resolves a relative path against the process's current directory; a malformed path
            // throws here, and the retry loop counts that as a failed attempt.
            var fullPath = Path.GetFullPath(source);
            if (File.Exists(fullPath))
            {
                return ImageSourceType.LocalFile;
            }

            // Unmatched strings go to the Uri-based loader, and its failure shows up through the
            // retry loop.
            return ImageSourceType.EmbeddedResource;
        }

        /// <summary>
        /// 加载网络图片
        /// </summary>
        /// <param name="imageUrl"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task<ImageSource> LoadRemoteImageAsync(string imageUrl, CancellationToken cancellationToken)
        {
            // 如果启用缓存，先尝试从缓存加载
            if (EnableCache)
            {
                // First tier: uses the sidecar metadata to send a conditional HEAD, and returns
                // the cached file only when the server answers 304.
                var (cacheValid, cachedImage) = await CheckAndGetValidCacheAsync(imageUrl, cancellationToken);
                if (cacheValid && cachedImage != null)
                {
                    return cachedImage;
                }

                // 持久化缓存
                var cachedImage1 = await TryLoadFromCacheAsync(imageUrl);
                // Second tier, age only: a cache file written 20 hours ago is served with no
                // network contact, one written 25 hours ago is not. It is reached when the sidecar
                // is missing or expired, or the HEAD failed. After a successful HEAD the file has
                // been deleted, so this returns null.
                if (cachedImage1 != null)
                {
                    return cachedImage1;
                }
            }

            // 网络加载
            using var response = await _httpClient.GetAsync(imageUrl, cancellationToken);
            // A non-success status throws HttpRequestException, which counts as a failed attempt.
            response.EnsureSuccessStatusCode();

            // 读取图片数据
            using var stream = await response.Content.ReadAsStreamAsync();
            // The whole body is buffered so the same bytes can be decoded here and then written to
            // the cache file.
            using var memoryStream = new MemoryStream();

            await stream.CopyToAsync(memoryStream, 81920, cancellationToken);
            // Rewinds to the start before decoding, since the copy left the position at the end.
            memoryStream.Position = 0;

            cancellationToken.ThrowIfCancellationRequested();

            // 创建BitmapImage
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so the bitmap keeps its pixels after
            // memoryStream is disposed when this method ends.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = memoryStream;
            bitmap.EndInit();

            // 确保可以跨线程使用
            if (bitmap.CanFreeze)
            {
                bitmap.Freeze();
            }

            // 缓存图片
            if (EnableCache && !cancellationToken.IsCancellationRequested)
            {
                // CacheImageAsync rewinds the buffer itself and swallows its own errors, so a
                // failed cache write still returns the decoded bitmap.
                await CacheImageAsync(imageUrl, memoryStream, response);
            }

            return bitmap;
        }

        /// <summary>
        /// 加载嵌入资源图片
        /// </summary>
        /// <param name="resourcePath"></param>
        /// <returns></returns>
        private ImageSource LoadEmbeddedResourceImage(string resourcePath)
        {
            try
            {
                var uri = new Uri(resourcePath, UriKind.RelativeOrAbsolute);
                return new BitmapImage(uri);
            }
            catch (Exception)
            {
                // Rethrows the same exception object, so the retry loop sees the original error.
                throw;
            }
        }

        #region 缓存管理

        /// <summary>
        /// 检查缓存并验证是否需要更新
        /// </summary>
        private async Task<(bool, ImageSource)> CheckAndGetValidCacheAsync(string imageUrl,
            CancellationToken cancellationToken)
        {
            var cacheFile = GetCacheFilePath(imageUrl);
            // The sidecar sits beside the image as "<hash>.cache.meta".
            var metaFile = cacheFile + ".meta";

            // Both files are required; a lone .cache file can still be served by the age-based
            // second tier.
            if (!File.Exists(cacheFile) || !File.Exists(metaFile))
                return (false, null);

            try
            {
                // 读取缓存元数据
                var metaJson = await File.ReadAllTextAsync(metaFile, cancellationToken);
                // A meta file that does not deserialize into usable metadata ends in the catch
                // below and yields (false, null).
                var cacheMeta = JsonConvert.DeserializeObject<CacheMeta>(metaJson);

                // 检查缓存是否过期
                if (DateTime.UtcNow > cacheMeta.ExpiryTime)
                    return (false, null);

                // 构建HTTP条件请求
                var headRequest = new HttpRequestMessage(HttpMethod.Head, imageUrl);

                // 添加ETag验证
                if (!string.IsNullOrEmpty(cacheMeta.ETag))
                {
                    // The stored tag is the quoted form taken from the response, which is the form
                    // this constructor expects; a value without quotes throws and ends in the
                    // catch.
                    headRequest.Headers.IfNoneMatch.Add(new EntityTagHeaderValue(cacheMeta.ETag));
                }

                // 添加最后修改时间验证
                if (cacheMeta.LastModified != DateTime.MinValue)
                {
                    // CacheImageAsync stores DateTime.MinValue when the response had no
                    // Last-Modified header, so the header is sent only for a real date.
                    headRequest.Headers.IfModifiedSince = cacheMeta.LastModified;
                }

                // Only headers are needed from the HEAD request. Any status other than 304, and
                // any exception, lead to (false, null). A success to a conditional request means
                // the image changed, so the cached file is removed and not used as a fallback.
                using var response = await _httpClient.SendAsync(headRequest,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);
                if (response.IsSuccessStatusCode && (headRequest.Headers.IfNoneMatch.Count > 0 || headRequest.Headers.IfModifiedSince != null))
                    File.Delete(cacheFile);

                // 服务器返回304表示缓存仍然有效
                if (response.StatusCode == HttpStatusCode.NotModified)
                {
                    // LoadImageFromFileAsync may return null for an unreadable file; the caller
                    // then sees an image it cannot use and moves on to the second tier.
                    return (true, await LoadImageFromFileAsync(cacheFile));
                }
            }
            catch (Exception)
            {
                // 验证失败，继续网络请求
            }

            return (false, null);
        }

        /// <summary>
        /// 持久性缓存
        /// </summary>
        /// <param name="imageUrl"></param>
        /// <returns></returns>
        private async Task<ImageSource> TryLoadFromCacheAsync(string imageUrl)
        {
            try
            {
                var cacheFile = GetCacheFilePath(imageUrl);
                if (!File.Exists(cacheFile))
                    return null;

                var fileInfo = new FileInfo(cacheFile);
                // Both sides are local times. With DefaultCacheDuration of one day, a file less
                // than a day old is served whether or not it has metadata.
                if (DateTime.Now - fileInfo.LastWriteTime < ImageCacheHelper.DefaultCacheDuration)
                {
                    return await LoadImageFromFileAsync(cacheFile);
                }
            }
            catch (Exception)
            {
                // 缓存读取失败，继续网络请求
            }

            return null;
        }

        /// <summary>
        /// 缓存图片
        /// </summary>
        /// <param name="imageUrl"></param>
        /// <param name="imageStream"></param>
        /// <param name="response"></param>
        /// <returns></returns>
        private async Task CacheImageAsync(string imageUrl, Stream imageStream, HttpResponseMessage response)
        {
            try
            {
                var cachePath = GetCacheFilePath(imageUrl);
                var cacheDir = Path.GetDirectoryName(cachePath);

                // The static constructor of ImageCacheHelper creates the folder, but it may have
                // been removed since then, so it is checked again on each write.
                if (!Directory.Exists(cacheDir))
                {
                    Directory.CreateDirectory(cacheDir);
                }

                // 保存图片文件
                imageStream.Position = 0;
                // Overwrites any earlier cache file for the same URL.
                using var fileStream = File.Create(cachePath);
                await imageStream.CopyToAsync(fileStream);

                // 保存缓存元数据
                var cacheMeta = new CacheMeta
                {
                    ETag = response.Headers.ETag?.Tag,
                    LastModified = response.Content.Headers.LastModified?.UtcDateTime ?? DateTime.MinValue,
                    ExpiryTime = DateTime.UtcNow.Add(ImageCacheHelper.DefaultCacheDuration),
                    ContentType = response.Content.Headers.ContentType?.MediaType,
                    ContentLength = response.Content.Headers.ContentLength
                };

                var metaJson = JsonConvert.SerializeObject(cacheMeta);
                // The image is written before the sidecar, so a failure between the two leaves a
                // .cache file with no .meta: the first tier ignores it and the second tier can
                // still serve it by age.
                await File.WriteAllTextAsync(cachePath + ".meta", metaJson);
            }
            catch (Exception)
            {
                // 缓存失败不影响图片显示
            }
        }

        /// <summary>
        /// 从本地文件加载图片
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private async Task<ImageSource> LoadImageFromFileAsync(string filePath)
        {
            // Decoding runs on Application.Current's dispatcher, so a running WPF Application is a
            // precondition. Any failure inside returns null instead of throwing.
            return await Application.Current.Dispatcher.InvokeAsync<BitmapSource>(() =>
            {
                try
                {
                    var image = new BitmapImage();

                    using var stream = File.OpenRead(filePath);
                    image.BeginInit();
                    // OnLoad reads everything before the using block closes the file, so the cache
                    // file is not held open and can later be deleted or overwritten.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                    image.StreamSource = stream;
                    image.EndInit();

                    // 处理ICO格式
                    if (image.Format.ToString() == "Default")
                    {
                        var convertedImage = new FormatConvertedBitmap();
                        convertedImage.BeginInit();
                        convertedImage.Source = image;
                        convertedImage.DestinationFormat = PixelFormats.Pbgra32;
                        convertedImage.EndInit();
                        if (convertedImage.CanFreeze)
                            convertedImage.Freeze();
                        return convertedImage;
                    }

                    if (image.CanFreeze)
                        image.Freeze();
                    return image;
                }
                catch (Exception)
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// The same URL always maps to the same file. URLs that differ in any character, the query
        /// string included, map to different files. The name is 64 lowercase hex characters plus
        /// ".cache".
        /// </summary>
        private string GetCacheFilePath(string imageUrl)
        {
            var hash = ComputeHash(imageUrl);
            return Path.Combine(ImageCacheHelper.CacheDirectory, $"{hash}.cache");
        }

        private string ComputeHash(string input)
        {
            using (var sha256 = SHA256.Create())
            {
                var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                // BitConverter yields "AB-CD-…"; removing the hyphens and lowering the case gives
                // the plain hex name.
                return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// Assigns directly on the dispatcher thread. Otherwise Invoke blocks the caller until the
        /// dispatcher has applied the value, so the next step runs after the image is set.
        /// </summary>
        private void SetImageSafely(ImageSource imageSource)
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                base.Source = imageSource;
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() => base.Source = imageSource);
            }
        }

        // 线程安全的IsLoading设置
        private void SetIsLoadingSafely(bool isLoading)
        {
            // Same pattern as SetImageSafely, so IsLoading changes are ordered with image changes
            // on the dispatcher.
            if (Application.Current.Dispatcher.CheckAccess())
            {
                IsLoading = isLoading;
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() => IsLoading = isLoading);
            }
        }

        /// <summary>
        /// 创建默认占位图
        /// </summary>
        /// <returns></returns>
        private ImageSource CreateDefaultPlaceholder()
        {
            // Builds a single-path vector drawing filled light gray with a transparent outline.
            var geometryGroup = new GeometryGroup
            {
                FillRule = FillRule.Nonzero,
                Children = new GeometryCollection
                {
                    Geometry.Parse("M1020.107851 46.219266H67.990973c-37.94845 0-67.990973 30.89393-67.990973 68.720751v795.093004c0 37.94845 30.164153 68.720751 67.990973 68.72075h952.116878c37.94845 0 67.990973-30.89393 67.990973-68.72075V114.940017c0-37.94845-30.042523-68.720751-67.990973-68.720751zM769.672408 526.291484c-7.662668-9.243853-18.974225-14.838817-31.01556-15.082077-12.406224 0-21.041929 5.838223-31.13719 13.86578l-45.367858 38.434969c-9.487112 6.81126-17.028151 11.433187-27.85319 11.433186-9.852001 0.12163-19.339114-3.52726-26.758522-9.973631-3.52726-3.284-7.05452-6.568001-10.46015-9.973631L466.449697 413.66243c-10.21689-11.676446-25.055707-18.366077-40.502672-18.244447-16.298373 0-31.380449 8.027557-40.867562 18.974225L77.721345 784.997743V152.401948c2.432593-16.541632 15.325336-28.461337 31.745338-28.461337h868.80057c16.784891 0 30.285782 12.406224 31.380449 29.191115l0.729778 632.352536-240.705072-259.192778z")
                }
            };
            var geometryDrawing = new GeometryDrawing
            {
                Geometry = geometryGroup,
                Brush = new SolidColorBrush(Colors.LightGray),
                Pen = new Pen(Brushes.Transparent, 1)
            };

            var drawingImage = new DrawingImage(geometryDrawing);
            // Frozen so the drawing can be shared and used from any thread.
            drawingImage.Freeze();
            return drawingImage;
        }

        /// <summary>
        /// 创建默认错误图片
        /// </summary>
        /// <returns></returns>
        private ImageSource CreateDefaultErrorImage()
        {
            // Same construction as the placeholder, filled red.
            var geometryGroup = new GeometryGroup
            {
                FillRule = FillRule.Nonzero,
                Children = new GeometryCollection
                {
                    Geometry.Parse("M512 0C230.4 0 0 230.4 0 512s230.4 512 512 512 512-230.4 512-512S793.6 0 512 0zM593.066667 145.066667l-21.333333 486.4c0 29.866667-25.6 51.2-55.466667 51.2l-12.8 0c-29.866667 0-51.2-21.333333-55.466667-51.2L426.666667 145.066667c0-29.866667 21.333333-51.2 46.933333-51.2l68.266667 0C571.733333 93.866667 597.333333 115.2 593.066667 145.066667zM571.733333 913.066667C554.666667 930.133333 533.333333 938.666667 512 938.666667c-25.6 0-42.666667-8.533333-59.733333-25.6C435.2 896 426.666667 878.933333 426.666667 853.333333c0-25.6 8.533333-42.666667 25.6-59.733333C469.333333 776.533333 486.4 768 512 768c25.6 0 46.933333 8.533333 64 25.6 17.066667 17.066667 25.6 34.133333 25.6 59.733333C597.333333 878.933333 588.8 900.266667 571.733333 913.066667z")
                }
            };
            var geometryDrawing = new GeometryDrawing
            {
                Geometry = geometryGroup,
                Brush = new SolidColorBrush(Colors.Red),
                Pen = new Pen(Brushes.Transparent, 1)
            };

            var drawingImage = new DrawingImage(geometryDrawing);
            drawingImage.Freeze();
            return drawingImage;
        }
        #endregion

        /// <summary>
        /// Cancels the current load without disposing its token source, and clears IsLoading. The
        /// cancelled LoadImageAsync's finally block then finds _loadingCts is no longer its own and
        /// leaves IsLoading to the newer load, if any.
        /// </summary>
        public void CancelLoading()
        {
            // Uses the same lock as LoadImageAsync, so publishing, cancelling and clearing
            // _loadingCts cannot interleave.
            lock (_loadingLock)
            {
                if (_loadingCts != null) SetIsLoadingSafely(false);
                _loadingCts?.Cancel();
                _loadingCts = null;
            }
        }

        #region INotifyPropertyChanged和IDisposable

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the calling member's name when no name is passed.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls do nothing.
            if (_disposed) return;

            if (disposing)
            {
                lock (_loadingLock)
                {
                    // Cancels any load in flight. _loadingCts is not cleared, so that load's
                    // finally may still match it and call Dispose again, which
                    // CancellationTokenSource tolerates.
                    _loadingCts?.Cancel();
                    _loadingCts?.Dispose();
                }
                // Remote loads started after this hit ObjectDisposedException inside the retry
                // loop and end on ErrorImage.
                _httpClient?.Dispose();
            }

            _disposed = true;
        }

        #endregion

        #region 私有字段
        private HttpClient _httpClient;
        private bool _disposed;

        #endregion
    }

    #region 缓存
    /// <summary>
    /// Serialized as JSON into the ".meta" sidecar. CheckAndGetValidCacheAsync reads ETag,
    /// LastModified and ExpiryTime from it.
    /// </summary>
    internal class CacheMeta
    {
        public string ETag { get; set; }
        /// <summary>
        /// Holds DateTime.MinValue when the response gave no Last-Modified header.
        /// </summary>
        public DateTime LastModified { get; set; }
        /// <summary>
        /// A UTC time, compared against DateTime.UtcNow.
        /// </summary>
        public DateTime ExpiryTime { get; set; }
        public long? ContentLength { get; set; }
        public string ContentType { get; set; }
    }

    /// <summary>
    /// The first use of any member runs the static constructor, which makes sure the cache folder
    /// under the temp path exists.
    /// </summary>
    internal static class ImageCacheHelper
    {
        public static readonly string CacheDirectory;
        public static readonly string CacheFolderName = "ImageCache";
        /// <summary>
        /// One day, used as the sidecar expiry, as the age limit of the second cache tier, and as
        /// the idle limit in CleanupCache.
        /// </summary>
        public static readonly TimeSpan DefaultCacheDuration = TimeSpan.FromDays(1); // 缓存1天

        static ImageCacheHelper()
        {
            CacheDirectory = Path.Combine(Path.GetTempPath(), CacheFolderName);
            if (!Directory.Exists(CacheDirectory))
            {
                Directory.CreateDirectory(CacheDirectory);
            }
        }

        /// <summary>
        /// Deletes each .cache file not accessed within DefaultCacheDuration, together with its
        /// sidecar; every error is swallowed.
        /// </summary>
        public static void CleanupCache()
        {
            try
            {
                if (!Directory.Exists(CacheDirectory))
                    return;

                var cacheFiles = Directory.GetFiles(CacheDirectory, "*.cache");
                if (cacheFiles.Length == 0)
                    return;

                // 清理过期缓存
                var filesToDelete = cacheFiles
                    .Select(f => new FileInfo(f))
                    .OrderBy(f => f.LastAccessTime)
                    .ToList()
                    .Where(f => DateTime.Now - f.LastAccessTime > DefaultCacheDuration)
                    .ToList();

                foreach (var file in filesToDelete)
                {
                    try
                    {
                        // Each file has its own try, so one locked file does not stop the rest
                        // from being deleted.
                        file.Delete();
                        var metaFile = file.FullName + ".meta";
                        if (File.Exists(metaFile))
                            File.Delete(metaFile);
                    }
                    catch
                    {
                        // 忽略删除失败
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
    #endregion
}
