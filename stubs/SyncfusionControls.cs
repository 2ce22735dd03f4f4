// Stand-in for Syncfusion's WPF controls (paid; not to be used): plain subclasses of the WPF controls
// they stand for, with only the members this program's code and XAML use.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Tools.Controls")]
[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.ProgressBar")]

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        /// <summary>The library's own key registration: the stand-in needs no key and does nothing.</summary>
        public static void RegisterLicense(string licenseKey) { }
    }
}

namespace Syncfusion.Windows.Controls.Notification
{
    public enum AnimationTypes { SlideLeftFadeIn }
}

namespace Syncfusion.UI.Xaml.ProgressBar
{
    public class SfLinearProgressBar : System.Windows.Controls.ProgressBar { }
}

namespace Syncfusion.Windows.Tools.Controls
{
    public enum SizeMode { Normal, Small }

    /// <summary>A button that shows its Label, or its SmallIcon when it has no label.</summary>
    public class ButtonAdv : Button
    {
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(nameof(Label), typeof(string), typeof(ButtonAdv), new PropertyMetadata(null, (d, e) => ((ButtonAdv)d).UpdateContent()));
        public static readonly DependencyProperty SmallIconProperty = DependencyProperty.Register(nameof(SmallIcon), typeof(ImageSource), typeof(ButtonAdv), new PropertyMetadata(null, (d, e) => ((ButtonAdv)d).UpdateContent()));
        /// <summary>
        /// SizeMode is only stored and changes nothing in how this stub's button looks, whereas
        /// Syncfusion's ButtonAdv uses it to choose how icon and label are laid out.
        /// </summary>
        public static readonly DependencyProperty SizeModeProperty = DependencyProperty.Register(nameof(SizeMode), typeof(SizeMode), typeof(ButtonAdv), new PropertyMetadata(SizeMode.Normal));

        public string? Label { get => (string?)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
        public ImageSource? SmallIcon { get => (ImageSource?)GetValue(SmallIconProperty); set => SetValue(SmallIconProperty, value); }
        public SizeMode SizeMode { get => (SizeMode)GetValue(SizeModeProperty); set => SetValue(SizeModeProperty, value); }

        private void UpdateContent()
        {
            // One replaces the other here: a button with a Label shows no icon at all, unlike
            // Syncfusion's ButtonAdv, which can show its icon beside its label.
            Content = !string.IsNullOrEmpty(Label) ? Label : SmallIcon != null ? new Image { Source = SmallIcon, Width = 16, Height = 16 } : null;
        }
    }

    public class SelectedItemChangedEventArgs
    {
        public object? OldSelectedItem { get; set; }
        public object? NewSelectedItem { get; set; }
    }

    public delegate void SelectedItemChangedEventHandler(object? sender, SelectedItemChangedEventArgs e);

    public class TabControlExt : TabControl
    {
        public event SelectedItemChangedEventHandler? SelectedItemChangedEvent;

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            SelectedItemChangedEvent?.Invoke(this, new SelectedItemChangedEventArgs
            {
                OldSelectedItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null,
                NewSelectedItem = e.AddedItems.Count > 0 ? e.AddedItems[0] : null
            });
        }
    }

    public class TreeViewAdv : TreeView
    {
        /// <summary>The selected item; setting it selects that item's container.</summary>
        public object? SelectedTreeItem
        {
            get => SelectedItem ?? selectedTreeItem;
            set
            {
                selectedTreeItem = value;
                if (value == null) return;
                if (ItemContainerGenerator.ContainerFromItem(value) == null) UpdateLayout();
                // The tree's own generator holds containers only for top-level items. A nested
                // item is therefore not selected in this stub, though the getter still returns it;
                // Syncfusion's TreeViewAdv selects such an item wherever it sits.
                if (ItemContainerGenerator.ContainerFromItem(value) is TreeViewItem tvi)
                    tvi.IsSelected = true;
            }
        }
        private object? selectedTreeItem;

        public void ClearSelection()
        {
            selectedTreeItem = null;
            if (SelectedItem != null && ItemContainerGenerator.ContainerFromItem(SelectedItem) is TreeViewItem tvi)
                tvi.IsSelected = false;
        }
    }

    /// <summary>A list box whose items are check boxes bound to each item's IsSelected.</summary>
    public class CheckListBox : ListBox
    {
        public CheckListBox()
        {
            var check = new FrameworkElementFactory(typeof(CheckBox));
            check.SetBinding(ToggleButton_IsChecked, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
            check.SetBinding(ContentControl.ContentProperty, new Binding("DisplayName"));
            ItemTemplate = new DataTemplate { VisualTree = check };
        }

        private static readonly DependencyProperty ToggleButton_IsChecked = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty;
    }
}
