/*
 * A WPF dialog for one game group where the user picks the game folder and a local connector
 * address, checks the folder, installs or removes connector packages, and, for PvZ Fusion with the
 * right permission, imports almanac icons. The constructor fills the texts, then calls
 * RefreshModState and ValidateDirectory. After that, ValidateDirectory runs on every folder edit:
 * it works out whether the folder is valid, may write inspection results back onto the group, and
 * sets the Save, Open folder and Install buttons. Install, uninstall and inspection change the
 * passed-in group object directly. Save checks the folder and address again, stores them in the
 * two Selected properties and closes with DialogResult true.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using SyreMex.App.Services;
using SyreMex.App.ViewModels;

namespace SyreMex.App;

public partial class ConfigureGameWindow : Window
{
    /// <summary>
    /// Green marks a verified state. PendingBrush (grey) marks something not yet checked or not
    /// verified, for the folder indicator and the connector status.
    /// </summary>
    private static readonly Brush ValidBrush = new SolidColorBrush(Color.FromRgb(0x3F, 0xB9, 0x50));
    private static readonly Brush PendingBrush = new SolidColorBrush(Color.FromRgb(0x9D, 0xA7, 0xB3));
    private readonly GroupListItem _group;
    /// <summary>
    /// One instance serves the version lookup, folder inspection, install and uninstall.
    /// </summary>
    private readonly ModPackageService _modPackageService = new(null);
    private readonly PvZAlmanacIconService _almanacIconService = new();
    private readonly BBR2ConnectorProcessService? _bbr2ConnectorProcess;
    /// <summary>
    /// This is null when the service has no package for the game key. It decides the version text
    /// below, whether Install can be enabled, and whether HasModUpdate can ever be true.
    /// </summary>
    private readonly string? _availableModVersion;
    /// <summary>
    /// Fixed at construction, so permission changes while the window is open have no effect here.
    /// </summary>
    private readonly bool _canManageAlmanac;

    public ConfigureGameWindow(
        GroupListItem group,
        CloudAuthenticationService authentication,
        BBR2ConnectorProcessService? bbr2ConnectorProcess = null)
    {
        InitializeComponent();
        _group = group;
        _bbr2ConnectorProcess = bbr2ConnectorProcess;
        // A null authentication gives false: the null-conditional comparison fails, and the &&
        // stops before HasPermission is called.
        _canManageAlmanac = authentication?.IsAuthenticated == true && authentication.HasPermission("write:official_assets");
        GroupNameText.Text = group.Name;
        GameNameText.Text = group.GameDisplayName;
        GameIconText.Text = group.Icon;
        // Known game keys without a package get a fixed explanation instead of a version number.
        // Any other key gets the "por definir" text.
        _availableModVersion = _modPackageService.GetAvailableVersion(group.GameKey);
        AvailableVersionText.Text = _availableModVersion is null
            ? group.GameKey switch
            {
                "mario_kart" => "Compatible con el conector MarioKartTikTok V2 existente",
                "bbr2" => "Paquete inicial de BBR2Connector disponible",
                "crash_bandicoot" => "CrashConnector se ejecuta aparte; indica la carpeta de PCSX-Redux para que la app lo abra lista",
                "mario_strikers" => "StrikersConnector se ejecuta aparte; indica la carpeta que contiene Dolphin.exe",
                "camionlive" or "asediolive" => "Juego propio: recibe los regalos directamente, sin conector aparte",
                _ => "Versión disponible del mod: por definir"
            }
            : "Versión disponible del conector: " + _availableModVersion;
        // A blank stored folder falls back to the folder GameDownloadService reports as installed,
        // and to an empty string if it reports none. IsLoaded is still false here, so the
        // TextChanged handler skips validation.
        DirectoryTextBox.Text = string.IsNullOrWhiteSpace(group.DirectoryPath) ? GameDownloadService.InstalledDirectory(group.GameKey) ?? string.Empty : group.DirectoryPath;
        ConnectorUrlTextBox.Text = group.ConnectorBaseUrl;
        ConnectorHelpText.Text = group.GameKey switch
        {
            "mario_kart" => "Solo se aceptan direcciones locales 127.x.x.x. Mario Kart usa el puerto 5000 de forma predeterminada.",
            "bbr2" => "Solo se aceptan direcciones locales 127.x.x.x. BBR2Connector usa el puerto 5020 de forma predeterminada.",
            "crash_bandicoot" => "Solo se aceptan direcciones locales 127.x.x.x. CrashConnector usa el puerto 5030 de forma predeterminada.",
            "mario_strikers" => "Solo se aceptan direcciones locales 127.x.x.x. StrikersConnector usa el puerto 5050 de forma predeterminada.",
            "camionlive" => "Solo se aceptan direcciones locales 127.x.x.x. CamionLive escucha en el puerto 5060 mientras está abierto.",
            "asediolive" => "Solo se aceptan direcciones locales 127.x.x.x. AsedioLive escucha en el puerto 5070 mientras está abierto.",
            _ => "Solo se aceptan direcciones locales 127.x.x.x. PvZ usa el puerto 5010 de forma predeterminada."
        };
        // The order matters. RefreshModState first shows the mod state stored on the group.
        // ValidateDirectory may then replace that state with fresh inspection results and refresh
        // again.
        RefreshModState();
        ValidateDirectory();
    }

    /// <summary>
    /// Set by Save and also by a successful install, so it can hold the install folder even if the
    /// dialog is later cancelled.
    /// </summary>
    public string SelectedDirectoryPath { get; private set; }
    public string SelectedConnectorBaseUrl { get; private set; }

    private void ConnectorUrlTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Skips the event fired while the constructor sets the initial text, before the window is
        // loaded.
        if (!IsLoaded) return;
        bool valid = GameConnectorClientFactory.TryValidateLoopbackUrl(ConnectorUrlTextBox.Text, out _, out string message);
        ConnectorStatusText.Text = valid ? "Dirección local válida; todavía no comprobada." : message;
        ConnectorStatusText.Foreground = valid ? PendingBrush : Brushes.IndianRed;
        // A valid address only enables checking when the factory can build a client for this game
        // key.
        CheckConnectorButton.IsEnabled = valid && GameConnectorClientFactory.IsSupported(_group.GameKey);
    }

    private async void CheckConnectorButton_Click(object sender, RoutedEventArgs e)
    {
        // Validates again on click because the text may have changed since the button was last
        // enabled.
        if (!GameConnectorClientFactory.TryValidateLoopbackUrl(ConnectorUrlTextBox.Text, out _, out string validationMessage))
        {
            ConnectorStatusText.Text = validationMessage;
            return;
        }
        CheckConnectorButton.IsEnabled = false;
        ConnectorStatusText.Text = "Comprobando…";
        ConnectorHealth health;
        // For BBR2, when a process service was supplied, the check starts the connector from the
        // chosen folder and address, and the health reported comes from that start.
        if (_group.GameKey == "bbr2" && _bbr2ConnectorProcess is not null)
        {
            health = await _bbr2ConnectorProcess.EnsureStartedAsync(DirectoryTextBox.Text, ConnectorUrlTextBox.Text);
        }
        else
        {
            using IGameConnectorClient client = GameConnectorClientFactory.Create(_group.GameKey, ConnectorUrlTextBox.Text);
            health = await client.CheckHealthAsync();
        }
        ConnectorStatusText.Text = health.Message;
        // Three outcomes: ready is green. Not ready with no Mode is red. Not ready but reporting a
        // Mode is grey (pending).
        ConnectorStatusText.Foreground = health.Ready ? ValidBrush : health.Mode is null ? Brushes.IndianRed : PendingBrush;
        CheckConnectorButton.IsEnabled = true;
    }

    private void SelectDirectoryButton_Click(object sender, RoutedEventArgs e)
    {
        Microsoft.Win32.OpenFolderDialog dialog = new()
        {
            Title = "Seleccionar carpeta del juego",
            Multiselect = false
        };
        // Only an existing folder is offered as the dialog's starting point.
        if (Directory.Exists(DirectoryTextBox.Text)) dialog.InitialDirectory = DirectoryTextBox.Text;
        // Setting Text fires DirectoryTextBox_TextChanged, which runs ValidateDirectory on the
        // chosen folder.
        if (dialog.ShowDialog(this) == true) DirectoryTextBox.Text = dialog.FolderName;
    }

    private void DirectoryTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (IsLoaded) ValidateDirectory();
    }

    /// <summary>
    /// Games in this list are validated by the presence of this executable in the folder. A null
    /// result sends validation to the mod inspection path instead.
    /// </summary>
    private static string? RequiredEmulatorExecutable(string gameKey) => gameKey switch
    {
        "crash_bandicoot" => "pcsx-redux.exe",
        "mario_strikers" => "Dolphin.exe",
        "camionlive" => "CamionLive.exe",
        "asediolive" => "AsedioLive.exe",
        _ => null
    };

    private static string EmulatorDisplayName(string gameKey) => gameKey switch
    {
        "crash_bandicoot" => "PCSX-Redux",
        "mario_strikers" => "Dolphin",
        "camionlive" => "CamionLive",
        "asediolive" => "AsedioLive",
        _ => "Emulador"
    };

    /// <summary>
    /// Recomputes every folder-dependent piece of UI from the current text and the disk. For
    /// example, with "mario_strikers" and an existing folder that lacks Dolphin.exe: valid is
    /// false, the title reads "Falta Dolphin.exe", and Save is disabled.
    /// </summary>
    private void ValidateDirectory()
    {
        bool exists = Directory.Exists(DirectoryTextBox.Text);
        string? required = RequiredEmulatorExecutable(_group.GameKey);
        bool requiredPresent = required is not null;
        bool emulatorDetected = requiredPresent && exists && File.Exists(Path.Combine(DirectoryTextBox.Text, required!));
        // Inspection runs only for games without a required executable, when the folder exists and
        // the factory supports the key. Otherwise it stays null.
        ModInspection? inspection = !requiredPresent && exists && GameConnectorClientFactory.IsSupported(_group.GameKey)
            ? _modPackageService.Inspect(DirectoryTextBox.Text, _group.GameKey)
            : null;
        // With a required executable, validity means the executable was found. Otherwise the
        // inspection's verdict decides, and without an inspection, folder existence alone decides.
        bool valid = requiredPresent ? emulatorDetected : inspection?.IsGameDirectoryValid ?? exists;

        bool crashEmulator = _group.GameKey == "crash_bandicoot";
        ValidationIndicator.Fill = valid ? ValidBrush : PendingBrush;
        ValidationTitleText.Text = requiredPresent
            ? emulatorDetected
                ? $"{EmulatorDisplayName(_group.GameKey)} verificado"
                : exists ? $"Falta {required}" : "Carpeta pendiente"
            : valid ? "Carpeta del juego verificada" : exists ? "Carpeta no compatible" : "Carpeta pendiente";
        // The description follows the same branches as the title. When the executable is missing,
        // downloadable games say no folder is needed; other games ask for the folder holding the
        // executable.
        ValidationDescriptionText.Text = requiredPresent
            ? emulatorDetected
                ? crashEmulator ? "Al activar el juego, la aplicación abrirá PCSX-Redux con el servidor web y crash_dlg.lua ya cargados."
                : GameConnectorClientFactory.IsOwnUnityGame(_group.GameKey) ? $"«Abrir {EmulatorDisplayName(_group.GameKey)}» abrirá este ejecutable. Mientras lo pruebas desde Unity no hace falta: basta con darle a Play."
                : "Abre Dolphin tú mismo y carga Mario Smash Football europeo (G4QP01). El conector localiza la partida por sí solo."
                : GameDownloadService.IsDownloadable(_group.GameKey)
                    ? $"No hace falta elegir carpeta: «Abrir {EmulatorDisplayName(_group.GameKey)}» descarga el juego la primera vez que lo abres."
                    : $"Selecciona la carpeta que contiene {required}."
            : inspection?.Message ?? (exists
                ? _group.GameKey switch
                {
                    "mario_kart" => "Selecciona la carpeta que contiene Dolphin.exe. La ROM puede estar en cualquier biblioteca configurada en Dolphin.",
                    "bbr2" => "Selecciona la carpeta que contiene Game_x64.exe.",
                    _ => "Todavía no existe un paquete instalable para este juego."
                }
                : "Selecciona una carpeta existente.");
        // Detection results are written onto the shared group object, and the mod panel is
        // refreshed to match them.
        if (inspection is not null)
        {
            _group.IsModInstalled = inspection.IsInstalled;
            _group.IsModManaged = inspection.IsManagedInstallation;
            _group.InstalledModVersion = inspection.InstalledVersion;
            RefreshModState();
        }
        // Save follows validity, while Open folder needs only an existing folder.
        SaveButton.IsEnabled = valid;
        OpenFolderButton.IsEnabled = exists;
        // Install needs all of these: a valid folder; no installed mod, or a newer package; a
        // known package version; and one of the three game keys that have installable packages.
        InstallModButton.IsEnabled = valid &&
            (!_group.IsModInstalled || HasModUpdate) &&
            _availableModVersion is not null &&
            (_group.GameKey == "pvz_fusion" || _group.GameKey == "mario_kart" || _group.GameKey == "bbr2");
        // Refreshed on every validation, because the almanac search depends on the folder
        // existing.
        RefreshAlmanacState();
    }

    /// <summary>
    /// Sets the visibility, captions and texts of the mod panel from the group's stored state.
    /// Enabling the Install button is left to ValidateDirectory. Emulator-based and own games hide
    /// both buttons and show fixed texts.
    /// </summary>
    private void RefreshModState()
    {
        if (_group.GameKey is "mario_kart" or "bbr2")
        {
            bool bbr2Connector = _group.GameKey == "bbr2";
            string connectorName = bbr2Connector ? "BBR2Connector" : "Mario Kart";
            // && binds tighter than ||. The button shows when nothing is installed, or when a
            // managed install has an update. A portable install that was not created here never
            // shows it.
            InstallModButton.Visibility = !_group.IsModInstalled || _group.IsModManaged && HasModUpdate
                ? Visibility.Visible
                : Visibility.Collapsed;
            InstallModButton.Content = HasModUpdate ? "Actualizar conector" : "Instalar conector";
            UninstallModButton.Visibility = _group.IsModInstalled && _group.IsModManaged
                ? Visibility.Visible
                : Visibility.Collapsed;
            UninstallModButton.Content = "Desinstalar conector";
            ModStatusTitleText.Text = _group.IsModInstalled
                ? _group.IsModManaged ? "Conector instalado" : "Conector portable detectado"
                : "Conector no instalado";
            ModStatusDescriptionText.Text = !_group.IsModInstalled
                ? bbr2Connector
                    ? "Instalar conector copiará únicamente archivos de Drive dentro de SelvaLix\\BBR2Connector, sin modificar Game_x64.exe."
                    : "Instalar conector copiará el portable dentro de SelvaLix\\MarioKartConnector sin modificar la ROM."
                : !_group.IsModManaged
                    ? "Este portable puede utilizarse directamente. Drive no lo desinstalará porque no creó su instalación."
                    : $"Versión instalada: {_group.InstalledModVersion ?? "desconocida"}. Probar o Activar juego puede iniciar {connectorName} automáticamente.";
            return;
        }
        if (_group.GameKey == "mario_strikers")
        {
            InstallModButton.Visibility = Visibility.Collapsed;
            UninstallModButton.Visibility = Visibility.Collapsed;
            ModStatusTitleText.Text = "Conector externo";
            ModStatusDescriptionText.Text = "StrikersConnector se ejecuta por separado y aplica los efectos escribiendo en la memoria emulada de Dolphin. Ni la ROM ni la configuración del emulador se modifican, y no hace falta activar trucos ni códigos. Sólo funciona con la versión europea G4QP01: con cualquier otra el conector se detiene en vez de escribir en direcciones que no le corresponden.";
            return;
        }
        if (_group.GameKey == "camionlive")
        {
            InstallModButton.Visibility = Visibility.Collapsed;
            UninstallModButton.Visibility = Visibility.Collapsed;
            ModStatusTitleText.Text = "Sin conector";
            ModStatusDescriptionText.Text = "CamionLive es un juego propio de SelvaLix: recibe los regalos directamente en 127.0.0.1:5060 mientras está abierto, ya sea compilado o con Play en Unity. No hay nada que instalar.";
            return;
        }
        if (_group.GameKey == "asediolive")
        {
            InstallModButton.Visibility = Visibility.Collapsed;
            UninstallModButton.Visibility = Visibility.Collapsed;
            ModStatusTitleText.Text = "Sin conector";
            ModStatusDescriptionText.Text = "AsedioLive es un juego propio de SelvaLix: recibe los regalos directamente en 127.0.0.1:5070 mientras está abierto, ya sea compilado o con Play en Unity. No hay nada que instalar. Para que el público elija equipo, asigna dos eventos de Chat con texto exacto «A» y «B» a «Unirse al equipo A» y «Unirse al equipo B».";
            return;
        }
        if (_group.GameKey == "crash_bandicoot")
        {
            InstallModButton.Visibility = Visibility.Collapsed;
            UninstallModButton.Visibility = Visibility.Collapsed;
            ModStatusTitleText.Text = "Conector externo";
            ModStatusDescriptionText.Text = "CrashConnector se ejecuta por separado y aplica los efectos a través del guion crash_dlg.lua. Al activar el juego, la aplicación abre PCSX-Redux con el servidor web encendido y el guion ya cargado; no hay que tocar la consola Lua. Ni el juego ni el emulador se modifican. Si el emulador ya estaba abierto, ciérralo antes: sus banderas de arranque sólo se leen al abrirlo.";
            return;
        }
        // Unlike the connector branch, an update shows the button even when the installation is
        // not managed.
        InstallModButton.Visibility = !_group.IsModInstalled || HasModUpdate ? Visibility.Visible : Visibility.Collapsed;
        InstallModButton.Content = HasModUpdate ? "Actualizar mod" : "Instalar mod";
        UninstallModButton.Visibility = _group.IsModInstalled && _group.IsModManaged ? Visibility.Visible : Visibility.Collapsed;
        ModStatusTitleText.Text = _group.IsModInstalled
            ? _group.IsModManaged ? "Mod instalado" : "Conector detectado"
            : "Mod no instalado";
        ModStatusDescriptionText.Text = _group.IsModInstalled
            ? _group.IsModManaged
                ? "Versión instalada: " + (_group.InstalledModVersion ?? "desconocida") + ". La desinstalación retirará únicamente los archivos registrados del mod."
                : "Versión compatible detectada: " + (_group.InstalledModVersion ?? "desconocida") + ". Puede usarse, pero esta interfaz no la desinstalará porque no creó su registro."
            : "Instalar mod realizará en un solo paso la descarga, verificación e instalación cuando el paquete oficial esté configurado.";
    }

    /// <summary>
    /// Compares version strings ignoring case. Installed "1.2.0" against available "1.3.0" gives
    /// true. An unknown (null) installed version against "1.3.0" also gives true, because the two
    /// are not equal.
    /// </summary>
    private bool HasModUpdate =>
        _group.IsModInstalled &&
        !string.IsNullOrWhiteSpace(_availableModVersion) &&
        !string.Equals(_group.InstalledModVersion, _availableModVersion, StringComparison.OrdinalIgnoreCase);

    private void RefreshAlmanacState()
    {
        // The panel appears only for PvZ Fusion when the user may write official assets.
        AlmanacPanel.Visibility = _group.GameKey == "pvz_fusion" && _canManageAlmanac ? Visibility.Visible : Visibility.Collapsed;
        if (_group.GameKey != "pvz_fusion" || !_canManageAlmanac) return;
        AlmanacStatusText.Text = "Pulsa Buscar actualizaciones para comparar las capturas del juego con el catálogo importado.";
        SearchAlmanacButton.IsEnabled = Directory.Exists(DirectoryTextBox.Text);
        // Each refresh hides the Import button again, so an earlier search result is thrown away
        // whenever the folder is revalidated.
        ImportAlmanacButton.IsEnabled = false;
        ImportAlmanacButton.Visibility = Visibility.Collapsed;
    }

    private async void SearchAlmanacButton_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons are disabled first so a second search or a stale import can't start while
        // the inspection runs.
        SearchAlmanacButton.IsEnabled = false;
        ImportAlmanacButton.IsEnabled = false;
        ImportAlmanacButton.Visibility = Visibility.Collapsed;
        AlmanacStatusText.Text = "Buscando miniaturas nuevas o modificadas…";
        try
        {
            // The text is read on the UI thread before Task.Run, because the background work must
            // not touch the TextBox.
            string directory = DirectoryTextBox.Text;
            AlmanacIconInspection inspection = await Task.Run(() => _almanacIconService.Inspect(directory));
            AlmanacStatusText.Text = inspection.Message;
            ImportAlmanacButton.Visibility = inspection.CanImport ? Visibility.Visible : Visibility.Collapsed;
            ImportAlmanacButton.IsEnabled = inspection.CanImport;
        }
        catch (Exception ex)
        {
            AlmanacStatusText.Text = "No se pudo completar la búsqueda: " + ex.Message;
        }
        finally
        {
            // Runs on success and failure alike; re-enabling depends on the folder as it is now.
            SearchAlmanacButton.IsEnabled = Directory.Exists(DirectoryTextBox.Text);
        }
    }

    /// <summary>
    /// Asks for confirmation with text specific to the game, then installs synchronously and
    /// reports the result in a message box.
    /// </summary>
    private void InstallModButton_Click(object sender, RoutedEventArgs e)
    {
        bool marioKart = _group.GameKey == "mario_kart";
        bool bbr2 = _group.GameKey == "bbr2";
        if (MessageBox.Show(this,
                marioKart
                    ? "Se verificará Dolphin.exe y se copiará el conector portable en SelvaLix\\MarioKartConnector dentro de la carpeta de Dolphin.\n\nLa ROM no será modificada y puede estar en otra ubicación. Gecko se configurará cuando el conector se inicie. ¿Continuar?"
                    : bbr2
                        ? "Se verificará Game_x64.exe y se copiará BBR2Connector dentro de SelvaLix\\BBR2Connector.\n\nNo se modificará ningún binario ni dato del juego. ¿Continuar?"
                        : "Se verificará el paquete local y se instalarán PvZFusionConnector.dll y SixLabors.ImageSharp.dll en la carpeta Mods.\n\nSi ya existen, se guardará un respaldo antes de reemplazarlos. ¿Continuar?",
                marioKart
                    ? "Instalar conector"
                    : bbr2
                        ? "Instalar conector"
                        : "Instalar mod",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        InstallModButton.IsEnabled = false;
        // For BBR2, the running connector is stopped before files are copied. If it can't be
        // stopped, the install is abandoned and the button re-enabled.
        if (bbr2 && _bbr2ConnectorProcess is not null &&
            !_bbr2ConnectorProcess.StopInstalledProcess(DirectoryTextBox.Text, out string stopMessage))
        {
            InstallModButton.IsEnabled = true;
            MessageBox.Show(this, stopMessage, "No se pudo cerrar BBR2Connector",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        ModOperationResult result = _modPackageService.Install(DirectoryTextBox.Text, _group.GameKey);
        if (result.Success)
        {
            // On success the folder is also recorded on the group and in SelectedDirectoryPath,
            // even if Save is never pressed.
            _group.DirectoryPath = DirectoryTextBox.Text;
            _group.IsModInstalled = true;
            _group.IsModManaged = true;
            _group.InstalledModVersion = result.InstalledVersion;
            SelectedDirectoryPath = DirectoryTextBox.Text;
            RefreshModState();
        }
        else
        {
            // On failure, revalidation recomputes the Install button state from the folder and the
            // stored mod state.
            ValidateDirectory();
        }
        MessageBox.Show(
            this,
            result.Message,
            result.Success ? "Instalación completada" : "No se pudo instalar",
            MessageBoxButton.OK,
            result.Success ? MessageBoxImage.Information : MessageBoxImage.Error);
        RefreshAlmanacState();
    }

    /// <summary>
    /// Imports synchronously, passing the permission flag. Afterwards the Import button stays
    /// hidden until a new search finds changes.
    /// </summary>
    private void ImportAlmanacButton_Click(object sender, RoutedEventArgs e)
    {
        ImportAlmanacButton.IsEnabled = false;
        AlmanacIconImportResult result = _almanacIconService.Import(DirectoryTextBox.Text, _canManageAlmanac);
        MessageBox.Show(
            this,
            result.Message,
            result.Success ? "Miniaturas importadas" : "No se pudieron importar",
            MessageBoxButton.OK,
            result.Success ? MessageBoxImage.Information : MessageBoxImage.Error);
        // N0 groups thousands according to the current culture, so 1234 might appear as "1,234" or
        // "1.234".
        AlmanacStatusText.Text = result.Success
            ? $"Catálogo actualizado: {result.ImportedCount:N0} miniaturas importadas."
            : result.Message;
        ImportAlmanacButton.Visibility = Visibility.Collapsed;
        ImportAlmanacButton.IsEnabled = false;
        SearchAlmanacButton.IsEnabled = Directory.Exists(DirectoryTextBox.Text);
    }

    private void UninstallModButton_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Se retirarán únicamente los archivos registrados por SelvaLix y se restaurarán los respaldos anteriores cuando existan. ¿Continuar?",
                "Desinstalar mod",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Uninstall runs synchronously. The button stays disabled while it runs, so it can't be
        // clicked twice.
        UninstallModButton.IsEnabled = false;
        ModOperationResult result = _modPackageService.Uninstall(DirectoryTextBox.Text, _group.GameKey);
        if (result.Success)
        {
            _group.IsModInstalled = false;
            _group.IsModManaged = false;
            _group.InstalledModVersion = null;
        }
        // Runs whether or not the uninstall succeeded, so the panel always matches the group's
        // state.
        RefreshModState();
        UninstallModButton.IsEnabled = true;
        // Install can be enabled only after a successful uninstall, and then only if the folder,
        // version and game checks pass. On failure the mod is still considered installed.
        if (result.Success) ValidateDirectory();
        else InstallModButton.IsEnabled = false;
        MessageBox.Show(
            this,
            result.Message,
            result.Success ? "Desinstalación completada" : "No se pudo desinstalar",
            MessageBoxButton.OK,
            result.Success ? MessageBoxImage.Information : MessageBoxImage.Error);
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // A folder that has disappeared since the last check triggers revalidation, which disables
        // this button, and nothing is opened.
        if (!Directory.Exists(DirectoryTextBox.Text))
        {
            ValidateDirectory();
            return;
        }
        // UseShellExecute hands the folder path to the Windows shell, which opens it in the
        // default file browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = DirectoryTextBox.Text,
            UseShellExecute = true
        });
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Validation runs again because the folder may have changed on disk since the last check.
        // SaveButton.IsEnabled then carries its verdict.
        ValidateDirectory();
        if (!SaveButton.IsEnabled) return;
        if (!GameConnectorClientFactory.TryValidateLoopbackUrl(ConnectorUrlTextBox.Text, out Uri? endpoint, out string validationMessage))
        {
            MessageBox.Show(this, validationMessage, "Dirección del conector no válida", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SelectedDirectoryPath = DirectoryTextBox.Text;
        // Only the authority part is kept, dropping any path or query the user typed.
        SelectedConnectorBaseUrl = endpoint!.GetLeftPart(UriPartial.Authority);
        SaveFeedback.Show(this, "Configuración del juego guardada");
        DialogResult = true;
    }

    /// <summary>
    /// Setting DialogResult to false closes the dialog without filling in the Selected properties.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
