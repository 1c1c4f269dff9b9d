/*
 * Empty view model; all it offers comes from BaseViewModel.
 */
namespace taxpayer_terminal.ViewModels
{
    public class SettingsViewModel : BaseViewModel
    {
    }
}
