// Silverlight stand-in: the controls and file dialogs that the control and its XAML use.
// A dialog asks "file: " on standard output and reads the path from the next input line; an empty line cancels it.
using System.Collections.Generic;
using System.IO;
using System.Windows.Interop;

namespace System.Windows.Controls
{
    public class UserControl : FrameworkElement { }

    public class Grid : FrameworkElement { }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
    }

    public class Button : FrameworkElement
    {
        public object Content { get; set; }
        public event EventHandler<RoutedEventArgs> Click;
        internal void OnClick() => Click?.Invoke(this, new RoutedEventArgs());
    }

    public class SaveFileDialog
    {
        string path;
        public string Filter { get; set; }
        public string DefaultExt { get; set; }

        /// <summary>
        /// Unlike Silverlight, this does not require being called from a user-initiated event.
        /// </summary>
        public bool? ShowDialog()
        {
            path = SilverlightHost.AskFile();
            if (path != null && !Path.HasExtension(path) && DefaultExt != null) path += "." + DefaultExt;
            return path != null;
        }

        public Stream OpenFile() => File.Create(path);
    }

    public class OpenFileDialog
    {
        public string Filter { get; set; }
        public bool Multiselect { get; set; }
        public FileInfo File { get; private set; }

        public bool? ShowDialog()
        {
            var path = SilverlightHost.AskFile();
            File = path == null ? null : new FileInfo(path);
            return path != null;
        }
    }
}
