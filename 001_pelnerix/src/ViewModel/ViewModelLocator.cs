/*
 * When created, sets up the MvvmLight container and registers ApplicationMainViewModel, then hands
 * that view model to bindings through a property.
 */
using GalaSoft.MvvmLight.Ioc;
using CommonServiceLocator;
using pelnerix.ViewModels;

namespace pelnerix.ViewModel
{
    public class ViewModelLocator
    {
        public ViewModelLocator()
        {
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
            
            SimpleIoc.Default.Register<ApplicationMainViewModel>();            
        }

        public ApplicationMainViewModel ApplicationMainViewModel
        {
            get
            {
                // SimpleIoc keeps one instance per type by default, so each read returns the same
                // view model.
                return SimpleIoc.Default.GetInstance<ApplicationMainViewModel>();
            }
        }

        public static void Cleanup()
        {
            
         }
    }
}
