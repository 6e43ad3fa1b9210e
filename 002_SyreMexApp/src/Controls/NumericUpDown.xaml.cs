/*
 * An integer spinner whose Value dependency property is coerced into Minimum..Maximum and edited
 * through a text box and two step buttons. Every Value change rewrites the text through
 * UpdateText, and the _updatingText flag stops the TextChanged that this raises from parsing the
 * text again. A change to either limit re-runs the coercion. Typed text sets Value only while it
 * parses and lies in range, and losing focus clamps whatever was typed and rewrites the box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyreMex.App.Controls;

public partial class NumericUpDown : UserControl
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(int), typeof(NumericUpDown),
        new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));
    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
        nameof(Minimum), typeof(int), typeof(NumericUpDown), new PropertyMetadata(0, OnLimitChanged));
    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum), typeof(int), typeof(NumericUpDown), new PropertyMetadata(100, OnLimitChanged));
    public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(
        nameof(Increment), typeof(int), typeof(NumericUpDown), new PropertyMetadata(1));

    private bool _updatingText;

    public NumericUpDown()
    {
        InitializeComponent();
        Loaded += (_, _) => UpdateText();
    }

    public int Value
    {
        get => (int)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public int Minimum
    {
        get => (int)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public int Maximum
    {
        get => (int)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public int Increment
    {
        get => (int)GetValue(IncrementProperty);
        set => SetValue(IncrementProperty, value);
    }

    private static object CoerceValue(DependencyObject element, object baseValue)
    {
        var control = (NumericUpDown)element;
        // Math.Max keeps the upper bound from falling below the lower one, because Math.Clamp
        // throws when max < min. For example, with Minimum 10 and Maximum 5 the range becomes
        // 10..10.
        return Math.Clamp((int)baseValue, control.Minimum, Math.Max(control.Minimum, control.Maximum));
    }

    private static void OnValueChanged(DependencyObject element, DependencyPropertyChangedEventArgs e) => ((NumericUpDown)element).UpdateText();
    private static void OnLimitChanged(DependencyObject element, DependencyPropertyChangedEventArgs e) => element.CoerceValue(ValueProperty);

    /// <summary>
    /// An Increment of zero or less still steps by 1, and the result is capped at Maximum before
    /// coercion runs.
    /// </summary>
    private void IncreaseButton_Click(object sender, RoutedEventArgs e) => Value = Math.Min(Maximum, Value + Math.Max(1, Increment));
    private void DecreaseButton_Click(object sender, RoutedEventArgs e) => Value = Math.Max(Minimum, Value - Math.Max(1, Increment));

    private void ValueTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e) =>
        e.Handled = e.Text.Any(character => !char.IsDigit(character));

    private void ValueTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingText || !int.TryParse(ValueTextBox.Text, out var value)) return;
        // Out-of-range text is left alone until focus is lost. With Minimum 10, typing "1" on the
        // way to "15" does not snap the box to 10.
        if (value < Minimum || value > Maximum) return;
        Value = value;
    }

    private void ValueTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (int.TryParse(ValueTextBox.Text, out var value))
        {
            Value = Math.Clamp(value, Minimum, Math.Max(Minimum, Maximum));
        }
        // The text is always rewritten, so empty or unparsable text, such as a number too large
        // for int, reverts to the current Value.
        UpdateText();
    }

    private void UpdateText()
    {
        // This guards calls that arrive before the named text box exists; the Loaded handler fills
        // the box afterwards.
        if (ValueTextBox == null) return;
        _updatingText = true;
        ValueTextBox.Text = Value.ToString();
        _updatingText = false;
    }
}
