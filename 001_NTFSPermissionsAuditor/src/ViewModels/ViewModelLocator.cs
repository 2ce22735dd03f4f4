/*
 * Exposes the main window and dialog view models as properties that views can bind to. Each
 * property resolves its view model from App.ServiceProvider on every read. GetRequiredService
 * throws if a type is not registered, and whether a read returns a shared or a new instance
 * depends on that type's registration lifetime.
 */
using NTFSPermissionsAuditor.Dialogs;
using Microsoft.Extensions.DependencyInjection;

namespace NTFSPermissionsAuditor.ViewModels
{
	/// <summary>
	/// The locator holds no state of its own, so any number of instances resolve from the same
	/// container.
	/// </summary>
	public class ViewModelLocator
    {
        //MainWindow
        public MainViewModel MainViewModel => App.ServiceProvider.GetRequiredService<MainViewModel>();

        //Dialogs
        public DirectoryViewModel DirectoryViewModel => App.ServiceProvider.GetRequiredService<DirectoryViewModel>();
        public UpdateDialogViewModel UpdateDialogViewModel => App.ServiceProvider.GetRequiredService<UpdateDialogViewModel>();
        public RegisterLicenseDialogViewModel RegisterLicenseDialogViewModel => App.ServiceProvider.GetRequiredService<RegisterLicenseDialogViewModel>();
        public ColumnSettingsViewModel ColumnSettingsViewModel => App.ServiceProvider.GetRequiredService<ColumnSettingsViewModel>();
        public FilterManagerViewModel FilterManagerViewModel => App.ServiceProvider.GetRequiredService<FilterManagerViewModel>();
        public TaskDialogViewModel TaskDialogViewModel => App.ServiceProvider.GetRequiredService<TaskDialogViewModel>();
        public YesNoQuestionDialogViewModel YesNoQuestionDialogViewModel => App.ServiceProvider.GetRequiredService<YesNoQuestionDialogViewModel>();
        public CustomizeEmailDialogViewModel CustomizeEmailDialogViewModel => App.ServiceProvider.GetRequiredService<CustomizeEmailDialogViewModel>();
        public ExcludeItemsViewModel ExcludeItemsViewModel => App.ServiceProvider.GetRequiredService<ExcludeItemsViewModel>();
        public ExcludePrincipalViewModel ExcludePrincipalViewModel => App.ServiceProvider.GetRequiredService<ExcludePrincipalViewModel>();
    }
}
