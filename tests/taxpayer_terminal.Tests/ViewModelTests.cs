using System.ComponentModel;
using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.ViewModels;
using Xunit;

namespace taxpayer_terminal.Tests
{
    /// <summary>View-model rules that run without WPF types. Shares the static UserSession with the
    /// database tests, so it runs in their collection.</summary>
    [Collection("Database")]
    public class ViewModelTests
    {
        [Fact]
        public void MenuBar_tells_the_view_when_the_signed_in_name_changes()
        {
            var menu = new MenuBarViewModel(null);
            var changed = new List<string>();
            ((INotifyPropertyChanged)menu).PropertyChanged += (_, e) => changed.Add(e.PropertyName);

            UserSession.CurrentUser = new LoginResponse { full_name = "سارة أحمد", seller_name = "فرع كسلا" };

            Assert.Contains(nameof(MenuBarViewModel.DisplayName), changed);
            Assert.Equal("سارة أحمد", menu.DisplayName);
            Assert.Equal("فرع كسلا", menu.BranchName);
        }
    }
}
