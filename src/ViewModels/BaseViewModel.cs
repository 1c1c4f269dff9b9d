/*
 * Base class giving view models one PropertyChanged event, a helper that picks up the caller's
 * property name, and an IsBusy flag that raises a change notice on every set.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace taxpayer_terminal.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        private bool _isBusy;
        // تعريف الحدث الواحد
        public event PropertyChangedEventHandler PropertyChanged;

        // دالة واحدة فقط لإطلاق الحدث
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }


        // خاصية موحدة في كل الصفحات
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged();
            }
        }
    }
}
