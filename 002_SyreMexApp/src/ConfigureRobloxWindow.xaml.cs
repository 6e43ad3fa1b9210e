/*
 * Builds the settings window for one Roblox group and keeps it live while it is open. The
 * constructor reads the group's game key, fills every input from the bridge's stored settings, and
 * then lets the race, battle or bowling branch hide the Disco-only cards and load that game's own
 * place, capacity and rules. RefreshPairing and RefreshStatus redraw the pairing code and the
 * roster; a two-second timer repeats RefreshStatus until the window closes. The buttons act on the
 * bridge directly (test viewer, pairs, removal, token regeneration), while SaveButton_Click
 * validates the inputs and writes back only the fields of the game being shown.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using SyreMex.App.Services;
using SyreMex.App.ViewModels;

namespace SyreMex.App;

/// <summary>
/// Panel de un grupo de Roblox.
///
/// Reúne en una misma pantalla:
///
/// · El código de emparejamiento.
/// · La capa con la grabación (sólo la Discoteca).
/// · El lugar —número de experiencia, servidor privado, orden de la música— y la prueba
///   de sonido.
/// · Las reglas de la Batalla y de los Bolos.
/// · Quién está dentro, la cola y la capacidad.
/// </summary>
public partial class ConfigureRobloxWindow : Window
{
    /// <summary>
    /// Fill for the connection indicator when the connector health reports Ready; PendingBrush is
    /// used otherwise.
    /// </summary>
    private static readonly Brush ValidBrush = new SolidColorBrush(Color.FromRgb(63, 185, 80));
    private static readonly Brush PendingBrush = new SolidColorBrush(Color.FromRgb(157, 167, 179));

    /// <summary>
    /// Shared service that every handler reads from and writes to: settings, music, roster, pairing
    /// code, token and connector health.
    /// </summary>
    private readonly RobloxBridge _bridge;

    /// <summary>Dirección pública de esta PC; sirve para el código de emparejamiento.</summary>
    private readonly string _publicHost;

    /// <summary>
    /// At most one of these three flags is true, since each compares the same GameKey against a
    /// different string. When all three are false the window is the Disco, and every branch below
    /// treats that as the default case.
    /// </summary>
    private readonly bool _isRace;
    private readonly bool _isBattle;
    private readonly bool _isBowling;
    /// <summary>
    /// The timer is created stopped. The constructor starts it and stops it on Closed, so the
    /// roster is only polled while the window exists.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(2) };

    // group.GameKey decide qué juego se muestra: "roblox_carrera", "roblox_batalla" o
    // "roblox_bolera"; cualquier otro es la Discoteca. Ésta es común a todos.
    public ConfigureRobloxWindow(GroupListItem group, RobloxBridge bridge, string publicHost, string layerUrl)
    {
        // InitializeComponent must run first, because every line below assigns to named controls
        // that it creates.
        InitializeComponent();
        _bridge = bridge;
        _publicHost = publicHost;
        _isRace = group.GameKey == "roblox_carrera";
        _isBattle = group.GameKey == "roblox_batalla";
        _isBowling = group.GameKey == "roblox_bolera";

        LayerUrlTextBox.Text = layerUrl ?? string.Empty;
        CopyLayerButton.IsEnabled = !string.IsNullOrWhiteSpace(layerUrl);
        // The layer status text follows the same test as the copy button, so a blank URL always
        // shows the "not ready yet" message.
        LayerStatusText.Text = CopyLayerButton.IsEnabled
            ? "Con DLG cerrado o sin sesión iniciada, la capa queda transparente."
            : "La dirección pública de esta PC todavía no está lista. Espera unos segundos y vuelve a abrir esta ventana.";

        GroupNameText.Text = group.Name;
        GameNameText.Text = group.GameDisplayName;
        GameIconText.Text = group.Icon;

        // Disco values are loaded first for every game. The Show*Settings branches below then
        // overwrite the place id and capacity with the fields for their own game.
        var settings = bridge.Settings;
        // A missing PlaceId shows as an empty box. InvariantCulture keeps the digits free of
        // culture-specific separators, so they parse back with NumberStyles.None on save.
        PlaceIdTextBox.Text = settings.PlaceId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        PrivateServerLinkTextBox.Text = settings.PrivateServerLink ?? string.Empty;
        CapacityInput.Value = settings.Capacity;
        IdleInput.Value = settings.IdleMinutes;
        PairsSecondsInput.Value = settings.PairsSeconds;
        // Any BackgroundOrder other than exactly "random" (including null) selects the sequential
        // radio. Exactly one of the two is always checked.
        RandomOrderRadio.IsChecked = settings.BackgroundOrder == "random";
        SequentialOrderRadio.IsChecked = !(RandomOrderRadio.IsChecked ?? false);

        var music = bridge.Music;
        MusicHintText.Text =
            $"Suenan las {music.Background.Count} músicas de fondo de la Biblioteca (oficiales y tuyas) " +
            $"y hay {music.Events.Count} músicas de evento para los regalos. Se cambian en Biblioteca → Músicas de Roblox.";

        // Saving is only possible while the bridge is active. This is read once here and is not
        // re-evaluated while the window stays open.
        SaveButton.IsEnabled = bridge.IsActive;

        if (_isRace)
        {
            ShowRaceSettings(settings);
        }
        if (_isBattle)
        {
            ShowBattleSettings(settings);
        }
        if (_isBowling)
        {
            ShowBowlingSettings(settings);
        }

        // Initial fill. After this the timer keeps refreshing the status every two seconds, but
        // the pairing code only changes after a regeneration.
        RefreshPairing();
        RefreshStatus();

        // DispatcherTimer ticks on the UI thread, so RefreshStatus can touch controls directly.
        _refreshTimer.Tick += (_, _) => RefreshStatus();
        _refreshTimer.Start();
        // Stopping on Closed keeps the timer from firing against a window that is gone.
        Closed += (_, _) => _refreshTimer.Stop();
    }

    // Lo que cambia al mirar una Carrera en vez de la Discoteca: sin capa, sin música, sin
    // prueba de sonido ni servidor privado; su propio lugar y su propia capacidad.
    private void ShowRaceSettings(RobloxBridgeSettings settings)
    {
        LayerCard.Visibility = Visibility.Collapsed;
        MusicCard.Visibility = Visibility.Collapsed;
        PairsCard.Visibility = Visibility.Collapsed;
        PrivateServerPanel.Visibility = Visibility.Collapsed;
        PairingHintText.Text = "Copia el código y pégalo en el panel del anfitrión de la carrera, dentro de Roblox (tecla P). Es el mismo código que el de la Discoteca.";
        PlaceIdHintText.Text = "Número del lugar (placeId). Ya viene puesto el de la Carrera DLG; vacío, vuelve a ese. Lo usa el botón «Abrir Roblox». La cuenta atrás de la parrilla se ajusta en el panel del anfitrión, dentro de Roblox.";
        // Replaces the Disco PlaceId loaded in the constructor. SaveButton_Click writes this box
        // back to RacePlaceId.
        PlaceIdTextBox.Text = settings.RacePlaceId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        ChatHintText.Text = "Los espectadores escriben @ y su usuario de Roblox en el chat (por ejemplo «@Pepito») para correr con su foto; con un evento asignado a «Entrar» (un regalo, un Me gusta…), corren con su nombre de TikTok.";
        CapacityLabel.Text = "Coches por carrera (máximo 40, sin cola)";
        // The maximum is set before the stored race capacity is assigned.
        CapacityInput.Maximum = 40;
        CapacityInput.Value = settings.RaceCapacity;
        TestUserLabel.Text = "Probar un piloto sin LIVE";
    }

    // La ⚔️ Batalla: lo que cambia respecto a la 🎧 Discoteca. Sin capa, sin música, sin prueba
    // de sonido ni servidor privado, y con una sección de reglas para la vida y el daño de cada arma.
    private void ShowBattleSettings(RobloxBridgeSettings settings)
    {
        LayerCard.Visibility = Visibility.Collapsed;
        MusicCard.Visibility = Visibility.Collapsed;
        PairsCard.Visibility = Visibility.Collapsed;
        PrivateServerPanel.Visibility = Visibility.Collapsed;
        PairingHintText.Text = "Copia el código y pégalo en el panel del anfitrión de la batalla, dentro de Roblox (tecla P). Es el mismo código que el de la Discoteca y la Carrera.";
        PlaceIdHintText.Text = "Número del lugar (placeId). Ya viene puesto el de la Batalla DLG; vacío, vuelve a ese. Lo usa el botón «Abrir Roblox». Los segundos de espera se ajustan en el panel del anfitrión, dentro de Roblox.";
        // Replaces the Disco PlaceId loaded in the constructor. Saving writes this box back to
        // BattlePlaceId.
        PlaceIdTextBox.Text = settings.BattlePlaceId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        ChatHintText.Text = "Los espectadores escriben @ y su usuario de Roblox en el chat (por ejemplo «@Pepito») para pelear con su avatar; con un evento asignado a «Unirse» (un regalo, un Me gusta…), pelean con su nombre de TikTok.";
        CapacityLabel.Text = $"Luchadores por batalla (máximo {40}, sin cola)";
        CapacityInput.Maximum = 40;
        CapacityInput.Value = settings.BattleCapacity;
        TestUserLabel.Text = "Probar un luchador sin LIVE";

        // With no stored battle rules, the inputs start from RobloxBattleRules.Default. Saving
        // then stores those values explicitly.
        var rules = settings.BattleRules ?? RobloxBattleRules.Default;
        BattleRulesCard.Visibility = Visibility.Visible;
        SwordLifeInput.Value = rules.SwordLife;
        SwordDamageInput.Value = rules.SwordDamage;
        DoubleLifeInput.Value = rules.DoubleLife;
        DoubleDamageInput.Value = rules.DoubleDamage;
        SpearLifeInput.Value = rules.SpearLife;
        SpearDamageInput.Value = rules.SpearDamage;
        HammerLifeInput.Value = rules.HammerLife;
        HammerDamageInput.Value = rules.HammerDamage;
        StartHealthInput.Value = rules.StartHealth;
        KiLifeInput.Value = rules.KiLife;
        KillLifeInput.Value = rules.KillLife;
        FistDamageInput.Value = rules.FistDamage;
        GiantSecondsInput.Value = rules.GiantSeconds;
        GiantDamageInput.Value = rules.GiantDamage;
        GiantLifeInput.Value = rules.GiantLife;
    }

    // Los 🎳 Bolos: sin capa, sin música, sin prueba de sonido ni servidor privado, y sin aforo;
    // tienen su propia sección de reglas.
    private void ShowBowlingSettings(RobloxBridgeSettings settings)
    {
        LayerCard.Visibility = Visibility.Collapsed;
        MusicCard.Visibility = Visibility.Collapsed;
        PairsCard.Visibility = Visibility.Collapsed;
        PrivateServerPanel.Visibility = Visibility.Collapsed;
        PairingHintText.Text = "Copia el código y pégalo en el panel del anfitrión de la bolera, dentro de Roblox (tecla P). Es el mismo código que el de la Discoteca, la Carrera y la Batalla.";
        PlaceIdHintText.Text = "Número del lugar (placeId). Ya viene puesto el de la Bolera DLG; vacío, vuelve a ese. Lo usa el botón «Abrir Roblox». La velocidad, los segundos de inicio y ocultar las vidas se ajustan en el panel del anfitrión, dentro de Roblox.";
        PlaceIdTextBox.Text = settings.BowlingPlaceId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        ChatHintText.Text = "Los espectadores escriben @ y su usuario de Roblox en el chat (por ejemplo «@Pepito») para ser un zombi con su avatar; con un evento asignado a «Entrar como zombi» o a un nivel de zombi (un regalo, un Me gusta…), con un zombi genérico y su nombre de TikTok. Los bolos no meten a nadie.";
        // Bowling has no capacity, so both the label and the input are hidden. SaveButton_Click's
        // bowling branch does not write any capacity field.
        CapacityLabel.Visibility = Visibility.Collapsed;
        CapacityInput.Visibility = Visibility.Collapsed;
        TestUserLabel.Text = "Probar un zombi sin LIVE";

        // With no stored bowling rules, the inputs start from RobloxBowlingRules.Default.
        var rules = settings.BowlingRules ?? RobloxBowlingRules.Default;
        BowlingRulesCard.Visibility = Visibility.Visible;
        BeltMinInput.Value = rules.BeltMinSeconds;
        BeltMaxInput.Value = rules.BeltMaxSeconds;
        WinGoalInput.Value = rules.WinGoal;
        RoundSecondsInput.Value = rules.RoundSeconds;
    }

    /// <summary>
    /// Rebuilds the battle rules from the fifteen inputs in the constructor's positional order. If
    /// the parameter order of RobloxBattleRules changes, this list has to change with it.
    /// </summary>
    private RobloxBattleRules BattleRulesFromInputs() => new(
        SwordLifeInput.Value, SwordDamageInput.Value,
        DoubleLifeInput.Value, DoubleDamageInput.Value,
        SpearLifeInput.Value, SpearDamageInput.Value,
        HammerLifeInput.Value, HammerDamageInput.Value,
        StartHealthInput.Value, KiLifeInput.Value, KillLifeInput.Value,
        FistDamageInput.Value, GiantSecondsInput.Value,
        GiantDamageInput.Value, GiantLifeInput.Value);

    /// <summary>
    /// Resets the copy button and the code box before any early return. Every failure path
    /// therefore leaves an empty code, and CopyPairingButton_Click's empty-text check stops
    /// copying.
    /// </summary>
    private void RefreshPairing()
    {
        CopyPairingButton.IsEnabled = false;
        // Regeneration is allowed whenever the bridge is active, even if the public host is not
        // known yet.
        RegeneratePairingButton.IsEnabled = _bridge.IsActive;
        PairingCodeTextBox.Text = string.Empty;

        if (!_bridge.IsActive)
        {
            PairingStatusText.Text = "Inicia sesión en SelvaLix para emparejar Roblox.";
            return;
        }
        if (string.IsNullOrWhiteSpace(_publicHost))
        {
            PairingStatusText.Text = "La dirección pública de esta PC todavía no está lista. Espera unos segundos y vuelve a abrir esta ventana.";
            return;
        }

        // The code is derived from the public host, so it can only be shown once that address
        // exists.
        PairingCodeTextBox.Text = _bridge.PairingCode(_publicHost);
        CopyPairingButton.IsEnabled = true;
        PairingStatusText.Text = "No lo compartas: con este código, cualquier servidor de Roblox recibiría los avatares y regalos de tu LIVE. Si se filtra, pulsa «Regenerar».";
    }

    /// <summary>
    /// Runs on open, on every timer tick, after a test viewer and after a removal, so the lists
    /// reflect the bridge's current roster.
    /// </summary>
    private void RefreshStatus()
    {
        var health = _bridge.GetConnectorHealth();
        ConnectionIndicator.Fill = health.Ready ? ValidBrush : PendingBrush;
        ConnectionStatusText.Text = health.Message;

        var inside = _bridge.Roster.Inside();
        var waiting = _bridge.Roster.Waiting();

        // Bowling shows no capacity ("Zombis (3)"), because it hides the capacity input. The other
        // games show "n de capacidad", where the capacity comes from the roster and not from the
        // input box.
        InsideHeaderText.Text = _isRace
            ? $"Pilotos ({inside.Count} de {_bridge.Roster.Capacity})"
            : _isBattle
                ? $"Luchadores ({inside.Count} de {_bridge.Roster.Capacity})"
                : _isBowling
                    ? $"Zombis ({inside.Count})"
                    : $"En la pista ({inside.Count} de {_bridge.Roster.Capacity})";
        WaitingHeaderText.Text = $"En cola ({waiting.Count})";

        // New arrays are built on each call, so ItemsSource is replaced with a fresh snapshot
        // instead of a live query over the roster.
        InsideList.ItemsSource = inside.Select(member => new RobloxMemberRow(member.Viewer, member.Name, Describe(member.Viewer))).ToArray();
        // Queue positions are 1-based: the first waiting member shows "Puesto 1", the second
        // "Puesto 2".
        WaitingList.ItemsSource = waiting.Select((member, index) => new RobloxMemberRow(
            member.Viewer,
            member.Name,
            $"Puesto {index + 1} · {Describe(member.Viewer)}")).ToArray();
    }

    private static string Describe(string viewer) =>
        viewer.StartsWith("prueba-dlg-", StringComparison.Ordinal) ? "Prueba desde DLG" : "@" + viewer;

    private void CopyPairingButton_Click(object sender, RoutedEventArgs e)
    {
        // An empty box means RefreshPairing found no code, so there is nothing to copy.
        if (PairingCodeTextBox.Text.Length == 0)
        {
            return;
        }
        Clipboard.SetText(PairingCodeTextBox.Text);
        // The confirmation names the host panel of the game being shown. The Disco points to its
        // pairing panel instead.
        PairingStatusText.Text = _isRace || _isBattle || _isBowling
            ? "Código copiado. Pégalo en el panel del anfitrión de " + (_isRace ? "la carrera" : _isBattle ? "la batalla" : "la bolera") + ", dentro de Roblox."
            : "Código copiado. Pégalo en el panel de emparejamiento de la discoteca, dentro de Roblox.";
    }

    private void CopyLayerButton_Click(object sender, RoutedEventArgs e)
    {
        // A blank layer URL leaves the box empty, so the guard skips copying. The button is also
        // disabled in that case.
        if (LayerUrlTextBox.Text.Length == 0)
        {
            return;
        }
        Clipboard.SetText(LayerUrlTextBox.Text);
        LayerStatusText.Text = "Enlace copiado. En LIVE Studio: Añadir fuente → Enlace → pégalo.";
    }

    private void RegeneratePairingButton_Click(object sender, RoutedEventArgs e)
    {
        // Regeneration invalidates the current code, so it only goes ahead on an explicit Yes.
        // Closing the dialog or answering No returns without changes.
        if (MessageBox.Show(
                this,
                "El código actual dejará de valer y el servidor de Roblox se desconectará hasta que pegues el nuevo. ¿Continuar?",
                "Regenerar código",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // RefreshPairing runs only if regeneration succeeded, so the new code is shown. On
            // InvalidOperationException the old code stays on screen and the message is shown
            // instead.
            _bridge.RegenerateToken();
            RefreshPairing();
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(this, ex.Message, "No se pudo regenerar", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // Pulsar Intro en el casillero equivale a darle a «Probar».
    private void TestUserTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }
        // Marking the key handled keeps Enter from also being processed elsewhere. The
        // KeyEventArgs is then passed on as the RoutedEventArgs the click handler expects.
        e.Handled = true;
        TestUserButton_Click(sender, e);
    }

    // Registra un espectador de prueba con ese usuario de Roblox y explica el resultado.
    private async void TestUserButton_Click(object sender, RoutedEventArgs e)
    {
        // Leading and trailing spaces and any leading '@' are removed, so "  @Pepito " becomes
        // "Pepito". A result of only '@' or spaces is empty and does nothing.
        var requested = TestUserTextBox.Text.Trim().TrimStart('@');
        if (requested.Length == 0)
        {
            return;
        }

        // The button stays disabled during the lookup, which stops overlapping requests. The
        // finally block always re-enables it.
        TestUserButton.IsEnabled = false;
        TestResultText.Text = $"Buscando «{requested}» en Roblox…";

        try
        {
            // No cancellation token is passed, so the request runs until the bridge returns or
            // throws.
            var outcome = await _bridge.RegisterTestViewerAsync(requested, CancellationToken.None);
            // Connector health is read after registration to choose between "enters now" and "will
            // appear when the server connects".
            var connected = _bridge.GetConnectorHealth().Ready;
            var place = _isRace ? "la carrera" : _isBattle ? "la batalla" : _isBowling ? "la bolera" : "la discoteca";
            // Each roster outcome maps to a message. Any status not listed (the default arm) is
            // reported as needing a SelvaLix login.
            TestResultText.Text = outcome.Status switch
            {
                RobloxChatStatus.Entered => connected
                    ? $"{outcome.Username} entra a {place}."
                    : $"{outcome.Username} queda dentro de {place}. Aparecerá cuando el servidor de Roblox se conecte.",
                RobloxChatStatus.AlreadyInside => $"{outcome.Username} ya está dentro.",
                RobloxChatStatus.Waiting => $"Lleno: {outcome.Username} queda en la cola, puesto {outcome.Position}.",
                RobloxChatStatus.Full => $"{(_isBattle ? "La batalla" : "La carrera")} está completa: {outcome.Username} no entra.",
                RobloxChatStatus.KnockedOut => $"{outcome.Username} ya cayó en esta batalla: entra en la siguiente.",
                RobloxChatStatus.Registered => $"{outcome.Username} queda registrado: sus zombis saldrán con su avatar de Roblox con cada evento.",
                RobloxChatStatus.NotFound => $"Roblox no tiene ningún usuario «{requested}».",
                RobloxChatStatus.InvalidName => $"«{requested}» no es un nombre de usuario válido de Roblox.",
                RobloxChatStatus.Taken => $"El usuario «{outcome.Username}» ya lo tiene un espectador. Quítalo de la lista para liberarlo.",
                RobloxChatStatus.Unavailable => "Roblox no respondió. Prueba de nuevo en unos segundos.",
                _ => "Inicia sesión en SelvaLix para probar avatares."
            };
        }
        catch (Exception ex)
        {
            // Any exception from the lookup becomes a message in the window instead of escaping
            // this async void handler.
            TestResultText.Text = $"No se pudo probar el avatar: {ex.Message}";
        }
        finally
        {
            TestUserButton.IsEnabled = true;
            // The roster is refreshed even on failure, so whatever the bridge changed becomes
            // visible.
            RefreshStatus();
        }
    }

    private void PairsButton_Click(object sender, RoutedEventArgs e)
    {
        // Uses the seconds currently in the input, even if they have not been saved yet. The
        // bridge's result message is shown as returned.
        var result = _bridge.StartPairs(PairsSecondsInput.Value);
        PairsResultText.Text = result.Message;
    }

    private void RemoveViewerButton_Click(object sender, RoutedEventArgs e)
    {
        // The viewer id comes from the clicked button's Tag. A sender that is not a Button with a
        // string Tag is ignored.
        if (sender is System.Windows.Controls.Button { Tag: string viewer })
        {
            _bridge.RemoveViewer(viewer);
            RefreshStatus();
        }
    }

    /// <summary>
    /// Validates everything before writing anything, so an invalid place id or link returns without
    /// changing settings.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // An empty box stores null. The place hints tell the user that empty returns to the game's
        // default place.
        long? placeId = null;
        var raw = PlaceIdTextBox.Text.Trim();
        if (raw.Length > 0)
        {
            // NumberStyles.None accepts digits only: "123456789" passes, while "-5", "+5" and
            // "1,000" are rejected, and so is "0" by the <= 0 test. Values that overflow long also
            // fail TryParse.
            if (!long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0)
            {
                MessageBox.Show(this, "El número de la experiencia sólo lleva cifras, por ejemplo 123456789.", "Número de experiencia no válido", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            placeId = parsed;
        }

        // El servidor privado sólo cuenta en la Discoteca: tiene que ser un enlace válido y
        // de la misma experiencia que el lugar elegido.
        string? privateServerLink = null;
        var rawPrivate = PrivateServerLinkTextBox.Text.Trim();
        if (rawPrivate.Length > 0 && !_isRace && !_isBattle && !_isBowling)
        {
            if (!RobloxPrivateServerLink.TryParse(rawPrivate, out var parsedLink, out var linkError))
            {
                MessageBox.Show(this, linkError, "Enlace de servidor privado no válido", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // When the place box is empty, the link is compared against this fixed value instead.
            // Example: a blank box and a link carrying place 42 are rejected because 42 differs
            // from it.
            var linkPlaceId = placeId ?? 107903082674670L;
            // A link without a place id of its own skips the comparison.
            if (parsedLink.PlaceId is { } linkedPlace && linkedPlace != linkPlaceId)
            {
                MessageBox.Show(this, $"Ese servidor privado es de otra experiencia ({linkedPlace}), no de la {linkPlaceId}.", "Enlace de servidor privado no válido", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Se guarda tal y como se pegó.
            privateServerLink = rawPrivate;
        }

        try
        {
            // Each game writes only its own fields through a record copy, so the other games'
            // stored settings stay as they were. Each branch returns with its own feedback before
            // the Disco path.
            if (_isRace)
            {
                _bridge.UpdateSettings(_bridge.Settings with
                {
                    RacePlaceId = placeId,
                    RaceCapacity = CapacityInput.Value,
                    IdleMinutes = IdleInput.Value
                });
                SaveFeedback.Show(this, "Configuración de la Carrera guardada");
                // Setting DialogResult closes a window opened with ShowDialog and reports success
                // to the caller.
                DialogResult = true;
                return;
            }
            if (_isBattle)
            {
                _bridge.UpdateSettings(_bridge.Settings with
                {
                    BattlePlaceId = placeId,
                    BattleCapacity = CapacityInput.Value,
                    IdleMinutes = IdleInput.Value,
                    BattleRules = BattleRulesFromInputs()
                });
                SaveFeedback.Show(this, "Configuración de la Batalla guardada");
                DialogResult = true;
                return;
            }
            if (_isBowling)
            {
                _bridge.UpdateSettings(_bridge.Settings with
                {
                    BowlingPlaceId = placeId,
                    IdleMinutes = IdleInput.Value,
                    BowlingRules = new RobloxBowlingRules(
                        BeltMinInput.Value, BeltMaxInput.Value, WinGoalInput.Value, RoundSecondsInput.Value)
                });
                SaveFeedback.Show(this, "Configuración de la Bolera guardada");
                DialogResult = true;
                return;
            }
            // Disco path: it is the only one that stores PrivateServerLink, Capacity, PairsSeconds
            // and BackgroundOrder. A blank link box stores null.
            _bridge.UpdateSettings(_bridge.Settings with
            {
                PlaceId = placeId,
                PrivateServerLink = privateServerLink,
                Capacity = CapacityInput.Value,
                IdleMinutes = IdleInput.Value,
                PairsSeconds = PairsSecondsInput.Value,
                BackgroundOrder = RandomOrderRadio.IsChecked == true ? "random" : "sequential"
            });
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException from UpdateSettings is caught. The window then stays
            // open so the user can correct the input.
            MessageBox.Show(this, ex.Message, "No se pudo guardar", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SaveFeedback.Show(this, "Configuración de Roblox guardada");
        DialogResult = true;
    }

    /// <summary>
    /// Closes the dialog reporting false, leaving the stored settings unchanged.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
