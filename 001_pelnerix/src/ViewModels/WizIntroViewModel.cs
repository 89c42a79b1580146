/*
 * First wizard page: its AddSignature command, rebuilt on each read, moves on to the next page.
 */
using pelnerix.Utilities;

namespace pelnerix.ViewModels
{
	public class WizIntroViewModel : WizardPageBase
	{
		public SafeRelayCommand AddSignature => 
                       new SafeRelayCommand(delegate
                       {
                           NextPage();
                       })
			;
	}
}
