/*
 * Gives a PasswordBox a bindable Password attached property. Setting Attach to true hooks the
 * box's PasswordChanged event, which copies the box's text into Password. A change that arrives
 * from a binding goes the other way and writes into the box. The private Updating flag is true
 * only while the box is pushing its own value, so that echo isn't written back into the box.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelveRo.App.Controls;

/// <summary>A two-way binding for <see cref="PasswordBox.Password"/>, which has no DependencyProperty of
/// its own (it's a WPF security decision: a readable property would put the password in data binding's
/// hands).</summary>
public static class PasswordBinding
{
    public static readonly DependencyProperty AttachProperty =
        DependencyProperty.RegisterAttached("Attach", typeof(bool), typeof(PasswordBinding),
            new PropertyMetadata(false, OnAttachChanged));

    public static readonly DependencyProperty PasswordProperty =
        DependencyProperty.RegisterAttached("Password", typeof(string), typeof(PasswordBinding),
            new FrameworkPropertyMetadata("",
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

    private static readonly DependencyProperty UpdatingProperty =
        DependencyProperty.RegisterAttached("Updating", typeof(bool), typeof(PasswordBinding));

    public static bool GetAttach(DependencyObject d) => (bool)d.GetValue(AttachProperty);
    public static void SetAttach(DependencyObject d, bool value) => d.SetValue(AttachProperty, value);
    public static string GetPassword(DependencyObject d) => (string)d.GetValue(PasswordProperty);
    public static void SetPassword(DependencyObject d, string value) => d.SetValue(PasswordProperty, value);

    private static void OnAttachChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box) return;
        // Unhooking first means setting Attach to true twice never subscribes the handler twice,
        // and setting it to false leaves it off.
        box.PasswordChanged -= OnBoxChanged;
        if ((bool)e.NewValue) box.PasswordChanged += OnBoxChanged;
    }

    private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // While Updating is true the change came from the box itself, so writing it back is
        // skipped.
        if (d is not PasswordBox box || (bool)d.GetValue(UpdatingProperty)) return;
        // Only a different value is written, and a null from the binding becomes an empty box.
        if (box.Password != (string)e.NewValue) box.Password = (string)e.NewValue ?? "";
    }

    private static void OnBoxChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        box.SetValue(UpdatingProperty, true);
        SetPassword(box, box.Password);
        box.SetValue(UpdatingProperty, false);
    }
}
