/*
 * Stand-in for the PropertyGrid of PropertyTools.Wpf (the library is not served here). It shows
 * the public properties of SelectedObject in rows grouped by [Category] ("Tab|Group": the group
 * part is shown), ordered by [Display(Order)], and picks each editor from the property's type and
 * attributes: check box, combo box of enum values, slider ([Slidable], value shown with
 * [FormatString]), multi-line text ([DataType(MultilineText)], [Height]), password
 * ([DataType(Password)], following the property's change notifications), file path
 * ([InputFilePath]), button (ICommand), read-only text ([ReadOnly(true)]), else a text box
 * ([AutoUpdateText] updates on each key stroke).
 * [Browsable(false)] hides a property. Labels come from Localizer (type, key), else the name.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using PropertyTools.DataAnnotations;

namespace PropertyTools.Wpf;

/// <summary>Edits the properties of an object.</summary>
public class PropertyGrid : ContentControl
{
    public static readonly DependencyProperty SelectedObjectProperty = Register(nameof(SelectedObject), typeof(object));
    public static readonly DependencyProperty LocalizerProperty = Register(nameof(Localizer), typeof(Func<Type, string, string?>));
    public static readonly DependencyProperty EnumValuesProperty = Register(nameof(EnumValues), typeof(Func<Type, IEnumerable>));

    /// <summary>The object whose properties are edited.</summary>
    public object? SelectedObject
    {
        get => GetValue(SelectedObjectProperty);
        set => SetValue(SelectedObjectProperty, value);
    }

    /// <summary>The text of a key (property, category) of the edited type, or null for the key itself.</summary>
    public Func<Type, string, string?>? Localizer
    {
        get => (Func<Type, string, string?>?)GetValue(LocalizerProperty);
        set => SetValue(LocalizerProperty, value);
    }

    /// <summary>The choices of an enum type, items with Value and Display; by default the values with their [Description].</summary>
    public Func<Type, IEnumerable>? EnumValues
    {
        get => (Func<Type, IEnumerable>?)GetValue(EnumValuesProperty);
        set => SetValue(EnumValuesProperty, value);
    }

    private static DependencyProperty Register(string name, Type type) =>
        DependencyProperty.Register(name, type, typeof(PropertyGrid), new PropertyMetadata(null, (d, _) => ((PropertyGrid)d).Build()));

    private void Build()
    {
        if (SelectedObject is not { } target)
        {
            Content = null;
            return;
        }

        var type = target.GetType();
        var rows = new StackPanel();
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetCustomAttribute<BrowsableAttribute>()?.Browsable != false
                && (p.SetMethod?.IsPublic == true || typeof(ICommand).IsAssignableFrom(p.PropertyType) || p.GetCustomAttribute<ReadOnlyAttribute>()?.IsReadOnly == true))
            .OrderBy(p => p.GetCustomAttribute<DisplayAttribute>()?.GetOrder() ?? 0);
        // Only the part after the last '|' of a [Category] is used, so "Tab|Group" becomes a bold
        // group heading in one scrolling list and the tab part is dropped; PropertyTools instead
        // puts properties on tabs named by the part before the '|'.
        foreach (var group in properties.GroupBy(p => p.GetCustomAttribute<CategoryAttribute>()?.Category.Split('|').Last() ?? string.Empty))
        {
            if (group.Key.Length > 0)
            {
                rows.Children.Add(new TextBlock { Text = Text(type, group.Key), FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 4) });
            }
            foreach (var property in group)
            {
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2), ToolTip = property.GetCustomAttribute<DescriptionAttribute>()?.Description };
                var label = new TextBlock { Text = Text(type, property.Name), Width = 180, VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(label, Dock.Left);
                row.Children.Add(label);
                row.Children.Add(CreateEditor(target, property, label.Text));
                rows.Children.Add(row);
            }
        }
        Content = new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private string Text(Type type, string key) => Localizer?.Invoke(type, key) ?? key;

    private FrameworkElement CreateEditor(object target, PropertyInfo property, string label)
    {
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        var binding = new Binding(property.Name) { Source = target, Mode = property.SetMethod?.IsPublic == true ? BindingMode.TwoWay : BindingMode.OneWay };
        if (property.GetCustomAttribute<AutoUpdateTextAttribute>() is not null)
        {
            binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
        }
        var dataType = property.GetCustomAttribute<DataTypeAttribute>()?.DataType;

        // [Spinnable] and [SelectorStyle] are never read in this stub, so a spinnable number gets
        // a plain text box and an enum always gets a combo box; PropertyTools shows a spin control
        // for [Spinnable].
        if (typeof(ICommand).IsAssignableFrom(type))
        {
            return Bound(new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 2, 12, 2) }, ButtonBase.CommandProperty, binding);
        }
        if (property.GetCustomAttribute<ReadOnlyAttribute>()?.IsReadOnly == true || binding.Mode == BindingMode.OneWay)
        {
            return Bound(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, binding);
        }
        if (type == typeof(bool))
        {
            return Bound(new CheckBox { VerticalAlignment = VerticalAlignment.Center }, ToggleButton.IsCheckedProperty, binding);
        }
        if (type.IsEnum)
        {
            var items = EnumValues?.Invoke(type) ?? Enum.GetValues(type).Cast<Enum>()
                .Select(value => new { Value = value, Display = type.GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString() })
                .ToList();
            return Bound(new ComboBox { ItemsSource = items, DisplayMemberPath = "Display", SelectedValuePath = "Value" }, Selector.SelectedValueProperty, binding);
        }
        if (property.GetCustomAttribute<SlidableAttribute>() is { } slidable)
        {
            var slider = new Slider
            {
                Minimum = slidable.Minimum,
                Maximum = slidable.Maximum,
                SmallChange = slidable.SmallChange,
                LargeChange = slidable.LargeChange,
                IsSnapToTickEnabled = slidable.SnapToTicks,
                TickFrequency = slidable.TickFrequency,
            };
            var format = property.GetCustomAttribute<FormatStringAttribute>()?.FormatString;
            var value = new TextBlock { Width = 70, VerticalAlignment = VerticalAlignment.Center };
            value.SetBinding(TextBlock.TextProperty, new Binding(property.Name) { Source = target, StringFormat = format is null ? null : $"{{0:{format}}}" });
            DockPanel.SetDock(value, Dock.Right);
            return new DockPanel { Children = { value, Bound(slider, RangeBase.ValueProperty, binding) } };
        }
        if (dataType == DataType.Password)
        {
            var box = new PasswordBox { Password = property.GetValue(target) as string ?? string.Empty };
            box.PasswordChanged += (_, _) => property.SetValue(target, box.Password);
            // PasswordBox cannot bind: it follows the property's change notifications instead.
            if (target is INotifyPropertyChanged notifying)
            {
                notifying.PropertyChanged += (_, e) =>
                {
                    if (!string.IsNullOrEmpty(e.PropertyName) && e.PropertyName != property.Name)
                    {
                        return;
                    }
                    var value = property.GetValue(target) as string ?? string.Empty;
                    if (value != box.Password)
                    {
                        box.Password = value;
                    }
                };
            }
            return box;
        }

        var text = Bound(new TextBox(), TextBox.TextProperty, binding);
        if (dataType == DataType.MultilineText)
        {
            text.AcceptsReturn = true;
            text.TextWrapping = TextWrapping.Wrap;
            text.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            text.Height = property.GetCustomAttribute<HeightAttribute>()?.Height ?? 80;
        }
        if (property.GetCustomAttribute<InputFilePathAttribute>() is { } filePath)
        {
            var browse = new Button { Content = "...", Width = 32, Margin = new Thickness(4, 0, 0, 0) };
            browse.Click += (_, _) =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { DefaultExt = filePath.DefaultExtension, Filter = filePath.Filter };
                if (dialog.ShowDialog() == true)
                {
                    property.SetValue(target, dialog.FileName);
                    text.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                }
            };
            DockPanel.SetDock(browse, Dock.Right);
            return new DockPanel { Children = { browse, text } };
        }
        return text;
    }

    private static T Bound<T>(T element, DependencyProperty property, Binding binding) where T : FrameworkElement
    {
        element.SetBinding(property, binding);
        return element;
    }
}
