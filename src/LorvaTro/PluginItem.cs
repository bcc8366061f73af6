/*
 * View model for one plugin row, built over a PluginEntry and its owning MainViewModel. Every
 * command is enabled only while the owner is not busy and Status fits. Install, update and remove
 * first ask ConfirmAutoCadClosed and then go through Run, which raises IsBusy, shows progress in
 * Message, logs failures and finally calls Refresh to recompute Status and the texts. License
 * request and apply work on the folder of the installed version through LicenseService.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using LorvaTro.Core;

namespace LorvaTro
{
    /// <summary>
    /// Плагин в списке: состояние, кнопки, лицензия.
    /// </summary>
    public class PluginItem : Observable
    {
        private readonly MainViewModel _owner;

        public PluginEntry Entry { get; private set; }

        public PluginItem(MainViewModel owner, PluginEntry entry)
        {
            _owner = owner;
            Entry = entry;

            // The predicates read owner.IsBusy and Status each time CommandManager requeries.
            // Update is offered only for UpdateAvailable, while removal and both license actions
            // need any installed version.
            InstallCommand = new Command(() => Install("установкой", "Установка "), () => !owner.IsBusy && Status == PluginStatus.NotInstalled);
            UpdateCommand = new Command(() => Install("обновлением", "Обновление до "), () => !owner.IsBusy && Status == PluginStatus.UpdateAvailable);
            RemoveCommand = new Command(Remove, () => !owner.IsBusy && Status != PluginStatus.NotInstalled);
            RequestCommand = new Command(CopyRequest, () => !owner.IsBusy && Status != PluginStatus.NotInstalled);
            ApplyLicenseCommand = new Command(ApplyLicense, () => !owner.IsBusy && Status != PluginStatus.NotInstalled);

            // Status and the texts must be set here, before bindings first read them.
            Refresh();
        }

        public string Code { get { return Entry.Name; } }
        public string Title { get { return PluginNames.Title(Entry.Name); } }
        public string Summary { get { return PluginNames.Summary(Entry.Name, Entry.Product.Description); } }

        private PluginStatus _status;
        public PluginStatus Status { get { return _status; } private set { Set(ref _status, value); } }

        private string _statusText;
        public string StatusText { get { return _statusText; } private set { Set(ref _statusText, value); } }

        private string _versionText;
        public string VersionText { get { return _versionText; } private set { Set(ref _versionText, value); } }

        private string _message;
        public string Message { get { return _message; } set { Set(ref _message, value); } }

        private string _requestText;
        public string RequestText { get { return _requestText; } set { Set(ref _requestText, value); } }

        private string _licenseText = "";
        public string LicenseText { get { return _licenseText; } set { Set(ref _licenseText, value); } }

        public ICommand InstallCommand { get; private set; }
        public ICommand UpdateCommand { get; private set; }
        public ICommand RemoveCommand { get; private set; }
        public ICommand RequestCommand { get; private set; }
        public ICommand ApplyLicenseCommand { get; private set; }

        /// <summary>Папка установленной версии.</summary>
        private string InstalledDir
        {
            get { return Entry.PluginDir(Entry.InstalledVersion, create: false); }
        }

        /// <summary>Перечитывает состояние с диска.</summary>
        private void Refresh()
        {
            ProductVersion installed = Entry.InstalledVersion;
            ProductVersion latest = Entry.LatestVersion;

            // Example: with a version installed and HasUpdate true, Status is UpdateAvailable and
            // VersionText names both the installed and the newest display names.
            Status = installed == null ? PluginStatus.NotInstalled
                   : Entry.HasUpdate ? PluginStatus.UpdateAvailable
                   : PluginStatus.Installed;

            StatusText = Status == PluginStatus.NotInstalled ? "Не установлен"
                       : Status == PluginStatus.UpdateAvailable ? "Есть обновление"
                       : "Установлен";

            VersionText = installed == null
                ? (latest == null ? "Нет выпущенных версий" : "Версия " + latest.DisplayName)
                : "Установлена " + installed.DisplayName + (Status == PluginStatus.UpdateAvailable ? ", новая " + latest.DisplayName : "");
        }

        /// <summary>Работа вне окна: занятость, проценты, итог или ошибка.</summary>
        public async Task Run(string busyText, Func<IProgress<int>, Task> work, string doneText)
        {
            // IsBusy is raised before the first await, so the commands are disabled at once, and
            // the finally block lowers it again even after a failure.
            _owner.IsBusy = true;
            Message = busyText;
            // Progress<int> posts each report to the context it was created on, the UI thread
            // here, so the background work can update Message; a report of 40 shows busyText + "
            // 40%".
            var progress = new Progress<int>(p => Message = busyText + " " + p + "%");

            try
            {
                await Task.Run(() => work(progress));
                Message = doneText;
            }
            catch (Exception ex)
            {
                PluginService.Log(ex);
                Message = ServerApi.Describe(ex);
            }
            finally
            {
                _owner.IsBusy = false;
                Refresh();
            }
        }

        /// <summary>
        /// Shared by install and update: what completes the close-confirmation question, and
        /// busyText is followed by the version name.
        /// </summary>
        private async void Install(string what, string busyText)
        {
            if (!_owner.ConfirmAutoCadClosed(what)) return;

            // The version is taken before Run, so the work installs exactly the version named in
            // the busy text.
            ProductVersion version = Entry.LatestVersion;
            await Run(busyText + version.DisplayName + "…",
                      p => PluginService.InstallAsync(_owner.Api, Entry, version, p),
                      "Готово. Плагин загрузится при следующем запуске AutoCAD.");
        }

        private async void Remove()
        {
            if (!_owner.ConfirmAutoCadClosed("удалением")) return;

            // Uninstall is synchronous, so Task.Run wraps it to fit the task-returning work that
            // Run expects.
            await Run("Удаление…", p => Task.Run(() => PluginService.Uninstall(Entry)), "Плагин удален.");
        }

        private void CopyRequest()
        {
            try
            {
                // A null request means the folder holds no key file; otherwise the text stays
                // bound after copying, so it can also be read on screen.
                RequestText = LicenseService.RequestString(InstalledDir);
                if (RequestText == null)
                {
                    Message = "В папке плагина нет файла ключа. Переустановите плагин и повторите.";
                    return;
                }

                Clipboard.SetText(RequestText);
                Message = "Строка запроса скопирована. Отправьте ее нам, чтобы получить лицензию.";
            }
            catch (Exception ex)
            {
                PluginService.Log(ex);
                Message = "Не получилось составить строку запроса: " + ex.Message;
            }
        }

        private void ApplyLicense()
        {
            // Apply gives null on success and otherwise the problem text; the entered license is
            // cleared only when accepted, so a refused one stays for correction.
            string problem = LicenseService.Apply(InstalledDir, LicenseText);
            Message = problem ?? "Лицензия принята.";
            if (problem == null) LicenseText = "";
        }

        public static void OpenUrl(string url)
        {
            try
            {
                // Errors from opening the link are only logged, so a failed click shows nothing to
                // the user.
                Process.Start(url);
            }
            catch (Exception ex)
            {
                PluginService.Log(ex);
            }
        }
    }
}
