/*
 * A wizard page adding no members of its own to WizardPageBase.
 */
using pelnerix.Utilities;

namespace pelnerix.ViewModels
{
	public class WizPreviewViewModel : WizardPageBase
	{
	}
}
