using System.Windows.Forms;

namespace EldeTra
{
    internal class ShellContext : ApplicationContext
    {
        private readonly Form mainWindow;

        public ShellContext(string[] args)
        {
            mainWindow = new Form();
            mainWindow.Text = "EldeTra";
            MainForm = mainWindow;
            mainWindow.Show();
        }
    }
}
