/*
 * Gives the main window a parameterless constructor that only loads its Avalonia XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Finance.Manager
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Controls declared in the window's markup are not created until this call loads it.
            InitializeComponent();
        }
    }
}
