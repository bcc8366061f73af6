/*
 * Drives the installer window as a view model whose Screen moves between "start", "login" and
 * "main". Startup reads the saved access key and logs in with it. A successful Login saves the
 * keys, sets Api, switches to main and loads the plugin list, and each load then installs missing
 * mandatory plugins one after another. Commands are enabled or disabled through the IsLoggingIn,
 * IsBusy and IsLoading flags. Errors during login and loading are logged and shown as text in
 * LoginError or LoadError instead of escaping.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using LorvaTro.Core;

namespace LorvaTro
{
    public class MainViewModel : Observable
    {
        /// <summary>
        /// Used by TrialCommand in place of a typed key; because the trial flag is set, it is never
        /// saved as the user key.
        /// </summary>
        private const string TrialUserKey = "00000000-0000-0000-0000-000000000000";
        private const string ServerUrl = "http://203.0.113.10:8080";

        public ServerApi Api { get; private set; }
        public ObservableCollection<PluginItem> Plugins { get; private set; }

        public MainViewModel()
        {
            Plugins = new ObservableCollection<PluginItem>();

            // The command does not await the Task that Login returns; the CanExecute check on
            // IsLoggingIn keeps a second login from starting while one is running.
            LoginCommand = new Command(() => Login(UserKeyInput, false), () => !IsLoggingIn);
            TrialCommand = new Command(() => Login(TrialUserKey, true), () => !IsLoggingIn);
            // Refresh is disabled during an install and while a load is already in progress.
            RefreshCommand = new Command(() => LoadPlugins(), () => !IsBusy && !IsLoading);
            ChangeKeyCommand = new Command(() =>
            {
                UserKeyInput = "";
                LoginError = null;
                Screen = "login";
            }, () => !IsBusy);
            OpenSiteCommand = new Command(() => PluginItem.OpenUrl(SiteApi.Base), null);
        }

        // ─── Экраны ──────────────────────────────────────────────────────────

        private string _screen = "start";
        public string Screen { get { return _screen; } set { Set(ref _screen, value); } }

        private string _userKeyInput = "";
        /// <summary>
        /// The error is cleared only when the text actually changes, so typing after a failed login
        /// hides the old message.
        /// </summary>
        public string UserKeyInput { get { return _userKeyInput; } set { if (Set(ref _userKeyInput, value)) LoginError = null; } }

        private string _loginError;
        public string LoginError { get { return _loginError; } set { Set(ref _loginError, value); } }

        private bool _isLoggingIn;
        public bool IsLoggingIn { get { return _isLoggingIn; } set { Set(ref _isLoggingIn, value); } }

        private string _keyCaption;
        public string KeyCaption { get { return _keyCaption; } set { Set(ref _keyCaption, value); } }

        // ─── Список ──────────────────────────────────────────────────────────

        private bool _isLoading;
        public bool IsLoading { get { return _isLoading; } set { Set(ref _isLoading, value); } }

        private string _loadError;
        public string LoadError { get { return _loadError; } set { Set(ref _loadError, value); } }

        private string _banner;
        public string Banner { get { return _banner; } set { Set(ref _banner, value); } }

        private bool _isBusy;
        public bool IsBusy
        {
            get { return _isBusy; }
            set // установка/обновление/удаление блокирует остальные кнопки
            {
                // Makes WPF re-query every command's CanExecute at once, because the command
                // predicates read IsBusy directly.
                if (Set(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested();
            }
        }

        private PluginItem _selected;
        public PluginItem Selected { get { return _selected; } set { Set(ref _selected, value); } }

        public ICommand LoginCommand { get; private set; }
        public ICommand TrialCommand { get; private set; }
        public ICommand RefreshCommand { get; private set; }
        public ICommand ChangeKeyCommand { get; private set; }
        public ICommand OpenSiteCommand { get; private set; }

        // ─── Вход ────────────────────────────────────────────────────────────

        /// <summary>При запуске: если ключ пользователя сохранен — сразу вперед, иначе на экран входа.</summary>
        public async Task StartAsync()
        {
            string saved = null;
            // A failure to read the key is ignored and treated as having no saved key.
            try { saved = LicenseService.ReadSavedUserKey(); } catch { }

            if (string.IsNullOrEmpty(saved)) { Screen = "login"; return; }

            UserKeyInput = saved;
            await Login(saved, false);

            // Login leaves Screen unchanged when it fails, so without this fallback the start
            // screen would stay.
            if (Screen != "main") Screen = "login"; // ключ не принят сервером
        }

        private async Task Login(string key, bool trial)
        {
            key = (key ?? "").Trim();
            if (key.Length == 0)
            {
                LoginError = "Вставьте ключ доступа из письма.";
                return;
            }

            IsLoggingIn = true;
            LoginError = null;

            try
            {
                // An app setting named ServerUrl, when present, replaces the built-in address.
                var api = new ServerApi(key, ConfigurationManager.AppSettings["ServerUrl"] ?? ServerUrl);

                // ключ не тот или пользователя нет — увидим здесь, не дожидаясь ошибок на списке
                string publicKey = await Task.Run(() => api.GetUserPublicKeyAsync());

                // The keys are written before Api is set, so a failure while writing them leaves
                // the previous session in place.
                LicenseService.SaveLogin(key, publicKey, trial);

                Api = api;
                // Shows only the last four characters, so key "ABCD-1234" gives "…1234"; Math.Max
                // keeps a key shorter than four characters whole instead of throwing.
                KeyCaption = trial ? "Без ключа доступа" : "Ключ доступа …" + key.Substring(Math.Max(0, key.Length - 4));
                Screen = "main";

                await LoadPlugins();
            }
            catch (Exception ex)
            {
                PluginService.Log(ex);
                // Describe turns the exception into text for the user; the full exception goes
                // only to the log.
                LoginError = ServerApi.Describe(ex);
            }
            finally
            {
                IsLoggingIn = false;
            }
        }

        // ─── Список плагинов ───────────────────────────────────────────────────

        public async Task LoadPlugins()
        {
            if (Api == null) return;

            IsLoading = true;
            LoadError = null;
            // The current selection's code is kept so the same plugin can be selected again after
            // the list is rebuilt.
            string selectedCode = Selected == null ? null : Selected.Code;

            try
            {
                var entries = await Task.Run(() => PluginService.LoadAsync(Api));

                // The list is cleared only after a successful load, so a failed refresh keeps the
                // old items.
                Plugins.Clear();
                // OrderByDescending on a bool puts plugins installed by default first; titles then
                // sort alphabetically, ignoring case.
                foreach (var entry in entries.OrderByDescending(e => e.Product.InstalledByDefault)
                                             .ThenBy(e => PluginNames.Title(e.Name), StringComparer.CurrentCultureIgnoreCase))
                {
                    Plugins.Add(new PluginItem(this, entry));
                }

                // Falls back to the first item when the old selection is gone, or to null when the
                // list is empty.
                Selected = Plugins.FirstOrDefault(p => p.Code == selectedCode) ?? Plugins.FirstOrDefault();
            }
            catch (Exception ex)
            {
                PluginService.Log(ex);
                LoadError = ServerApi.Describe(ex);
            }
            finally
            {
                IsLoading = false;
            }

            // Обязательные плагины ставим автоматически.
            await AutoInstall();
        }

        /// <summary>Обязательные плагины — сами, без вопросов.</summary>
        private async Task AutoInstall()
        {
            // Runs after every load, even a failed one, and works from whatever Plugins currently
            // holds.
            List<PluginEntry> missing;
            try
            {
                missing = PluginService.PluginsToAutoInstall(Plugins.Select(p => p.Entry)).ToList();
            }
            catch (Exception ex) { PluginService.Log(ex); return; }

            foreach (PluginEntry entry in missing)
            {
                // Installs run one at a time, each using the entry's newest version, while Banner
                // names the plugin being installed.
                PluginItem item = Plugins.First(p => p.Entry == entry);
                Banner = "Ставлю обязательный компонент «" + item.Title + "»…";
                await item.Run("Установка " + entry.LatestVersion.DisplayName + "…",
                               p => PluginService.InstallAsync(Api, entry, entry.LatestVersion, p),
                               "Установлено автоматически.");
            }
            // Banner is cleared once the loop ends, including when nothing needed installing.
            Banner = null;
        }

        /// <summary>AutoCAD держит плагин и лицензии открытыми — устанавливать на лету нельзя.</summary>
        public bool ConfirmAutoCadClosed(string what)
        {
            // Checks again after each OK, so the dialog repeats until AutoCAD is no longer
            // running; Cancel, or closing the dialog, returns false.
            while (PluginService.IsAutoCadRunning())
            {
                MessageBoxResult answer = MessageBox.Show(
                    "AutoCAD запущен. Сохраните чертежи и закройте AutoCAD перед " + what + " — иначе файлы плагина заняты.\n\n" +
                    "Нажмите «ОК», когда AutoCAD будет закрыт.",
                    "Закройте AutoCAD", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
                if (answer != MessageBoxResult.OK) return false;
            }
            return true;
        }
    }
}
