/*
 * Starts the WPF application: Main creates the App, sets Idea Desktop.xaml as the startup window,
 * and runs the dispatcher loop on an STA thread.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace Alive_Idea_Desktop
{
    public class App : Application
    {
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [DebuggerNonUserCode]
        public void InitializeComponent()
        {
            this.StartupUri = new System.Uri("Idea Desktop.xaml", System.UriKind.Relative);
        }

        /// <summary>
        /// 應用程式進入點。
        /// </summary>
        [STAThread()]
        [DebuggerNonUserCode()]
        public static void Main()
        {
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
