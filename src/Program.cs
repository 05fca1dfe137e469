/*
 * Entry point that picks one of four modes from the command line: a WebView2 self-check, an
 * updater self-check, an uninstall, or the normal tray window. The two check modes print one
 * status line to stdout and return an exit code before any UI setup runs. The uninstall mode runs
 * after visual styles are enabled so its message boxes are styled. In tray mode a named mutex
 * decides whether this is the first process: the first one creates an auto-reset event and hands
 * it to MainForm, and any later launch sets that event and exits.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace TaltaNo
{
    internal static class Program
    {
        // 用于将现有窗口带回前台的 Mutex / Event 名
        private const string MutexName = @"Local\TaltaNo_SingleInstance_v1";
        private const string ActivateEventName = @"Local\TaltaNo_ActivateEvent_v1";

        /// <summary>
        /// WinExe 常驻托盘应用默认没有挂接控制台句柄；命令行自检（--check /
        /// --check-update-sim）需要把结果写到 stdout，否则 `exe --check` 无任何输出。
        /// 调用 AttachConsole(ATTACH_PARENT_PROCESS) 让当前进程在父进程有控制台
        /// （PowerShell / cmd）时附加上去；附加失败则保持原状（双击启动时不展示任何 console）。
        /// </summary>
        private static void EnsureConsoleAttached()
        {
            try
            {
                // The console is attached only when stdout is not redirected, so output piped to a
                // file or another process keeps going there.
                if (!Console.IsOutputRedirected)
                {
                    NativeMethods.AttachConsole(NativeMethods.ATTACH_PARENT_PROCESS);
                }
            }
            catch { }
        }

        // [MethodImpl(NoInlining)] —— 把对 Microsoft.Web.WebView2.Core.dll 的 JIT 解析推迟到这个
        // 调用体自身。所以把每一组对 Core.dll 类型的访问都收拢到不会内联的方法中，
        // RunSelfCheck 那段代码只剩下 File.Exists + WriteLine。
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ProbeWebView2Assemblies(out string runtimeVersion, out string coreSdkVersion, out string winFormsSdkVersion)
        {
            // Points the loader lookup at the program folder, which the first step of RunSelfCheck
            // has already confirmed holds WebView2Loader.dll; it has to come before the version
            // query below, which needs the loader.
            CoreWebView2Environment.SetLoaderDllFolderPath(AppDomain.CurrentDomain.BaseDirectory);

            // Passing null for both arguments queries the installed runtime with default options.
            // An empty result is reported as not_installed, and any exception ends in
            // RunSelfCheck's catch with exit code 4.
            runtimeVersion = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            // Reports the versions of the SDK assemblies actually loaded from disk, not of the
            // runtime.
            coreSdkVersion = typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
            winFormsSdkVersion = typeof(Microsoft.Web.WebView2.WinForms.WebView2).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Exit codes: 0 means all checks pass, 2 means DLLs are missing, 3 means no runtime, 4
        /// means an exception was thrown while probing, and 5 means the updater self-test failed.
        /// Every path writes exactly one line and flushes it before returning.
        /// </summary>
        private static int RunSelfCheck()
        {
            EnsureConsoleAttached();

            // ---------- 第一步：发布包 DLL 是否齐全？（这一步不触碰 Core.dll） ----------
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string[] required = new string[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" };
            var missing = new System.Collections.Generic.List<string>();
            foreach (string name in required)
            {
                string p = System.IO.Path.Combine(root, name);
                // A zero-length file counts as missing. For example, if the WinForms DLL is empty
                // and the loader is absent, the output is
                // missing_dlls=Microsoft.Web.WebView2.WinForms.dll,WebView2Loader.dll and the exit
                // code is 2.
                if (!System.IO.File.Exists(p) || new System.IO.FileInfo(p).Length <= 0)
                {
                    missing.Add(name);
                }
            }

            if (missing.Count > 0)
            {
                Console.WriteLine("NATIVE_WEBVIEW2_FAIL missing_dlls=" + string.Join(",", missing));
                Console.Out.Flush();
                return 2;
            }

            // ---------- 第二步：探测 WebView2 运行时 (Core.dll 的 JIT 由 ProbeWebView2Assemblies 的
            // [MethodImpl(NoInlining)] 边界负责) ----------
            try
            {
                string runtimeVersion;
                string coreSdkVersion;
                string winFormsSdkVersion;
                ProbeWebView2Assemblies(out runtimeVersion, out coreSdkVersion, out winFormsSdkVersion);

                if (string.IsNullOrEmpty(runtimeVersion))
                {
                    Console.WriteLine("NATIVE_WEBVIEW2_FAIL runtime=not_installed");
                    Console.Out.Flush();
                    return 3;
                }

                string updaterDetail;
                // The updater test runs only after a runtime has been found. On success its detail
                // text is printed in brackets at the end of the OK line.
                if (!AutoUpdater.RunSelfTest(out updaterDetail))
                {
                    Console.WriteLine($"NATIVE_WEBVIEW2_FAIL version=v{AutoUpdater.AppVersion} updater=failed detail={updaterDetail}");
                    Console.Out.Flush();
                    return 5;
                }

                // arch reports the bitness of this process, not of the operating system.
                Console.WriteLine(string.Format("NATIVE_WEBVIEW2_OK version=v{0} updater=ready runtime={1} core_sdk={2} winforms_sdk={3} arch={4} [{5}]",
                    AutoUpdater.AppVersion, runtimeVersion, coreSdkVersion, winFormsSdkVersion,
                    Environment.Is64BitProcess ? "x64" : "x86", updaterDetail));
                Console.Out.Flush();
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("NATIVE_WEBVIEW2_FAIL error=" + ex.Message);
                Console.Out.Flush();
                return 4;
            }
        }

        /// <summary>
        /// --check-update-sim：运行自动更新器自检，并把结果与更新清单地址写到 stdout。
        /// </summary>
        private static int RunUpdateSimulationCheck()
        {
            // Unlike --check, this path skips the DLL and runtime probes and tests only the
            // updater.
            EnsureConsoleAttached();

            string detail;
            if (!AutoUpdater.RunSelfTest(out detail))
            {
                Console.WriteLine($"UPDATER_SIM_FAIL version=v{AutoUpdater.AppVersion} detail={detail}");
                Console.Out.Flush();
                return 5;
            }

            Console.WriteLine($"UPDATER_SIM_OK version=v{AutoUpdater.AppVersion} updater=ready {detail} manifest_url={AutoUpdater.ManifestUrl}");
            Console.Out.Flush();
            return 0;
        }

        /// <summary>
        /// Steps run in a fixed order: confirm, stop the other copies, turn off autostart, delete
        /// shortcuts, remove the uninstall registry key, then schedule deletion of the folder. Each
        /// step swallows its own errors so one failure does not stop the rest, and the method
        /// always returns 0.
        /// </summary>
        private static int RunUninstall(bool silent)
        {
            if (!silent)
            {
                DialogResult ans = MessageBox.Show(
                    "确定要卸载「" + MainForm.AppDisplayName + "」吗？\n\n将移除桌面/开始菜单快捷方式、开机启动项和程序文件（登录缓存可保留）。",
                    "卸载 星翼 · SoldaRen Air", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (ans != DialogResult.Yes)
                {
                    return 0;
                }
            }

            int selfPid = System.Diagnostics.Process.GetCurrentProcess().Id;
            try
            {
                foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName("TaltaNo"))
                {
                    // The current process has the same name and is skipped, because killing it
                    // would abort the uninstall.
                    if (p.Id != selfPid)
                    {
                        // Waiting up to two seconds lets the killed processes release their files
                        // before the folder is removed.
                        try { p.Kill(); p.WaitForExit(2000); } catch { }
                    }
                    p.Dispose();
                }
            }
            catch { }

            string unregErr;
            // The error text is ignored; a failure here does not stop the uninstall.
            AutoStartHelper.SetEnabled(false, out unregErr);

            try
            {
                string desktopShortcut = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), MainForm.AppDisplayName + ".lnk");
                if (System.IO.File.Exists(desktopShortcut)) System.IO.File.Delete(desktopShortcut);
                string startMenuShortcut = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SoldaRen", MainForm.AppDisplayName + ".lnk");
                if (System.IO.File.Exists(startMenuShortcut)) System.IO.File.Delete(startMenuShortcut);
            }
            catch { }

            try
            {
                // With false as the second argument, a missing key does not throw.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TaltaNo", false);
            }
            catch { }

            string installDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldaRen", "AirNative");
            try
            {
                if (System.IO.Directory.Exists(installDir))
                {
                    // The folder holds this running executable, so a hidden cmd waits about two
                    // seconds (three pings) and then runs rmdir. By then this process has returned
                    // and exited.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = "/c ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"" + installDir + "\"",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                }
            }
            catch { }

            if (!silent)
            {
                // This message can show while the delayed delete is still waiting.
                MessageBox.Show("已成功卸载「" + MainForm.AppDisplayName + "」。", "卸载完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return 0;
        }

        // Like ProbeWebView2Assemblies: creating MainForm makes the JIT load its WebView2 field
        // types, so that happens in this non-inlined method, never in Main, and --check still
        // reports missing or empty DLLs.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RunMainForm(string url, System.Threading.EventWaitHandle activateEvent)
        {
            using (var form = new MainForm(url, activateEvent))
            {
                Application.Run(form);
            }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            string url = MainForm.DefaultUrl;
            bool checkMode = false;
            bool updateSimMode = false;
            bool uninstallMode = false;
            bool silentMode = false;
            if (args != null)
            {
                foreach (string arg in args)
                {
                    if (arg.Equals("--check", StringComparison.OrdinalIgnoreCase))
                    {
                        checkMode = true;
                    }
                    else if (arg.Equals("--check-update-sim", StringComparison.OrdinalIgnoreCase))
                    {
                        updateSimMode = true;
                    }
                    else if (arg.Equals("--uninstall", StringComparison.OrdinalIgnoreCase))
                    {
                        uninstallMode = true;
                    }
                    else if (arg.Equals("--silent", StringComparison.OrdinalIgnoreCase))
                    {
                        silentMode = true;
                    }
                    else if (arg.StartsWith("--url=", StringComparison.OrdinalIgnoreCase))
                    {
                        url = arg.Substring(6);
                    }
                }
            }

            // --check takes priority over all other flags, and --check-update-sim comes next.
            // Neither touches DPI or visual-style setup.
            if (checkMode)
            {
                return RunSelfCheck();
            }

            if (updateSimMode)
            {
                return RunUpdateSimulationCheck();
            }

            NativeMethods.EnableHighDpi();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (uninstallMode)
            {
                return RunUninstall(silentMode);
            }

            // Only exceptions on the UI thread reach this handler. It shows a message and lets the
            // message loop continue.
            Application.ThreadException += (object sender, System.Threading.ThreadExceptionEventArgs te) =>
            {
                MessageBox.Show("星翼遇到未处理异常：\n" + te.Exception.Message, "星翼 · SoldaRen Air", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            // 单实例守卫：已有一个托盘实例在运行时，不再启动第二份（否则会串屏/托盘菜单错乱），
            // 改为通知已运行实例把窗口带到前台（Mutex + Event）。
            bool isFirst = false;
            // isFirst is true only for the process that created the mutex. The Local\ prefix
            // limits the single-instance rule to the current session.
            using (var singleInstance = new System.Threading.Mutex(true, MutexName, out isFirst))
            {
                if (!isFirst)
                {
                    try
                    {
                        // Passing -1 allows any process to take the foreground, so the running
                        // instance can bring its window to the front when the event fires.
                        NativeMethods.AllowSetForegroundWindow(-1);
                        using (var ev = System.Threading.EventWaitHandle.OpenExisting(ActivateEventName))
                        {
                            ev.Set();
                        }
                    }
                    catch
                    {
                        // 已有实例但未建事件（旧版本），无需强唤醒
                    }
                    // A second launch always exits with 0, whether or not the signal was
                    // delivered.
                    return 0;
                }

                // 首个实例建立激活事件，监听点击任务栏/开始菜单重复启动的情况
                System.Threading.EventWaitHandle activateEvent = null;
                try
                {
                    // Auto-reset means each Set from a later launch releases one wait on the event
                    // and then resets it.
                    activateEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ActivateEventName);
                }
                catch
                {
                    // 事件建立失败（极简环境），重复启动时的唤醒功能降级
                }

                try
                {
                    // activateEvent may be null here, and MainForm receives it as it is.
                    RunMainForm(url, activateEvent);
                }
                finally
                {
                    if (activateEvent != null)
                    {
                        try { activateEvent.Dispose(); }
                        catch { }
                    }
                    // The mutex is released in finally while this thread still owns it, before
                    // using disposes it.
                    try { singleInstance.ReleaseMutex(); }
                    catch { }
                }
            }

            return 0;
        }
    }
}
