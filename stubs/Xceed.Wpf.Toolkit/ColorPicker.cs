// Stand-in for the Extended.Wpf.Toolkit package (not served by NuGet here), holding only what
// SchoolSlider uses: a ColorPicker that lists the named colours of System.Windows.Media.Colors.
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Picking a colour from the list sets SelectedColor, which raises SelectedColorChanged.
    /// </summary>
    public class ColorPicker : ComboBox
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            "SelectedColor", typeof(Color), typeof(ColorPicker),
            new FrameworkPropertyMetadata(Colors.Black, OnSelectedColorChanged));

        public static readonly RoutedEvent SelectedColorChangedEvent = EventManager.RegisterRoutedEvent(
            "SelectedColorChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<Color>), typeof(ColorPicker));

        /// <summary>
        /// Only the named colours of Colors are listed here, as ComboBox items whose Tag holds the
        /// colour, whereas the Xceed ColorPicker also lets the user choose any other colour from
        /// its colour canvas.
        /// </summary>
        public ColorPicker()
        {
            foreach (PropertyInfo property in typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                Color color = (Color)property.GetValue(null, null);
                StackPanel swatch = new StackPanel { Orientation = Orientation.Horizontal };
                swatch.Children.Add(new Border { Width = 16, Height = 16, Margin = new Thickness(0, 0, 4, 0), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Background = new SolidColorBrush(color) });
                swatch.Children.Add(new TextBlock { Text = property.Name });
                Items.Add(new ComboBoxItem { Content = swatch, Tag = color });
            }
        }

        public Color SelectedColor
        {
            get { return (Color)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        public event RoutedPropertyChangedEventHandler<Color> SelectedColorChanged
        {
            add { AddHandler(SelectedColorChangedEvent, value); }
            remove { RemoveHandler(SelectedColorChangedEvent, value); }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            ComboBoxItem item = SelectedItem as ComboBoxItem;
            if (item != null)
            {
                SelectedColor = (Color)item.Tag;
            }
        }

        static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ColorPicker picker = (ColorPicker)d;
            ComboBoxItem selected = picker.SelectedItem as ComboBoxItem;
            if (selected == null || (Color)selected.Tag != (Color)e.NewValue)
            {
                // A colour that no item carries leaves nothing selected in this stub, where the
                // Xceed control would still show it; the event below is raised either way.
                picker.SelectedItem = picker.Items.Cast<ComboBoxItem>().FirstOrDefault(item => (Color)item.Tag == (Color)e.NewValue);
            }
            picker.RaiseEvent(new RoutedPropertyChangedEventArgs<Color>((Color)e.OldValue, (Color)e.NewValue, SelectedColorChangedEvent));
        }
    }
}

namespace Xceed.Wpf.Toolkit.Zoombox
{
    /// <summary>
    /// SplashWindow imports this namespace but uses none of its members; this empty class only
    /// makes the namespace exist.
    /// </summary>
    public class Zoombox : ContentControl
    {
    }
}
