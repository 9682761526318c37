// A stand-in for LibVLCSharp.WPF.VideoView (the package is not served here): a WPF element
// hosting a plain WinForms panel whose window handle is handed to its MediaPlayer, so libvlc
// draws into it.
using System;
using System.Windows.Forms.Integration;

namespace LibVLCSharp.WPF
{
    public class VideoView : WindowsFormsHost
    {
        private readonly System.Windows.Forms.Panel _surface = new() { BackColor = System.Drawing.Color.Black };
        private LibVLCSharp.Shared.MediaPlayer? _mediaPlayer;

        public VideoView()
        {
            Child = _surface;
            _surface.HandleCreated += (_, _) => Attach();
        }

        public LibVLCSharp.Shared.MediaPlayer? MediaPlayer
        {
            get => _mediaPlayer;
            set
            {
                if (_mediaPlayer != null) _mediaPlayer.Hwnd = IntPtr.Zero;
                _mediaPlayer = value;
                Attach();
            }
        }

        private void Attach()
        {
            if (_mediaPlayer != null && _surface.IsHandleCreated) _mediaPlayer.Hwnd = _surface.Handle;
        }
    }
}
