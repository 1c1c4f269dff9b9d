using taxpayer_terminal.Helpers;
using taxpayer_terminal.ViewModels;

namespace taxpayer_terminal.Services;

/// <summary>
/// Static bridge to the main view model's global loading flag. Initialize must run first; Show or
/// Hide before it throws on the null reference.
/// </summary>
public static class AppSpinner
{
    // نحتاج نسخة من الـ MainViewModel لربطها بالـ UI
    private static MainViewModel _mainVM;

    // دالة للتهيئة عند بدء البرنامج في MainViewModel
    public static void Initialize(MainViewModel mainViewModel)
    {
        _mainVM = mainViewModel;
    }

    public static void Show()
    {
        _mainVM.IsGlobalLoading = true;
    }

    public static void Hide()
    {
        _mainVM.IsGlobalLoading = false;
    }
}
