/*
 * A modal editor for one assignment: it works on a clone of the item, lets the user swap the
 * triggering event through EventSelectionWindow and add or remove game commands through
 * EntitySelectionWindow, and writes quantity, delay, interval and the command list into the clone
 * only when Save passes validation. The caller reads Result after the dialog returns true. Mower
 * commands force the quantity to 1 and lock that input, and this rule is rechecked after every
 * change to the command list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SyreMex.App.ViewModels;
using SyreMex.App.Services;

namespace SyreMex.App;

public partial class AssignmentEditorWindow : Window
{
    private readonly string _gameKey;
    private readonly string _gameDisplayName;
    private readonly AssignmentListItem _workingCopy;
    private readonly IReadOnlyList<string> _usedGiftIds;

    private readonly ObservableCollection<AssignmentCommandItem> _commands = [];

    public AssignmentEditorWindow(
        AssignmentListItem assignment,
        string gameKey,
        string gameDisplayName,
        IEnumerable<string>? usedGiftIds = null)
    {
        InitializeComponent();
        _gameKey = gameKey;
        _gameDisplayName = gameDisplayName;
        // Taken once as an array and handed to EventSelectionWindow each time the event is
        // changed; a null argument becomes an empty array.
        _usedGiftIds = usedGiftIds?.ToArray() ?? [];
        _workingCopy = assignment.Clone();
        // The list box edits _commands, not the clone; the clone's Commands are replaced from
        // _commands only on save.
        foreach (var command in _workingCopy.Commands)
        {
            _commands.Add(command);
        }

        CommandsListBox.ItemsSource = _commands;
        QuantityInput.Value = _workingCopy.EventQuantity;
        DelayInput.Value = _workingCopy.DelayMs;
        // A stored interval of 0 is shown as 100, so saving without touching it stores 100.
        IntervalInput.Value = _workingCopy.IntervalMs == 0 ? 100 : _workingCopy.IntervalMs;
        // Must come after the quantity is loaded, otherwise the stored quantity would replace the
        // forced 1 when a mower command is present.
        RefreshMowerActionRules();
        RefreshEvent();
    }

    public AssignmentListItem? Result { get; private set; }

    private void ChangeEventButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new EventSelectionWindow(_usedGiftIds, giftsOnly: false, current: _workingCopy)
        {
            Owner = this
        };
        // Cancelling, or a dialog that produced no assignment, leaves the current event as it was.
        if (!dialog.ShowDialog().GetValueOrDefault() || dialog.CreatedAssignment == null)
        {
            return;
        }

        // Only event identity, display fields and trigger settings are taken over; commands,
        // quantity, delay and interval stay as edited here.
        _workingCopy.EventType = dialog.CreatedAssignment.EventType;
        _workingCopy.EventId = dialog.CreatedAssignment.EventId;
        _workingCopy.EventName = dialog.CreatedAssignment.EventName;
        _workingCopy.EventIcon = dialog.CreatedAssignment.EventIcon;
        _workingCopy.EventImageUrl = dialog.CreatedAssignment.EventImageUrl;
        _workingCopy.EventSummary = dialog.CreatedAssignment.EventSummary;
        CopyEventSettings(dialog.CreatedAssignment, _workingCopy);
        RefreshEvent();
    }

    private void RefreshEvent()
    {
        EventIconText.Text = _workingCopy.EventIcon;
        // A blank URL clears the image, and the next line then shows the text icon instead.
        EventImage.Source = string.IsNullOrWhiteSpace(_workingCopy.EventImageUrl) ? null : new System.Windows.Media.Imaging.BitmapImage(new Uri(_workingCopy.EventImageUrl));
        EventIconText.Visibility = EventImage.Source == null ? Visibility.Visible : Visibility.Collapsed;
        EventNameText.Text = _workingCopy.EventName;
        EventSummaryText.Text = _workingCopy.EventSummary;
    }

    private void AddCommandButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new EntitySelectionWindow(_gameKey, _gameDisplayName, false) { Owner = this };
        if (dialog.ShowDialog().GetValueOrDefault() && dialog.SelectedCommand != null)
        {
            _commands.Add(dialog.SelectedCommand);
            RefreshMowerActionRules();
        }
    }

    private void RemoveCommandButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: AssignmentCommandItem command })
        {
            // Each remove button's Tag carries its row's command; removing the last mower command
            // unlocks the quantity again.
            _commands.Remove(command);
            RefreshMowerActionRules();
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs eventRoute)
    {
        ValidationText.Text = string.Empty;

        // Checked before anything is written, so a failed save leaves the clone unchanged.
        if (_commands.Count == 0)
        {
            ValidationText.Text = "Añade al menos un comando del juego.";
            return;
        }

        _workingCopy.EventQuantity = QuantityInput.Value;
        // Repeat count is reset to 1 on every save, whatever it held before.
        _workingCopy.RepeatCount = 1;
        _workingCopy.DelayMs = DelayInput.Value;
        _workingCopy.IntervalMs = IntervalInput.Value;
        // Cleared and refilled so removals and the order in the editor carry over exactly.
        _workingCopy.Commands.Clear();
        foreach (var command in _commands)
        {
            _workingCopy.Commands.Add(command);
        }

        _workingCopy.RefreshCommands();
        Result = _workingCopy;
        SaveFeedback.Show(this, "Asignación guardada");
        DialogResult = true;
    }

    private void RefreshMowerActionRules()
    {
        // Example: one "pvz_remove_mowers" among several other commands is enough to set quantity
        // to 1 and disable it.
        var isMowerAction = _commands.Any(command => command.Key is "pvz_restore_mowers" or "pvz_remove_mowers");
        if (isMowerAction)
        {
            QuantityInput.Value = 1;
        }

        QuantityInput.IsEnabled = !isMowerAction;
        QuantityInput.ToolTip = isMowerAction
            ? "Las acciones de podadoras se ejecutan una sola vez por evento."
            : "Número de apariciones por comando y repetición.";
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Copies only the trigger conditions (like threshold, follow rule, chat text, cooldown,
    /// audience, users and coin range), leaving event identity and commands on the target alone.
    /// </summary>
    internal static void CopyEventSettings(AssignmentListItem source, AssignmentListItem target)
    {
        target.LikeThreshold = source.LikeThreshold;
        target.FollowOncePerViewer = source.FollowOncePerViewer;
        target.ChatMessage = source.ChatMessage;
        target.CooldownSeconds = source.CooldownSeconds;
        target.AllowedAudience = source.AllowedAudience;
        target.AllowedUsers = source.AllowedUsers;
        target.MinimumCoins = source.MinimumCoins;
        target.MaximumCoins = source.MaximumCoins;
    }
}
