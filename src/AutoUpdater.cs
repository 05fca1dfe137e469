/*
 * Checks a remote JSON manifest for a newer installer, downloads it to the temp folder and accepts
 * it only if its SHA-256 matches the manifest. FetchManifest reads at most 256 KB and hands the
 * text to ParseManifest, which rejects bad versions and non-HTTPS URLs. IsNewerVersion and
 * IsVersionSkipped compare version strings after the same normalization, and the skipped version
 * is kept as one line in a per-user file. DownloadAndVerifyInstallerAsync runs the blocking
 * download on the thread pool, reports progress through a callback and deletes the file on any
 * failure or cancellation. RunSelfTest exercises the pure helpers without network or disk access.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace TaltaNo
{
    /// <summary>
    /// 星翼（AIR）产品 Win 端离线自更新引擎
    /// 特性一：支持向下兼容的正规语义版本号比较（1.2.0 > 1.1.0）
    /// 特性二：带 Chunk 流式下载 + SHA-256 强完整性校验拦截（防 MITM 劫持与下载损坏）
    /// 特性三：BOM-less UTF-8 编码及健壮的 JSON 清单解析
    /// </summary>
    internal static class AutoUpdater
    {
        /// <summary>当前编译版本</summary>
        public const string AppVersion = "1.1.0";

        /// <summary>官方生产环境更新检测清单 URL</summary>
        public const string ManifestUrl = "https://updates.example/soldaren/download/win-native-version.json";

        /// <summary>最大允许更新清单体积：256 KB（安全防爆上限，防止恶意超大数据耗尽内存）</summary>
        private const int MaxManifestBytes = 262144;

        // ============================================================
        // 一、 TLS 1.2 安全协议强制激活
        // ============================================================
        public static void EnsureTls12()
        {
            try
            {
                // The |= adds TLS 1.2 to whatever protocols the process already allows, so
                // repeated calls change nothing after the first; every network path here calls it
                // before creating a request.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
        }

        // ============================================================
        // 二、 SemVer 语义号解析与健壮比较引擎
        // ============================================================

        /// <summary>
        /// 规范化剥离大小写版本前缀（如：V1.2.0 / v1.2.0 -> 1.2.0）
        /// 支持 Version 强类型收敛，防御超长恶意数字字符串撑爆解析。
        /// </summary>
        public static bool TryParseNormalizedVersion(string raw, out Version normalized)
        {
            // normalized stays null on every false return, so callers must check the result before
            // using it.
            normalized = null;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            string clean = raw.Trim();
            // Only one leading v or V is stripped, so "vv1.2" fails because "v1.2" is not a
            // Version.
            if (clean.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                clean = clean.Substring(1).Trim();
            }

            Version parsedVer;
            // Version.TryParse needs two to four numeric parts, so a bare "2" or "1.2.0-beta" is
            // rejected rather than read as zero.
            if (!Version.TryParse(clean, out parsedVer))
            {
                return false;
            }

            normalized = new Version(
                parsedVer.Major,
                parsedVer.Minor,
                parsedVer.Build < 0 ? 0 : parsedVer.Build,
                parsedVer.Revision < 0 ? 0 : parsedVer.Revision);
            return true;
        }

        /// <summary>
        /// 强类型多级语义版本比较（支持 1.2.0 > 1.1.0、1.2.1 > 1.2.0）
        /// </summary>
        public static bool IsNewerVersion(string remoteVersion, string currentVersion)
        {
            Version remoteNorm;
            // An unparsable version on either side yields false, so a malformed remote version
            // never reports an update.
            if (!TryParseNormalizedVersion(remoteVersion, out remoteNorm))
            {
                return false;
            }

            Version currentNorm;
            if (!TryParseNormalizedVersion(currentVersion, out currentNorm))
            {
                return false;
            }

            return remoteNorm > currentNorm;
        }

        /// <summary>
        /// 底层下载 URL 严格合规性安全哨卫：强制 HTTPS 绝对路径，阻断 file://、ftp:// 等协议
        /// </summary>
        public static bool IsValidDownloadUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            Uri parsedUri;
            // Relative paths and strings without a scheme fail here, before the scheme check.
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out parsedUri))
            {
                return false;
            }

            // 强制生产级环境 HTTPS 协议，阻断底层恶意 file:// / ftp:// 本地载荷执行
            if (!parsedUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Rejects an absolute HTTPS URI that carries no host name.
            return !String.IsNullOrEmpty(parsedUri.Host);
        }

        /// <summary>
        /// 安全清洗文件系统下载载荷命名（防 ../ 穿越路径与审计尾缀）
        /// </summary>
        public static string SanitizeVersionForFilename(string rawVersion)
        {
            if (string.IsNullOrWhiteSpace(rawVersion))
            {
                // "latest" is also the result when no character survives the filter, e.g. for
                // "../".
                return "latest";
            }

            StringBuilder safe = new StringBuilder();
            // lastWasDot is true when the last appended character was a dot; it is how runs
            // of dots collapse to one.
            bool lastWasDot = false;
            string trimmedRaw = rawVersion.Trim();
            for (int i = 0; i < trimmedRaw.Length; i++)
            {
                char c = trimmedRaw[i];
                // Whitelist of ASCII letters, digits, '-' and '_'; slashes, backslashes, colons,
                // spaces and non-ASCII letters are dropped outright.
                if ((c >= '0' && c <= '9') ||
                    (c >= 'a' && c <= 'z') ||
                    (c >= 'A' && c <= 'Z') ||
                    c == '-' ||
                    c == '_')
                {
                    safe.Append(c);
                    lastWasDot = false;
                }
                else if (c == '.')
                {
                    // A dot is kept only after some kept character and never twice in a row. Trace
                    // of "../1.2.0": both leading dots are skipped because safe is empty, '/' is
                    // dropped, then "1.2.0" is copied, the value RunSelfTest expects.
                    if (safe.Length > 0 && !lastWasDot)
                    {
                        safe.Append(c);
                        lastWasDot = true;
                    }
                }
            }

            // Trim removes a trailing dot, e.g. "1.2." becomes "1.2", so the file name never gets
            // ".." before ".exe".
            string result = safe.ToString().Trim('.');
            return result.Length > 0 ? result : "latest";
        }

        // ============================================================
        // 三、 健壮 JSON 清单解析
        // ============================================================

        private static string GetStringField(Dictionary<string, object> dict, string key)
        {
            // A null dictionary and missing or null fields all yield an empty string, never null,
            // so callers can Trim without checks.
            if (dict == null)
            {
                return "";
            }

            object val;
            // Exact-case key first; a key that is present but null falls through to the
            // case-insensitive scan, which then returns "" for it.
            if (dict.TryGetValue(key, out val) && val != null)
            {
                return val.ToString();
            }

            // 支持对大小写敏感性标识不齐的大小写容错查询
            foreach (var kv in dict)
            {
                // Returns the first key that matches ignoring case in enumeration order; if
                // several spellings exist, that order decides which wins.
                if (kv.Key != null && kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return kv.Value != null ? kv.Value.ToString() : "";
                }
            }
            return "";
        }

        /// <summary>
        /// 健壮解析 Win 原生升级 JSON 清单（字段不区分大小写容错提取、强制类型校验）
        /// </summary>
        public static UpdateManifest ParseManifest(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                // Blank input is rejected before deserialization; malformed JSON makes
                // JavaScriptSerializer throw its own exception, which propagates unchanged.
                throw new InvalidDataException("更新清单内容为空。");
            }

            var serializer = new JavaScriptSerializer();
            var dict = serializer.Deserialize<Dictionary<string, object>>(json);
            // A JSON literal null deserializes to null instead of throwing, hence this separate
            // check.
            if (dict == null)
            {
                throw new InvalidDataException("更新清单 JSON 格式无效。");
            }

            // The prefix is stripped so Version holds "1.2.0" rather than "v1.2.0"; this text
            // later feeds the download file name and the progress messages, which add their own
            // "v".
            string rawVer = GetStringField(dict, "version").Trim();
            if (rawVer.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                rawVer = rawVer.Substring(1).Trim();
            }

            string url = GetStringField(dict, "url").Trim();
            // The hash is only lowercased here; VerifySha256 checks its length later, so an empty
            // or short value passes parsing but fails every download.
            string sha = GetStringField(dict, "sha256").Trim().ToLowerInvariant();
            string notes = GetStringField(dict, "notes").Trim();

            Version verCheck;
            // verCheck is discarded; only success matters, and the manifest keeps the published
            // string rather than the normalized one.
            if (!TryParseNormalizedVersion(rawVer, out verCheck))
            {
                throw new InvalidDataException("更新清单中的版本号无效：" + rawVer);
            }

            // Any invalid URL aborts parsing, so a manifest returned by this method always carries
            // an HTTPS URL with a host.
            if (!IsValidDownloadUrl(url))
            {
                throw new InvalidDataException("更新清单中的下载地址不安全或无效。");
            }

            return new UpdateManifest
            {
                Version = rawVer,
                Url = url,
                Sha256 = sha,
                Notes = notes
            };
        }

        // ============================================================
        // 四、 合规跳过本地版本注册与持久化存储
        // ============================================================

        public static string GetSkipVersionFilePath()
        {
            // Per-user path under local application data; the folder is created only by
            // SaveSkippedVersion.
            string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localData, "SoldaRen", "AirNative", "skip_version.txt");
        }

        public static bool IsVersionSkipped(string remoteVersion)
        {
            try
            {
                string skipFile = GetSkipVersionFilePath();
                if (!File.Exists(skipFile))
                {
                    return false;
                }

                // The file holds a single version; Trim drops surrounding whitespace or a trailing
                // newline.
                string rawSkip = File.ReadAllText(skipFile, Encoding.UTF8).Trim();
                if (String.IsNullOrEmpty(rawSkip))
                {
                    return false;
                }

                // 采用强类型等值语义核对（无视多余的 .0 零位补齐）
                Version skipNorm;
                Version remoteNorm;
                if (TryParseNormalizedVersion(rawSkip, out skipNorm) && TryParseNormalizedVersion(remoteVersion, out remoteNorm))
                {
                    return skipNorm.Equals(remoteNorm);
                }

                // If either side is unparsable, plain text equality ignoring case decides, with a
                // null remote treated as empty.
                return string.Equals(rawSkip, (remoteVersion ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any read error counts as not skipped, so a damaged or unreadable skip file lets
                // the update be offered again.
                return false;
            }
        }

        /// <summary>
        /// Overwrites the file, so only the most recently skipped version is remembered; failures
        /// are swallowed, so a skip may silently not persist.
        /// </summary>
        public static void SaveSkippedVersion(string version)
        {
            try
            {
                string skipFile = GetSkipVersionFilePath();
                string directory = Path.GetDirectoryName(skipFile);
                if (!String.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(skipFile, (version ?? "").Trim(), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Removing the file makes IsVersionSkipped return false for every version; errors are
        /// ignored.
        /// </summary>
        public static void ClearSkippedVersion()
        {
            try
            {
                string skipFile = GetSkipVersionFilePath();
                if (File.Exists(skipFile))
                {
                    File.Delete(skipFile);
                }
            }
            catch { }
        }

        // ============================================================
        // 五、 强制无视缓存读取更新清单 JSON（NoCacheNoStore 防旧 CDN 边缘代理缓存）
        // ============================================================

        public static UpdateManifest FetchManifest(int timeoutMs)
        {
            EnsureTls12();
            
            // Appends "t=" plus the current UTC ticks so every request has a new URL; '&' is used
            // only if the constant already has a query.
            string separator = ManifestUrl.IndexOf('?') >= 0 ? "&" : "?";
            string bustUrl = ManifestUrl + separator + "t=" + DateTime.UtcNow.Ticks;

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(bustUrl);
            req.Method = "GET";
            req.Timeout = timeoutMs;
            // Timeout bounds getting the response, ReadWriteTimeout each blocking Read of the
            // body; both take the caller's value.
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "TaltaNo/" + AppVersion;
            req.Accept = "application/json";
            // 强制无视并清空所有本地及边缘服务器缓存
            req.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);

            // 开启机器原生响应压缩解码支持
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            // Error codes such as 404 or 500 make GetResponse throw WebException, so the check
            // below only sees other non-200 results.
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                if (resp.StatusCode != HttpStatusCode.OK)
                {
                    throw new WebException("服务器返回异常状态码：" + (int)resp.StatusCode);
                }

                using (Stream stream = resp.GetResponseStream())
                {
                    if (stream == null)
                    {
                        throw new InvalidDataException("更新服务器返回空响应流。");
                    }

                    using (MemoryStream ms = new MemoryStream())
                    {
                        byte[] buffer = new byte[8192];
                        int totalRead = 0;
                        int bytesRead;
                        // The limit counts decompressed bytes, because AutomaticDecompression is
                        // applied before the stream is read.
                        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            totalRead += bytesRead;
                            // Checked before writing, so at most the limit plus one 8 KB buffer is
                            // read before the exception, and totalRead cannot overflow.
                            if (totalRead > MaxManifestBytes)
                            {
                                throw new InvalidDataException("更新清单体积超出安全限制。");
                            }
                            ms.Write(buffer, 0, bytesRead);
                        }

                        // The body is always decoded as UTF-8, whatever charset the response
                        // headers name.
                        string text = Encoding.UTF8.GetString(ms.ToArray());
                        return ParseManifest(text);
                    }
                }
            }
        }

        // ============================================================
        // 六、 加密摘要合规流式运算工具集
        // ============================================================

        public static string ComputeSha256Hex(Stream stream)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // ComputeHash reads from the stream's current position to its end.
                byte[] hashBytes = sha.ComputeHash(stream);
                StringBuilder sb = new StringBuilder(hashBytes.Length * 2);
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // "x2" gives two lowercase hex digits per byte, so the result is always 64
                    // characters, the form VerifySha256 requires.
                    sb.Append(hashBytes[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public static string ComputeFileSha256Hex(string filePath)
        {
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return ComputeSha256Hex(fs);
            }
        }

        public static bool VerifySha256(string actualHex, string expectedHex)
        {
            // An empty expected hash always fails, so a manifest without sha256 can never produce
            // an installer.
            if (string.IsNullOrWhiteSpace(expectedHex))
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(actualHex))
            {
                return false;
            }

            string e = expectedHex.Trim().ToLowerInvariant();
            string a = actualHex.Trim().ToLowerInvariant();
            // Both sides are trimmed and lowercased first, so an uppercase hash with spaces still
            // passes; any other length than 64 fails before comparing.
            if (e.Length != 64 || a.Length != 64)
            {
                return false;
            }

            // XOR 恒定时间 O(N) 恒常比较，阻止侧信道计时时间延展攻击
            int diff = 0;
            for (int i = 0; i < 64; i++)
            {
                // Every position is folded into diff with no early exit, so any differing
                // character leaves diff nonzero.
                diff |= e[i] ^ a[i];
            }
            return diff == 0;
        }

        // ============================================================
        // 七、 分块流式 Chunk 带密度进度回报、全自动废弃清理下载引擎
        // ============================================================

        public static string FormatBytes(long bytes)
        {
            // Thresholds are powers of 1024: 1536 bytes prints "1.5 KB", 1048576 prints "1.00 MB";
            // the decimal separator follows the current culture.
            if (bytes < 1024L) return bytes + " B";
            if (bytes < 1048576L)
            {
                double kb = bytes / 1024.0;
                return kb.ToString("0.0") + " KB";
            }
            double mb = bytes / (1024.0 * 1024.0);
            return mb.ToString("0.00") + " MB";
        }

        public static Task<string> DownloadAndVerifyInstallerAsync(
            UpdateManifest manifest,
            Action<int, long, long, string> onProgress,
            CancellationToken ct)
        {
            // The token given to Task.Run only cancels a task that has not started; once running,
            // cancellation is handled inside the sync method. The progress callback runs on a
            // thread-pool thread, so UI code must marshal it.
            return Task.Run<string>(delegate()
            {
                return DownloadAndVerifyInstallerSync(manifest, onProgress, ct);
            }, ct);
        }

        private static string DownloadAndVerifyInstallerSync(
            UpdateManifest manifest,
            Action<int, long, long, string> onProgress,
            CancellationToken ct)
        {
            // Checked again because an UpdateManifest can be filled by any caller, not only by
            // ParseManifest.
            if (manifest == null || !IsValidDownloadUrl(manifest.Url))
            {
                throw new InvalidOperationException("更新包下载地址无效或未使用 HTTPS。");
            }

            EnsureTls12();

            // The version becomes part of a temp file name, e.g. "1.2.0" gives
            // SoldaRenAir-Update-1.2.0.exe.
            string safeVer = SanitizeVersionForFilename(manifest.Version);
            string fileName = "SoldaRenAir-Update-" + safeVer + ".exe";
            string targetPath = Path.Combine(Path.GetTempPath(), fileName);

            // 预清扫旧残留安装包
            try
            {
                // If this delete fails, FileMode.Create below still truncates the old file, or
                // throws if it is locked.
                if (File.Exists(targetPath))
                {
                    File.Delete(targetPath);
                }
            }
            catch { }

            if (onProgress != null)
            {
                // Callback arguments are percent, bytes so far, total bytes and message; percent
                // -1 means unknown, and total -1 means no length is known yet.
                onProgress(-1, 0, -1, "正在连接星翼更新服务器...");
            }

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(manifest.Url);
            req.Method = "GET";
            req.Timeout = 20000;
            req.ReadWriteTimeout = 30000;
            req.UserAgent = "TaltaNo/" + AppVersion;
            req.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);

            // Abort is what breaks a blocked GetResponse or Read; the aborted call throws
            // WebException, which the catch below turns into OperationCanceledException.
            CancellationTokenRegistration ctReg = ct.Register(delegate()
            {
                try { req.Abort(); } catch { }
            });

            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode != HttpStatusCode.OK)
                    {
                        throw new WebException("下载安装包失败，HTTP 状态码：" + (int)resp.StatusCode);
                    }

                    // ContentLength is -1 when the server sends no length, which switches progress
                    // to byte counts.
                    long totalBytes = resp.ContentLength;
                    long totalDownloaded = 0;
                    // -2 never equals a computed percent, which is -1 or 0 to 100, so the first
                    // chunk always reports.
                    int lastPercent = -2;
                    int lastTick = Environment.TickCount;

                    using (Stream inputStream = resp.GetResponseStream())
                    {
                        if (inputStream == null)
                        {
                            throw new InvalidDataException("更新服务器返回空下载流。");
                        }

                        using (FileStream outputStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[32768]; // 32KB 标准流块
                            int bytesRead;
                            while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // Checked after each read; cancelling here leaves a partial file
                                // that the general catch deletes.
                                ct.ThrowIfCancellationRequested();

                                outputStream.Write(buffer, 0, bytesRead);
                                totalDownloaded += bytesRead;

                                // Example: 1,000,000 of 2,000,000 bytes gives 50; Math.Min caps at
                                // 100 if the server sends more than ContentLength.
                                int currentPercent = totalBytes > 0 ? (int)Math.Min(100, Math.Max(0, (totalDownloaded * 100L) / totalBytes)) : -1;
                                // TickCount subtraction stays correct across its wraparound
                                // because int arithmetic is unchecked by default; with unknown
                                // length the percent stays -1, so only the 80 ms interval triggers
                                // reports.
                                int currentTick = Environment.TickCount;

                                // 进度密度节流「Throttle」：阻止触发高频窗体重绘震颤，百分比变化时强制刷新
                                if (currentPercent != lastPercent || (currentTick - lastTick) >= 80)
                                {
                                    lastPercent = currentPercent;
                                    lastTick = currentTick;
                                    if (onProgress != null)
                                    {
                                        string stepMsg = currentPercent >= 0 
                                            ? String.Format("正在下载星翼 v{0} 安装包... {1}%", manifest.Version, currentPercent)
                                            : String.Format("正在下载星翼 v{0} 安装包... ({1})", manifest.Version, FormatBytes(totalDownloaded));
                                        onProgress(currentPercent, totalDownloaded, totalBytes, stepMsg);
                                    }
                                }
                            }
                            outputStream.Flush();
                        }
                    }

                    // The output stream is closed by now; it was opened with FileShare.None, so
                    // hashing must come after its using block.
                    ct.ThrowIfCancellationRequested();

                    // 硬锁死：拦截下载大小为 0 字节的“假完成”无效流
                    if (totalDownloaded <= 0)
                    {
                        throw new InvalidDataException("下载的安装包为空文件，已中止升级。");
                    }

                    if (onProgress != null)
                    {
                        // Total falls back to bytes received when the length was unknown, so the
                        // final report never carries -1.
                        onProgress(100, totalDownloaded, totalBytes > 0 ? totalBytes : totalDownloaded, "正在校验 SHA-256 完整性指纹...");
                    }

                    // 完整性真实摘要核对
                    string actualHash = ComputeFileSha256Hex(targetPath);
                    if (!VerifySha256(actualHash, manifest.Sha256))
                    {
                        // SHA 异常，删除污染残留物
                        try {
                            if (File.Exists(targetPath)) File.Delete(targetPath);
                        } catch { }

                        // Only the first 12 characters of each hash appear in the message.
                        string expText = String.IsNullOrEmpty(manifest.Sha256) ? "(empty)" : (manifest.Sha256.Length > 12 ? manifest.Sha256.Substring(0, 12) : manifest.Sha256);
                        string actText = actualHash.Length > 12 ? actualHash.Substring(0, 12) : actualHash;

                        // This exception also reaches the general catch below, which repeats the
                        // delete before rethrowing.
                        throw new InvalidDataException(
                            String.Format("安全拦截：安装包 SHA-256 校验不匹配（期望 {0}...，实得 {1}...），已自动删除可疑文件并中止升级。", 
                            expText, actText));
                    }

                    // The caller receives the path and owns the file from here; success never
                    // deletes it.
                    return targetPath;
                }
            }
            catch (WebException)
            {
                // Deletes first, then maps an abort caused by cancellation to
                // OperationCanceledException so callers see cancellation rather than a network
                // error.
                try { if (File.Exists(targetPath)) File.Delete(targetPath); } catch { }
                if (ct.IsCancellationRequested)
                {
                    throw new OperationCanceledException(ct);
                }
                throw;
            }
            catch
            {
                // Covers cancellation, empty downloads, hash mismatch and I/O errors, so every
                // failed run tries to remove the file before rethrowing.
                try { if (File.Exists(targetPath)) File.Delete(targetPath); } catch { }
                throw;
            }
            finally
            {
                // Releasing the registration stops the abort callback from firing after this
                // method has returned.
                ctReg.Dispose();
            }
        }

        // ============================================================
        // 八、 运行环境自检
        // ============================================================

        public static bool RunSelfTest(out string detail)
        {
            // Checks run in a fixed order and detail names the first one that fails.
            try
            {
                EnsureTls12();

                // Reads the process-wide flag back to confirm that EnsureTls12 took effect.
                bool hasTls12 = (ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) != 0;
                if (!hasTls12)
                {
                    detail = "tls12_activation_failed";
                    return false;
                }

                // 1. SHA-256 算法正确性自检（RFC 6234 "abc" 哈希校验用例）
                string testHash;
                using (var ms = new MemoryStream(Encoding.ASCII.GetBytes("abc")))
                {
                    testHash = ComputeSha256Hex(ms);
                }
                
                const string ExpectedAbcHash = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
                // Compares the digest of "abc" with a fixed expected value, exercising both
                // ComputeSha256Hex and VerifySha256.
                if (!VerifySha256(testHash, ExpectedAbcHash))
                {
                    detail = "sha256_valid_vector_mismatch";
                    return false;
                }

                // 错误指纹比对拦截自检
                if (VerifySha256(testHash, "0000000000000000000000000000000000000000000000000000000000000000"))
                {
                    detail = "sha256_tamper_not_rejected";
                    return false;
                }

                // 2. 清单 JSON 解析自检
                string testJson = "{\"version\":\"1.2.0\",\"url\":\"https://updates.example/soldaren/download/SoldaRenAir-Native-Setup.exe\",\"sha256\":\"ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad\",\"notes\":\"新增内置自动更新检测与一键静默升级\"}";
                // Uses the real parser, so the sample URL must stay HTTPS or ParseManifest throws
                // and the result becomes an exception report.
                UpdateManifest parsed = ParseManifest(testJson);
                if (parsed == null || 
                    parsed.Version != "1.2.0" || 
                    parsed.Sha256 != ExpectedAbcHash ||
                    parsed.Notes.IndexOf("自动更新", StringComparison.Ordinal) < 0)
                {
                    detail = "json_manifest_parse_mismatch";
                    return false;
                }

                // 3. 强语义版本向下兼容比对自检（多维度自洽核实）
                bool vCompOk =
                    IsNewerVersion("1.2.0", AppVersion) &&
                    IsNewerVersion("1.1.1", AppVersion) &&
                    IsNewerVersion("2.0", AppVersion) &&
                    !IsNewerVersion(AppVersion, AppVersion) && // 相同版本绝无可能返回 True
                    !IsNewerVersion("1.1.0.0", AppVersion) && // 兼容零位补齐等值比对拦截
                    !IsNewerVersion("1.0.9", AppVersion);
                // Every case is relative to AppVersion, so raising AppVersion to 1.2.0 or above
                // makes the first case false and the self-test fail; "2.0" counts as 2.0.0.0.
                if (!vCompOk)
                {
                    detail = "semver_comparison_failed";
                    return false;
                }

                // 4. HTTPS 安全越权拦截 & 文件名审计穿越清洗自检
                bool secOk = 
                    IsValidDownloadUrl("https://updates.example/soldaren/download/SoldaRenAir-Native-Setup.exe") &&
                    !IsValidDownloadUrl("http://updates.example/soldaren/download/SoldaRenAir-Native-Setup.exe") &&
                    !IsValidDownloadUrl("file:///C:/setup.exe") &&
                    SanitizeVersionForFilename("../1.2.0") == "1.2.0";

                // The last case depends on SanitizeVersionForFilename dropping the leading dots
                // and slash of "../1.2.0".
                if (!secOk)
                {
                    detail = "security_guard_failed";
                    return false;
                }

                detail = "tls12=enabled json_parser=ok semver=ok sha256_verify=ok https_guard=ok";
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from ParseManifest, becomes a false result carrying
                // its message instead of propagating.
                detail = "exception=" + ex.Message;
                return false;
            }
        }
    }
}
