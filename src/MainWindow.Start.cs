using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace talrorix
{
    public partial class MainWindow : Window
    {
        /// <summary>Pages hosted in MainContentContainer, by frame key.</summary>
        private readonly Dictionary<string, UIElement> _frames = new Dictionary<string, UIElement>();
        /// <summary>Menu buttons in MenuPanel, by menu key ("files" is the archive).</summary>
        private readonly Dictionary<string, Button> _menuButtons = new Dictionary<string, Button>();

        public MainWindow()
        {
            InitializeComponent();
            InitializeDailyArchive();
            InitializeArchiveScreens();
            App.WriteStartupDiagnostic("main_window_created");
            // Laws page: built and registered, reached from the menu through the pilot gate.
            InitializeLawsFeature();
            AddMenuButton("laws", "قوانین و مقررات", LawsMenuButton_Click);
            Closing += delegate { CancelGlobalLawIndexSync(); ShutdownLawsFeature(); };
        }

        /// <summary>Adds one menu entry to MenuPanel and registers it under its key.</summary>
        private Button AddMenuButton(string key, string title, RoutedEventHandler click)
        {
            var button = new Button { Content = title, Margin = new Thickness(8, 4, 8, 4), Padding = new Thickness(8) };
            button.Click += click;
            MenuPanel.Children.Add(button);
            _menuButtons[key] = button;
            return button;
        }

        /// <summary>Shows one page in MainContentContainer and collapses the others.</summary>
        private void ShowFrame(UIElement page)
        {
            if (page == null) return;
            if (!MainContentContainer.Children.Contains(page)) MainContentContainer.Children.Add(page);
            if (_lawsPage != null && page != _lawsPage && _lawsPage.Visibility == Visibility.Visible) OnLawsPageHidden();
            foreach (UIElement child in MainContentContainer.Children)
                child.Visibility = ReferenceEquals(child, page) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Closes the overlays that float over the pages.</summary>
        private void HideAllPopups()
        {
            CloseArchivePreviewGate();
        }
    }
}
