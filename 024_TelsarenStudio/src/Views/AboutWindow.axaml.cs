using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            TryLoadStudioIcon();
            VersionText.Text = StudioBuildInfo.AboutVersionText;
            ReleaseDateText.Text = StudioBuildInfo.AboutReleaseDateText;
            // The year comes from the local clock each time the window is built.
            CopyrightText.Text = $"Copyright {DateTime.Now.Year} Almetro Industries Ltd";
        }

        private void TryLoadStudioIcon()
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "AppIcon.png");
            // A missing file returns early, leaving the icon and its mask as set in the markup.
            if (!File.Exists(iconPath)) return;
            try
            {
                using var stream = File.OpenRead(iconPath);
                StudioIcon.Source = new Bitmap(stream);
                StudioIconMask.IsVisible = true;
            }
            catch
            {
                // An unreadable or undecodable file clears the image and hides the mask instead of
                // throwing from the constructor.
                StudioIcon.Source = null;
                StudioIconMask.IsVisible = false;
            }
        }
    }
}
