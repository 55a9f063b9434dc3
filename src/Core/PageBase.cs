using System.Windows.Controls;

namespace DallaTo.Core
{
    /// <summary>Base de todas las paginas: avisos de navegacion, navegar a otra pagina y toasts.</summary>
    public class PageBase : UserControl
    {
        /// <summary>La ventana principal llama a esto al mostrar la pagina.</summary>
        public virtual void OnNavigatedTo() { }

        /// <summary>La ventana principal llama a esto al dejar la pagina.</summary>
        public virtual void OnNavigatedFrom() { }

        protected void Navigate(string key, string argument = null)
        {
            var main = MainWindow.Current;
            if (main != null) main.Navigate(key, argument);
        }

        protected void Toast(string message, string kind = "info") { Ui.Toast(message, kind); }
        protected void ToastSuccess(string message) { Ui.ToastSuccess(message); }
        protected void ToastError(string message) { Ui.ToastError(message); }
        protected void ToastWarning(string message) { Ui.ToastWarning(message); }
    }
}
