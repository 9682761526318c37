// A stand-in for LibVLCSharp.WPF.VideoView (the package is not served here): a WPF element
// hosting the WinForms VideoView stand-in, whose window handle libvlc draws into.
using System.Windows.Forms.Integration;

namespace LibVLCSharp.WPF
{
    public class VideoView : WindowsFormsHost
    {
        private readonly LibVLCSharp.WinForms.VideoView _view = new() { BackColor = System.Drawing.Color.Black };

        public VideoView()
        {
            Child = _view;
        }

        public LibVLCSharp.Shared.MediaPlayer? MediaPlayer
        {
            get => _view.MediaPlayer;
            set => _view.MediaPlayer = value;
        }
    }
}
