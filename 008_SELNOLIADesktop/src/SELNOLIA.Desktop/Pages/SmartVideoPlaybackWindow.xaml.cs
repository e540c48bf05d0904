/*
 * Plays the media file at an absolute path. The title shows the file name, playback starts once
 * the window has loaded, and the buttons call Play, Pause, Stop or Close.
 */
using System;
using System.IO;
using System.Windows;

namespace SELNOLIA.Desktop.Pages
{
    public partial class SmartVideoPlaybackWindow : Window
    {
        public SmartVideoPlaybackWindow(string path)
        {
            InitializeComponent();
            TxtTitle.Text = Path.GetFileName(path);
            // UriKind.Absolute makes a relative path throw UriFormatException here in the
            // constructor.
            Player.Source = new Uri(path, UriKind.Absolute);
            // Play is deferred to Loaded so that it starts only after the window has been loaded.
            Loaded += (_, _) => Player.Play();
        }

        private void BtnPlay_Click(object sender, RoutedEventArgs e) => Player.Play();
        private void BtnPause_Click(object sender, RoutedEventArgs e) => Player.Pause();
        private void BtnStop_Click(object sender, RoutedEventArgs e) => Player.Stop();
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
