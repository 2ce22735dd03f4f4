/*
 * Window class whose code-behind only builds its content from the XAML markup through
 * InitializeComponent.
 */
using Microsoft.Extensions.DependencyInjection;
using NTFSPermissionsAuditor.Models;
using System.Windows;

namespace NTFSPermissionsAuditor.Dialogs
{
    /// <summary>
    /// Interaction logic for ExcludeItemsWindow.xaml
    /// </summary>
    public partial class ExcludeItemsWindow : Window
    {
        public ExcludeItemsWindow()
        {
            InitializeComponent();
        }
    }
}
