/*
 * Holds the state a WPF view binds to: news items, a status line and a loading flag, with each
 * setter raising PropertyChanged so bindings refresh.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AutoUpdate
{
    public class MainViewModel : INotifyPropertyChanged
    {
        private string statusText = "";
        private bool isLoading;

        public event PropertyChangedEventHandler? PropertyChanged;

        public ObservableCollection<NewsItem> News { get; } = new ObservableCollection<NewsItem>();

        public string StatusText
        {
            get => statusText;
            set { statusText = value; OnPropertyChanged(); }
        }

        public bool IsLoading
        {
            get => isLoading;
            set { isLoading = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name; the event fires on every set,
        /// even when the value is unchanged.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
