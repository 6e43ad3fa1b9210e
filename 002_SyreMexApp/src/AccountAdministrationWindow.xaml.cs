/*
 * Code-behind for a WPF window that lets an administrator list accounts, look one up by code,
 * record a manual monthly payment and change an account's state through AccountAccessClient. Every
 * server call runs inside RunAsync, which drops calls made while another is running, disables the
 * search, list, refresh and grant controls, and turns any exception into a red status message.
 * Selecting or finding an account passes through ShowAccount, which stores the snapshot in
 * _selected; the payment and action handlers read the account code from there. After a successful
 * change the window reloads that account's history and then the full list.
 */
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SyreMex.App.Services;

namespace SyreMex.App;

public partial class AccountAdministrationWindow : Window
{
    /// <summary>
    /// Price of one monthly full-access period in USD, used to prefill the PEN amount and in the
    /// confirmation text.
    /// </summary>
    private const decimal FullMonthlyUsd = 5m;

    private readonly AccountAccessClient _accounts;
    /// <summary>
    /// Account currently shown; null until one is selected or found, and the payment and action
    /// handlers return early while it is null.
    /// </summary>
    private AccountAccessSnapshot? _selected;
    /// <summary>
    /// Kept apart from the snapshot because a search result carries no email; ShowAccount replaces
    /// it only when the account changes or a non-blank email arrives.
    /// </summary>
    private string? _selectedEmail;
    /// <summary>
    /// Re-entry guard written only by SetBusy; RunAsync returns at once while it is true.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// List row that maps a server snapshot to Spanish display strings.
    /// </summary>
    private sealed record AccountListDisplay(AccountAdministrationListEntry Source)
    {
        public string AccountCode => Source.Access.AccountCode;
        public string Email => string.IsNullOrWhiteSpace(Source.Email)
            ? "Pendiente de sincronizar"
            : Source.Email;
        public string Plan => Source.Access.IsAdministrator
            ? "Administrador"
            : Source.Access.HasFullAccess ? "Total" : "Limitado";
        /// <summary>
        /// Any status other than "active" is shown as suspended.
        /// </summary>
        public string Status => Source.Access.Status == "active" ? "Activo" : "Suspendido";
        public string Expiration => Source.Access.IsAdministrator
            ? "Sin vencimiento"
            : Source.Access.FullAccessUntil?.LocalDateTime.ToString("g") ?? "—";
        /// <summary>
        /// An unbound device with a ReleaseAfter time is still in its release waiting period; a
        /// bound device without a name gets a generic label.
        /// </summary>
        public string Device => Source.Access.Device.Bound
            ? Source.Access.Device.Name ?? "Vinculada"
            : Source.Access.Device.ReleaseAfter is null
                ? "Sin vincular"
                : "Liberación pendiente";
    }

    /// <summary>
    /// Shared row shape for audit entries and payments, so both can be sorted together by When.
    /// </summary>
    private sealed record AccountHistoryDisplay(DateTime When, string Description, string Detail)
    {
        public string Title => $"{When:g} · {Description}";
    }

    public AccountAdministrationWindow(AccountAccessClient accounts)
    {
        InitializeComponent();
        _accounts = accounts;
        StateText.Text = "Cargando las cuentas registradas…";
        // The first load runs through RunAsync, so a failure ends up in the status text instead of
        // escaping the event handler.
        Loaded += async (_, _) => await RunAsync(RefreshAccountsAsync);
    }

    private async Task RefreshAccountsAsync()
    {
        var list = await _accounts.ListAccountsAsync();
        AccountsListBox.ItemsSource = list.Accounts.Select(item => new AccountListDisplay(item)).ToArray();
        SetState($"{list.Accounts.Count} cuenta(s) registrada(s). Selecciona una para administrarla.", false);
    }

    private async void RefreshAccountsButton_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(RefreshAccountsAsync);

    private async void AccountsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The selection can become null, for example when the list is reloaded; the pattern check
        // ignores that case.
        if (AccountsListBox.SelectedItem is not AccountListDisplay selected)
        {
            return;
        }

