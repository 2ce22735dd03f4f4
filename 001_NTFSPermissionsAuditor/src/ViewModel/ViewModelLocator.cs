/*
 * A static constructor sets SimpleIoc as the service locator and registers the shared cache and
 * the view models before any locator property is read. MainViewModel is resolved, and
 * InitProfileSettings runs right after it is registered, ahead of the filter and task list view
 * models. Each property resolves its view model from the container. SimpleIoc returns the same
 * default instance on each call, so views bound to one property share one view model.
 */
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using NTFSPermissionsAuditor.Core;

namespace NTFSPermissionsAuditor.ViewModel
{
    public class ViewModelLocator
    {
        static ViewModelLocator()
        {
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
            SimpleIoc.Default.Register<Cache>();
            SimpleIoc.Default.Register<MainViewModel>();
            ServiceLocator.Current.GetInstance<MainViewModel>().InitProfileSettings();
            SimpleIoc.Default.Register<FilterManagerViewModel>();
            SimpleIoc.Default.Register<TaskListViewModel>();
        }

        /// <summary>
        /// Gets the Main property.
        /// </summary>
        public MainViewModel Main
        {
            get
            {
                return ServiceLocator.Current.GetInstance<MainViewModel>();
            }
        }
        /// <summary>
        /// Gets the FilterManager property.
        /// </summary>
        public FilterManagerViewModel FilterManager
        {
            get
            {
                return ServiceLocator.Current.GetInstance<FilterManagerViewModel>();
            }
        }

        /// <summary>
        /// Gets the TaskListVM property.
        /// </summary>
        public TaskListViewModel TaskListVM
        {
            get
            {
                return ServiceLocator.Current.GetInstance<TaskListViewModel>();
            }
        }

        public static void Cleanup()
        {
        }
    }
}
