/*
 * Starts the installer app in one of four modes chosen from the command line: a membership-key
 * query, a headless self-test, a screenshot run, or the normal window. The membership-key query
 * answers with one JSON line on redirected standard output and then exits. Before any window
 * opens, startup applies overrides for the API address (loopback only), the data folder and the
 * license folder, and installs a handler that logs unhandled UI exceptions. A named mutex built
 * from the data folder allows one copy per folder; a second copy brings the first copy's window
 * forward and exits. The asynchronous runners end the process themselves with Shutdown and an exit
 * code.
 */
using TalleZa.Installer.Core;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TalleZa.Installer
{
    public partial class App : Application
    {
        /// <summary>
        /// These user32 imports are used only by ShowRunningWindow to restore and raise another
        /// copy's window.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetForegroundWindow(System.IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool ShowWindow(System.IntPtr hWnd, int nCmdShow);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool IsIconic(System.IntPtr hWnd);

        /* Сайт на странице скачивания спрашивает у уже установленного лаунчера,
           кто вошёл в аккаунт. */
        async void RunMembershipKey(List<string> args)
        {
            // The exit code starts at 1, so leaving early because output is not redirected, or any
            // failure, ends with 1.
            int status = 1;
            // The finally block makes Shutdown run on every path, including the early return and a
            // failed write to standard output.
            try
            {
                // Только когда вывод перенаправлен вызывающей стороной.
                if (!System.Console.IsOutputRedirected) return;
                string reply;
                try
                {
                    // One 25-second token covers whichever API call runs. An exception that is not
                    // an ApiException, such as one a call may raise once the token expires, is
                    // answered with error "unavailable".
                    using (var timeout = new CancellationTokenSource(System.TimeSpan.FromSeconds(25)))
                    {
                        // Второй режим для самой страницы: свежий ключ и готовый,
                        // уже привязанный к нему адрес игры из того же запроса.
                        int game;
                        // Argument counts must match exactly: 5 items for page mode (flag plus
                        // four values) and 3 for the plain mode. Any other shape, or failed
                        // validation, throws ApiException(400, "bad_request"), so the caller gets
                        // that error and status, and the process exits with 1.
                        if (args[0] == "--membership-key-page" && args.Count == 5
                            && MembershipHelper.ValidPageArguments(args[1], args[2], args[3], args[4], out game))
                            reply = await new Api().MembershipKeyPage(args[1], args[2], args[3],
                                game, timeout.Token);
                        else if (args[0] == "--membership-key" && args.Count == 3
                                 && MembershipHelper.ValidArguments(args[1], args[2]))
                            reply = await new Api().MembershipKey(args[1], args[2], timeout.Token);
                        else throw new ApiException(400, "bad_request", "");
                    }
                    // Reached only after an API call has returned a reply, so exit code 0 goes
                    // with a success payload.
                    status = 0;
                }
                catch (ApiException ex) { reply = J.Write(new { error = ex.Code, status = ex.Status }); }
                catch (System.Exception) { reply = J.Write(new { error = "unavailable" }); }
                // Error replies are written here too. Using the raw stream with UTF-8 and no byte
                // order mark keeps any bytes from appearing before the JSON line the caller reads.
                using (var stdout = new StreamWriter(System.Console.OpenStandardOutput(), new UTF8Encoding(false)))
                    stdout.WriteLine(reply);
            }
            finally { Shutdown(status); }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var args = e.Args.ToList();
            // Membership modes are handled before the overrides, the error handler and the
            // instance lock. So --api and --data do not affect them, and they can run while a
            // launcher copy is open.
            if (args.Count >= 1 && (args[0] == "--membership-key" || args[0] == "--membership-key-page"))
            {
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                RunMembershipKey(args);
                return;
            }

            // Returns the item after the first occurrence of name, or null when name is missing or
            // last. With ["--selftest", "--email", "a"], Arg("--selftest") returns "--email" and
            // Arg("--email") returns "a".
            string Arg(string name)
            {
                int i = args.IndexOf(name);
                return i >= 0 && i + 1 < args.Count ? args[i + 1] : null;
            }
            // Be certain: a non-loopback Uri passed as --api is a typo, and would
            // mean the user's token and email go to a server you did not ask for.
            string api = Arg("--api") ?? System.Environment.GetEnvironmentVariable("TALLEZA_API");
            if (!string.IsNullOrEmpty(api) && System.Uri.TryCreate(api, System.UriKind.Absolute, out var apiUri)
                && apiUri.IsLoopback) Api.BaseUrl = api.TrimEnd('/');

            string data = Arg("--data");
            // The path is resolved against the current directory once at startup. Later uses,
            // including the instance-lock name, then see one absolute form.
            if (!string.IsNullOrEmpty(data)) AppPaths.DataDir = Path.GetFullPath(data);

            string licenses = Arg("--licenses");
            if (!string.IsNullOrEmpty(licenses)) GameLicense.Dir = Path.GetFullPath(licenses);

            // Registered after the membership branch but before the self-test, so it covers the
            // self-test, shot and window modes. A failure while logging is swallowed so the
            // handler itself cannot throw. Setting Handled keeps the app running after showing a
            // toast.
            DispatcherUnhandledException += (s, ex) =>
            {
                try
                {
                    string dir = AppPaths.Ensure(null);
                    File.AppendAllText(Path.Combine(dir, "error.log"),
                        System.DateTime.Now.ToString("s") + " " + ex.Exception + System.Environment.NewLine);
                }
                catch { }
                (MainWindow as MainWindow)?.ShowToast("Что-то пошло не так: " + ex.Exception.Message);
                ex.Handled = true;
            };

            // The self-test takes no instance lock, so it can run beside an open launcher. The
            // value after --selftest is the game folder it installs into.
            if (args.Contains("--selftest"))
            {
                RunSelfTest(Arg("--selftest"), Arg("--email"), Arg("--log"), Arg("--product"), args.Contains("--reuse"));
                return;
            }

            // The value after --after-update is read separately below. Here only the flag's
            // presence changes how the lock is taken.
            if (!TakeInstanceLock(args.Contains("--after-update")))
            {
                // Only our own windows: someone else's program must never be
                // steered through its caption.
                ShowRunningWindow();
                // The second copy exits with code 0 after handing focus to the first.
                Shutdown();
                return;
            }

            var w = new MainWindow();
            // Assigned explicitly so the unhandled-exception handler can find this window to show
            // its toast.
            MainWindow = w;
            string shots = Arg("--shots");
            // A screenshot run gets no automatic update check.
            w.AutoUpdate = shots == null; // на скриншотах не вешаем проверку обновлений
            w.AfterUpdateId = Arg("--after-update");
            // The overrides are collected as name-value pairs exactly as typed, not as the
            // resolved paths or checked address used above.
            foreach (var name in new[] { "--api", "--data", "--licenses" })
            {
                string v = Arg(name);
                if (v != null) { w.PassArgs.Add(name); w.PassArgs.Add(v); }
            }
            // Отладочный прогон мимо окна.
            // Только к себе самому: иначе --offscreen отправит токен и сессию
            // на любой указанный сервер.
            if (args.Contains("--offscreen") && new System.Uri(Api.BaseUrl).IsLoopback)
            {
                w.PassArgs.Add("--offscreen");
                w.WindowStartupLocation = WindowStartupLocation.Manual;
                w.Left = w.Top = -30000;
                w.ShowInTaskbar = false;
                w.ShowActivated = false;
            }
            if (shots != null)
            {
                w.WindowStartupLocation = WindowStartupLocation.Manual;
                w.Left = w.Top = -30000;
                w.ShowInTaskbar = false;
                w.ShowActivated = false;
                w.Show();
                // TakeShots runs asynchronously and shuts the app down itself when it finishes.
                TakeShots(w, shots, Arg("--email"));
            }
            else w.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Updater.FinishRestore(5);
            // In the after-update path _instance stays null, because a background thread holds the
            // mutex until the process ends. ReleaseMutex throws ApplicationException when the
            // calling thread does not own the mutex; that case and a disposed handle are ignored.
            try { _instance?.ReleaseMutex(); } catch (System.ApplicationException) { } catch (System.ObjectDisposedException) { }
            base.OnExit(e);
        }

        /// <summary>
        /// Holds the mutex owned by the UI thread for the process lifetime in the normal path.
        /// </summary>
        static System.Threading.Mutex _instance;

        /// Одна копия на одну локальную папку продукта.
        static bool TakeInstanceLock(bool afterUpdate)
        {
            // The mutex name comes from the data folder's full path with trailing backslashes
            // trimmed and lowercased. It is hashed with SHA-256 and hex-encoded without dashes,
            // and the first 32 hex characters are kept. So "C:\Data\" and "c:\data" map to the
            // same lock.
            string folder;
            using (var sha = System.Security.Cryptography.SHA256.Create())
                folder = System.BitConverter.ToString(sha.ComputeHash(
                    System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(AppPaths.DataDir)
                    .TrimEnd('\\').ToLowerInvariant()))).Replace("-", "").Substring(0, 32);
            // Created without ownership; ownership is taken by WaitOne. The Local\ prefix limits
            // the name to the current session.
            var mutex = new System.Threading.Mutex(false, @"Local\TalleZa.Installer.Instance." + folder);
            // Mutex ownership belongs to a thread, so the waiting thread then sleeps forever to
            // keep it. As a background thread it does not keep the process alive. Returning true
            // at once lets the new copy start while the old one may still be running.
            if (afterUpdate)
            {
                // После обновления не ждём: защёлку забираем в фоне,
                // когда прежняя копия её отпустит, и держим до выхода.
                new System.Threading.Thread(() =>
                {
                    try { mutex.WaitOne(); } catch (System.Threading.AbandonedMutexException) { }
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                })
                { IsBackground = true, Name = "TalleZa instance lock" }.Start();
                return true;
            }
            bool got;
            // Abandoned mutex: the previous copy died, so the lock is ours.
            try { got = mutex.WaitOne(1500); }
            catch (System.Threading.AbandonedMutexException) { got = true; }
            // Without the lock, the handle is disposed and the caller switches to
            // ShowRunningWindow.
            if (!got) { mutex.Dispose(); return false; }
            _instance = mutex;
            return true;
        }

        static void ShowRunningWindow()
        {
            // Looks for processes with this process's name and skips this process and any process
            // without a main window. It restores the first remaining window if minimized, raises
            // it, and stops. If none qualifies, nothing happens.
            using (var me = System.Diagnostics.Process.GetCurrentProcess())
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(me.ProcessName))
                using (p)
                {
                    var h = p.Id == me.Id ? System.IntPtr.Zero : p.MainWindowHandle;
                    if (h == System.IntPtr.Zero) continue;
                    if (IsIconic(h)) ShowWindow(h, 9); // SW_RESTORE
                    SetForegroundWindow(h);
                    return;
                }
        }

        /// --selftest: проверка установщика без окон, чтобы не трогать экран.
        /// Идёт по тому же коду, что и человек: вход, каталог, установка,
        /// сверка, журнал, резервная копия и обратный откат, здоровый повтор.
        async void RunSelfTest(string gameDir, string email, string logPath, string product, bool reuse)
        {
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            var log = new StringBuilder();
            // The exit code stays 1 unless every step below completes; each result is appended to
            // the log as a name=value line.
            int code = 1;
            void say(string line) => log.AppendLine(line);
            try
            {
                var api = new Api();
                var store = InstallStore.Load();
                say("api=" + Api.BaseUrl + " device=" + Device.Id);

                string dev = null;
                // With --reuse, an ApiException from AuthStart is ignored. The run then continues
                // on a saved session if one exists, and otherwise fails on the null code below.
                try { dev = await api.AuthStart(email); }
                catch (ApiException) when (reuse) { /* сессия сохранена с прошлого прогона */ }
                if (dev == null && reuse && api.Session != null) say("login=reused email=" + api.Session.Email);
                else
                {
                if (dev == null) throw new System.Exception("сервер не вернул тестовый код: самопроверка работает только с dev-сервером");
                bool wrongRejected = false;
                // The wrong code is "000000" unless the real code is "000000", in which case it is
                // "111111", so it always differs from the real one. If the server accepts it, no
                // exception occurs and false is logged, but the run goes on.
                try { await api.AuthVerify(email, dev == "000000" ? "111111" : "000000"); }
                catch (ApiException ex) { wrongRejected = ex.Code == "code_wrong"; }
                say("wrong_code_rejected=" + wrongRejected);
                await api.AuthVerify(email, dev);
                say("login=ok email=" + api.Session.Email);
                }

                var catalog = await api.Catalog();
                say("catalog=" + string.Join(",", catalog.Products.Select(p => p.Slug + ":" + p.Access)));
                // Picks the first owned, available product, limited to the given slug when
                // --product was passed.
                var owned = catalog.Products.FirstOrDefault(p => p.Owned && p.Available
                    && (product == null || p.Slug == product));
                var locked = catalog.Products.FirstOrDefault(p => !p.Owned); // без покупки выдачи быть не должно
                if (locked != null) // иначе проверка не узнала бы, что дверь закрыта
                {
                    bool denied = false;
                    try { await api.Access(locked); }
                    catch (ApiException ex) { denied = ex.Code == "not_owned"; }
                    say("locked_denied=" + denied + " (" + locked.Slug + ")");
                    // Only an ApiException with code "not_owned" counts as refusal; a successful
                    // Access call fails the run here.
                    if (!denied) throw new System.Exception("сервер выдал некупленную озвучку");
                }
                if (owned == null) throw new System.Exception("нет купленной озвучки для проверки установки");
                // Only the first manifest file is used as the game original that the install must
                // back up and restore.
                var file = (await api.Access(owned)).Manifest.Files[0];

                // Оригинал игры, только не пустой: так видно, что откат
                // вернул именно его.
                string victim = Path.Combine(gameDir, file.Path.Replace('/', '\\'));
                Directory.CreateDirectory(Path.GetDirectoryName(victim));
                File.WriteAllText(victim, "оригинальный файл игры");
                // A player file outside the install steps, checked at the end for survival.
                File.WriteAllText(Path.Combine(gameDir, "save.dat"), "сохранение игрока");

                var rec = await InstallEngine.Install(api, store, owned, gameDir);
                say("install=ok files=" + rec.Files.Count + " version=" + rec.Version);
                say("verify_bad=" + (await InstallEngine.Verify(rec)).Count);
                say("backup_made=" + rec.Files.Any(f => f.HadBackup));
                say("staging_left=" + Directory.Exists(Path.Combine(gameDir, ".talleza", "staging")));

                // Empty files and byte-identical twins among the installed files.
                say("empty_and_twin_files=" + (rec.Files.Any(f => f.Size == 0)
                    && rec.Files.GroupBy(f => f.Sha256).Any(g => g.Count() > 1)));

                // Files and journal are separate writes. If the journal is lost,
                // adopting verified game files must not save them as "originals".
                store = new InstallStore();
                rec = await InstallEngine.Install(api, store, owned, gameDir);
                say("adopted_after_journal_loss=" + rec.Files.Any(f => f.HadBackup));

                // A second record read back from rec's serialized text, taken before the first
                // uninstall, for replaying the uninstall afterwards.
                var stale = J.Read<InstallRecord>(J.Write(rec));

                // Откат, затем повтор отката по устаревшей копии записи:
                // оригинал должен остаться на месте.
                await InstallEngine.Uninstall(store, rec);
                say("original_restored=" + (File.Exists(victim)
                    && File.ReadAllText(victim) == "оригинальный файл игры"));
                await InstallEngine.Uninstall(store, stale);
                say("second_uninstall_safe=" + (File.Exists(victim)
                    && File.ReadAllText(victim) == "оригинальный файл игры"));
                // Reinstalls after the two uninstalls so run 2 starts from a fresh install.
                rec = await InstallEngine.Install(api, store, owned, gameDir);

                // Run 2: a game update replaces a file we installed.
                File.WriteAllText(victim, "файл новой версии игры");
                say("verify_after_game_update_bad=" + (await InstallEngine.Verify(rec)).Count);
                rec = await InstallEngine.Install(api, store, owned, gameDir);
                say("reinstall_bad=" + (await InstallEngine.Verify(rec)).Count);

                await InstallEngine.Uninstall(store, rec);
                say("uninstall=ok");
                say("game_update_preserved=" + (File.Exists(victim)
                    && File.ReadAllText(victim) == "файл новой версии игры"));
                say("save_intact=" + (File.ReadAllText(Path.Combine(gameDir, "save.dat")) == "сохранение игрока"));
                say("meta_left=" + Directory.Exists(Path.Combine(gameDir, ".talleza")));
                // Lists every entry left in the game folder relative to it by cutting the folder
                // prefix and one separator. With gameDir "D:\g\", the trimmed length is 4, so
                // "D:\g\save.dat" becomes "save.dat".
                say("left_in_game=" + string.Join(",", Directory.GetFileSystemEntries(gameDir, "*",
                    System.IO.SearchOption.AllDirectories).Select(x => x.Substring(gameDir.TrimEnd('\\', '/').Length + 1))));

                int blocked = 0;
                // Only InstallException counts as blocked; any other exception type ends the run
                // as failed. The fixed "/7" matches the seven paths in the array.
                foreach (var evil in new[] { @"..\evil.txt", @"C:\evil.txt", "game/../../evil.txt", ".talleza/x", "CON", "a/b:c", @"\\server\share\x" })
                    try { InstallEngine.SafeTarget(gameDir, evil); }
                    catch (InstallException) { blocked++; }
                say("evil_paths_blocked=" + blocked + "/7");
                // Logs true when ReleaseKey.Verify rejects a made-up base64 signature over the
                // bytes of "{}".
                say("forged_sig_rejected=" + !ReleaseKey.Verify(Encoding.UTF8.GetBytes("{}"),
                    System.Convert.ToBase64String(new byte[64])));

                await api.Logout();
                say("logout=ok");
                // Reached only when every step above completed without an exception.
                code = 0;
            }
            catch (System.Exception ex) { say("FAILED: " + ex.GetType().Name + ": " + ex.Message); }
            // The log is written on failure too, without a byte order mark.
            // A log that cannot be written fails the run, and the process still exits.
            try { if (logPath != null) File.WriteAllText(logPath, log.ToString(), new UTF8Encoding(false)); }
            catch (System.Exception) { code = 1; }
            Shutdown(code);
        }

        /// --shots: снимает окна каталога, страницы продукта и входа без показа экрана.
        async void TakeShots(MainWindow w, string dir, string email)
        {
            Directory.CreateDirectory(dir);
            try
            {
                // With an email, signs in with the code AuthStart returns directly and reloads the
                // catalog before capturing.
                if (email != null)
                {
                    string code = await w.Api.AuthStart(email);
                    await w.Api.AuthVerify(email, code);
                    await w.ReloadCatalog(true);
                }
                // Fixed delays let the page load and render before each capture. Files are
                // numbered so they sort in viewing order.
                await System.Threading.Tasks.Task.Delay(2600);
                Save(w, Path.Combine(dir, "1-catalog.png"));
                // Product, add-on, login and install-folder shots need at least one catalog
                // product; the vote and installs shots are taken either way.
                if (w.Products.Count > 0)
                {
                    w.ShowProduct(w.Products[0]);
                    await System.Threading.Tasks.Task.Delay(2200);
                    Save(w, Path.Combine(dir, "2-product.png"));

                    // Страница надстройки.
                    var addon = w.Addons(w.Products[0]).FirstOrDefault();
                    if (addon != null)
                    {
                        w.ShowProduct(addon);
                        await System.Threading.Tasks.Task.Delay(2200);
                        Save(w, Path.Combine(dir, "2b-addon.png"));

                        // Кнопка «Обновить».
                        w.RefreshCurrentPage();
                        await System.Threading.Tasks.Task.Delay(1500);
                        Save(w, Path.Combine(dir, "2c-refresh.png"));

                        // Скользящее меню надстроек у открытой игры.
                        w.ShowProduct(w.Products[0]);
                        await System.Threading.Tasks.Task.Delay(1500);
                        // The last ProductView in PageHost is the one most recently added, which
                        // belongs to the product page just shown.
                        w.PageHost.Children.OfType<Views.ProductView>().Last().Glide(addon.Slug);
                        await System.Threading.Tasks.Task.Delay(200);
                        w.PageHost.Children.OfType<Views.ProductView>().Last().Glide(addon.Slug);
                        await System.Threading.Tasks.Task.Delay(1500);
                        Save(w, Path.Combine(dir, "2d-glide.png"));

                        // Сравнение оригинала и озвучки.
                        if (addon.HasCompare)
                        {
                            w.ShowOverlay(new Views.CompareOverlay(w, addon, 50));
                            await System.Threading.Tasks.Task.Delay(1500);
                            Save(w, Path.Combine(dir, "2e-compare.png"));
                            w.CloseOverlay();
                            await System.Threading.Tasks.Task.Delay(400);
                        }
                    }

                    w.ShowOverlay(new Views.LoginOverlay(w));
                    await System.Threading.Tasks.Task.Delay(900);
                    Save(w, Path.Combine(dir, "3-login.png"));
                    w.CloseOverlay();
                    await System.Threading.Tasks.Task.Delay(400);

                    // Выбор папки установки.
                    w.ShowOverlay(new Views.InstallOverlay(w, w.Products[0]));
                    await System.Threading.Tasks.Task.Delay(1500);
                    Save(w, Path.Combine(dir, "4-install-folder.png"));
                    w.CloseOverlay();
                    await System.Threading.Tasks.Task.Delay(400);
                }
                w.ShowVote();
                await System.Threading.Tasks.Task.Delay(5000);
                Save(w, Path.Combine(dir, "6-vote.png"));

                // The vote page is taken as the last VoteView in PageHost after ShowVote.
                var vote = w.PageHost.Children.OfType<Views.VoteView>().Last();
                vote.VoteFor("jedi-survivor");
                vote.VoteFor("max-payne-3");
                vote.VoteFor("gta-5");
                vote.VoteFor("gta-5");

                await System.Threading.Tasks.Task.Delay(700);
                vote.ScrollToEnd();
                await System.Threading.Tasks.Task.Delay(120);
                Save(w, Path.Combine(dir, "6b-vote-end.png"));

                await System.Threading.Tasks.Task.Delay(3500);
                vote.ScrollToTop();
                await System.Threading.Tasks.Task.Delay(400);
                Save(w, Path.Combine(dir, "6c-vote-after.png"));

                w.ShowInstalls();
                await System.Threading.Tasks.Task.Delay(1500);
                Save(w, Path.Combine(dir, "5-installs.png"));
            }
            catch (System.Exception ex) { File.WriteAllText(Path.Combine(dir, "error.txt"), ex.ToString()); }
            Shutdown(0);
        }

        static void Save(System.Windows.Window w, string file)
        {
            var el = (FrameworkElement)w.Content;
            // Captures the window's content element at its laid-out size, truncated to whole
            // pixels, at 96 DPI. The window frame is not included.
            var rtb = new RenderTargetBitmap((int)el.ActualWidth, (int)el.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(el);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            using (var fs = File.Create(file)) enc.Save(fs);
        }
    }
}