        await RunAsync(async () =>
        {
            ShowAccount(selected.Source.Access, selected.Source.Email);
            await RefreshHistoryAsync();
        });
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            var access = await _accounts.FindAccountAsync(AccountCodeTextBox.Text);
            // The email is looked up among the loaded rows by account code; it is null if the list
            // is empty or lacks the account, and ShowAccount then keeps any email already known
            // for that same account.
            var email = (AccountsListBox.ItemsSource as IEnumerable<AccountListDisplay>)?
                .FirstOrDefault(item => item.AccountCode == access.AccountCode)?.Source.Email;
            ShowAccount(access, email);
            await RefreshHistoryAsync();
        });
    }

    private async void GrantFullButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(PaymentReferenceTextBox.Text))
        {
            SetState("Escribe la referencia que permite identificar el pago.", true);
            return;
        }

        // Both the rate and the PEN amount must parse and be positive; the message names only the
        // rate because the amount is normally derived from it.
        if (!TryDecimal(ExchangeRateTextBox.Text, out var exchangeRate) ||
            exchangeRate <= 0 ||
            !TryDecimal(AmountPenTextBox.Text, out var amountPen) ||
            amountPen <= 0)
        {
            SetState("Escribe un tipo de cambio válido.", true);
            return;
        }

        var confirmation = MessageBox.Show(
            this,
            $"Se registrará USD {FullMonthlyUsd:0} (S/ {amountPen:N2}) y se habilitará una mensualidad para {_selected.AccountCode}.\n\n¿Continuar?",
            "Confirmar pago manual",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // The PEN amount is sent as integer cents using Math.Round's default midpoint-to-even
            // rule, so 18.75 becomes 1875 and 18.745 becomes 1874.
            var updated = await _accounts.GrantFullAsync(
                _selected.AccountCode,
                PaymentReferenceTextBox.Text.Trim(),
                (int)Math.Round(amountPen * 100m),
                (double)exchangeRate,
                DateTimeOffset.UtcNow,
                CleanNote());
            // No email is passed; because the account code is unchanged, ShowAccount keeps the
            // email already shown.
            ShowAccount(updated);
            await RefreshHistoryAsync();
            await RefreshAccountsAsync();
            PaymentReferenceTextBox.Clear();
            SetState("Pago registrado y acceso total actualizado.", false);
        });
    }

    private async void AccountActionButton_Click(object sender, RoutedEventArgs e)
    {
        // The action code comes from the clicked button's Tag and is sent to the server unchanged.
        if (_selected is null || sender is not Button { Tag: string action })
        {
            return;
        }

        // Any tag other than the three listed ones is described as the device unbind; the
        // description only changes the confirmation text.
        var description = action switch
        {
            "set-limited" => "pasar la cuenta a acceso limitado",
            "suspend" => "suspender la cuenta",
            "reactivate" => "reactivar la cuenta",
            _ => "desvincular la PC e iniciar la espera de seguridad de 48 horas",
        };
        var confirmation = MessageBox.Show(
            this,
            $"Se va a {description}.\n\n¿Continuar?",
            "Confirmar acción",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        await RunAsync(async () =>
        {
            var updated = await _accounts.SetAccountStateAsync(_selected.AccountCode, action, CleanNote());
            ShowAccount(updated);
            await RefreshHistoryAsync();
            await RefreshAccountsAsync();
            SetState("Acción aplicada correctamente.", false);
        });
    }

    private void ExchangeRateTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Rate 3.75 gives 5 × 3.75 = 18.75, formatted with the current culture's separator; an
        // unparsable or non-positive rate clears the amount, which then makes the payment handler
        // refuse to continue.
        AmountPenTextBox.Text = TryDecimal(ExchangeRateTextBox.Text, out var exchangeRate) && exchangeRate > 0
            ? (FullMonthlyUsd * exchangeRate).ToString("0.00", CultureInfo.CurrentCulture)
            : string.Empty;
    }

    private void ShowAccount(AccountAccessSnapshot access, string? email = null)
    {
        // Conserva el correo del elemento seleccionado; una búsqueda manual no lo tiene disponible.
        if (_selected?.AccountCode != access.AccountCode)
        {
            _selectedEmail = email;
        }
        else if (!string.IsNullOrWhiteSpace(email))
        {
            _selectedEmail = email;
        }

        _selected = access;
        AccountPanel.Visibility = Visibility.Visible;
        AccountCodeTextBox.Text = access.AccountCode;
        AccountTitleText.Text = string.IsNullOrWhiteSpace(_selectedEmail)
            ? access.AccountCode
            : $"{_selectedEmail} · {access.AccountCode}";
        var kind = access.IsAdministrator ? "Administrador" : access.HasFullAccess ? "Acceso total" : "Acceso limitado";
        // A null GraceUntil leaves the text after "gracia hasta" empty.
        var expiry = access.FullAccessUntil is { } until
            ? $"Vence: {until.LocalDateTime:g} · gracia hasta {access.GraceUntil?.LocalDateTime:g}"
            : "Sin vencimiento de acceso total registrado";
        AccountSummaryText.Text = $"{kind} · Estado: {access.Status} · {expiry}";
        DeviceSummaryText.Text = access.Device.Bound
            ? $"PC vinculada: {access.Device.Name} desde {access.Device.BoundAt?.LocalDateTime:g}"
            : access.Device.ReleaseAfter is not null
                ? $"PC liberada; podrá vincular otra después de {access.Device.ReleaseAfter.Value.LocalDateTime:g}"
                : "No hay una PC vinculada.";
    }

    private async void RefreshHistoryButton_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(RefreshHistoryAsync);

    private async Task RefreshHistoryAsync()
    {
        // With no account selected the history list is left as it is, so callers must run
        // ShowAccount first.
        if (_selected is null)
        {
            return;
        }

        AccountAdministrationHistory history;
        try
        {
            history = await _accounts.GetHistoryAsync(_selected.AccountCode);
        }
        catch (DriveAccountException exception) when (exception.Code is "route_not_found" or "http_404")
        {
            // If the server lacks the history route, a single placeholder row replaces the list
            // instead of an error; any other failure propagates to RunAsync.
            HistoryListBox.ItemsSource = new[]
            {
                new AccountHistoryDisplay(
                    DateTime.Now,
                    "Historial pendiente de actualizar",
                    "La administración principal funciona; falta desplegar la API 0.3.0 para consultar el historial.")
            };
            return;
        }

        // Audit entries and payments are merged into one list, newest first; payment amounts
        // arrive in cents, so 1875 is shown as S/ 18.75.
        var items = history.Audit.Select(item => new AccountHistoryDisplay(
            item.CreatedAt.LocalDateTime,
            AuditTitle(item.Action),
            AuditDetail(item)))
            .Concat(history.Payments.Select(item =>
            {
                var local = item.CreatedAt.LocalDateTime;
                return new AccountHistoryDisplay(
                    local,
                    $"Pago {item.PaymentReference} · S/ {item.AmountPenCents / 100m:N2}",
                    $"USD {item.AmountUsdCents / 100m:N2} · cambio {item.ExchangeRatePenPerUsd:N4} · acceso hasta {item.AccessUntil.LocalDateTime:g}");
            }))
            .OrderByDescending(item => item.When)
            .ToArray();
        HistoryListBox.ItemsSource = items;
    }

    /// <summary>
    /// Codes not listed are shown with underscores replaced by spaces.
    /// </summary>
    private static string AuditTitle(string action) => action switch
    {
        "grant_full" => "Acceso total activado o renovado",
        "set_limited" => "Cuenta cambiada a acceso limitado",
        "suspend" => "Cuenta suspendida",
        "reactivate" => "Cuenta reactivada",
        "force_unbind" => "PC liberada por el administrador",
        _ => action.Replace('_', ' '),
    };

    private static string AuditDetail(AccountAuditEntry item)
    {
        // Missing values show as a dash, for example "—/active → full/active".
        var detail = $"{item.PreviousPlan ?? "—"}/{item.PreviousStatus ?? "—"} → {item.NewPlan ?? "—"}/{item.NewStatus ?? "—"}";
        return string.IsNullOrWhiteSpace(item.Note) ? detail : $"{detail} · {item.Note}";
    }

    /// <summary>
    /// An operation requested while another is running is dropped, not queued.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    {
        if (_busy)
        {
            return;
        }

        SetBusy(true);
        try
        {
            await operation();
        }
        catch (Exception exception)
        {
            SetState(exception.Message, true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        SearchButton.IsEnabled =
            RefreshAccountsButton.IsEnabled =
                AccountsListBox.IsEnabled =
                    GrantFullButton.IsEnabled =
                        RefreshHistoryButton.IsEnabled = !busy;
        // When busy ends the text is left as it is, so a message set during the operation stays
        // visible.
        StateText.Text = busy ? "Procesando…" : StateText.Text;
    }

    private void SetState(string text, bool error)
    {
        StateText.Text = text;
        // Errors use a fixed red brush; other messages use the MutedTextBrush resource, which
        // FindResource must be able to locate.
        StateText.Foreground = error
            ? new SolidColorBrush(Color.FromRgb(0xEF, 0x53, 0x50))
            : (Brush)FindResource("MutedTextBrush");
    }

    private string? CleanNote()
        => string.IsNullOrWhiteSpace(NoteTextBox.Text) ? null : NoteTextBox.Text.Trim();

    /// <summary>
    /// The invariant culture is tried only when parsing with the current culture fails; text the
    /// current culture accepts is never parsed again.
    /// </summary>
    private static bool TryDecimal(string text, out decimal value) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value) ||
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
}
