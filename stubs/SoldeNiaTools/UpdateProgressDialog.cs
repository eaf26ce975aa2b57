// Stand-in for the maker's progress window (WPF): shows a status text and closes when the event it registers on is raised.
using System;
using System.Windows;

namespace SoldeNiaTools.SubCUI.Controls
{
    public class UpdateProgressDialog : Window
    {
        public UpdateProgressDialog(Action<EventHandler> registerClose) =>
            registerClose((sender, e) => Dispatcher.Invoke(Close));

        public string StatusText
        {
            get => Content as string;
            set => Content = value;
        }
    }
}
